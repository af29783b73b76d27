using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Cyvofen.Windows.ViewModels;

namespace Cyvofen.Windows.Views;

// The list of a catalogue page: tells the page the width its grid rows have and asks for the next page near the end.
public sealed class CatalogueListBox : ListBox
{
    protected override Type StyleKeyOverride => typeof(ListBox);

    private ScrollViewer? _scroller;
    private double _width;

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        if (_scroller is not null) _scroller.ScrollChanged -= OnScrollChanged;
        _scroller = e.NameScope.Find<ScrollViewer>("PART_ScrollViewer");
        if (_scroller is not null) _scroller.ScrollChanged += OnScrollChanged;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        _width = 0;
        Dispatcher.UIThread.Post(ReportWidth);
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        Dispatcher.UIThread.Post(ReportWidth);
        if (_scroller is { } scroller && DataContext is CatalogueViewModel vm
            && scroller.Offset.Y + scroller.Viewport.Height * 2 >= scroller.Extent.Height && vm.LoadMoreCommand.CanExecute(null))
            vm.LoadMoreCommand.Execute(null);
    }

    // Only a list of grid rows has a width to report.
    private void ReportWidth()
    {
        if (_scroller is not { } scroller || DataContext is not CatalogueViewModel vm || ItemsSource != vm.GridRows) return;
        var width = scroller.Viewport.Width - Padding.Left - Padding.Right;
        if (width <= 0 || Math.Abs(width - _width) < 1) return;
        _width = width;
        vm.SetGridViewport(width);
    }
}
