/*
 * Draws a boolean matrix as a code image: a white rounded tile sized to the smaller bound, then
 * one dark square per true cell, centred. Setting Matrix triggers a redraw through the
 * AffectsRender registration in the static constructor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Cyvofen.Windows.Views;

/// <summary>Renders a square boolean matrix as dark modules on a white tile.</summary>
public sealed class QrCodeView : Control
{
    public static readonly StyledProperty<bool[,]?> MatrixProperty =
        AvaloniaProperty.Register<QrCodeView, bool[,]?>(nameof(Matrix));

    public bool[,]? Matrix { get => GetValue(MatrixProperty); set => SetValue(MatrixProperty, value); }

    private static readonly IBrush Dark = new SolidColorBrush(Color.Parse("#05080F"));

    static QrCodeView() { AffectsRender<QrCodeView>(MatrixProperty); }

    public override void Render(DrawingContext context)
    {
        double side = System.Math.Min(Bounds.Width, Bounds.Height);
        context.DrawRectangle(Brushes.White, null, new RoundedRect(new Rect(0, 0, side, side), 12));
        var m = Matrix;
        if (m is null) return;

        // Only the row count is read, so the matrix must be square.
        int n = m.GetLength(0);
        const int quiet = 2; // ~2 module quiet zone
        // Whole-pixel module size, for example side 200 and n 21 gives floor(192 / 25) = 7.
        double cell = System.Math.Floor((side - quiet * 2 * 2) / (n + quiet * 2));
        // When flooring gives under one pixel, the unrounded size keeps the whole matrix on the
        // tile.
        if (cell < 1) cell = side / (n + quiet * 2);
        double origin = (side - cell * n) / 2.0;

        for (int r = 0; r < n; r++)
            for (int c = 0; c < n; c++)
            {
                if (!m[r, c]) continue;
                // Each square extends 0.2 past its cell so neighbouring dark modules overlap.
                context.DrawRectangle(Dark, null, new Rect(origin + c * cell, origin + r * cell, cell + 0.2, cell + 0.2));
            }
    }
}
