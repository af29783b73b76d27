using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Cyvofen.Windows.Data;
using Cyvofen.Windows.Services;
using Cyvofen.Windows.ViewModels;
using Cyvofen.Windows.Views;
using Xunit;

namespace Cyvofen.Tests;

// The jobs of the Playlists page, through the page's view model as the shell makes it, against the provider stand-in.
public sealed class PlaylistsTests
{
    private static MainWindowViewModel Open(CyvofenDatabase database, PlaylistService playlists, CredentialStore credentials)
    {
        var shell = new MainWindowViewModel(database, playlists, credentials);
        shell.Navigate("playlists");
        return shell;
    }

    private static MainWindowViewModel Open(Imported imported) => Open(imported.Database, imported.Playlists, imported.Credentials);

    private static Task Toast(MainWindowViewModel shell, string text, ToastKind kind) =>
        StandIns.Until(() => shell.Toasts.Any(t => t.Message.Contains(text) && t.Kind == kind));

    private static Task State(Imported imported, string state) =>
        StandIns.Until(() => imported.Database.GetPlaylist(imported.Id)!.SyncState == state, TimeSpan.FromMinutes(2));

    [AvaloniaFact]
    public async Task AddValidatesTheFormThenImportsCatalogueAndGuide()
    {
        var url = await StandIns.ProviderAsync();
        var database = new CyvofenDatabase(TestData.NewDatabasePath());
        var credentials = new CredentialStore();
        var shell = Open(database, new PlaylistService(database, credentials), credentials);
        var page = shell.PlaylistManager;
        page.OpenAddCommand.Execute(null);
        page.AddCommand.Execute(null);
        Assert.True(page.IsDialogOpen);
        Assert.True(page.HasNameMessage && page.HasUrlMessage && page.HasUserMessage && page.HasPasswordMessage);
        page.ServerUrl = "ftp://provider";
        Assert.Contains("http://", page.UrlMessage);
        page.ServerUrl = "http://demo:demo@127.0.0.1/";
        Assert.Contains("without credentials", page.UrlMessage);
        page.TogglePasswordCommand.Execute(null);
        Assert.True(page.PasswordRevealed);

        (page.Name, page.ServerUrl, page.Username, page.Password) = ("Living room", url, "demo", "demo");
        page.AddCommand.Execute(null);
        await Toast(shell, "Playlist added", ToastKind.Success);
        Assert.False(page.IsDialogOpen);
        Assert.False(page.PasswordRevealed);
        var added = page.Cards.Single();
        await StandIns.Until(() => added.IsReady && added.Counts == "8 channels  ·  6 movies  ·  3 series", TimeSpan.FromMinutes(2));
        Assert.True(database.GuideProgrammeCount(added.Id) > 0);
        Assert.Equal("demo", new CredentialStore().Read(added.Record.CredentialReference).Password);
    }

    [AvaloniaFact]
    public async Task TestRefreshAndEditFromTheCard()
    {
        var imported = await StandIns.ImportAsync();
        var shell = Open(imported);
        var page = shell.PlaylistManager;
        var card = page.Cards.Single();
        card.TestCommand.Execute(null);
        await Toast(shell, "Connection successful.", ToastKind.Success);

        var before = card.Record.LastSyncAt;
        await Task.Delay(1100);
        card.RefreshCommand.Execute(null);
        await Toast(shell, "Demo refreshed.", ToastKind.Success);
        Assert.True(page.Cards.Single().Record.LastSyncAt > before);

        page.Cards.Single().EditCommand.Execute(null);
        await StandIns.Until(() => page.IsDialogOpen);
        Assert.Equal(("Save changes", imported.Url, "demo"), (page.SaveLabel, page.ServerUrl, page.Username));
        (page.Name, page.Password) = ("Renamed", "wrong");
        page.AddCommand.Execute(null);
        await Toast(shell, "Playlist saved", ToastKind.Success);
        Assert.Equal("Renamed", imported.Database.GetPlaylist(imported.Id)!.Name);
        Assert.Equal("wrong", imported.Playlists.Credentials(imported.Id).Password);

        // A wrong password is refused with the provider's answer, and a refresh with it ends in the error state.
        page.Cards.Single().TestCommand.Execute(null);
        await Toast(shell, "Renamed: The provider refused this username and password.", ToastKind.Error);
        page.Cards.Single().RefreshCommand.Execute(null);
        await Toast(shell, "Renamed: Refresh failed.", ToastKind.Error);
        Assert.True(page.Cards.Single() is { IsError: true, HasError: true, StatusText: "Error" });
    }

    [AvaloniaFact]
    public async Task CancelEndsTheImportInterrupted()
    {
        var url = await StandIns.ProviderAsync();
        var database = new CyvofenDatabase(TestData.NewDatabasePath());
        var credentials = new CredentialStore();
        var playlists = new PlaylistService(database, credentials);
        var id = await playlists.AddPlaylistAsync("Slow", url, "slow", "slow");
        var imported = new Imported(database, playlists, credentials, id, url);
        var shell = Open(imported);
        var page = shell.PlaylistManager;
        await State(imported, "syncing");
        page.Reload();
        Assert.True(page.Cards.Single() is { IsBusy: true, StatusText: "Importing 1%" });
        page.Cards.Single().CancelCommand.Execute(null);
        await Toast(shell, "Cancelling refresh", ToastKind.Info);
        await State(imported, "interrupted");
        await StandIns.Until(() => page.Cards.Single() is { IsInterrupted: true, HasError: true, StatusText: "Interrupted" });
        Assert.Equal("Import cancelled.", page.Cards.Single().ErrorText);
    }

