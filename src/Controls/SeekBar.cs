/*
 * Draws a thin horizontal rail filled up to a 0..1 fraction, with a round knob while it is hovered
 * or dragged. The fraction comes from `_drag` while the left button is held and from `Value`
 * otherwise. Pressing captures the pointer, moving updates `_drag`, and releasing clears it before
 * raising `ValueCommitted`. The control never writes `Value` itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Cyvofen.Windows.Controls;

// The player's seek and volume rail. It shows Value (0..1); a click or a drag
// previews the new place and reports it through ValueCommitted on release, so the
// bound value never fights the pointer.
public sealed class SeekBar : Control
{
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<SeekBar, double>(nameof(Value));

    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<SeekBar, IBrush?>(nameof(Fill), Brushes.White);

    public static readonly StyledProperty<IBrush?> TrackProperty =
        AvaloniaProperty.Register<SeekBar, IBrush?>(nameof(Track), new SolidColorBrush(Colors.White, 0.28));

    /// <summary>
    /// The previewed fraction while the left button is held. Null means no drag is in progress, and
    /// `Render` then draws `Value`.
    /// </summary>
    private double? _drag;

    static SeekBar()
    {
        // Hover is listed because it changes the rail thickness and the knob, not only the
        // colours.
        AffectsRender<SeekBar>(ValueProperty, FillProperty, TrackProperty, IsPointerOverProperty);
        FocusableProperty.OverrideDefaultValue<SeekBar>(false);
    }

    public SeekBar() => Cursor = new Cursor(StandardCursorType.Hand);

    public event EventHandler<double>? ValueCommitted;

    public double Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public IBrush? Fill
    {
        get => GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public IBrush? Track
    {
        get => GetValue(TrackProperty);
        set => SetValue(TrackProperty, value);
    }

    /// <summary>
    /// Pointer X divided by the width, clamped to 0..1. A zero-width bar gives 0 rather than
    /// dividing by zero. For example, X=150 on a 300-wide bar gives 0.5, and X=-20 gives 0.
    /// </summary>
    private double FractionAt(PointerEventArgs e) =>
        Bounds.Width <= 0 ? 0 : Math.Clamp(e.GetPosition(this).X / Bounds.Width, 0, 1);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Disabled bars and other buttons start no drag, so a later release commits nothing.
        if (!IsEnabled || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        e.Pointer.Capture(this);
        _drag = FractionAt(e);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Without a press this is only hover, which changes nothing here.
        if (_drag is null) return;
        _drag = FractionAt(e);
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A release with no drag in progress, for instance after capture was already lost, commits
        // nothing.
        if (_drag is not { } fraction) return;
        _drag = null;
        e.Pointer.Capture(null);
        e.Handled = true;
        InvalidateVisual();
        // The event is raised after the preview is cleared, so handlers see the bar back on
        // `Value`.
        ValueCommitted?.Invoke(this, fraction);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Losing capture drops the preview without raising `ValueCommitted`.
        _drag = null;
        InvalidateVisual();
    }

    /// <summary>
    /// Asks for no width and a fixed 18 pixels of height; the layout decides the width.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(0, 18);

    public override void Render(DrawingContext context)
    {
        var width = Bounds.Width;
        var middle = Bounds.Height / 2;
        var active = _drag is not null || IsPointerOver;
        var rail = active ? 6 : 4;
        // The drag preview wins over `Value`, and a NaN or infinite `Value` draws as 0.
        var shown = Math.Clamp(_drag ?? (double.IsFinite(Value) ? Value : 0), 0, 1);
        // A transparent ground makes the whole height hit-testable, not only the thin rail.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        // The rail is 4 px thick, or 6 px when active, centred vertically with fully rounded ends.
        context.DrawRectangle(Track, null, new Rect(0, middle - rail / 2.0, width, rail), rail / 2.0, rail / 2.0);
        if (shown > 0)
            context.DrawRectangle(Fill, null, new Rect(0, middle - rail / 2.0, width * shown, rail), rail / 2.0, rail / 2.0);
        if (active && IsEnabled)
            context.DrawEllipse(Fill, null, new Point(width * shown, middle), 7, 7);
    }
}
