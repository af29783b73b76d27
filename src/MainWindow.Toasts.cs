/*
 * Builds a toast's visual tree in code instead of XAML, for use as the template of one entry in a
 * notification stack. Each toast is bound to its data item: Message supplies the text, and the
 * IsSuccess, IsInfo, IsWarning and IsError flags each show one state icon. Glyphs and brushes are
 * looked up by resource key, so they follow the current resources. The dismiss button calls
 * DismissToastCommand on the enclosing window's DataContext and passes the toast's own item as the
 * parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Cyvofen.Windows;

public partial class MainWindow : Window
{
    // One toast in the notification stack: state icon, message text and a dismiss button.
    private static Control BuildToastView()
    {
        // All four state icons share this one 20x20 cell and overlap, so each icon is shown or
        // hidden only by its own bound flag.
        var stateIcons = new Panel
        {
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0)
        };
        stateIcons.Children.Add(CreateStateIcon("IconCheck", "SuccessBrush", "IsSuccess"));
        stateIcons.Children.Add(CreateStateIcon("IconInfo", "AccentBrush", "IsInfo"));
        stateIcons.Children.Add(CreateStateIcon("IconWarning", "WarningBrush", "IsWarning"));
        // The error state reuses the warning glyph and differs only by its danger brush.
        stateIcons.Children.Add(CreateStateIcon("IconWarning", "DangerBrush", "IsError"));

        var message = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(12, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            LineHeight = 19
        };
        Grid.SetColumn(message, 1);
        message.Bind(TextBlock.TextProperty, new Binding("Message"));

        var closeIcon = new PathIcon { Width = 12, Height = 12 };
        // The resource observable updates the glyph whenever the IconClose resource changes, which
        // a one-time lookup would not do.
        closeIcon.Bind(PathIcon.DataProperty, closeIcon.GetResourceObservable("IconClose"));

        var dismiss = new Button
        {
            Width = 24,
            Height = 24,
            VerticalAlignment = VerticalAlignment.Top,
            Content = closeIcon
        };
        dismiss.Classes.Add("icon-sm");
        Grid.SetColumn(dismiss, 2);
        // The toast's DataContext is its own item, so the command is found by walking up to the
        // Window and reading its DataContext.
        dismiss.Bind(Button.CommandProperty, new Binding("DataContext.DismissToastCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        // An empty binding passes the toast's current DataContext, so the command knows which
        // toast to remove.
        dismiss.Bind(Button.CommandParameterProperty, new Binding());

        // The icon and button columns size to their content, and the message takes the remaining
        // width, where it wraps.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.Children.Add(stateIcons);
        grid.Children.Add(message);
        grid.Children.Add(dismiss);

        var toast = new Border
        {
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(12),
            Child = grid
        };
        toast.Classes.Add("glass");
        return toast;
    }

    // An 18x18 icon that is only visible while the toast is in the given state.
    private static PathIcon CreateStateIcon(string iconKey, string brushKey, string visibleWhen)
    {
        var icon = new PathIcon { Width = 18, Height = 18 };
        icon.Bind(PathIcon.DataProperty, icon.GetResourceObservable(iconKey));
        icon.Bind(PathIcon.ForegroundProperty, icon.GetResourceObservable(brushKey));
        icon.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
        return icon;
    }
}
