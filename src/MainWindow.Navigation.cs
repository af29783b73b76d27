/*
 * Builds the sidebar navigation entries in code. Each entry is a toggle button that takes its
 * checked state, command parameter, icon, label and tooltip from its own item. Its command and the
 * label's visibility come from the window's DataContext instead. The panel template stacks the
 * entries.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Cyvofen.Windows.ViewModels;

namespace Cyvofen.Windows;

public partial class MainWindow : Window
{
    // Sidebar navigation entry: icon plus label, label hidden while collapsed
    private static readonly IDataTemplate NavItemTemplate = new FuncDataTemplate<object>((item, scope) =>
    {
        var button = new ToggleButton();
        button.Classes.Add("nav");
        button.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        // The command comes from the enclosing Window's DataContext, not from the item. The
        // TypeResolver maps the type name in the $parent[Window] path to Window.
        button.Bind(Button.CommandProperty, new Binding("$parent[Window].DataContext.NavigateCommand") { TypeResolver = (_, _) => typeof(Window) });
        button.Bind(Button.CommandParameterProperty, new Binding("Key"));
        button.Bind(ToolTip.TipProperty, new Binding("Label"));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 13
        };

        var icon = new PathIcon
        {
            Width = 19,
            Height = 19
        };
        icon.Bind(PathIcon.DataProperty, new Binding("Icon"));
        content.Children.Add(icon);

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // While the sidebar is collapsed, the label is hidden and only the icon shows. The tooltip
        // bound above still shows the label text on hover.
        label.Bind(IsVisibleProperty, new Binding("$parent[Window].DataContext.IsSidebarExpanded") { TypeResolver = (_, _) => typeof(Window) });
        content.Children.Add(label);

        button.Content = content;
        return button;
    });

    // Panel that stacks the sidebar navigation entries
    private static readonly ITemplate<Panel?> NavItemsPanelTemplate = new FuncTemplate<Panel?>(() =>
    {
        var panel = new StackPanel();
        // Template priority sits below a local value, so a Spacing set directly on the panel
        // overrides this default of 8.
        panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
        return panel;
    });
}
