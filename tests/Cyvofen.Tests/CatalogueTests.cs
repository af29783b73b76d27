/*
 * Drives the catalogue pages headlessly. Each test imports a playlist with StandIns.ImportAsync
 * and builds a MainWindowViewModel over its database, playlist service and credentials. It then
 * navigates to "live", "movies" or "series" and waits until the page's rail is filled and loading
 * has stopped. Tests then act on the CatalogueViewModel directly, or through a CatalogueView shown
 * in a window, running dispatcher jobs and layout by hand before reading the visual tree. Database
 * writes land asynchronously, so assertions on stored rows are polled with StandIns.Until.
 * AppSettings.Current is shared between tests, and the external-player test resets its value in a
 * finally block.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.Services;
using Cyvofen.Windows.ViewModels;
using Cyvofen.Windows.Views;
using Xunit;

namespace Cyvofen.Tests;

// The Live TV, Movies and Series pages through the view models the shell creates, on a playlist imported from the stand-in.
public sealed class CatalogueTests
{
    /// <summary>
    /// Imports the playlist of the given provider user ("demo" unless a test asks for "empty") and
    /// builds the shell over the same database, playlist service and credentials. It returns both
    /// so a test can check the database behind the page.
    /// </summary>
    private static async Task<(Imported Data, MainWindowViewModel Shell)> ShellAsync(string user = "demo")
    {
        var imported = await StandIns.ImportAsync(user);
        return (imported, new MainWindowViewModel(imported.Database, imported.Playlists, imported.Credentials));
    }

    /// <summary>
    /// Navigates the shell by key and fails unless the current page is a CatalogueViewModel. It
    /// then polls until the rail has entries and no load is running, since both arrive
    /// asynchronously after navigation.
    /// </summary>
    private static async Task<CatalogueViewModel> OpenAsync(MainWindowViewModel shell, string key)
    {
        shell.Navigate(key);
        var page = Assert.IsType<CatalogueViewModel>(shell.CurrentPage);
        await StandIns.Until(() => page.RailEntries.Count > 0 && !page.IsLoading);
        return page;
    }

    private static Task Rail(CatalogueViewModel page, string name)
    {
        // Picks the rail entry whose name matches exactly (First throws if none does) and waits
        // for the load that the selection starts to finish.
        page.SelectedRailEntry = page.RailEntries.First(e => e.Name == name);
        return StandIns.Until(() => !page.IsLoading);
    }

    // The page in a window of its own; a system font, since headless drawing has only the regular weight of the embedded one.
    private static Window Show(CatalogueViewModel page, double width)
    {
        var window = new Window { Width = width, Height = 900, FontFamily = FontFamily.Default, Content = new CatalogueView { DataContext = page } };
        window.Show();
        Settle(window);
        return window;
    }

    /// <summary>
    /// Runs queued UI jobs and a layout pass five times in a row, so work queued by one pass, such
    /// as bindings that change size, is run and laid out by the next before the test reads the
    /// visual tree.
    /// </summary>
    private static void Settle(Window window)
    {
        for (var i = 0; i < 5; i++) { Dispatcher.UIThread.RunJobs(); window.UpdateLayout(); }
    }

    [AvaloniaFact]
    public async Task LiveListShowsNumberedChannelsWithLogoAndNowProgramme()
    {
        var (_, shell) = await ShellAsync();
        var live = await OpenAsync(shell, "live");
        Assert.Equal(["Demo News", "Demo Weather", "Demo World 24"], live.Items.Select(i => i.Title));
        // Now and Next arrive after the channel list itself, so the test waits until every channel
        // has both before showing the page.
        await StandIns.Until(() => live.Items.All(i => i.Now is not null && i.Next is not null));
        var window = Show(live, 1400);

        var list = window.GetVisualDescendants().OfType<ListBox>().First(l => l.Name == "ChannelList");
        // Row index 1 is the second channel, so its number column reads "2". The row must also
        // show that channel's current programme title and its start–end range as TimeFormat.Range
        // writes it.
        var row = (Control)list.ContainerFromIndex(1)!;
        var texts = row.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("2", texts);
        Assert.Contains(live.Items[1].Now!.Title, texts);
        Assert.Contains(TimeFormat.Range(live.Items[1].Now!.Start, live.Items[1].Now!.End), texts);
        // The logo control in the row carries the item's artwork URL, which must point at the
        // provider's /images/ path.
        Assert.Equal(live.Items[1].ArtworkUrl, row.GetVisualDescendants().OfType<ArtworkView>().Single().Url);
        Assert.StartsWith(await StandIns.ProviderAsync() + "/images/", live.Items[1].ArtworkUrl);
        window.Close();
    }

    [AvaloniaFact]
    public async Task LiveGridTilesFollowTheSwitchAndTheViewportWidth()
    {
        var (_, shell) = await ShellAsync();
        var live = await OpenAsync(shell, "live");
        // The grid is checked on the All channels rail so there are enough items to fill several
        // rows.
        await Rail(live, "All channels");
        var window = Show(live, 1000);
        // Switching grid mode on after the page is shown, then settling, must make TileList
        // visible at the current width.
        live.IsGrid = true;
        Settle(window);

        var tiles = window.GetVisualDescendants().OfType<ListBox>().First(l => l.Name == "TileList");
        Assert.True(tiles.IsEffectivelyVisible);
        Assert.False(live.IsList);
        // The column count is taken from the first grid row. At 1000 pixels wide it must lie
        // between 2 and 7, and the first tile container must hold that many buttons of class card.
        var columns = live.GridRows[0].Items.Count;
        Assert.InRange(columns, 2, 7);
        // GridRows read row by row give back Items in the same order, so grouping into rows drops
        // or reorders nothing.
        Assert.Equal(live.Items, live.GridRows.SelectMany(r => r.Items));
        Assert.Equal(columns, tiles.ContainerFromIndex(0)!.GetVisualDescendants().OfType<Button>().Count(b => b.Classes.Contains("card")));

        // Widening the window to 1400 must yield more columns than before, and the grid choice is
        // recorded as "grid" in the shared AppSettings.Current.
        window.Width = 1400;
        Settle(window);
        Assert.True(live.GridRows[0].Items.Count > columns);
        Assert.Equal("grid", AppSettings.Current.LiveLayout);
        // Grid mode is switched off before closing because the layout choice lives in the shared
        // settings object.
        live.IsGrid = false;
        window.Close();
    }

    [AvaloniaFact]
    public async Task LiveDetailOpensOnSelectionAndEscapeClosesIt()
    {
        var (_, shell) = await ShellAsync();
        // Shows a window for the whole shell via StandIns.WindowAsync, so the Escape check also
        // covers the shell's exit confirmation.
        var window = await StandIns.WindowAsync(shell);
        var live = await OpenAsync(shell, "live");
        Settle(window);
        var list = window.GetVisualDescendants().OfType<ListBox>().First(l => l.Name == "ChannelList");

        // Selecting the second row in the ListBox alone, with no command call, must set
        // SelectedItem to the same object and open the detail.
        list.SelectedIndex = 1;
        Assert.Same(live.Items[1], live.SelectedItem);
        Assert.True(live.IsDetailOpen);
        Assert.True(list.ContainerFromIndex(1)!.Focus());
        // Escape with the row focused must close the detail and clear the list selection, and must
        // not open the shell's exit confirmation.
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(live.IsDetailOpen);
        Assert.False(shell.ExitConfirmationVisible);
        Assert.Null(list.SelectedItem);
        window.Close();
    }

    [AvaloniaFact]
    public async Task FavouriteChannelIsStoredAndCountedAndListedUnderFavourites()
    {
        var (data, shell) = await ShellAsync();
        var live = await OpenAsync(shell, "live");
        var channel = live.Items[2];

        // Items[2] is the third channel of the default category; the command marks it favourite.
        live.FavouriteCommand.Execute(channel);

        Assert.True(channel.IsFavourite);
        // The Favourites rail count updates at once, while the stored row is written later, so the
        // database count is polled rather than read.
        Assert.Equal("1", live.RailEntries.Single(e => e.IsFavourites).CountText);
        await StandIns.Until(() => data.Database.CountFavourites(data.Id, CatalogueKind.Live) == 1);
        await Rail(live, "Favourites");
        // Only the starred channel is listed under Favourites, and the count text names the
        // favourites mode: "1 favourites".
        Assert.Equal([channel.ProviderId], live.Items.Select(i => i.ProviderId));
        Assert.Equal("1 favourites", live.CountText);
    }

    [AvaloniaFact]
    public async Task MoviesShowPostersOfTheChosenCategory()
    {
        var (_, shell) = await ShellAsync();
        var movies = await OpenAsync(shell, "movies");
        // The default rail shows all six movies of the demo playlist, each with a .png poster.
        Assert.Equal(6, movies.Items.Count);
        Assert.All(movies.Items, m => Assert.EndsWith(".png", m.ArtworkUrl));

        await Rail(movies, "FR | Films");

        // Choosing FR | Films narrows the list to its three titles in default order, and the count
        // text follows.
        Assert.Equal(["Minuit Pile", "Le Signal", "La Mire"], movies.Items.Select(i => i.Title));
        Assert.Equal("3 movies", movies.CountText);
    }

    [AvaloniaFact]
    public async Task MovieDetailFetchesTheSynopsisFromTheProvider()
    {
        var (data, shell) = await ShellAsync();
        var movies = await OpenAsync(shell, "movies");
        var movie = movies.Items.Single(i => i.Title == "Sine Wave");
        // After the catalogue import Synopsis is null; opening the detail is what asks the
        // provider for it.
        Assert.Null(movie.Synopsis);

        movies.OpenItemCommand.Execute(movie);

        // The command sets the selection synchronously, while the synopsis arrives later and has
        // to be polled.
        Assert.Same(movie, movies.SelectedItem);
        await StandIns.Until(() => movie.Synopsis == "A tone at 440 hertz hides a message.");
        Assert.True(movies.CanPlayDetail);
        // The fetched synopsis is also stored: searching the saved movies for "Sine" (offset 0,
        // page of five) returns the same text.
        await StandIns.Until(() => data.Database.PageCatalogue(data.Id, CatalogueKind.Movie, null, "Sine", 0, 5)[0].Synopsis == movie.Synopsis);
    }

    [AvaloniaFact]
    public async Task SavedProgressOffersResumeAndStartOverClearsIt()
    {
        var (data, shell) = await ShellAsync();
        var movies = await OpenAsync(shell, "movies");
        var movie = movies.Items.Single(i => i.Title == "Colour Bars");
        // Stores a position of 130 before the detail opens. 130 seconds is 2 min 10 s, hence the
        // label "Resume from 2:10".
        data.Database.SaveProgress(data.Id, CatalogueKind.Movie, movie.ProviderId, 130, 4000);

        movies.OpenItemCommand.Execute(movie);
        await StandIns.Until(() => movies.HasResume);
        Assert.Equal("Resume from 2:10", movies.PlayLabel);

        // Start over clears the resume state asynchronously. Afterwards the label is plain "Play"
        // and the stored position is 0.
        movies.StartOverCommand.Execute(null);

        await StandIns.Until(() => !movies.HasResume);
        Assert.Equal("Play", movies.PlayLabel);
        Assert.Equal(0, data.Database.GetProgress(data.Id, CatalogueKind.Movie, movie.ProviderId).position);
    }

    [AvaloniaFact]
    public async Task ExternalPlayerGetsTheStreamAsOneArgument()
    {
        var (data, shell) = await ShellAsync();
        var movies = await OpenAsync(shell, "movies");
        // A quoted path with a space, as the player's own button takes it.
        var player = Path.Combine(TestData.Root, "my player " + Guid.NewGuid().ToString("N") + ".sh");
        // The script writes each argument it receives on its own line into a file named after
        // itself plus .out, so the test can see how the command line was split.
        File.WriteAllText(player, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.out\"\n");
        // Execute permission is set with SetUnixFileMode, which together with /bin/sh needs a Unix
        // host.
        File.SetUnixFileMode(player, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The player setting lives in the shared AppSettings.Current, so the finally block empties
        // it again whatever the outcome.
        AppSettings.Current.ExternalPlayer = $"\"{player}\" --fullscreen";
        try
        {
            // A configured player makes CanOpenExternal true before any item is opened.
            Assert.True(movies.CanOpenExternal);
            movies.OpenItemCommand.Execute(movies.Items.Single(i => i.Title == "The Test Pattern"));
            movies.OpenExternalCommand.Execute(null);
            // The script runs in its own process, so the test polls until the output file exists
            // and ends in a newline, meaning the last argument has been written.
            await StandIns.Until(() => File.Exists(player + ".out") && File.ReadAllText(player + ".out").EndsWith('\n'));
            // Exactly two arguments arrive: the fixed flag, then the stream URL for provider id
            // 201 under the playlist's URL, kept whole as one argument.
            Assert.Equal(["--fullscreen", $"{data.Url}/movie/demo/demo/201.mkv"], File.ReadAllLines(player + ".out"));
        }
        finally { AppSettings.Current.ExternalPlayer = ""; }
    }

    [AvaloniaFact]
    public async Task SeriesDetailShowsSeasonChipsAndTheEpisodesOfTheChosenSeason()
    {
        var (_, shell) = await ShellAsync();
        var series = await OpenAsync(shell, "series");
        // Opening a series starts a detail load; the test waits for season chips to appear and for
        // DetailLoading to end.
        series.OpenItemCommand.Execute(series.Items.Single(i => i.Title == "Control Room"));
        await StandIns.Until(() => series.SeasonChips.Count > 0 && !series.DetailLoading);

        // On open the first season is selected, its rows read titles like "E01 · Pilot", and the
        // play label names season 1 episode 1.
        Assert.Equal(["Season 1", "Season 2"], series.SeasonChips.Select(c => c.Label));
        Assert.True(series.SeasonChips[0].IsSelected);
        Assert.Equal(["E01 · Pilot", "E02 · Dead Air"], series.VisibleEpisodeRows.Select(r => r.Title));
        Assert.Equal("Play S1 E1", series.PlayLabel);

        // SelectSeasonCommand takes the season number, not a chip index. Here 2 selects the second
        // chip and shows that season's three episodes, read as raw episode titles.
        series.SelectSeasonCommand.Execute(2);

        Assert.Equal(["Back on Air", "Interference", "Sign-off"], series.VisibleEpisodeRows.Select(r => r.Episode.Title));
        Assert.Equal([false, true], series.SeasonChips.Select(c => c.IsSelected));
    }

    [AvaloniaFact]
    public async Task EachEpisodeShowsItsOwnProgressAndPlayResumesTheLatest()
    {
        var (data, shell) = await ShellAsync();
        var series = await OpenAsync(shell, "series");
        var show = series.Items.Single(i => i.Title == "Signal Lost");
        // Episodes are fetched from the provider and stored before the detail opens, so progress
        // can be saved against their provider ids.
        var episodes = await data.Playlists.FetchEpisodesAsync(data.Id, show.ProviderId);
        data.Database.ReplaceEpisodes(data.Id, show.ProviderId, episodes);
        // Episode 0 is saved at 75 of 75, which counts as watched; episode 2, at 40 of 75, becomes
        // the resume point.
        data.Database.SaveProgress(data.Id, CatalogueKind.Series, episodes[0].ProviderId, 75, 75);
        data.Database.SaveProgress(data.Id, CatalogueKind.Series, episodes[2].ProviderId, 40, 75);

        series.OpenItemCommand.Execute(show);
        await StandIns.Until(() => series.VisibleEpisodeRows.Count > 0);

        // Play resumes episodes[2], season 2 episode 1, from 40 seconds shown as 0:40. The detail
        // opens on that season.
        Assert.Equal("Resume S2 E1 from 0:40", series.PlayLabel);
        Assert.True(series.HasResume);
        // Row progress is position over length: 40 / 75 = 0.533, rounded to 0.53, and 0 for the
        // unplayed episode.
        Assert.Equal([0.53, 0], series.VisibleEpisodeRows.Select(r => Math.Round(r.Progress, 2)));
        series.SelectSeasonCommand.Execute(1);
        // In season 1 the fully played episode is marked watched, and neither row shows partial
        // progress.
        Assert.Equal([true, false], series.VisibleEpisodeRows.Select(r => r.Watched));
        Assert.All(series.VisibleEpisodeRows, r => Assert.False(r.HasProgress));
    }

    [AvaloniaFact]
    public async Task RailListsAllFavouritesAndEachCategoryWithItsCountAndFiltersByName()
    {
        var (_, shell) = await ShellAsync();
        var live = await OpenAsync(shell, "live");
        // The rail lists All channels, Favourites, then each category with its item count. The
        // default selection is the first category, not All channels.
        Assert.Equal(["All channels · 8", "Favourites · 0", "EN | News · 3", "FR | Sport · 2", "DE | Unterhaltung · 2", "XXX | Adult · 1"],
            live.RailEntries.Select(e => $"{e.Name} · {e.CountText}"));
        Assert.Equal("EN | News", live.SelectedRailEntry!.Name);

        // The filter matches case-insensitively and always keeps the All channels and Favourites
        // entries. EN | News is filtered out, so the selection becomes null.
        live.CategoryFilter = "sport";
        Assert.Equal(["All channels", "Favourites", "FR | Sport"], live.RailEntries.Select(e => e.Name));
        Assert.Null(live.SelectedRailEntry);
        live.CategoryFilter = "";
        // Clearing the filter brings back the previous category as the selection.
        Assert.Equal("EN | News", live.SelectedRailEntry!.Name);
    }

    [AvaloniaFact]
    public async Task LanguageChoiceNarrowsTheRailAndTheItems()
    {
        var (_, shell) = await ShellAsync();
        var movies = await OpenAsync(shell, "movies");
        // The movies span more than one language, so a language choice is offered, and "fr" is
        // picked by key.
        Assert.True(movies.HasLanguageChoice);
        var french = movies.LanguageOptions.Single(o => o.Key == "fr");

        movies.SelectedLanguage = french;
        await StandIns.Until(() => !movies.IsLoading && movies.Items.Count == 3);

        // With French chosen, All counts three, only FR | Films is left in the rail, and every
        // item belongs to category "11".
        Assert.Equal(["All · 3", "Favourites · 0", "FR | Films · 3"], movies.RailEntries.Select(e => $"{e.Name} · {e.CountText}"));
        Assert.Equal("3 movies", movies.CountText);
        Assert.All(movies.Items, m => Assert.Equal("11", m.CategoryId));
    }

    [AvaloniaFact]
    public async Task SearchLooksInsideTheChosenCategoryOnly()
    {
        var (_, shell) = await ShellAsync();
        var live = await OpenAsync(shell, "live");
        // The query applies within the selected EN | News category, which holds no sports channel,
        // so the page reports empty.
        live.Query = "Sport";
        await StandIns.Until(() => !live.IsLoading);
        Assert.True(live.IsEmpty);

        // Moving to All channels with the same query finds both sports channels, and the count
        // text switches to results.
        await Rail(live, "All channels");

        Assert.Equal(["Canal Sport Démo", "Sport Plus Démo"], live.Items.Select(i => i.Title));
        Assert.Equal("2 results", live.CountText);
    }

    [AvaloniaFact]
    public async Task SortOrdersTitlesAscendingOrDescending()
    {
        var (_, shell) = await ShellAsync();
        var movies = await OpenAsync(shell, "movies");
        Assert.Equal(["Default", "A–Z", "Z–A"], movies.SortOptions);

        // SortIndex follows SortOptions: 1 is A–Z and 2 is Z–A. The wait checks the first title,
        // so it ends only once the reordered page has arrived.
        movies.SortIndex = 1;
        await StandIns.Until(() => !movies.IsLoading && movies.Items[0].Title == "Colour Bars");
        Assert.Equal(["Colour Bars", "La Mire", "Le Signal", "Minuit Pile", "Sine Wave", "The Test Pattern"], movies.Items.Select(i => i.Title));
        movies.SortIndex = 2;
        await StandIns.Until(() => !movies.IsLoading && movies.Items[0].Title == "The Test Pattern");
        Assert.Equal("Colour Bars", movies.Items[^1].Title);
    }

    [AvaloniaFact]
    public async Task PostersComeInPagesOfFortyEightAsTheListScrolls()
    {
        var (data, shell) = await ShellAsync();
        // Adds 100 more movies (ids 5001 to 5100) to category "10" before the page opens, giving
        // 106 movies in all.
        data.Database.InsertContent(data.Id, Enumerable.Range(1, 100).Select(n => new ContentItem
        {
            ProviderId = (5000 + n).ToString(), Kind = CatalogueKind.Movie, Title = $"Extra {n:000}", CategoryId = "10"
        }).ToList());
        var movies = await OpenAsync(shell, "movies");
        // The first page holds 48 items, and HasMore says more exist.
        Assert.Equal(48, movies.Items.Count);
        Assert.True(movies.HasMore);
        var window = Show(movies, 1400);
        var list = window.GetVisualDescendants().OfType<CatalogueListBox>().Single();

        // Scrolling the list's ScrollViewer to the bottom triggers the second page: 48 + 48 = 96.
        list.Scroll!.Offset = new Avalonia.Vector(0, list.Scroll.Extent.Height);
        Settle(window);
        await StandIns.Until(() => movies.Items.Count == 96);
        // The command loads the last 10 items (96 + 10 = 106), after which HasMore is false. The
        // distinct count proves no page repeated an item.
        movies.LoadMoreCommand.Execute(null);
        await StandIns.Until(() => !movies.HasMore);

        Assert.Equal(106, movies.Items.Select(i => i.ProviderId).Distinct().Count());
        Assert.Equal(movies.Items, movies.GridRows.SelectMany(r => r.Items));

        // Swapping the DataContext to the Series page must keep the same VodBrowserView instance.
        // The Series page must also end up with the poster width the Movies page computed at this
        // window width.
        var page = window.GetVisualDescendants().OfType<VodBrowserView>().Single();
        ((Control)window.Content!).DataContext = shell.Series;
        Settle(window);
        Assert.Same(page, window.GetVisualDescendants().OfType<VodBrowserView>().Single());
        Assert.NotEqual(190, movies.PosterWidth);
        Assert.Equal(movies.PosterWidth, shell.Series.PosterWidth);
        window.Close();
    }

    [AvaloniaFact]
    public async Task EmptyCatalogueAndEmptyFavouritesSayWhyOnceLoaded()
    {
        // The "empty" provider user yields a playlist with no items, so the live page is empty and
        // points the user to Playlists.
        var (_, shell) = await ShellAsync("empty");
        var live = await OpenAsync(shell, "live");
        Assert.True(live.IsEmpty);
        Assert.Equal("Add a playlist in Playlists to start importing.", live.EmptyText);

        var (_, demo) = await ShellAsync();
        var series = await OpenAsync(demo, "series");
        // On the demo playlist, choosing Favourites starts a load. IsEmpty stays false while it
        // runs, so the empty message appears only once the load finds nothing.
        series.SelectedRailEntry = series.RailEntries.Single(e => e.IsFavourites);
        Assert.True(series.IsLoading);
        Assert.False(series.IsEmpty);
        await StandIns.Until(() => !series.IsLoading);
        Assert.True(series.IsEmpty);
        Assert.Equal("No favourites yet. Star a title to find it here.", series.EmptyText);
    }
}
