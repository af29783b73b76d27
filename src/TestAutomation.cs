using Avalonia.Controls;
using Cyvofen.Windows.ViewModels;

namespace Cyvofen.Windows;

// Shows a player preview state when CYVOFEN_PLAYER_PREVIEW names one; does nothing otherwise.
// The licence overlay stays above it.
internal static class TestAutomation
{
    public static void AttachIfRequested(Window window, MainWindowViewModel model)
    {
        var scenario = Environment.GetEnvironmentVariable("CYVOFEN_PLAYER_PREVIEW");
        // Unset or whitespace-only values are ignored, and the name is trimmed before the model
        // sees it.
        if (!string.IsNullOrWhiteSpace(scenario)) model.ApplyPlayerPreview(scenario.Trim());
    }
}
