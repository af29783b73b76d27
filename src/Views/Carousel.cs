/*
 * Horizontal carousel control that shows its content in a templated scroll viewer, with previous
 * and next buttons that page it sideways using an eased animation. OnApplyTemplate finds the
 * PART_Scroll, PART_Previous and PART_Next template parts and hooks their events. Each scroll
 * change refreshes the buttons' visibility and enabled state. A click sets a clamped target
 * offset, and one shared dispatcher timer moves the offset toward that target on each tick until
 * it arrives.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Cyvofen.Windows.Views;

public sealed class Carousel : ContentControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<Carousel, string?>(nameof(Title));

    public static readonly StyledProperty<object?> HeaderActionProperty =
        AvaloniaProperty.Register<Carousel, object?>(nameof(HeaderAction));

    private ScrollViewer? _scroll;
    private Button? _previous;
    private Button? _next;
    private DispatcherTimer? _timer;
    private double _target;

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public object? HeaderAction
    {
        get => GetValue(HeaderActionProperty);
        set => SetValue(HeaderActionProperty, value);
    }

    protected override Type StyleKeyOverride => typeof(Carousel);

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // Handlers are removed from the previous template's parts before new ones are looked up,
        // so a re-applied template leaves no old parts calling into this control.
        if (_scroll is not null)
        {
            _scroll.ScrollChanged -= OnScrollChanged;
        }
        if (_previous is not null)
        {
            _previous.Click -= OnPrevious;
        }
        if (_next is not null)
        {
            _next.Click -= OnNext;
        }
        _scroll = e.NameScope.Find<ScrollViewer>("PART_Scroll");
        _previous = e.NameScope.Find<Button>("PART_Previous");
        _next = e.NameScope.Find<Button>("PART_Next");
        if (_scroll is not null)
        {
            _scroll.ScrollChanged += OnScrollChanged;
        }
        if (_previous is not null)
        {
            _previous.Click += OnPrevious;
        }
        if (_next is not null)
        {
            _next.Click += OnNext;
        }
        UpdateButtons();
    }

    private void OnPrevious(object? sender, RoutedEventArgs e)
    {
        ScrollBy(-1);
    }

    private void OnNext(object? sender, RoutedEventArgs e)
    {
        ScrollBy(1);
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        if (_scroll is null)
        {
            return;
        }
        // The largest reachable offset: an extent of 1200 with a viewport of 800 gives 400, and 0
        // when the content fits.
        var maximum = Math.Max(0, _scroll.Extent.Width - _scroll.Viewport.Width);
        var overflows = maximum > 1;
        if (_previous is not null)
        {
            _previous.IsVisible = overflows;
            // A one-pixel margin lets the buttons disable at either end even when the offset is
            // fractional.
            _previous.IsEnabled = _scroll.Offset.X > 1;
        }
        if (_next is not null)
        {
            _next.IsVisible = overflows;
            _next.IsEnabled = _scroll.Offset.X < maximum - 1;
        }
    }

    private void ScrollBy(int direction)
    {
        if (_scroll is null)
        {
            return;
        }
        var maximum = Math.Max(0, _scroll.Extent.Width - _scroll.Viewport.Width);
        // While an animation is running, the step starts from its pending target, so quick
        // repeated clicks add up.
        var current = _timer is { IsEnabled: true } ? _target : _scroll.Offset.X;
        // A page is 85% of the viewport, but at least 200: with a viewport of 800 it is 680, so
        // from 0 the target is clamped to 400.
        _target = Math.Clamp(current + (direction * Math.Max(200, _scroll.Viewport.Width * .85)), 0, maximum);
        if (_timer is null)
        {
            // Created once and reused, ticking about 60 times a second.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _timer.Tick += (_, _) =>
            {
                if (_scroll is null)
                {
                    _timer.Stop();
                    return;
                }
                // Each tick closes 22% of the remaining gap: a gap of 400 moves 88, leaving 312.
                // Under one pixel it snaps to the target and stops.
                var delta = _target - _scroll.Offset.X;
                if (Math.Abs(delta) < 1)
                {
                    _scroll.Offset = new Avalonia.Vector(_target, 0);
                    _timer.Stop();
                    return;
                }
                _scroll.Offset = new Avalonia.Vector(_scroll.Offset.X + (delta * .22), 0);
            };
        }
        _timer.Start();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // The next click's Start resumes the stopped timer.
        _timer?.Stop();
        base.OnDetachedFromVisualTree(e);
    }
}
