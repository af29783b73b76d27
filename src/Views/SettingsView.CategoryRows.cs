/*
 * Builds in code the row templates for a settings list: a reorder row with a drag icon, name,
 * count and three move buttons, and a visibility row with name, count text and a switch. Each
 * row's text and switch bind to the row's own data item. The move buttons instead take their
 * commands from the enclosing UserControl's DataContext and pass the row item as the parameter.
 * Icons and brushes are looked up as resources from this view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Cyvofen.Windows.Views;

public partial class SettingsView : UserControl
{
    private Grid BuildOrderRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto"),
            Height = 48.0,
            Margin = new Thickness(12.0, 0.0, 8.0, 0.0)
        };

        // The as casts give null when a resource key is absent or holds another type, leaving the
        // icon empty or unbrushed instead of throwing.
        var dragIcon = new PathIcon
        {
            Data = this.FindResource("IconDrag") as Geometry,
            Foreground = this.FindResource("TextTertiaryBrush") as IBrush,
            Margin = new Thickness(0.0, 0.0, 12.0, 0.0)
        };
        grid.Children.Add(dragIcon);

        var nameText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameText, 1);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(nameText);

        var countText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12.0, 0.0, 12.0, 0.0)
        };
        Grid.SetColumn(countText, 2);
        // N0 adds group separators and drops decimals, so 12345 shows as 12,345 under an English
        // culture.
        countText.Bind(TextBlock.TextProperty, new Binding("ItemCount") { StringFormat = "{0:N0}" });
        countText.Classes.Add("caption");
        countText.Classes.Add("mono");
        grid.Children.Add(countText);

        // Columns 3 to 5 are the trailing Auto columns, so the buttons keep their natural width
        // while the name column absorbs any shrinking.
        grid.Children.Add(CreateMoveButton(3, "Move to top", "MoveTopCommand", "IconTop"));
        grid.Children.Add(CreateMoveButton(4, "Move up", "MoveUpCommand", "IconChevronUp"));
        grid.Children.Add(CreateMoveButton(5, "Move down", "MoveDownCommand", "IconChevronDown"));

        return grid;
    }

    private Button CreateMoveButton(int column, string tip, string commandName, string iconKey)
    {
        var button = new Button();
        Grid.SetColumn(button, column);
        button.Classes.Add("icon-sm");
        ToolTip.SetTip(button, tip);
        // The row's DataContext is the item itself, so the command path is resolved on the nearest
        // UserControl ancestor's DataContext instead; a command name that is missing there leaves
        // the button without a command.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // A path-less binding passes the row's whole DataContext, telling the shared command which
        // item to move.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Content = new PathIcon
        {
            Data = this.FindResource(iconKey) as Geometry
        };
        return button;
    }

    private Grid BuildVisibilityRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Height = 48.0,
            Margin = new Thickness(20.0, 0.0, 12.0, 0.0)
        };

        var nameText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(nameText);

        var countText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12.0, 0.0, 16.0, 0.0)
        };
        Grid.SetColumn(countText, 1);
        countText.Bind(TextBlock.TextProperty, new Binding("CountText"));
        countText.Classes.Add("caption");
        grid.Children.Add(countText);

        // Empty On and Off content hides the switch's text labels, leaving only the toggle.
        var visibleSwitch = new ToggleSwitch
        {
            OnContent = "",
            OffContent = "",
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(visibleSwitch, 2);
        // TwoWay writes each flip back to the item's IsVisible as well as reflecting changes from
        // it.
        visibleSwitch.Bind(ToggleSwitch.IsCheckedProperty, new Binding("IsVisible") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(visibleSwitch, "Visible");
        grid.Children.Add(visibleSwitch);

        return grid;
    }

    private static StackPanel BuildItemsPanel()
    {
        return new StackPanel { Spacing = 24.0 };
    }
}
