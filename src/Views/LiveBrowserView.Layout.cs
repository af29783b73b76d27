/*
 * Builds the whole visual tree of the live channel browser in code: local styles, a header with
 * title, count, search box and list/grid switch, an overlaid body holding a channel list, a tile
 * grid, a loading bar and an empty-state message, and a side panel previewing the selected
 * channel. Every dynamic value comes from bindings with relative paths against the view's
 * inherited DataContext, so the bound object drives which list, panel or message is visible. Theme
 * brushes, icons and geometries are looked up once through FindAppResource while the tree is
 * built. The finished tree replaces the view's Content, and the two lists are registered in a
 * fresh name scope so they can be looked up by name.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Cyvofen.Windows.Views;

public partial class LiveBrowserView : UserControl
{
    /// <summary>
    /// Looks the key up on the running Application, so with no current Application the result is
    /// null. The value is read once at call time, not as a dynamic resource reference, so setters
    /// and properties keep whatever the resource held when Populate ran. Callers cast with "as",
    /// which turns a wrong type into null instead of throwing.
    /// </summary>
    private static object? FindAppResource(string key) => Application.Current?.FindResource(key);

    /// <summary>
    /// Populate does all of its work in a single pass over a fresh tree: styles go on the view
    /// first, then the controls are built bottom-up, and the assembled Grid is assigned to Content
    /// at the end. Calling it twice would append a second copy of every style to view.Styles.
    /// </summary>
    private static void Populate(LiveBrowserView view)
    {
        // This lets the UserControl itself take keyboard focus, not only its child controls.
        view.Focusable = true;

        // Styles
        view.Styles.Add(new Style(x => x.OfType<ListBox>().Class("channels").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 2)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            }
        });

        // The selector reaches into the selected item's template and targets the part named
        // PART_ContentPresenter, so the accent tint is painted by the template's presenter rather
        // than by the ListBoxItem background.
        view.Styles.Add(new Style(x => x.OfType<ListBox>().Class("channels").Descendant().OfType<ListBoxItem>().Class(":selected")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, FindAppResource("AccentSoftBrush")) }
        });

        // Favourite and action buttons start fully transparent rather than collapsed. Opacity
        // keeps their layout space reserved, so rows do not shift when the buttons appear.
        view.Styles.Add(new Style(x => Selectors.Or(
            x.OfType<Button>().Class("fav"),
            x.OfType<Button>().Class("act")))
        {
            // This zero-opacity setter is the default that the reveal style added just below
            // overrides.
            Setters = { new Setter(Visual.OpacityProperty, 0d) }
        });

        // Later styles in the same collection win over earlier ones, so this style must stay after
        // the hiding style. A button becomes opaque when its row is hovered or selected, or when
        // it shows keyboard focus. A favourite button with the "on" class also stays visible. For
        // example, an unfocused "fav" button on an idle row stays at opacity 0, but once it gets
        // "on" it is visible on every row.
        view.Styles.Add(new Style(x => Selectors.Or(
            x.OfType<ListBoxItem>().Class(":pointerover").Descendant().OfType<Button>().Class("fav"),
            x.OfType<ListBoxItem>().Class(":selected").Descendant().OfType<Button>().Class("fav"),
            x.OfType<ListBoxItem>().Class(":pointerover").Descendant().OfType<Button>().Class("act"),
            x.OfType<ListBoxItem>().Class(":selected").Descendant().OfType<Button>().Class("act"),
            x.OfType<Button>().Class("fav").Class(":focus-visible"),
            x.OfType<Button>().Class("act").Class(":focus-visible"),
            x.OfType<Button>().Class("fav").Class("on")))
        {
            // An opacity of 1 undoes the 0 set by the earlier Button style for any of the matched
            // cases.
            Setters = { new Setter(Visual.OpacityProperty, 1d) }
        });

        // The "on" class turns a favourite button's foreground to the accent brush. The same "on"
        // class also keeps the button visible through the reveal style above.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("fav").Class("on"))
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, FindAppResource("AccentBrush")) }
        });

        // Only TextBlocks carrying the "cname" class inside a selected item are recoloured. Other
        // text in the row keeps its normal foreground.
        view.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Descendant().OfType<TextBlock>().Class("cname"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, FindAppResource("AccentBrush")) }
        });

        // Tile borders get a surface fill, a 1 px stroke and 12 px corners. ClipToBounds makes the
        // tile's content follow the rounded corners.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("tile"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, FindAppResource("Surface1Brush")),
                new Setter(Border.BorderBrushProperty, FindAppResource("StrokeBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(Visual.ClipToBoundsProperty, true),
            }
        });

        // The "sel" class swaps both fill and stroke to the accent brushes. Nothing in this file
        // adds "sel"; it has to be set on the tile Border by whatever builds the tile.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("tile").Class("sel"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, FindAppResource("AccentSoftBrush")),
                new Setter(Border.BorderBrushProperty, FindAppResource("AccentBrush")),
            }
        });

        // This hover style is added after the "sel" style and sets the same BorderBrush, so it
        // wins. A selected tile inside a hovered "card" button shows StrokeStrongBrush as its
        // border while keeping the accent fill.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("card").Class(":pointerover").Descendant().OfType<Border>().Class("tile"))
        {
            Setters = { new Setter(Border.BorderBrushProperty, FindAppResource("StrokeStrongBrush")) }
        });

        // Tile row containers are made non-focusable, so keyboard focus skips the row wrappers.
        // Zero padding lets the row content fill the container edge to edge.
        view.Styles.Add(new Style(x => x.OfType<ListBox>().Class("tiles").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(InputElement.FocusableProperty, false),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            }
        });

        // Header: title, count, search and view mode switch
        var header = new Grid
        {
            [Grid.RowProperty] = 0,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 0, 32, 20),
            Children =
            {
                new StackPanel
                {
                    // The header grid has no end margin on its column; its right inset of 32 is
                    // repeated on the list padding, the loading bar and the empty state, so the
                    // right edges of all these line up.
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            // Title and CountText are bound one-way to TextBlock text. The search
                            // TextBox below uses TextBox's default two-way binding, so typing
                            // writes straight into Query.
                            [!TextBlock.TextProperty] = new Binding("Title"),
                            Classes = { "h1" },
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("CountText"),
                            Classes = { "caption" },
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        },
                    }
                },
                new TextBox
                {
                    [Grid.ColumnProperty] = 1,
                    Classes = { "search" },
                    MaxWidth = 280,
                    MinWidth = 120,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    [!TextBox.TextProperty] = new Binding("Query"),
                    Watermark = "Search channels",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(16, 0, 12, 0),
                },
                new Border
                {
                    [Grid.ColumnProperty] = 2,
                    Classes = { "segmented" },
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 2,
                        Children =
                        {
                            new ToggleButton
                            {
                                // The two toggles bind IsChecked to IsList and IsGrid separately.
                                // Clicking one writes its new state back through the binding, and
                                // nothing here ties the two together. The same flags also drive
                                // which list is visible in the body.
                                Classes = { "segment" },
                                [!ToggleButton.IsCheckedProperty] = new Binding("IsList"),
                                [ToolTip.TipProperty] = "List",
                                Content = new PathIcon { Data = FindAppResource("IconList") as Geometry },
                            },
                            new ToggleButton
                            {
                                Classes = { "segment" },
                                [!ToggleButton.IsCheckedProperty] = new Binding("IsGrid"),
                                [ToolTip.TipProperty] = "Grid",
                                Content = new PathIcon { Data = FindAppResource("IconGrid") as Geometry },
                            },
                        }
                    }
                },
            }
        };

        // Channel list and tile grid
        var channelList = new CatalogueListBox
        {
            Name = "ChannelList",
            Classes = { "channels" },
            [!ItemsControl.ItemsSourceProperty] = new Binding("Items"),
            [!Visual.IsVisibleProperty] = new Binding("IsList"),
            Background = new ImmutableSolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 0, 32, 24),
            [ScrollViewer.HorizontalScrollBarVisibilityProperty] = ScrollBarVisibility.Disabled,
            ItemTemplate = new FuncDataTemplate<object>((_, _) => RowTemplates.BuildChannelRow()),
        };

        // The tile list is bound to GridRows, not Items, so each list item is a whole row of tiles
        // built by RowTemplates. Both lists sit in the same body cell, and IsList and IsGrid
        // visibility decide which one shows.
        var tileList = new CatalogueListBox
        {
            Name = "TileList",
            Classes = { "tiles" },
            [!ItemsControl.ItemsSourceProperty] = new Binding("GridRows"),
            [!Visual.IsVisibleProperty] = new Binding("IsGrid"),
            Background = new ImmutableSolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 4, 36, 24),
            [ScrollViewer.HorizontalScrollBarVisibilityProperty] = ScrollBarVisibility.Disabled,
            SelectionMode = SelectionMode.Single,
        };
        // These styles live on tileList itself, so they sit closer to the items than app-level
        // theme styles. They clear the presenter background in the normal, hovered and selected
        // states. As a result, only the tile Borders' own styles show hover and selection.
        tileList.Styles.Add(new Style(x => Selectors.Or(
            x.OfType<ListBox>().Class("tiles").Descendant().OfType<ListBoxItem>()
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            x.OfType<ListBox>().Class("tiles").Descendant().OfType<ListBoxItem>().Class(":pointerover")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            x.OfType<ListBox>().Class("tiles").Descendant().OfType<ListBoxItem>().Class(":selected")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")))
        {
            // A transparent brush is set explicitly, so the theme's highlight brushes for these
            // states are replaced instead of merged.
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)) }
        });
        // FuncTemplate calls the builder each time the panel template is applied, so each
        // application gets a new panel instance from RowTemplates.
        tileList.ItemsPanel = new FuncTemplate<Panel?>(() => RowTemplates.BuildTileRowsPanel());
        // Both arguments of the template function are ignored, so every item gets the same row
        // tree. That row's bindings then resolve against the item set as its DataContext.
        tileList.ItemTemplate = new FuncDataTemplate<object>((_, _) => RowTemplates.BuildTileRow());

        // All children share the single cell of this grid and are drawn in order. The loading bar
        // and the empty-state panel therefore paint over whichever list is visible. The progress
        // bar is 2 px high, pinned to the top and indeterminate while IsLoading is true.
        var body = new Grid
        {
            [Grid.RowProperty] = 1,
            Children =
            {
                channelList,
                tileList,
                new ProgressBar
                {
                    IsIndeterminate = true,
                    Height = 2,
                    MinHeight = 2,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 0, 32, 0),
                    [!Visual.IsVisibleProperty] = new Binding("IsLoading"),
                },
                new StackPanel
                {
                    [!Visual.IsVisibleProperty] = new Binding("IsEmpty"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 10,
                    Margin = new Thickness(0, 0, 32, 60),
                    MaxWidth = 360,
                    Children =
                    {
                        new Border
                        {
                            // A corner radius of 28, half of the 56 width and height, makes this
                            // border a circle behind the search icon.
                            Width = 56,
                            Height = 56,
                            CornerRadius = new CornerRadius(28),
                            Background = FindAppResource("Surface2Brush") as IBrush,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Child = new PathIcon
                            {
                                Data = FindAppResource("IconSearch") as Geometry,
                                Width = 24,
                                Height = 24,
                                Foreground = FindAppResource("TextTertiaryBrush") as IBrush,
                            }
                        },
                        new TextBlock
                        {
                            Text = "No channels here",
                            Classes = { "h3" },
                            HorizontalAlignment = HorizontalAlignment.Center,
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("EmptyText"),
                            Classes = { "body" },
                            TextAlignment = TextAlignment.Center,
                            TextWrapping = TextWrapping.Wrap,
                            HorizontalAlignment = HorizontalAlignment.Center,
                        },
                    }
                },
            }
        };

        // The header uses the Auto row and the body takes the remaining height in the * row. The
        // 32 margin is applied only on the left and top; the right insets come from the children.
        var main = new Grid
        {
            [Grid.ColumnProperty] = 1,
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(32, 32, 0, 0),
            Children = { header, body }
        };

        // Detail panel
        var detail = new Border
        {
            [Grid.ColumnProperty] = 2,
            Width = 340,
            Classes = { "panel" },
            BorderThickness = new Thickness(1, 0, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding("IsDetailOpen"),
            Child = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Margin = new Thickness(24, 28, 24, 24),
                    Spacing = 18,
                    Children =
                    {
                        new Grid
                        {
                            // The artwork and the close button share one grid cell. The button's
                            // top-right alignment and 8 px margin place it over the image's
                            // corner.
                            Children =
                            {
                                new Border
                                {
                                    // The artwork area has a fixed height of 150 and clips to its
                                    // 14 px corners. Its URL and fallback text both come from
                                    // SelectedItem, so the preview follows the current selection.
                                    Height = 150,
                                    CornerRadius = new CornerRadius(14),
                                    ClipToBounds = true,
                                    Background = FindAppResource("Surface2Brush") as IBrush,
                                    Child = new ArtworkView
                                    {
                                        [!ArtworkView.UrlProperty] = new Binding("SelectedItem.ArtworkUrl"),
                                        Stretch = Stretch.Uniform,
                                        Padding = new Thickness(28, 20, 28, 20),
                                        DecodeWidth = 480,
                                        [!ArtworkView.FallbackProperty] = new Binding("SelectedItem.Title"),
                                        FallbackFontSize = 28,
                                    }
                                },
                                new Button
                                {
                                    Classes = { "icon-sm" },
                                    HorizontalAlignment = HorizontalAlignment.Right,
                                    VerticalAlignment = VerticalAlignment.Top,
                                    Margin = new Thickness(0, 8, 8, 0),
                                    [!Button.CommandProperty] = new Binding("CloseDetailCommand"),
                                    [ToolTip.TipProperty] = "Close preview",
                                    Content = new PathIcon { Data = FindAppResource("IconClose") as Geometry },
                                },
                            }
                        },
                        new StackPanel
                        {
                            Spacing = 4,
                            Children =
                            {
                                new TextBlock
                                {
                                    // Further down, the NOW block binds visibility to
                                    // SelectedItem.Now with IsNotNull and the no-guide block uses
                                    // IsNull, so one replaces the other when Now is set or
                                    // cleared. The NEXT divider and block share the IsNotNull test
                                    // on SelectedItem.Next. The NOW progress bar has Maximum 1, so
                                    // the Progress converter's output is read as a fraction; for
                                    // example, 0.25 fills a quarter of the bar.
                                    [!TextBlock.TextProperty] = new Binding("SelectedItem.Title"),
                                    Classes = { "h2" },
                                    TextWrapping = TextWrapping.Wrap,
                                    MaxLines = 2,
                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                },
                                new Border
                                {
                                    Classes = { "badge", "badge-live" },
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                    Margin = new Thickness(0, 4, 0, 0),
                                    Child = new TextBlock { Text = "LIVE" },
                                },
                            }
                        },
                        new StackPanel
                        {
                            Spacing = 6,
                            [!Visual.IsVisibleProperty] = new Binding("SelectedItem.Now") { Converter = ObjectConverters.IsNotNull },
                            Children =
                            {
                                new TextBlock { Text = "NOW", Classes = { "overline" } },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("SelectedItem.Now.Title"),
                                    FontSize = 15,
                                    FontWeight = FontWeight.SemiBold,
                                    TextWrapping = TextWrapping.Wrap,
                                    MaxLines = 2,
                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("SelectedItem.Now") { Converter = CatalogueConverters.RangeAndRemaining },
                                    Classes = { "caption" },
                                },
                                new ProgressBar
                                {
                                    Height = 3,
                                    MinHeight = 3,
                                    Maximum = 1,
                                    Margin = new Thickness(0, 2, 0, 2),
                                    [!RangeBase.ValueProperty] = new Binding("SelectedItem.Now") { Converter = CatalogueConverters.Progress },
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("SelectedItem.NowSynopsis"),
                                    Classes = { "body" },
                                    FontSize = 13,
                                    LineHeight = 19,
                                    TextWrapping = TextWrapping.Wrap,
                                    MaxLines = 6,
                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                },
                            }
                        },
                        new StackPanel
                        {
                            Spacing = 4,
                            [!Visual.IsVisibleProperty] = new Binding("SelectedItem.Now") { Converter = ObjectConverters.IsNull },
                            Children =
                            {
                                new TextBlock { Text = "NOW", Classes = { "overline" } },
                                new TextBlock { Text = "No guide information", Classes = { "muted" } },
                                new TextBlock
                                {
                                    Text = "Programme data will appear here once the guide has been loaded for this channel.",
                                    Classes = { "caption" },
                                    TextWrapping = TextWrapping.Wrap,
                                },
                            }
                        },
                        new Border
                        {
                            Classes = { "divider" },
                            [!Visual.IsVisibleProperty] = new Binding("SelectedItem.Next") { Converter = ObjectConverters.IsNotNull },
                        },
                        new StackPanel
                        {
                            Spacing = 5,
                            [!Visual.IsVisibleProperty] = new Binding("SelectedItem.Next") { Converter = ObjectConverters.IsNotNull },
                            Children =
                            {
                                new TextBlock { Text = "NEXT", Classes = { "overline" } },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("SelectedItem.Next.Title"),
                                    FontSize = 14,
                                    FontWeight = FontWeight.SemiBold,
                                    TextWrapping = TextWrapping.Wrap,
                                    MaxLines = 2,
                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("SelectedItem.Next") { Converter = CatalogueConverters.Range },
                                    Classes = { "caption" },
                                },
                            }
                        },
                        new StackPanel
                        {
                            Spacing = 8,
                            Margin = new Thickness(0, 6, 0, 0),
                            Children =
                            {
                                new Button
                                {
                                    // Watch and Favourite pass SelectedItem as the command
                                    // parameter, so the command receives the previewed item rather
                                    // than reading it separately. The external-player button sends
                                    // no parameter and is shown only while CanOpenExternal is
                                    // true.
                                    Classes = { "primary" },
                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                    HorizontalContentAlignment = HorizontalAlignment.Center,
                                    [!Button.CommandProperty] = new Binding("PlayCommand"),
                                    [!Button.CommandParameterProperty] = new Binding("SelectedItem"),
                                    Content = new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 8,
                                        Children =
                                        {
                                            new PathIcon { Data = FindAppResource("IconPlay") as Geometry },
                                            new TextBlock
                                            {
                                                Text = "Watch",
                                                Foreground = FindAppResource("TextOnAccentBrush") as IBrush,
                                                FontWeight = FontWeight.SemiBold,
                                            },
                                        }
                                    }
                                },
                                new Button
                                {
                                    Classes = { "subtle" },
                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                    HorizontalContentAlignment = HorizontalAlignment.Center,
                                    [!Button.CommandProperty] = new Binding("FavouriteCommand"),
                                    [!Button.CommandParameterProperty] = new Binding("SelectedItem"),
                                    Content = new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 8,
                                        Children =
                                        {
                                            new PathIcon
                                            {
                                                // The filled star and the outline star bind to
                                                // SelectedItem.IsFavourite and to its negation with
                                                // the "!" path prefix. A true value shows only the
                                                // accent-coloured filled star, and false shows only
                                                // the outline.
                                                Data = FindAppResource("IconStar") as Geometry,
                                                Foreground = FindAppResource("AccentBrush") as IBrush,
                                                [!Visual.IsVisibleProperty] = new Binding("SelectedItem.IsFavourite"),
                                            },
                                            new PathIcon
                                            {
                                                Data = FindAppResource("IconStarOutline") as Geometry,
                                                [!Visual.IsVisibleProperty] = new Binding("!SelectedItem.IsFavourite"),
                                            },
                                            new TextBlock { Text = "Favourite" },
                                        }
                                    }
                                },
                                new Button
                                {
                                    Classes = { "ghost" },
                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                    HorizontalContentAlignment = HorizontalAlignment.Center,
                                    [!Button.CommandProperty] = new Binding("OpenExternalCommand"),
                                    [!Visual.IsVisibleProperty] = new Binding("CanOpenExternal"),
                                    Content = new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 8,
                                        Children =
                                        {
                                            new PathIcon { Data = FindAppResource("IconExternal") as Geometry },
                                            new TextBlock { Text = "Open in external player" },
                                        }
                                    }
                                },
                            }
                        },
                    }
                }
            }
        };

        // The outer columns are Auto, *, Auto. The rail has no column set, so it takes column 0;
        // main and detail are placed in columns 1 and 2. When the detail border is hidden, its
        // Auto column shrinks to zero width and main widens.
        view.Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children =
            {
                new CatalogueRailView(),
                main,
                detail,
            }
        };

        // Setting Name in code does not register a control anywhere, so a new scope is created for
        // this view.
        var nameScope = new NameScope();
        // Both lists are registered under the same strings as their Name properties, so a name
        // lookup on the view resolves to these instances.
        nameScope.Register("ChannelList", channelList);
        nameScope.Register("TileList", tileList);
        // The scope is attached to the view itself, making it the scope that name lookups inside
        // this tree use.
        NameScope.SetNameScope(view, nameScope);
        // Complete marks the scope as fully populated once both registrations are done.
        nameScope.Complete();
    }
}
