/*
 * Plays the imported catalogue's media through MainWindowViewModel and its LibVLC player, checking
 * transport keys, track menus, zapping, episodes, saved progress, external and local playback,
 * reconnection and the licence lock. A typical test opens the gate through the licence preview,
 * starts an item, marks the player surface ready and waits until LibVLC reports real playback.
 * Keys go through HandlePlayerKey, followed by a pause so the player catches up before the next
 * check. PlayerWindowTests then show the controls window the video view owns and check how taps,
 * double taps and keys reach the shell.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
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
    /// <summary>
    /// Imports a fresh catalogue and builds a shell; when unlocked is true the preview clears the
    /// licence screen so playback is let through.
    /// </summary>
    internal static async Task<(Imported Imported, MainWindowViewModel Shell)> ShellAsync(bool unlocked = true)
    {
        var imported = await StandIns.ImportAsync();
        var shell = new MainWindowViewModel(imported.Database, imported.Playlists, imported.Credentials);
        // The licence view model's own preview hook; the gate itself is untouched.
        if (unlocked) shell.Licence.PreviewScreen(LicenceScreen.None);
        return (imported, shell);
    }

    /// <summary>
    /// Takes the first item of that kind with exactly this title, and throws when there is none.
    /// </summary>
    private static ContentItem Item(Imported imported, CatalogueKind kind, string title) =>
        Items(imported, kind).First(item => item.Title == title);

    /// <summary>
    /// Reads the first 100 items of a kind, with no category or text filter.
    /// </summary>
    private static List<ContentItem> Items(Imported imported, CatalogueKind kind) =>
        imported.Database.Page(imported.Id, kind, null, "", 0, 100);

    // The video view marks the surface ready once its native window exists; here VLC opens its own.
    internal static async Task<MediaPlayer> PlayingAsync(MainWindowViewModel shell, string? providerId = null)
    {
        // The later wait needs the target to match (any target when providerId is null), LibVLC to
        // be Playing with its time past zero, and the stream to be seekable or live, so the seeks
        // and zaps that follow act on a running stream.
        await StandIns.Until(() => shell.ActivePlayerSurface is not null);
        shell.ActivePlayerSurface!.MarkNativeHostReady();
        await StandIns.Until(() => shell.Player?.CurrentTarget is { } current && (providerId is null || current.ProviderId == providerId)
            && shell.Player.Player.State == VLCState.Playing && shell.Player.Player.Time > 0 && (shell.IsPlayerSeekable || shell.IsLivePlayer));
        return shell.Player!.Player;
    }

    internal static Task Key(MainWindowViewModel shell, Key key)
    {
        // Fails, naming the key, when the shell leaves the key unhandled; the 600 ms pause lets
        // LibVLC apply the change before the next check.
        Assert.True(shell.HandlePlayerKey(key, KeyModifiers.None), key.ToString());
        return Task.Delay(600);
    }

    [AvaloniaFact]
    public async Task MoviePlaysAndEscCloses()
    {
        var (imported, shell) = await ShellAsync();
        shell.PlayItem(Item(imported, CatalogueKind.Movie, "The Test Pattern"));
        await PlayingAsync(shell);
        // The time must move on by more than a second, which shows that playback advances and has
        // not only started.
        var first = shell.Player!.Player.Time;
        await StandIns.Until(() => shell.Player.Player.Time > first + 1000);
        Assert.True(shell.IsVodPlayer);
        Assert.Equal("The Test Pattern", shell.PlayerTitle);
        // Escape closes the player and clears its target.
        await Key(shell, Avalonia.Input.Key.Escape);
        await StandIns.Until(() => !shell.IsPlayerVisible);
        Assert.Null(shell.Player.CurrentTarget);
        }

    [AvaloniaFact]
    public async Task TransportKeysAndTheOverlayBarsDriveThePlayer()
    {
        var (imported, shell) = await ShellAsync();
        shell.PlayItem(Item(imported, CatalogueKind.Movie, "Colour Bars"));
        var vlc = await PlayingAsync(shell);
        // Space pauses, and over 1.5 s the time stays within 100 ms of where it was held; K then
        // resumes playback.
        await Key(shell, Avalonia.Input.Key.Space);
        Assert.True(shell.IsPlayerPaused);
        var held = vlc.Time;
        await Task.Delay(1500);
        Assert.InRange(vlc.Time, held - 100, held + 100);
        await Key(shell, Avalonia.Input.Key.K);
        await StandIns.Until(() => vlc.Time > held + 500);
        var before = vlc.Time;
        // Right skips forward about ten seconds, checked between 9 and 12 s to allow for timing.
        await Key(shell, Avalonia.Input.Key.Right);
        Assert.InRange(vlc.Time, before + 9000, before + 12000);
        // The digit 5 seeks to half the length, checked between 48% and 56%.
        await Key(shell, Avalonia.Input.Key.D5);
        Assert.InRange(vlc.Position, 0.48f, 0.56f);
        // From 80, minus lowers the volume by 5 to 75, and the value goes both into AppSettings
        // and to LibVLC.
        shell.SetVolume(80, false);
        await Key(shell, Avalonia.Input.Key.OemMinus);
        Assert.Equal((75, 75), (AppSettings.Current.Volume, vlc.Volume));
        // M mutes; the second M unmutes, so the steps that follow start with sound.
        await Key(shell, Avalonia.Input.Key.M);
        Assert.True(vlc.Mute);
        await Key(shell, Avalonia.Input.Key.M);

        // The overlay as the video view shows it: a drag on the seek bar or the volume bar commits where it ends.
        var overlay = new Cyvofen.Windows.Views.PlayerOverlayView { DataContext = shell };
        var window = new Avalonia.Controls.Window { Width = 1280, Height = 720, Content = overlay };
        window.Show();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // Presses at 90% of the bar, moves to the fraction and releases there; the asserts show
        // that the release point counts, putting the seek near 25% and the volume at 50.
        void Drag(Avalonia.Controls.Control bar, double fraction)
        {
            Point At(double f) => bar.TranslatePoint(new Point(bar.Bounds.Width * f, bar.Bounds.Height / 2), window)!.Value;
            window.MouseDown(At(0.9), MouseButton.Left);
            window.MouseMove(At(fraction));
            window.MouseUp(At(fraction), MouseButton.Left);
        }
        Drag(overlay.SeekBar, 0.25);
        await Task.Delay(600);
        Assert.InRange(vlc.Position, 0.23f, 0.30f);
        Drag(overlay.VolumeBar, 0.5);
        Assert.Equal(50, AppSettings.Current.Volume);
        Assert.Equal(50, vlc.Volume);
        window.Close();
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task TrackMenusAspectSpeedAndInfoFollowTheFile()
    {
        var (imported, shell) = await ShellAsync();
        shell.PlayItem(Item(imported, CatalogueKind.Movie, "Sine Wave"));
        var vlc = await PlayingAsync(shell);
        // Track lists are read from the file once playback starts, so the menus wait for both
        // lists.
        await StandIns.Until(() => shell.HasAudioTracks && shell.HasSubtitleTracks);
        // A opens the audio menu with English then French; Down and Enter pick French, and the
        // choice is read back from the player's tracks.
        await Key(shell, Avalonia.Input.Key.A);
        Assert.True(shell.IsAudioMenu);
        Assert.Collection(shell.PlayerTrackOptions, eng => Assert.Contains("English", eng.Label), fra => Assert.Contains("French", fra.Label));
        await Key(shell, Avalonia.Input.Key.Down);
        await Key(shell, Avalonia.Input.Key.Enter);
        await StandIns.Until(() => shell.Player!.AudioTracks.Single(t => t.IsSelected).Label.Contains("French"));
        // S opens the subtitle menu with Off first; Escape then closes only the menu, and the
        // player stays.
        await Key(shell, Avalonia.Input.Key.S);
        Assert.Equal(["Off", "English"], shell.PlayerTrackOptions.Select(o => o.Label.Split(' ')[0]));
        await Key(shell, Avalonia.Input.Key.Escape);
        Assert.False(shell.IsPlayerTrackPickerOpen);
        Assert.True(shell.IsPlayerVisible);
        await Key(shell, Avalonia.Input.Key.V);
        Assert.Equal("16:9", vlc.AspectRatio);
        await Key(shell, Avalonia.Input.Key.OemCloseBrackets);
        Assert.Equal(1.25f, vlc.Rate, 0.01f);
        await Key(shell, Avalonia.Input.Key.I);
        await StandIns.Until(() => shell.PlayerInfoRows.Any(row => row.Label == "Video" && row.Value.StartsWith("320 × 180")));
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task LiveChannelsZapInListOrderWithBannerAndNowNext()
    {
        var (imported, shell) = await ShellAsync();
        var channels = Items(imported, CatalogueKind.Live);
        // Passing the list along with the channel makes it the zapping order.
        shell.PlayItem(channels[0], channels);
        await PlayingAsync(shell, channels[0].ProviderId);
        Assert.True(shell.IsLivePlayer);
        await StandIns.Until(() => shell.HasPlayerNow && shell.HasPlayerNext);
        // PageDown moves to the next channel; the banner numbers channels from 1, so the second
        // one reads "2".
        await Key(shell, Avalonia.Input.Key.PageDown);
        Assert.Equal((channels[1].Title, "2"), (shell.PlayerBannerName, shell.PlayerBannerNumber));
        await PlayingAsync(shell, channels[1].ProviderId);
        // From the second channel, Up goes back to the first, and Up again wraps round to the
        // last, whose banner number equals the list length.
        await Key(shell, Avalonia.Input.Key.Up);
        await Key(shell, Avalonia.Input.Key.Up);
        await PlayingAsync(shell, channels[^1].ProviderId);
        Assert.Equal(channels.Count.ToString(), shell.PlayerBannerNumber);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task NextEpisodeAndUpNextFollowTheSeries()
    {
        var (imported, shell) = await ShellAsync();
        var show = Item(imported, CatalogueKind.Series, "Control Room");
        // Episodes come from the playlist service, and opening one together with the full list
        // lets N and Up next find what follows.
        var episodes = await imported.Playlists.FetchEpisodesAsync(imported.Id, show.ProviderId);
        shell.OpenEpisode(episodes[0], episodes, show.Title);
        await PlayingAsync(shell, episodes[0].ProviderId);
        await Key(shell, Avalonia.Input.Key.N);
        Assert.Equal(episodes[1], shell.CurrentEpisode);
        await PlayingAsync(shell, episodes[1].ProviderId);
        // Seeking to 97% brings up Up next for the third episode; playing it keeps the series
        // title as the player title.
        shell.SeekToFraction(0.97);
        await StandIns.Until(() => shell.IsUpNextVisible);
        Assert.Contains(episodes[2].Title, shell.UpNextTitle);
        shell.UpNextPlayNowCommand.Execute(null);
        await PlayingAsync(shell, episodes[2].ProviderId);
        Assert.Equal("Control Room", shell.PlayerTitle);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task ProgressIsSavedResumedAndStartOverBeginsAgain()
    {
        var (imported, shell) = await ShellAsync();
        var movie = Item(imported, CatalogueKind.Movie, "La Mire");
        shell.PlayItem(movie);
        var vlc = await PlayingAsync(shell);
        // After seeking to half, the stored position passes 36 s and the movie joins the continue
        // row.
        shell.SeekToFraction(0.5);
        await StandIns.Until(() => imported.Database.GetProgress(imported.Id, CatalogueKind.Movie, movie.ProviderId).position > 36);
        Assert.Contains(imported.Database.HomeRows(imported.Id, "continue"), row => row.ProviderId == movie.ProviderId);
        shell.ClosePlayer();
        await StandIns.Until(() => !shell.IsPlayerVisible);
        await Task.Delay(300); // closing the player hands control back to the gate, which may lock again
        // Clearing the licence screen again lets the replay through.
        shell.Licence.PreviewScreen(LicenceScreen.None);
        shell.PlayItem(movie);
        await PlayingAsync(shell);
        // The replay resumes from the saved point, at least 36 000 ms, and Start over brings it
        // back under 10 s.
        await StandIns.Until(() => vlc.Time >= 36000);
        shell.StartOverCommand.Execute(null);
        await Task.Delay(500);
        Assert.True(vlc.Time < 10000);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task FullscreenFavouriteAndExternalPlayer()
    {
        var (imported, shell) = await ShellAsync();
        var window = new Cyvofen.Windows.MainWindow { DataContext = shell };
        var movie = Item(imported, CatalogueKind.Movie, "Le Signal");
        shell.PlayItem(movie);
        var vlc = await PlayingAsync(shell);
        // F turns fullscreen on; the favourite command stores the movie among the favourites.
        await Key(shell, Avalonia.Input.Key.F);
        Assert.True(shell.IsPlayerFullscreen);
        shell.PlayerFavouriteCommand.Execute(null);
        Assert.Contains(imported.Database.FavouriteItems(imported.Id, CatalogueKind.Movie), item => item.ProviderId == movie.ProviderId);
        var opened = Path.Combine(TestData.Root, "external.txt");
        // With sh -c, the argument after the script becomes $0, so the script writes the address
        // it was given into the file; that address holds the provider's movie route.
        AppSettings.Current.ExternalPlayer = $"/bin/sh -c 'echo \"$0\" > {opened}'";
        try
        {
            shell.PlayerExternalCommand.Execute(null);
            await StandIns.Until(() => File.Exists(opened) && File.ReadAllText(opened).Contains("/movie/demo/demo/"));
            // Handing the movie to the external player pauses the internal one. The setting is
            // reset in finally because AppSettings.Current is shared by every test.
            await StandIns.Until(() => vlc.State == VLCState.Paused);
        }
        finally { AppSettings.Current.ExternalPlayer = ""; }
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task LocalFileOpensAsTheWindowOpensIt()
    {
        var (imported, shell) = await ShellAsync();
        var file = Path.Combine(TestData.Root, "clip.mkv");
        // Downloads movie 201 from the import's server into a local .mkv file.
        using (var http = new HttpClient())
            await File.WriteAllBytesAsync(file, await http.GetByteArrayAsync(imported.Url + "/movie/demo/demo/201.mkv"));
        var window = new Cyvofen.Windows.MainWindow { DataContext = shell };
        typeof(Cyvofen.Windows.MainWindow).GetMethod("OpenLocal", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(window, [file]);
        await PlayingAsync(shell, "local:" + file);
        Assert.Equal("clip.mkv", shell.PlayerTitle);
        Assert.StartsWith("file://", shell.Player!.CurrentTarget!.Url);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task AFailingStreamRetriesThenShowsTheErrorAndRetry()
    {
        var (_, shell) = await ShellAsync();
        // Nothing listens on the free port, so every connection fails: the player shows
        // Reconnecting…, then an error naming its three retries, and Retry clears the error for a
        // fresh attempt.
        shell.OpenTarget(new PlaybackTarget($"http://127.0.0.1:{StandIns.FreePort()}/movie.mkv", "Gone", CatalogueKind.Movie, "gone", "mkv"));
        await StandIns.Until(() => shell.ActivePlayerSurface is not null);
        shell.ActivePlayerSurface!.MarkNativeHostReady();
        await StandIns.Until(() => shell.PlayerBusyText == "Reconnecting…");
        await StandIns.Until(() => shell.HasPlayerError, TimeSpan.FromSeconds(60));
        Assert.Contains("three retries", shell.PlayerError);
        shell.RetryPlayerCommand.Execute(null);
        await StandIns.Until(() => !shell.HasPlayerError);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task EachRecoveredDropOfALiveStreamGetsItsRetriesAgain()
    {
        var (imported, shell) = await ShellAsync();
        // The channel's own stream address on the import's server, which the relay below copies.
        var upstream = $"{imported.Url}/live/demo/demo/{Item(imported, CatalogueKind.Live, "Demo News").ProviderId}.ts";
        // The channel through a relay whose connection drops after eight seconds, every time.
        var port = StandIns.FreePort();
        using var relay = new System.Net.HttpListener();
        relay.Prefixes.Add($"http://127.0.0.1:{port}/");
        relay.Start();
        var requests = 0;
        // The accept loop counts each request atomically and serves it on a task of its own,
        // copying the upstream stream chunked until the eight-second token cancels, then closes
        // the response so the player sees the stream drop.
        _ = Task.Run(async () =>
        {
            using var http = new HttpClient();
            while (relay.IsListening)
            {
                var context = await relay.GetContextAsync();
                Interlocked.Increment(ref requests);
                _ = Task.Run(async () =>
                {
                    using var drop = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                    context.Response.SendChunked = true;
                    try
                    {
                        using var source = await http.GetStreamAsync(upstream, drop.Token);
                        await source.CopyToAsync(context.Response.OutputStream, drop.Token);
                    }
                    catch (OperationCanceledException) { }
                    context.Response.Close();
                });
            }
        });
        shell.OpenTarget(new PlaybackTarget($"http://127.0.0.1:{port}/news.ts", "Demo News", CatalogueKind.Live, "relay", "ts"));
        await PlayingAsync(shell);
        // Five requests mean four drops, more than the three retries a dead stream gets. With no
        // error shown, the retry count must start again after each recovery, and playback must
        // still be running afterwards.
        await StandIns.Until(() => requests >= 5 || shell.HasPlayerError, TimeSpan.FromSeconds(90));
        Assert.False(shell.HasPlayerError, shell.PlayerError);
        await StandIns.Until(() => shell.Player!.Player.IsPlaying);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task NothingPlaysWhileTheLicenceGateIsLocked()
    {
        var (imported, shell) = await ShellAsync(unlocked: false);
        // With the gate locked, playing does nothing: no player shows, no surface is made and keys
        // are left unhandled.
        shell.PlayItem(Item(imported, CatalogueKind.Movie, "The Test Pattern"));
        Assert.False(shell.IsPlayerVisible);
        Assert.Null(shell.ActivePlayerSurface);
        Assert.False(shell.HandlePlayerKey(Avalonia.Input.Key.Space, KeyModifiers.None));
        shell.Dispose();
    }
}

// The player's controls as the video view shows them: a window of its own, owned by the main window. A preview named
// at start (an environment variable) runs alone.
[CollectionDefinition(nameof(PlayerWindowTests), DisableParallelization = true)]
public sealed class PlayerWindowCollection;

[Collection(nameof(PlayerWindowTests))]
public sealed class PlayerWindowTests
{
    /// <summary>
    /// Runs queued UI work so the controls window exists, then returns the single window owned by
    /// the main window and the overlay inside it.
    /// </summary>
    private static (Window Window, Cyvofen.Windows.Views.PlayerOverlayView Overlay) Controls(Window main)
    {
        Dispatcher.UIThread.RunJobs();
        var window = Assert.Single(main.OwnedWindows);
        return (window, window.GetVisualDescendants().OfType<Cyvofen.Windows.Views.PlayerOverlayView>().Single());
    }

    [AvaloniaFact]
    public async Task APreviewNamedAtStartShowsItsControlsOnceTheGateOpens()
    {
        // Set before the shell is built so the preview is picked up at start, and cleared in
        // finally so no later test sees it.
        Environment.SetEnvironmentVariable("CYVOFEN_PLAYER_PREVIEW", "upnext");
        try
        {
            var shell = StandIns.Shell();
            var main = new Cyvofen.Windows.MainWindow { DataContext = shell };
            main.Show();
            // Once the check ends the gate is locked, and neither a player surface nor an owned
            // window exists yet.
            await StandIns.Until(() => !shell.Licence.IsChecking);
            Dispatcher.UIThread.RunJobs();
            // The gate stays above: nothing of the player stands over it.
            Assert.True(shell.Licence.IsLocked);
            Assert.Null(shell.ActivePlayerSurface);
            Assert.Empty(main.OwnedWindows);

            // Clearing the licence screen brings up the controls window showing the up-next
            // preview's episode line.
            shell.Licence.PreviewScreen(LicenceScreen.None);
            var (_, overlay) = Controls(main);
            Assert.Contains("S01 E04 · Winter Is Coming Again",
                overlay.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text));
            main.Close();
        }
        finally { Environment.SetEnvironmentVariable("CYVOFEN_PLAYER_PREVIEW", null); }
    }

    [AvaloniaFact]
    public async Task TheControlsWindowTakesEachTapDoubleTapAndKeyOnce()
    {
        var shell = StandIns.Shell();
        var main = await StandIns.WindowAsync(shell);
        // The picker preview opens the player with its track menu already open, which the first
        // tap below closes.
        shell.ApplyPlayerPreview("picker");
        var (window, overlay) = Controls(main);
        // A click on the video as the mouse gives it, with its count (the headless mouse counts by a clock a busy machine outruns).
        var (mouse, time, centre) = (new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), 0UL, overlay.HitLayer.Bounds.Center);
        void Click(int count)
        {
            // Captures the pointer on the hit layer, then raises a left press and release straight
            // on it at its centre.
            mouse.Capture(overlay.HitLayer);
            overlay.HitLayer.RaiseEvent(new PointerPressedEventArgs(overlay.HitLayer, mouse, window, centre, ++time,
                new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None, count));
            overlay.HitLayer.RaiseEvent(new PointerReleasedEventArgs(overlay.HitLayer, mouse, window, centre, ++time,
                new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left));
        }

        // The video view raises each of its window's pointer events again; a tap on the video closes the open menu only.
        Click(1);
        // After the pause the menu is shut and playback is not paused.
        await Task.Delay(600);
        Assert.Equal((false, false), (shell.IsPlayerTrackPickerOpen, shell.IsPlayerPaused));
        // A single then a double click turns fullscreen on, and the same pair turns it off; after
        // the wait, the single clicks have not paused playback.
        Click(1); Click(2);
        Assert.True(shell.IsPlayerFullscreen);
        Click(1); Click(2);
        Assert.False(shell.IsPlayerFullscreen);
        await Task.Delay(600);
        Assert.False(shell.IsPlayerPaused);

        // With nothing focused a key is raised on the controls' window alone.
        window.FocusManager?.ClearFocus();
        window.KeyPressQwerty(PhysicalKey.I, RawInputModifiers.None);
        Assert.True(shell.IsPlayerInfoOpen);

        // A key the player leaves goes to the main window. The program finds it through the application's lifetime, which
        // the headless platform has not: the controls are attached once more, now that their window has its owner.
        var video = main.GetVisualDescendants().OfType<LibVLCSharp.Avalonia.VideoView>().Single();
        var controls = video.Content;
        video.Content = null;
        video.Content = controls;
        var handled = false;
        window.AddHandler(InputElement.KeyDownEvent, (_, e) => handled = e.Handled, RoutingStrategies.Bubble, handledEventsToo: true);
        window.KeyPressQwerty(PhysicalKey.O, RawInputModifiers.Control);
        Assert.True(handled);
        main.Close();
    }
}
