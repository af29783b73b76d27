/*
 * Builds the visual parts of a settings page in code. A shared control template lays out each
 * SettingsRow as a wrapping title and caption on the left, with the row's own content on the
 * right. A data template factory shows action items as an icon beside a label, both bound by
 * property name. Both item parts are coloured with a secondary text brush, looked up first in this
 * view's resources and then in the application's.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Cyvofen.Core;
using Cyvofen.Platform;
using Cyvofen.Windows.ViewModels;

namespace Cyvofen.Windows.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Static, so every SettingsRow shares one template, but the factory still runs for each row
    /// and gives it its own controls.
    /// </summary>
    private static readonly FuncControlTemplate<SettingsRow> SettingsRowTemplate = new((_, _) =>
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            MinHeight = 68,
            Margin = new Thickness(20, 12, 20, 12)
        };

        var textPanel = new StackPanel
        {
            Spacing = 3,
            Margin = new Thickness(0, 0, 28, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(textPanel);

        var title = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        title.Bind(TextBlock.TextProperty, new TemplateBinding(SettingsRow.TitleProperty));
        textPanel.Children.Add(title);

        var description = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 17
        };
        description.Classes.Add("caption");
        description.Bind(TextBlock.TextProperty, new TemplateBinding(SettingsRow.DescriptionProperty));
        textPanel.Children.Add(description);

        var presenter = new ContentPresenter
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(presenter, 1);
        // The content and its template are both passed through, so a row can hold a plain control
        // or data shown through a template.
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        grid.Children.Add(presenter);

        return grid;
    });

    /// <summary>
    /// This is an instance method because the brush lookup starts from this view's resources.
    /// </summary>
    private FuncDataTemplate<object> CreateActionItemTemplate() => new FuncDataTemplate<object>((_, _) =>
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Margin = new Thickness(12, 0, 12, 0),
            Height = 40
        };

        var icon = new PathIcon
        {
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = FindSecondaryTextBrush()
        };
        // The item type is object, so these bindings are resolved by name at runtime against each
        // item's data context.
        icon.Bind(PathIcon.DataProperty, new Binding("Icon"));
        panel.Children.Add(icon);

        var label = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = FindSecondaryTextBrush()
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        panel.Children.Add(label);

        return panel;
    });

    /// <summary>
    /// Returns null when neither lookup finds the key, when there is no current application, or
    /// when the resource is not a brush.
    /// </summary>
    private IBrush? FindSecondaryTextBrush() =>
        (this.TryFindResource("TextSecondaryBrush", out var brush)
            ? brush
            : Application.Current?.FindResource("TextSecondaryBrush")) as IBrush;
}
