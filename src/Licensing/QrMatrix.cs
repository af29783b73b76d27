using QRCoder;

namespace Cyvofen.Windows.Licensing;

/// <summary>A QR code as a plain boolean grid, free of the QR library's own bit order so the
/// view never depends on what <c>ModuleMatrix</c> happens to mean.</summary>
public static class QrMatrix
{
    public static bool[,] Create(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var rows = data.ModuleMatrix; // quiet zone included
        // ModuleMatrix carries a four-module quiet zone on every side, so 8 comes off each
        // dimension: a 21-module symbol arrives as 29 rows.
        var size = rows.Count - 8;
        var grid = new bool[size, size];
        for (var r = 0; r < size; r++)
        {
            for (var c = 0; c < size; c++)
            {
                grid[r, c] = rows[r + 4][c + 4];
            }
        }
        return grid;
    }
}
