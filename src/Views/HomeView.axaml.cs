/*
 * Sets up the home screen's code-behind: after the markup is loaded, the constructor registers
 * view-level resources (icons, brushes, a Carousel theme) and assigns item templates and panels to
 * the three shelf lists. Brushes that depend on theme colors are built from application resources
 * when the view is constructed. The Carousel template is assembled in code: a header row with
 * title, action slot and two navigation buttons sits above a horizontally scrolling content area.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia;
using QRCoder;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Cyvofen.Windows.ViewModels;

namespace Cyvofen.Windows.Views
{
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            // Must run first, because it creates the named list controls that the lines below use.
            InitializeComponent();
            AddViewResources();
            ContinueList.ItemTemplate = new FuncDataTemplate<HomeCard>((_, _) => ShelfTemplates.BuildContinueCard());
            // Both lists share one template object; each time it is invoked it calls the builder
            // again, so each list still gets its own panel instance.
            ContinueList.ItemsPanel = ChannelList.ItemsPanel = new FuncTemplate<Panel?>(() => ShelfTemplates.BuildShelfPanel());
            ChannelList.ItemTemplate = new FuncDataTemplate<HomeTile>((_, _) => ShelfTemplates.BuildChannelTile());
            MediaList.ItemTemplate = CreateMediaCardTemplate();
            MediaList.ItemsPanel = CreateShelfPanel();
        }

        /// <summary>
        /// Resources added here are scoped to this view, so the lists' templates and the Carousel
        /// theme can look them up from inside this control.
        /// </summary>
        private void AddViewResources()
        {
            Resources["IconMonitor"] = StreamGeometry.Parse("M21 3H3C1.9 3 1 3.9 1 5V17C1 18.1 1.9 19 3 19H8V21H16V19H21C22.1 19 23 18.1 23 17V5C23 3.9 22.1 3 21 3M21 17H3V5H21V17Z");
            Resources["IconCalendar"] = StreamGeometry.Parse("M19 3H18V1H16V3H8V1H6V3H5C3.89 3 3 3.9 3 5V19C3 20.1 3.89 21 5 21H19C20.1 21 21 20.1 21 19V5C21 3.9 20.1 3 19 3M19 19H5V8H19V19M7 10H12V15H7V10Z");
            Resources["IconMovie"] = StreamGeometry.Parse("M18 4L20 8H17L15 4H13L15 8H12L10 4H8L10 8H7L5 4H4C2.9 4 2.01 4.9 2.01 6L2 18C2 19.1 2.9 20 4 20H20C21.1 20 22 19.1 22 18V4H18Z");
            Resources["IconVideoLibrary"] = StreamGeometry.Parse("M4 6H2V20C2 21.1 2.9 22 4 22H18V20H4V6M20 2H8C6.9 2 6 2.9 6 4V16C6 17.1 6.9 18 8 18H20C21.1 18 22 17.1 22 16V4C22 2.9 21.1 2 20 2M12 14.5V5.5L18 10L12 14.5Z");
            Resources["IconVerified"] = StreamGeometry.Parse("M12 1L3 5V11C3 16.55 6.84 21.74 12 23C17.16 21.74 21 16.55 21 11V5L12 1M10 17L6 13L7.41 11.59L10 14.17L16.59 7.58L18 9L10 17Z");
            Resources["IconSparkle"] = StreamGeometry.Parse("M19 9L20.25 6.25L23 5L20.25 3.75L19 1L17.75 3.75L15 5L17.75 6.25L19 9M11.5 9.5L9 4L6.5 9.5L1 12L6.5 14.5L9 20L11.5 14.5L17 12L11.5 9.5M19 15L17.75 17.75L15 19L17.75 20.25L19 23L20.25 20.25L23 19L20.25 17.75L19 15Z");

            // The color lookups run once, here, using the theme variant active at that moment; the
            // resulting brushes keep those colors.
            Resources["CardGradient"] = CreateSurfaceGradient("Surface3Color", "Surface1Color");
            Resources["CardHoverGradient"] = CreateSurfaceGradient("Surface4Color", "Surface2Color");

            Resources["HeroGlow"] = new RadialGradientBrush
            {
                Center = new RelativePoint(0.5, 0, RelativeUnit.Relative),
                GradientOrigin = new RelativePoint(0.5, 0, RelativeUnit.Relative),
                RadiusX = RelativeScalar.Parse("70%"),
                RadiusY = RelativeScalar.Parse("70%"),
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(0x226EF0D2), 0),
                    new GradientStop(Color.FromUInt32(0x006EF0D2), 1)
                }
            };

            // Keying a ControlTheme by type makes it the default theme for every Carousel inside
            // this view, replacing its template with the one built below.
            Resources[typeof(Carousel)] = new ControlTheme(typeof(Carousel))
            {
                Setters =
                {
                    new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Carousel>(BuildCarouselTemplate))
                }
            };

            // Each time the template is invoked it creates a new horizontal StackPanel.
            Resources["CarouselItemsPanel"] = new FuncTemplate<Panel?>(() => new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 18
            });
        }

        /// <summary>
        /// Builds a diagonal gradient running from the top-left corner (start color) to the
        /// bottom-right corner (end color).
        /// </summary>
        private static LinearGradientBrush CreateSurfaceGradient(string startColorKey, string endColorKey)
        {
            return new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(FindColor(startColorKey), 0),
                    new GradientStop(FindColor(endColorKey), 1)
                }
            };
        }

        /// <summary>
        /// Returns default(Color) when there is no current application, the key is missing, or the
        /// resource is not a Color, so a missing key yields a gradient stop rather than an
        /// exception.
        /// </summary>
        private static Color FindColor(string key)
        {
            var app = Application.Current;
            if (app != null && app.TryGetResource(key, app.ActualThemeVariant, out var value) && value is Color color)
                return color;
            return default;
        }

        private static Control BuildCarouselTemplate(Carousel owner, INameScope scope)
        {
            // Column 0 stretches for the title; the action slot and the two buttons size to their
            // content in columns 1 to 3.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto")
            };

            var title = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            title.Classes.Add("h2");
            // Binding with Template priority keeps the title synced with the owning Carousel's
            // Title value.
            title.Bind(TextBlock.TextProperty, new TemplateBinding(Carousel.TitleProperty), BindingPriority.Template);
            header.Children.Add(title);

            var headerAction = new ContentPresenter
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(headerAction, 1);
            headerAction.Bind(ContentPresenter.ContentProperty, new TemplateBinding(Carousel.HeaderActionProperty), BindingPriority.Template);
            header.Children.Add(headerAction);

            var previous = new Button
            {
                Name = "PART_Previous",
                Margin = new Thickness(0, 0, 8, 0),
                Content = new PathIcon { Data = owner.FindResource("IconChevronLeft") as Geometry }
            };
            previous.Classes.Add("round");
            Grid.SetColumn(previous, 2);
            // Registering the named part in the template's name scope lets it be looked up by the
            // name PART_Previous; PART_Next and PART_Scroll below are registered the same way.
            header.Children.Add(previous.RegisterInNameScope(scope));

            var next = new Button
            {
                Name = "PART_Next",
                Content = new PathIcon { Data = owner.FindResource("IconChevronRight") as Geometry }
            };
            next.Classes.Add("round");
            Grid.SetColumn(next, 3);
            header.Children.Add(next.RegisterInNameScope(scope));

            var presenter = new ContentPresenter
            {
                Margin = new Thickness(10)
            };
            // The content and its template come from the templated parent's ContentControl
            // properties.
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty), BindingPriority.Template);
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty), BindingPriority.Template);

            var scroll = new ScrollViewer
            {
                Name = "PART_Scroll",
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new Thickness(-10),
                Content = presenter
            };

            var root = new StackPanel
            {
                Spacing = 18
            };
            root.Children.Add(header);
            root.Children.Add(scroll.RegisterInNameScope(scope));
            return root;
        }
    }
}
