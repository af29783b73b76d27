/*
 * Builds the visual trees for home-screen shelves in code: a wide "continue" card, a narrow
 * channel tile, and the horizontal panel that lays them out. Each tile builder returns a button
 * whose content binds by path to the item object that becomes its DataContext, while its command
 * is read from an ancestor's DataContext. Theme brushes and icons come from resource observables,
 * so they follow resource changes once the control is in a tree. The methods are static and each
 * call creates a fresh tree.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Cyvofen.Windows.Controls;

namespace Cyvofen.Windows.Views;

public partial class HomeView : UserControl
{
    private partial class ShelfTemplates
    {
        public static Control BuildContinueCard()
        {
            var button = new Button();
            button.Classes.Add("card");
            button.Width = 300.0;
            // The card's own DataContext is the shelf item, so the command is taken from the
            // DataContext of the nearest Window ancestor instead.
            button.Bind(Button.CommandProperty, new Binding("DataContext.PlayHomeCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            // The command receives the item's Row property, not the item itself.
            button.Bind(Button.CommandParameterProperty, new Binding("Row"));

            var content = new StackPanel();
            button.Content = content;
            content.Spacing = 10.0;

            var posterFrame = new Border();
            content.Children.Add(posterFrame);
            posterFrame.CornerRadius = new CornerRadius(12.0, 12.0, 12.0, 12.0);
            // Clipping trims the poster and its overlays to the 12-pixel rounded corners.
            posterFrame.ClipToBounds = true;
            posterFrame.Height = 169.0;
            posterFrame.Bind(Border.BackgroundProperty, posterFrame.GetResourceObservable("Surface2Brush"));
            posterFrame.Bind(Border.BorderBrushProperty, posterFrame.GetResourceObservable("StrokeBrush"));
            posterFrame.BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0);

            // A Panel stacks its children in the order they are added, so the poster sits at the
            // bottom, then the shade, the play hint, and the progress bar on top.
            var layers = new Panel();
            posterFrame.Child = layers;

            var poster = new ArtworkView();
            layers.Children.Add(poster);
            poster.Bind(ArtworkView.UrlProperty, new Binding("PosterUrl"));
            // When PosterUrl yields no image, the view falls back to the item's Title.
            poster.Bind(ArtworkView.FallbackProperty, new Binding("Title"));
            poster.DecodeWidth = 460;
            poster.FallbackFontSize = 34.0;

            var shade = new Border();
            layers.Children.Add(shade);
            shade.Bind(Border.BackgroundProperty, shade.GetResourceObservable("PosterShadeBrush"));

            var playHint = new Border();
            layers.Children.Add(playHint);
            playHint.Classes.Add("playhint");
            playHint.Width = 52.0;
            playHint.Height = 52.0;
            playHint.CornerRadius = new CornerRadius(26.0, 26.0, 26.0, 26.0);
            // The colour is ARGB, so the leading 0xCC byte is alpha and leaves the circle partly
            // see-through over the poster.
            playHint.Background = new ImmutableSolidColorBrush(0xCC05080F);
            playHint.Bind(Border.BorderBrushProperty, playHint.GetResourceObservable("StrokeStrongBrush"));
            playHint.BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0);
            playHint.HorizontalAlignment = HorizontalAlignment.Center;
            playHint.VerticalAlignment = VerticalAlignment.Center;

            var playIcon = new PathIcon();
            playHint.Child = playIcon;
            playIcon.Bind(PathIcon.DataProperty, playIcon.GetResourceObservable("IconPlay"));
            playIcon.Width = 22.0;
            playIcon.Height = 22.0;
            playIcon.Bind(PathIcon.ForegroundProperty, playIcon.GetResourceObservable("TextPrimaryBrush"));
            playIcon.Margin = new Thickness(3.0, 0.0, 0.0, 0.0);

            var progressBar = new ProgressBar();
            layers.Children.Add(progressBar);
            progressBar.Classes.Add("thin");
            progressBar.Bind(ProgressBar.ValueProperty, new Binding("Progress"));
            // With a maximum of 1.0, Progress is read as a fraction: a value of 0.25 fills a
            // quarter of the bar.
            progressBar.Maximum = 1.0;
            progressBar.VerticalAlignment = VerticalAlignment.Bottom;
            // Items whose HasProgress is false show no bar at all.
            progressBar.Bind(Visual.IsVisibleProperty, new Binding("HasProgress"));

            var textPanel = new StackPanel();
            content.Children.Add(textPanel);
            textPanel.Spacing = 2.0;
            textPanel.Margin = new Thickness(2.0, 0.0, 2.0, 0.0);

            var titleText = new TextBlock();
            textPanel.Children.Add(titleText);
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.FontSize = 14.0;
            titleText.FontWeight = FontWeight.SemiBold;
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;

            var metaText = new TextBlock();
            textPanel.Children.Add(metaText);
            metaText.Bind(TextBlock.TextProperty, new Binding("Meta"));
            metaText.Classes.Add("caption");
            metaText.TextTrimming = TextTrimming.CharacterEllipsis;

            return button;
        }

        /// <summary>
        /// Returns a new StackPanel for each call, so every shelf gets its own instance.
        /// </summary>
        public static Panel BuildShelfPanel()
        {
            var panel = new StackPanel();
            // Setting these at Template priority rather than as local values lets local values and
            // style triggers still override the orientation and spacing.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 16.0, BindingPriority.Template);
            return panel;
        }

        public static Control BuildChannelTile()
        {
            var button = new Button();
            button.Classes.Add("card");
            button.Width = 150.0;
            // Unlike the continue card, this command comes from the nearest UserControl ancestor's
            // DataContext, not the Window's.
            button.Bind(Button.CommandProperty, new Binding("DataContext.PlayChannelCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // The command receives the item's Item property as its parameter.
            button.Bind(Button.CommandParameterProperty, new Binding("Item"));

            var content = new StackPanel();
            button.Content = content;
            content.Spacing = 10.0;

            var tile = new Border();
            content.Children.Add(tile);
            tile.Classes.Add("chtile");
            tile.Height = 100.0;

            var artwork = new ArtworkView();
            tile.Child = artwork;
            artwork.Bind(ArtworkView.UrlProperty, new Binding("ArtworkUrl"));
            // Uniform stretch keeps the artwork's aspect ratio and shows all of it inside the
            // tile.
            artwork.Stretch = Stretch.Uniform;
            // The 18-pixel padding insets the artwork from every edge of the 100-pixel-high tile,
            // leaving the Surface2Brush background visible around it.
            artwork.Padding = new Thickness(18.0, 18.0, 18.0, 18.0);
            artwork.Bind(Border.BackgroundProperty, artwork.GetResourceObservable("Surface2Brush"));
            artwork.Bind(ArtworkView.FallbackProperty, new Binding("Title"));
            artwork.DecodeWidth = 240;

            var titleText = new TextBlock();
            content.Children.Add(titleText);
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.FontSize = 13.0;
            titleText.FontWeight = FontWeight.Medium;
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;
            // The 2-pixel side margin matches the text inset used on the continue card.
            titleText.Margin = new Thickness(2.0, 0.0, 2.0, 0.0);

            return button;
        }
    }
}
