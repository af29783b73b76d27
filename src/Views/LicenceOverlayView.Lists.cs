/*
 * Builds, in code, the items panels and per-item controls for the overlay's device list and plan
 * cards. Each item control binds its text to properties of its own data context, the list item.
 * Device rows are buttons that reach past the item to the enclosing UserControl's data context for
 * their command and pass the item itself as the parameter. Device rows read brushes through this
 * view's resources, so they need an instance; plan cards use only style classes and are static.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Cyvofen.Windows.Views;

public partial class LicenceOverlayView : UserControl
{
    // Items panel for the device list.
    private static Panel BuildDeviceListPanel()
    {
        return new StackPanel { Spacing = 8 };
    }

    // One device row: name and detail on the left, the replace action on the right.
    private Control BuildDeviceItem()
    {
        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var detail = new TextBlock();
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Classes.Add("caption");

        var labels = new StackPanel { Spacing = 2 };
        labels.Children.Add(name);
        labels.Children.Add(detail);

        // The `as` casts give null when a resource isn't an IBrush, leaving that property unset.
        var action = new TextBlock
        {
            Text = "Remove and use this device",
            Foreground = this.FindResource("DangerBrush") as IBrush,
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Labels stay in the default column 0, the star column, so a long name is trimmed with an
        // ellipsis while the action keeps its Auto width.
        Grid.SetColumn(action, 1);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(labels);
        grid.Children.Add(action);

        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(16, 12, 16, 12),
            Background = this.FindResource("Surface1Brush") as IBrush,
            BorderBrush = this.FindResource("StrokeBrush") as IBrush,
            BorderThickness = new Thickness(1),
            Content = grid,
        };
        button.Classes.Add("card");
        // The button's own DataContext is the device item, so the path climbs to the nearest
        // UserControl ancestor; the TypeResolver maps the `UserControl` name in the path to that
        // type.
        button.Bind(Button.CommandProperty, new Binding("$parent[UserControl].DataContext.ChooseDeviceCommand") { TypeResolver = (_, _) => typeof(UserControl) });
        // A path-less Binding yields the DataContext itself, so the command receives the clicked
        // device item.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    // Items panel for the plan cards: all plans in a single row.
    private static Panel BuildPlanListPanel()
    {
        // UniformGrid gives each card an equal share of the width; with one row, every plan
        // becomes a column.
        return new UniformGrid { Rows = 1 };
    }

    // One plan card: name with optional badge, price and billing period.
    private static Control BuildPlanItem()
    {
        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Classes.Add("h3");

        var badgeText = new TextBlock();
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));

        var badge = new Border { Child = badgeText };
        badge.Classes.Add("badge");
        badge.Classes.Add("badge-accent");
        // The badge is hidden when HasBadge is false.
        badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 10),
        };
        header.Children.Add(name);
        header.Children.Add(badge);

        var price = new TextBlock
        {
            FontSize = 34,
            FontWeight = FontWeight.Bold,
            LetterSpacing = -0.8,
        };
        price.Bind(TextBlock.TextProperty, new Binding("Price"));
        Grid.SetRow(price, 1);

        var period = new TextBlock { Margin = new Thickness(0, 2, 0, 0) };
        period.Bind(TextBlock.TextProperty, new Binding("Period"));
        period.Classes.Add("caption");
        Grid.SetRow(period, 2);

        // The trailing star row takes any extra height, for example from MinHeight 150, so the
        // content stays at the top of the card.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*") };
        grid.Children.Add(header);
        grid.Children.Add(price);
        grid.Children.Add(period);

        var card = new Border
        {
            Margin = new Thickness(6),
            Padding = new Thickness(22, 24, 22, 24),
            MinHeight = 150,
            Child = grid,
        };
        card.Classes.Add("surface");
        return card;
    }
}