    [AvaloniaFact]
    public async Task AFailedGuideLeavesThePlaylistReadyAndTheGuideCanBeImportedAlone()
    {
        var imported = await StandIns.ImportAsync("noguide");
        Assert.Equal("ready", imported.Database.GetPlaylist(imported.Id)!.SyncState);
        Assert.Equal(0, imported.Database.GuideProgrammeCount(imported.Id));
        var shell = Open(imported);
        var page = shell.PlaylistManager;
        page.Cards.Single().GuideCommand.Execute(null);
        await Toast(shell, "no current guide entries", ToastKind.Error);

        await imported.Playlists.EditAsync(imported.Id, "Demo", imported.Url, "demo", "demo");
        page.Reload();
        page.Cards.Single().GuideCommand.Execute(null);
        await Toast(shell, "Guide refreshed.", ToastKind.Success);
        Assert.True(imported.Database.GuideProgrammeCount(imported.Id) > 0);
    }

    [AvaloniaFact]
    public async Task RemoveOnlyAfterConfirmation()
    {
        var imported = await StandIns.ImportAsync();
        var shell = Open(imported);
        var page = shell.PlaylistManager;
        var reference = page.Cards.Single().Record.CredentialReference;
        page.Cards.Single().RemoveCommand.Execute(null);
        Assert.True(page.IsRemoveConfirmOpen);
        Assert.Contains("“Demo”", page.RemoveText);
        page.CancelRemoveCommand.Execute(null);
        Assert.NotNull(imported.Database.GetPlaylist(imported.Id));

        page.Cards.Single().RemoveCommand.Execute(null);
        page.ConfirmRemoveCommand.Execute(null);
        await Toast(shell, "Removed Demo.", ToastKind.Success);
        Assert.Null(imported.Database.GetPlaylist(imported.Id));
        Assert.Equal((0, 0), (imported.Database.GetPlaylistCounts(imported.Id).Live, imported.Database.GuideProgrammeCount(imported.Id)));
        Assert.True(page.IsEmpty);
        Assert.Equal("No playlist", shell.ActivePlaylistName);
        Assert.ThrowsAny<Exception>(() => new CredentialStore().Read(reference));
    }

    [AvaloniaFact]
    public async Task SwitchTheActivePlaylistFromTheCardAndTheSidebar()
    {
        var imported = await StandIns.ImportAsync();
        var second = await imported.Playlists.AddPlaylistAsync("Kitchen", imported.Url, "demo", "demo");
        var shell = Open(imported);
        var page = shell.PlaylistManager;
        await StandIns.Until(() => page.Cards.Count == 2 && page.Cards.All(c => c.IsReady), TimeSpan.FromMinutes(2));
        page.Cards.Single(c => c.Name == "Kitchen").SelectCommand.Execute(null);
        await Toast(shell, "Switched to Kitchen", ToastKind.Success);
        Assert.Equal(second, shell.ActivePlaylistId);
        Assert.True(page.Cards.Single(c => c.Name == "Kitchen").IsActive && page.Cards.Single(c => c.Name == "Demo").IsNotActive);

        shell.SwitchPlaylistCommand.Execute(shell.PlaylistOptions.Single(o => o.Name == "Demo"));
        await Toast(shell, "Switched to Demo", ToastKind.Success);
        Assert.Equal("Demo", shell.PlaylistOptions.Single(o => o.IsActive).Name);

        // Switched back within the same second, the latest choice still wins.
        page.Cards.Single(c => c.Name == "Kitchen").SelectCommand.Execute(null);
        Assert.Equal(second, shell.ActivePlaylistId);
    }

    [AvaloniaFact]
    public async Task StartResumesQueuedAndInterruptedImports()
    {
        var url = await StandIns.ProviderAsync();
        var path = TestData.NewDatabasePath();
        var credentials = new CredentialStore();
        var database = new CyvofenDatabase(path);
        var queued = database.AddPlaylist("Queued", url, credentials.Save(url, "demo", "demo"));
        var cut = database.AddPlaylist("Cut", url, credentials.Save(url, "demo", "demo"));
        database.UpdateSync(cut, "syncing", 40);

        // The next start: a syncing import was cut off, and both are taken up again.
        database = new CyvofenDatabase(path);
        Assert.Equal("interrupted", database.GetPlaylist(cut)!.SyncState);
        _ = new PlaylistService(database, new CredentialStore());
        await StandIns.Until(() => database.GetPlaylists().All(p => p.SyncState == "ready"), TimeSpan.FromMinutes(2));
        Assert.All(new[] { queued, cut }, id => Assert.Equal(8, database.GetPlaylistCounts(id).Live));
    }

