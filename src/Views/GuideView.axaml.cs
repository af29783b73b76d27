/*
 * Keeps the guide's three scrollers in step and scrolls to the current time when the view model
 * asks. The Timeline drives: the ruler follows its horizontal offset and the channel column its
 * vertical one. Scrolling the channel column moves the Timeline back. Nearing the bottom asks the
 * view model for more rows. Handlers move with the DataContext, so only the current
 * `GuideViewModel` is listened to.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.ViewModels;

namespace Cyvofen.Windows.Views;

public partial class GuideView : UserControl
{
    private GuideViewModel? _viewModel;

    public GuideView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Unhooking the old view model first keeps a replaced one from scrolling this view.
            if (_viewModel is not null)
            {
                _viewModel.JumpToNowRequested -= OnJumpToNow;
                _viewModel.PropertyChanged -= OnViewModelChanged;
            }
            _viewModel = DataContext as GuideViewModel;
            if (_viewModel is not null)
            {
                _viewModel.JumpToNowRequested += OnJumpToNow;
                _viewModel.PropertyChanged += OnViewModelChanged;
            }
        };
        // The timeline scrolls both ways; the time ruler follows it across, the channel column down.
        Timeline.ScrollChanged += (_, _) =>
        {
            Ruler.Offset = new Vector(Timeline.Offset.X, 0);
            ChannelScroller.Offset = new Vector(0, Timeline.Offset.Y);
            // Fires within 128 pixels of the end, possibly on every scroll event there. The
            // returned task is discarded.
            if (Timeline.Extent.Height > 0 && Timeline.Offset.Y + Timeline.Viewport.Height >= Timeline.Extent.Height - 128)
                _ = _viewModel?.LoadMoreAsync();
        };
        ChannelScroller.ScrollChanged += (_, _) => Timeline.Offset = new Vector(Timeline.Offset.X, ChannelScroller.Offset.Y);
    }

    private void OnBlockClick(object? sender, RoutedEventArgs e)
    {
        // The button's `Tag` carries the channel and its `DataContext` the block.
        if (sender is Button { DataContext: GuideBlock block, Tag: GuideChannel channel })
            _viewModel?.ShowProgramme(channel, block.Programme);
    }

    // A new day, filter or search starts at the top, with the current time in view on today.
    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(GuideViewModel.ResetToken)) ScrollToNow(top: true);
    }

    private void OnJumpToNow(object? sender, EventArgs e) => ScrollToNow(top: false);

    private void ScrollToNow(bool top)
    {
        if (_viewModel is null) return;
        // On the current day, about 30 minutes of guide is left before now, clamped at 0. For
        // example, at 4 px per minute with now at 1000 px, x is 880. Other days start at the left
        // edge.
        var x = _viewModel.IsCurrentDay ? Math.Max(0, _viewModel.CurrentTimeLeft - GuideViewModel.PixelsPerMinute * 30) : 0;
        // A jump keeps the vertical position; a reset also returns to the top.
        Timeline.Offset = new Vector(x, top ? 0 : Timeline.Offset.Y);
    }
}
