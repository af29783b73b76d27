using Avalonia.Headless.XUnit;
using Cyvofen.Windows.ViewModels;
using Xunit;

namespace Cyvofen.Tests;

public sealed class SmokeTests
{
    [AvaloniaFact]
    public async Task ImportedPlaylistReachesTheShell()
    {
        var imported = await StandIns.ImportAsync();
        var shell = new MainWindowViewModel(imported.Database, imported.Playlists, imported.Credentials);
        Assert.Equal("ready", imported.Database.GetPlaylist(imported.Id)!.SyncState);
        Assert.True(shell.Snapshot.LiveCount > 0);
        Assert.True(shell.Licence.IsLocked);
    }
}
