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

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (_scroller is not { } scroller || DataContext is not CatalogueViewModel vm) return;
        var width = scroller.Viewport.Width - Padding.Left - Padding.Right;
        if (width > 0 && Math.Abs(width - _width) >= 1)
        {
            _width = width;
            Dispatcher.UIThread.Post(() => vm.SetGridViewport(width));
        }
        if (scroller.Offset.Y + scroller.Viewport.Height * 2 >= scroller.Extent.Height && vm.LoadMoreCommand.CanExecute(null))
            vm.LoadMoreCommand.Execute(null);
    }
}
