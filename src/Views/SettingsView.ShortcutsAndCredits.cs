/*
 * Builds the settings page's shortcut list and license rows in code, as Avalonia data templates
 * instead of XAML. Each static template wraps a builder that makes a new control tree for each
 * item and binds it by property name to that item. The templates nest: a section's ItemsControl
 * shows its Items with ShortcutTemplate, and each shortcut's ItemsControl shows its Keys with
 * ShortcutKeyTemplate. LicenseRowTemplate is separate from that chain.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Cyvofen.Windows.ViewModels;

namespace Cyvofen.Windows.Views;

/// <summary>
/// Flat settings checklist: sections of rows (title + optional badge).
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// The builders read these fields only when a template is built, after all static fields are
    /// set, so the order of the declarations does not matter.
    /// </summary>
    internal static readonly IDataTemplate ShortcutKeyTemplate =
        new FuncDataTemplate<SettingsShortcutKey>((_, _) => BuildShortcutKey());

    internal static readonly IDataTemplate ShortcutTemplate =
        new FuncDataTemplate<SettingsShortcut>((_, _) => BuildShortcut());

    /// <summary>
    /// Typed as object, this template and LicenseRowTemplate accept any item. Whether they work
    /// depends only on the bound names resolving on that item.
    /// </summary>
    internal static readonly IDataTemplate SectionTemplate =
        new FuncDataTemplate<object>((_, _) => BuildSection());

    internal static readonly IDataTemplate LicenseRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildLicenseRow());

    // Section: overline title above a surface listing the section's shortcuts.
    private static Control BuildSection()
    {
        var panel = new StackPanel { Spacing = 10 };

        var title = new TextBlock { Margin = new Thickness(4, 0, 0, 0) };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Classes.Add("overline");
        panel.Children.Add(title);

        // Zero padding lets the shortcut rows reach the surface edges. Each row adds its own
        // 20-pixel side margins.
        var surface = new Border { Padding = new Thickness(0) };
        surface.Classes.Add("surface");
        panel.Children.Add(surface);

        var items = new ItemsControl();
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        items.ItemTemplate = ShortcutTemplate;
        surface.Child = items;

        return panel;
    }

    // Shortcut row: action text on the left, its keys on the right.
    private static Control BuildShortcut()
    {
        // The transparent background makes the whole row respond to hit tests, not just its text.
        // With "*,Auto", the keys take their natural width and the action text fills the rest.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            MinHeight = 48,
            Margin = new Thickness(20, 0, 20, 0),
            Background = Brushes.Transparent
        };

        var action = new TextBlock();
        action.Bind(TextBlock.TextProperty, new Binding("Action"));
        action.VerticalAlignment = VerticalAlignment.Center;
        action.TextWrapping = TextWrapping.Wrap;
        // Wrapped action text keeps a 16-pixel gap from the keys. The row's MinHeight lets it grow
        // taller than 48 when the text wraps.
        action.Margin = new Thickness(0, 10, 16, 10);
        grid.Children.Add(action);

        var keys = new ItemsControl();
        grid.Children.Add(keys);
        Grid.SetColumn(keys, 1);
        keys.Bind(ItemsControl.ItemsSourceProperty, new Binding("Keys"));
        keys.VerticalAlignment = VerticalAlignment.Center;
        keys.ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        });
        keys.ItemTemplate = ShortcutKeyTemplate;

        return grid;
    }

    // Shortcut key: either a key cap or a plain caption.
    private static Control BuildShortcutKey()
    {
        // A Panel stacks the key cap and the caption in the same space. IsCap and IsText are bound
        // separately, so both can show overlapped, or neither can show.
        var panel = new Panel();

        var cap = new Border();
        panel.Children.Add(cap);
        cap.Classes.Add("keycap");
        cap.Bind(Visual.IsVisibleProperty, new Binding("IsCap"));

        var capText = new TextBlock();
        cap.Child = capText;
        capText.Bind(TextBlock.TextProperty, new Binding("Text"));

        var caption = new TextBlock();
        panel.Children.Add(caption);
        caption.Bind(TextBlock.TextProperty, new Binding("Text"));
        caption.Classes.Add("caption");
        caption.VerticalAlignment = VerticalAlignment.Center;
        caption.Bind(Visual.IsVisibleProperty, new Binding("IsText"));

        return panel;
    }

    // Row with a name and a badge showing its license.
    private static Control BuildLicenseRow()
    {
        // Unlike a shortcut row, this row has a fixed 48-pixel height. The name does not wrap, so
        // it stays on one line.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Height = 48,
            Margin = new Thickness(20, 0, 20, 0)
        };

        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(name);

        var badge = new Border();
        grid.Children.Add(badge);
        badge.Classes.Add("badge");
        // The badge sits in the Auto column and is only as wide as its license text.
        Grid.SetColumn(badge, 1);

        var license = new TextBlock();
        badge.Child = license;
        license.Bind(TextBlock.TextProperty, new Binding("License"));

        return grid;
    }
}
