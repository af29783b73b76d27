/*
 * Reads the global cursor position and the down state of three mouse-related keys through user32
 * on Windows. It returns null on other systems or when the position cannot be read, and holds no
 * resources.
 */
using System.Runtime.InteropServices;
using Avalonia;

namespace Cyvofen.Windows.Services;

internal sealed class PointerMonitor : IDisposable
{
    [StructLayout(LayoutKind.Sequential)] private struct Point { public int X; public int Y; }
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    public (PixelPoint Position, uint Buttons)? Read()
    {
        if (!OperatingSystem.IsWindows() || !GetCursorPos(out var point)) return null;
        uint buttons = 0;
        // GetAsyncKeyState is negative when the key is down now, and each key code sets its own
        // bit.
        if (GetAsyncKeyState(0x01) < 0) buttons |= 0x100;
        if (GetAsyncKeyState(0x04) < 0) buttons |= 0x200;
        if (GetAsyncKeyState(0x02) < 0) buttons |= 0x400;
        return (new PixelPoint(point.X, point.Y), buttons);
    }
    public void Dispose() { }
}
