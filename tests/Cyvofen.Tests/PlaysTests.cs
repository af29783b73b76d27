/*
 * Drives playback from each catalogue page, the home page, search and the guide, and checks that
 * the shell's player shows the expected item. Each test builds a shell with ShellAsync and
 * navigates to a page. It then waits with StandIns.Until for the page's data, runs the page's own
 * command and awaits PlayingAsync for the expected provider id. When one test plays twice,
 * CloseAsync must run between the two plays.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.ViewModels;
using Cyvofen.Windows.Views;
using LibVLCSharp.Shared;
using Xunit;
using static Cyvofen.Tests.PlayerTests;

namespace Cyvofen.Tests;

// Each page's way into the player, through the page's own commands, with the gate opened by the licence view model's preview hook.
public sealed class PlaysTests
{
    // Closing hands control back to the gate, which locks again; the hook opens it for the next play.
    private static async Task CloseAsync(MainWindowViewModel shell)
    {
        shell.ClosePlayer();
        // Waits until the player is hidden before the pause and the preview, so the next command
        // starts from a closed player.
        await StandIns.Until(() => !shell.IsPlayerVisible);
        await Task.Delay(300);
        shell.Licence.PreviewScreen(LicenceScreen.None);
    }

    /// <summary>
    /// Navigates by key and fails at once unless the page is a CatalogueViewModel. It then polls,
    /// for up to Until's default 30 seconds, until the rail has entries, loading has ended and the
    /// list holds items, so callers can index Items[0] safely.
    /// </summary>
    private static async Task<CatalogueViewModel> PageAsync(MainWindowViewModel shell, string key)
    {
        shell.Navigate(key);
        var page = Assert.IsType<CatalogueViewModel>(shell.CurrentPage);
        await StandIns.Until(() => page.RailEntries.Count > 0 && !page.IsLoading && page.Items.Count > 0);
        return page;
    }

    [AvaloniaFact]
    public async Task EnterOnTheLiveListPlaysTheChannelAndTheListDrivesZapping()
    {
        var (_, shell) = await ShellAsync();
        var live = await PageAsync(shell, "live");
        var window = new Window { Width = 1400, Height = 900, Content = new CatalogueView { DataContext = live } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        live.SelectCommand.Execute(live.Items[0]);
        // The key press goes to the focused control, so the first channel's container in the
        // ChannelList box is focused before Enter is sent.
        window.GetVisualDescendants().OfType<ListBox>().Single(l => l.Name == "ChannelList").ContainerFromItem(live.Items[0])!.Focus();
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await PlayingAsync(shell, live.Items[0].ProviderId);
        Assert.True(shell.IsLivePlayer);
        Assert.Equal(live.Items[0].Title, shell.PlayerTitle);
        await Key(shell, Avalonia.Input.Key.PageDown);
        await PlayingAsync(shell, live.Items[1].ProviderId);
        // Zapping wraps around: from Items[1], one PageUp goes to Items[0] and a second goes to
        // Items[^1], the last channel.
        await Key(shell, Avalonia.Input.Key.PageUp);
        await Key(shell, Avalonia.Input.Key.PageUp);
        await PlayingAsync(shell, live.Items[^1].ProviderId);
        window.Close();
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task MoviePagePlayResumesWhereItLeftOffAndStartOverBeginsAtZero()
    {
        var (imported, shell) = await ShellAsync();
        var movies = await PageAsync(shell, "movies");
        var movie = movies.Items.Single(i => i.Title == "La Mire");
        // Saves 40 as this movie's progress. The player's Time is read in milliseconds, so
        // resuming shows up as Time reaching 40000.
        imported.Database.SaveProgress(imported.Id, CatalogueKind.Movie, movie.ProviderId, 40, null);
        movies.OpenItemCommand.Execute(movie);
        await StandIns.Until(() => movies.HasResume);
        movies.PlayDetailCommand.Execute(null);
        var vlc = await PlayingAsync(shell, movie.ProviderId);
        await StandIns.Until(() => vlc.Time >= 40000);
        Assert.Equal(("La Mire", true), (shell.PlayerTitle, shell.IsVodPlayer));
        await CloseAsync(shell);
        movies.StartOverCommand.Execute(null);
        await PlayingAsync(shell, movie.ProviderId);
        await Task.Delay(1000);
        // Reads the player object from the first play again: after a second of Start Over its Time
        // must lie between 1 ms and 10 s, well below the saved 40 s.
        Assert.InRange(vlc.Time, 1, 10000);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task AnEpisodeOfTheSeriesPageListPlays()
    {
        var (_, shell) = await ShellAsync();
        var series = await PageAsync(shell, "series");
        series.OpenItemCommand.Execute(series.Items.Single(i => i.Title == "Control Room"));
        await StandIns.Until(() => series.VisibleEpisodeRows.Count > 1 && !series.DetailLoading);
        // Index 1 takes the second visible row, which is why the wait asks for more than one row.
        var row = series.VisibleEpisodeRows[1];
        series.PlayEpisodeCommand.Execute(row);
        await PlayingAsync(shell, row.Episode.ProviderId);
        Assert.Equal((row.Episode, "Control Room"), (shell.CurrentEpisode, shell.PlayerTitle));
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task HomeContinueFavouriteChannelAndRecentCardsPlay()
    {
        var (imported, shell) = await ShellAsync();
        // Movie 201 with progress fills Continue, and channel 101 with progress appears among the
        // recents as Demo News. Channel 104 is a favourite. The Single calls below rely on
        // Continue holding exactly one card.
        imported.Database.SaveProgress(imported.Id, CatalogueKind.Movie, "201", 40, null);
        imported.Database.SaveProgress(imported.Id, CatalogueKind.Live, "101", 300, null);
        imported.Database.SetFavourite(imported.Id, CatalogueKind.Live, "104", true);
        var home = shell.Home;
        shell.Navigate("home");
        await StandIns.Until(() => home.HasContinue && home.HasFavouriteChannels && home.HasRecents);

        shell.PlayHomeCommand.Execute(home.ContinueCards.Single().Row);
        var vlc = await PlayingAsync(shell, "201");
        await StandIns.Until(() => vlc.Time >= 40000);
        Assert.Equal("The Test Pattern", shell.PlayerTitle);
        await CloseAsync(shell);

        home.PlayChannelCommand.Execute(home.FavouriteChannels.Single().Item);
        await PlayingAsync(shell, "104");
        Assert.Equal(("Canal Sport Démo", true), (shell.PlayerTitle, shell.IsLivePlayer));
        await CloseAsync(shell);

        shell.PlayHomeCommand.Execute(home.RecentCards.Single(card => card.Title == "Demo News").Row);
        await PlayingAsync(shell, "101");
        Assert.True(shell.IsLivePlayer);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task SearchPlaysALiveResultAndOpensMoviesAndSeriesOnTheirPages()
    {
        var (_, shell) = await ShellAsync();
        var search = shell.Search;
        shell.Navigate("search");
        // The one-letter query matches items of all three kinds, which the wait checks as three
        // visible sections.
        search.Query = "n";
        await StandIns.Until(() => !search.IsSearching && search.VisibleSections.Count == 3);
        ContentItem First(CatalogueKind kind) => search.VisibleSections.Single(s => s.Kind == kind).Items[0];

        // Movie and series results only switch the shell to their pages, and the assertions below
        // check that no player is shown. Only the live result plays.
        search.OpenResultCommand.Execute(First(CatalogueKind.Movie));
        Assert.Same(shell.Movies, shell.CurrentPage);
        search.OpenResultCommand.Execute(First(CatalogueKind.Series));
        Assert.Same(shell.Series, shell.CurrentPage);
        Assert.False(shell.IsPlayerVisible);

        var channel = First(CatalogueKind.Live);
        search.OpenResultCommand.Execute(channel);
        await PlayingAsync(shell, channel.ProviderId);
        Assert.Equal((channel.Title, true), (shell.PlayerTitle, shell.IsLivePlayer));
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task WatchOnAGuideProgrammePlaysItsChannel()
    {
        var (_, shell) = await ShellAsync();
        var guide = shell.Guide;
        shell.Navigate("guide");
        await StandIns.Until(() => guide.Rows.Count > 1 && !guide.IsLoading);
        var row = guide.Rows[1];
        // Selects the first programme of the second row's channel, because WatchProgrammeCommand
        // takes no parameter and plays the channel of the programme shown.
        guide.ShowProgramme(row.Channel, row.Blocks[0].Programme);
        guide.WatchProgrammeCommand.Execute(null);
        await PlayingAsync(shell, row.Channel.ProviderId);
        Assert.Equal((row.Channel.Name, true), (shell.PlayerTitle, shell.IsLivePlayer));
        shell.Dispose();
    }
}