    [AvaloniaFact]
    public async Task TheShellsSchedulerRefreshesEachPlaylistEvenWhenOneFails()
    {
        // Demo's guide lies in the past (its refresh fails); Failed never imported; Zeta lost its guide.
        var imported = await StandIns.ImportAsync("noguide");
        var (database, url) = (imported.Database, imported.Url);
        var zeta = await imported.Playlists.AddPlaylistAsync("Zeta", url, "demo", "demo");
        await StandIns.Until(() => database.GetPlaylist(zeta)!.SyncState == "ready", TimeSpan.FromMinutes(2));
        database.DeleteProgrammeWindow(zeta, DateTimeOffset.MinValue, DateTimeOffset.MaxValue);
        var failed = database.AddPlaylist("Failed", url, imported.Credentials.Save(url, "demo", "demo"));
        database.UpdateSync(failed, "error", 0, "Refresh failed.");
        var shell = Open(imported);

        var scheduler = typeof(MainWindowViewModel).GetField("_scheduler", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(shell)!;
        await (Task)scheduler.GetType().GetMethod("TickAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(scheduler, null)!;
        Assert.Equal("ready", database.GetPlaylist(failed)!.SyncState);
        Assert.True(database.GuideProgrammeCount(zeta) > 0);
    }

    [Fact]
    public async Task ImportProgressOnlyRisesThroughAKindOfManyItems()
    {
        // A provider of the stand-in with 700 channels, so each hundred moves the progress on.
        var data = Path.Combine(TestData.Root, "many-channels.json");
        File.WriteAllText(data, System.Text.Json.JsonSerializer.Serialize(new
        {
            users = new[] { new { username = "many", password = "many" } },
            live_categories = new[] { new { id = "1", name = "EN | News" } },
            live = Enumerable.Range(1, 700).Select(n => new { id = n, name = $"Channel {n}", category = "1", epg = $"ch{n}", logo = "logo-demo-news", shows = new[] { "News" } }),
            vod_categories = Array.Empty<object>(), movies = Array.Empty<object>(), series_categories = Array.Empty<object>(), series = Array.Empty<object>()
        }));
        await StandIns.ProviderAsync(); // built once, before a second one starts
        var url = await StandIns.StartAsync("provider", "/player_api.php", "--data", data);
        var database = new CyvofenDatabase(TestData.NewDatabasePath());
        var playlists = new PlaylistService(database, new CredentialStore());
        var progress = new List<int>();
        playlists.Changed += (_, _) => { lock (progress) progress.AddRange(database.GetPlaylists().Select(p => p.SyncProgress)); };

        var id = await playlists.AddPlaylistAsync("Many", url, "many", "many");
        await StandIns.Until(() => database.GetPlaylist(id)!.SyncState is "ready" or "error", TimeSpan.FromMinutes(2));
        Assert.Equal(700, database.GetPlaylistCounts(id).Live);
        lock (progress) Assert.Equal(progress.Order(), progress);
    }

    [Theory]
    [InlineData("demo", "wrong")]
    [InlineData("expired", "expired")]
    [InlineData("empty", "empty")]
    public async Task ARefusedLoginOrAnEmptyCatalogueEndsInTheErrorState(string user, string password)
    {
        var url = await StandIns.ProviderAsync();
        var database = new CyvofenDatabase(TestData.NewDatabasePath());
        var playlists = new PlaylistService(database, new CredentialStore());
        var id = await playlists.AddPlaylistAsync("Bad", url, user, password);
        await StandIns.Until(() => database.GetPlaylist(id)!.SyncState == "error", TimeSpan.FromMinutes(1));
        Assert.True(database.GetPlaylist(id)!.HasError);
        Assert.Equal(0, database.GetPlaylistCounts(id).Live);
    }

    [AvaloniaFact]
    public async Task ThePageShowsEachPlaylistAsACardWithItsActions()
    {
        var imported = await StandIns.ImportAsync();
        var page = Open(imported).PlaylistManager;
        var view = new PlaylistsView { DataContext = page };
        Assert.Same(PlaylistsView.PlaylistTemplate, view.GetLogicalDescendants().OfType<ItemsControl>().Single().ItemTemplate);
        await StandIns.Until(() => page.Cards.Single().Counts.Contains("channels"));
        var card = PlaylistsView.PlaylistTemplate.Build(page.Cards.Single())!;
        card.DataContext = page.Cards.Single();
        var texts = card.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.IsVisible).Select(t => t.Text).ToList();
        Assert.Equal(["D", "Demo", "127.0.0.1", "Ready"], texts.Take(4));
        Assert.Contains("8 channels  ·  6 movies  ·  3 series", texts);
        var buttons = card.GetLogicalDescendants().OfType<Button>().ToList();
        Assert.All(buttons.Where(b => b.IsVisible), b => Assert.NotNull(b.Command ?? (object?)b.Flyout));
        var menu = (MenuFlyout)buttons.Single(b => b.Flyout is not null).Flyout!;
        Assert.Equal(5, menu.Items.OfType<MenuItem>().Count());
    }
}
