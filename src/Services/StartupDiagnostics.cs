using System.IO;

namespace Cyvofen.Windows.Services;

// Logs errors to LocalApplicationData/Cyvofen/cyvofen.log. Never throws.
public static class StartupDiagnostics
{
    private static readonly object Gate = new();

    public static string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyvofen", "cyvofen.log");

    public static void Write(string context, Exception ex)
    {
        try
        {
            // Serialises appends from different threads so log lines do not interleave.
            lock (Gate)
            {
                // The folder is created on every write, so logging still works if the folder is
                // deleted while the app runs.
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTimeOffset.Now:O} [{context}] {ex}{Environment.NewLine}");
            }
        }
        catch { }
    }

    // Called when Avalonia could not start, so there is no window to show it in.
    public static void ShowFatal(string context, Exception ex)
    {
        Write(context, ex);
        // Writing to the console can fail when there is none. The failure is ignored so that
        // ShowFatal never throws.
        try { Console.Error.WriteLine($"Cyvofen could not start ({context}): {ex.Message}{Environment.NewLine}Details: {LogPath}"); }
        catch { }
    }
}
