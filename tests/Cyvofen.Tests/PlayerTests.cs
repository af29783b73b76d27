using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.Services;
using Cyvofen.Windows.ViewModels;
using LibVLCSharp.Shared;
using Xunit;

namespace Cyvofen.Tests;

// The player as the shell runs it: MainWindowViewModel opens the stand-in provider's media in
// VlcPlayerService (LibVLC from Debian, its own video window under Xvfb).
public sealed class PlayerTests
{
    private static async Task<(Imported Imported, MainWindowViewModel Shell)> ShellAsync(bool unlocked = true)
    {
        var imported = await StandIns.ImportAsync();
        var shell = new MainWindowViewModel(imported.Database, imported.Playlists, imported.Credentials);
        // The licence view model's own preview hook; the gate itself is untouched.
        if (unlocked) shell.Licence.PreviewScreen(LicenceScreen.None);
        return (imported, shell);
    }

    private static ContentItem Item(Imported imported, CatalogueKind kind, string title) =>
        Items(imported, kind).First(item => item.Title == title);

    private static List<ContentItem> Items(Imported imported, CatalogueKind kind) =>
        imported.Database.Page(imported.Id, kind, null, "", 0, 100);

    // The video view marks the surface ready once its native window exists; here VLC opens its own.
    private static async Task PlayingAsync(MainWindowViewModel shell, PlaybackTarget? target = null)
    {
        await StandIns.Until(() => shell.ActivePlayerSurface is not null);
        shell.ActivePlayerSurface!.MarkNativeHostReady();
        await StandIns.Until(() => shell.Player?.CurrentTarget is { } current && (target is null || current == target)
            && shell.Player.Player.State == VLCState.Playing && shell.Player.Player.Time > 0);
    }

    private static Task Key(MainWindowViewModel shell, Key key)
    {
        Assert.True(shell.HandlePlayerKey(key, KeyModifiers.None), key.ToString());
        return Task.Delay(600);
    }

    [AvaloniaFact]
    public async Task MoviePlaysAndEscCloses()
    {
        var (imported, shell) = await ShellAsync();
        shell.PlayItem(Item(imported, CatalogueKind.Movie, "The Test Pattern"));
        await PlayingAsync(shell);
        var first = shell.Player!.Player.Time;
        await StandIns.Until(() => shell.Player.Player.Time > first + 1000);
        Assert.True(shell.IsVodPlayer);
        Assert.Equal("The Test Pattern", shell.PlayerTitle);
        await Key(shell, Avalonia.Input.Key.Escape);
        await StandIns.Until(() => !shell.IsPlayerVisible);
        Assert.Null(shell.Player.CurrentTarget);
    }
}
