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
    private                        double _lastExpandedWidth = 210;
    private bool _isClosed;
    private readonly MainWindowViewModel _vm;

    // Sidebar navigation entry: icon plus label, label hidden while collapsed
    private static readonly IDataTemplate NavItemTemplate = new FuncDataTemplate<object>((item, scope) =>
    {
        var button = new ToggleButton();
        button.Classes.Add("nav");
        button.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        button.Bind(Button.CommandProperty, new Binding("$parent[Window].DataContext.NavigateCommand"));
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
        label.Bind(IsVisibleProperty, new Binding("$parent[Window].DataContext.IsSidebarExpanded"));
        content.Children.Add(label);

        button.Content = content;
        return button;
    });

    // Panel that stacks the sidebar navigation entries
    private static readonly ITemplate<Panel?> NavItemsPanelTemplate = new FuncTemplate<Panel?>(() =>
    {
        var panel = new StackPanel();
        panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
        return panel;
    });

    public MainWindow()
    {
        _vm = new MainWindowViewModel();
        DataContext = _vm;
        _lastExpandedWidth = _vm.SidebarWidth;

        this.InitializeComponent();
    }

    // Collapse / expand sidebar
    private void ToggleSidebar_Click(object? sender, RoutedEventArgs e)
    {
        _vm.IsSidebarExpanded = !_vm.IsSidebarExpanded;
    }
}
