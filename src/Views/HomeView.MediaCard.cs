/*
 * Builds a horizontal media shelf and its clickable cards entirely in code. The two template
 * factories fit an items control's panel and item template. Each card binds to its item's
 * ArtworkUrl, Title, KindTitle and Item, and sends clicks to OpenMediaCommand on the enclosing
 * user control's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Cyvofen.Windows.Views;

public partial class HomeView : UserControl
{
    private static ITemplate<Panel?> CreateShelfPanel() =>
        new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16
        });

    private static IDataTemplate CreateMediaCardTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildMediaCard());

    private static Control BuildMediaCard()
    {
        var card = new Button { Width = 150 };
        card.Classes.Add("card");
        // The card's own data context is the item, so the command is looked up on the nearest
        // UserControl ancestor instead.
        card.Bind(Button.CommandProperty, new Binding("DataContext.OpenMediaCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        card.Bind(Button.CommandParameterProperty, new Binding("Item"));

        var artwork = new ArtworkView
        {
            DecodeWidth = 240,
            FallbackFontSize = 30
        };
        artwork.Bind(ArtworkView.UrlProperty, new Binding("ArtworkUrl"));
        artwork.Bind(ArtworkView.FallbackProperty, new Binding("Title"));

        // ClipToBounds together with CornerRadius crops the artwork to the rounded frame.
        var artworkFrame = new Border
        {
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
            Height = 225,
            BorderThickness = new Thickness(1),
            Child = artwork
        };
        // Resource observables keep both brushes current if the resources change after the card is
        // built.
        artworkFrame.Bind(Border.BackgroundProperty, artworkFrame.GetResourceObservable("Surface2Brush"));
        artworkFrame.Bind(Border.BorderBrushProperty, artworkFrame.GetResourceObservable("StrokeBrush"));

        var title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var kind = new TextBlock();
        kind.Bind(TextBlock.TextProperty, new Binding("KindTitle"));
        kind.Classes.Add("caption");

        var captions = new StackPanel
        {
            Spacing = 1,
            Margin = new Thickness(2, 0, 2, 0)
        };
        captions.Children.Add(title);
        captions.Children.Add(kind);

        var content = new StackPanel { Spacing = 9 };
        content.Children.Add(artworkFrame);
        content.Children.Add(captions);

        card.Content = content;
        return card;
    }
}
