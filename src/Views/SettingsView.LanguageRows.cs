/*
 * Builds, in code, one row of a per-category language list for the settings view. Name, codes and
 * counts are stacked on the left, followed by an "Only this" button, three reorder icon buttons
 * and a visibility switch. Text and the switch bind to the row's own data context (Name, Codes,
 * Counts, IsVisible). Every button's command is read from the enclosing UserControl's
 * CategoryLanguages object and receives the row item as its parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Cyvofen.Windows.Views;

public partial class SettingsView : UserControl
{
    private Control BuildCategoryLanguageRow()
    {
        // Column 0 is star-sized so the text stack takes the leftover width, while columns 1 to 5
        // hold the buttons and the switch at their natural width.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto,Auto"),
            Height = 64,
            Margin = new Thickness(20, 0, 12, 0)
        };

        var info = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 3
        };

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 14
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        header.Children.Add(name);

        var codes = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        codes.Bind(TextBlock.TextProperty, new Binding("Codes"));
        codes.Classes.Add("caption");
        codes.Classes.Add("mono");
        header.Children.Add(codes);

        info.Children.Add(header);

        var counts = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        counts.Bind(TextBlock.TextProperty, new Binding("Counts"));
        counts.Classes.Add("caption");
        info.Children.Add(counts);

        // info gets no Grid.SetColumn, so it stays in column 0.
        row.Children.Add(info);

        var onlyThis = new Button
        {
            Content = "Only this",
            FontSize = 12,
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(onlyThis, 1);
        onlyThis.Classes.Add("ghost");
        BindLanguageCommand(onlyThis, "OnlyThisCommand");
        ToolTip.SetTip(onlyThis, "Hide every other language");
        row.Children.Add(onlyThis);

        row.Children.Add(CreateLanguageIconButton(2, "Move to top", "MoveTopCommand", "IconTop"));
        row.Children.Add(CreateLanguageIconButton(3, "Move up", "MoveUpCommand", "IconChevronUp"));
        row.Children.Add(CreateLanguageIconButton(4, "Move down", "MoveDownCommand", "IconChevronDown"));

        // Empty OnContent and OffContent keep the switch from showing on/off labels beside it.
        var visible = new ToggleSwitch
        {
            OnContent = "",
            OffContent = "",
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(visible, 5);
        // TwoWay means flipping the switch writes IsVisible back to the row item instead of only
        // displaying it.
        visible.Bind(ToggleButton.IsCheckedProperty, new Binding("IsVisible") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(visible, "Show this language");
        row.Children.Add(visible);

        return row;
    }

    /// <summary>
    /// iconKey is looked up as a resource from this view when the row is built. If it is missing or
    /// is not a Geometry, the cast yields null and the icon draws nothing.
    /// </summary>
    private Button CreateLanguageIconButton(int column, string tip, string command, string iconKey)
    {
        var button = new Button
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(button, column);
        button.Classes.Add("icon-sm");
        ToolTip.SetTip(button, tip);
        BindLanguageCommand(button, command);
        button.Content = new PathIcon
        {
            Data = this.FindResource(iconKey) as Geometry
        };
        return button;
    }

    private static void BindLanguageCommand(Button button, string command)
    {
        // The row's data context is the language item, so the path climbs to the nearest
        // UserControl and reads its DataContext. For example, "MoveUpCommand" resolves to
        // DataContext.CategoryLanguages.MoveUpCommand.
        button.Bind(Button.CommandProperty, new Binding("DataContext.CategoryLanguages." + command)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // A path-less binding passes the row's own data context, telling the shared command which
        // language to act on.
        button.Bind(Button.CommandParameterProperty, new Binding());
    }
}
