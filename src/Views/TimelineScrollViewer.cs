using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace Cyvofen.Windows.Views;

/// <summary>
/// Horizontal row that can be panned by dragging with the left mouse button.
/// </summary>
public sealed class TimelineScrollViewer : ScrollViewer
{
    private bool _dragging;
    private Point _startPoint;
    private Vector _startOffset;

    // Use the stock ScrollViewer template.
    protected override Type StyleKeyOverride => typeof(ScrollViewer);

    /// <summary>Capture-drag pan starts only on a left press that did not begin inside a
    /// <see cref="Button"/> in this row.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // Presses inside a button are left to the button; no capture-pan.
        if (e.Source is Visual v && v.GetVisualAncestors().OfType<Button>().Any())
        {
            base.OnPointerPressed(e);
            return;
        }

        if (e.GetCurrentPoint(this).Properties.PointerUpdateKind
            is Avalonia.Input.PointerUpdateKind.LeftButtonPressed)
        {
            _dragging = true;
            _startPoint = e.GetPosition(this);
            _startOffset = Offset;
            // Capture keeps the move and release events coming to this row when the pointer leaves
            // it mid-drag.
            e.Pointer.Capture(this);
            // The press is marked handled but base still runs, so the ScrollViewer's own handling
            // is not skipped.
            e.Handled = true;
        }
        base.OnPointerPressed(e);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (_dragging)
        {
            var pos = e.GetPosition(this);
            var delta = pos - _startPoint;
            // Dragging opposes the offset. From offset 200, moving the pointer 50 right gives 150,
            // and a move past the start stops at 0. The vertical offset is kept.
            Offset = new Vector(Math.Max(0, _startOffset.X - delta.X), Offset.Y);
            e.Handled = true;
        }
        base.OnPointerMoved(e);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (_dragging)
        {
            _dragging = false;
            // Releasing capture raises capture lost, which clears the flag again. Both paths
            // agree.
            e.Pointer.Capture(null);
            e.Handled = true;
        }
        base.OnPointerReleased(e);
    }

    // Capture can go without a release reaching the row (another window takes the pointer).
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        _dragging = false;
        base.OnPointerCaptureLost(e);
    }
}
