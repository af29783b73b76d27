/*
 * Drives the home dashboard, the search page and the YouTube page through MainWindowViewModel and
 * checks what their view models expose and where their commands lead. Most tests use a catalogue
 * from StandIns.ImportAsync, and some seed progress and favourites into its database before the
 * shell is built. Home rows and search results load in the background, so assertions wait with
 * StandIns.Until before reading them. The view tests host HomeView or SearchView in a headless
 * Window and read the visible controls or feed keys. The YouTube tests replace the browser
 * launcher with a recorder and compare the addresses it was handed.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Cyvofen.Windows.Data;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.Services;
using Cyvofen.Windows.ViewModels;
using Cyvofen.Windows.Views;
using Xunit;

namespace Cyvofen.Tests;

public sealed class HomeSearchTests
{
    /// <summary>
    /// Builds a shell on one import's database, playlist service and credentials, so its pages all
    /// read that import's catalogue.
    /// </summary>
    private static MainWindowViewModel Shell(Imported imported) => new(imported.Database, imported.Playlists, imported.Credentials);

    /// <summary>
    /// Looks a series up by title, asking for one row at offset 0; Single throws when the title
    /// matches nothing, so a missing show fails here and not in a later assertion.
    /// </summary>
    private static string SeriesId(Imported imported, string title) =>
        imported.Database.Page(imported.Id, CatalogueKind.Series, null, title, 0, 1).Single().ProviderId;

    /// <summary>
    /// With no playlist, Home shows the setup card instead of the dashboard, and both its playlist
    /// and settings buttons lead to the playlist manager; Navigate("home") in between makes the
    /// second check start from Home again.
    /// </summary>
    [AvaloniaFact]
    public void HomeWithoutPlaylistShowsTheSetupThatLeadsToPlaylists()
    {
        var shell = StandIns.Shell();

        Assert.True(shell.Home.ShowSetup);
        Assert.False(shell.Home.ShowDashboard);
        Assert.Equal("Start your Cyvofen space", shell.Home.WelcomeText);
        shell.Home.OpenPlaylistsCommand.Execute(null);
        Assert.Same(shell.PlaylistManager, shell.CurrentPage);
        shell.Navigate("home");
        shell.Home.OpenSettingsCommand.Execute(null);
        Assert.Same(shell.PlaylistManager, shell.CurrentPage);
    }

    [AvaloniaFact]
    public async Task HomeShowsThePlaylistItsRowsAndOpensWhatTheyHold()
    {
        var imported = await StandIns.ImportAsync();
        var (database, id) = (imported.Database, imported.Id);
        database.SaveProgress(id, CatalogueKind.Movie, "201", 1800, 5400);
        database.SaveProgress(id, CatalogueKind.Live, "101", 300, null);
        database.SaveProgress(id, CatalogueKind.Movie, "205", 5390, 5400);
        database.SetFavourite(id, CatalogueKind.Live, "104", true);
        database.SetFavourite(id, CatalogueKind.Movie, "202", true);
        database.SetFavourite(id, CatalogueKind.Series, SeriesId(imported, "Control Room"), true);
        var shell = Shell(imported);
        var home = shell.Home;
        // Home fills its rows asynchronously after the shell is built, so the assertions wait for
        // the continue row to arrive first.
        await StandIns.Until(() => home.HasContinue);

        Assert.True(home.ShowDashboard);
        Assert.Equal(home.Greeting, home.WelcomeText);
        Assert.Equal(["8 channels", "6 titles", "3 shows"], [home.LiveCountText, home.MovieCountText, home.SeriesCountText]);
        // Only movie 201 is in Continue watching: 1800 of 5400 seconds gives Progress 1/3. Movie
        // 205, at 5390 of 5400 seconds, is left out of that row.
        var resume = Assert.Single(home.ContinueCards);
        Assert.Equal(("The Test Pattern", 1800, 1 / 3.0), (resume.Title, resume.Row.PositionSeconds, resume.Progress));
        // Order() sorts the two titles, so the check holds whichever of them was played last.
        Assert.Equal(["Demo News", "Le Signal"], home.RecentCards.Select(card => card.Title).Order());
        Assert.Equal(["Canal Sport Démo"], home.FavouriteChannels.Select(tile => tile.Title));
        // The indexes used below rely on this order: [0] is the movie Colour Bars, [1] the series
        // Control Room.
        Assert.Equal(["Colour Bars", "Control Room"], home.FavouriteMedia.Select(tile => tile.Title));

        // Playing waits behind the licence gate, which stays locked here.
        shell.PlayHomeCommand.Execute(resume.Row);
        home.PlayChannelCommand.Execute(home.FavouriteChannels[0].Item);
        Assert.False(shell.IsPlayerVisible);

        // Opening a favourite switches to the page of its kind and selects the item there: the
        // series goes to Series, the movie to Movies.
        home.OpenMediaCommand.Execute(home.FavouriteMedia[1].Item);
        Assert.Same(shell.Series, shell.CurrentPage);
        Assert.Equal("Control Room", shell.Series.SelectedItem?.Title);
        home.OpenMediaCommand.Execute(home.FavouriteMedia[0].Item);
        Assert.Same(shell.Movies, shell.CurrentPage);
        Assert.Equal("Colour Bars", shell.Movies.SelectedItem?.Title);
        home.OpenSearchCommand.Execute(null);
        Assert.Same(shell.Search, shell.CurrentPage);

        // Clearing recents empties only that row; Continue watching keeps its card and a success
        // toast is raised.
        home.ClearRecentCommand.Execute(null);
        await StandIns.Until(() => !home.HasRecents);
        Assert.True(home.HasContinue);
        Assert.Contains(shell.Toasts, toast => toast.Kind == ToastKind.Success);
    }

    [AvaloniaFact]
    public async Task HomeViewHidesEachRowWhileItIsEmpty()
    {
        var imported = await StandIns.ImportAsync();
        var shell = Shell(imported);
        // The shell is the window's context and Home the view's, so the view's bindings and
        // carousels run for real in the headless window.
        var window = new Window { FontFamily = Avalonia.Media.FontFamily.Default, DataContext = shell, Content = new HomeView { DataContext = shell.Home } };
        window.Show();
        // Lists the Title of each visible Carousel in visual order, which is how a row hidden
        // while empty is told apart from one shown.
        string[] Shown() => [.. window.GetVisualDescendants().OfType<Windows.Views.Carousel>().Where(row => row.IsVisible).Select(row => row.Title!)];
        // ShowHint marks a finished load with nothing to show; RunJobs flushes queued dispatcher
        // work so visibility bindings are applied before they are read.
        await StandIns.Until(() => shell.Home.ShowHint);
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(Shown());

        imported.Database.SaveProgress(imported.Id, CatalogueKind.Movie, "203", 600, 6000);
        imported.Database.SetFavourite(imported.Id, CatalogueKind.Live, "101", true);
        // Writing to the database does not update Home on its own; Invalidate makes it reload, and
        // the favourite-channels flag shows that the reload has finished.
        shell.Home.Invalidate();
        await StandIns.Until(() => shell.Home.HasFavouriteChannels);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["Continue watching", "Favourite channels"], Shown());
        Assert.False(shell.Home.ShowHint);
        // Each card is a Button with the card class; the continue card plays through the shell's
        // PlayHomeCommand, while a channel card uses Home's PlayChannelCommand.
        var cards = window.GetVisualDescendants().OfType<Button>().Where(button => button.Classes.Contains("card")).ToList();
        Assert.Equal([shell.PlayHomeCommand, shell.Home.PlayChannelCommand], cards.Select(card => card.Command));
    }

    [AvaloniaFact]
    public async Task SearchFindsEveryKindFiltersAndOpensResults()
    {
        var shell = Shell(await StandIns.ImportAsync());
        var search = shell.Search;
        shell.Navigate("search");
        Assert.True(search.ShowPrompt);

        // Setting Query starts a search at once, so IsSearching is already true on the next line,
        // and the results arrive later.
        search.Query = "n";
        Assert.True(search.IsSearching);
        await StandIns.Until(() => !search.IsSearching);
        // Each label joins the kind and its hit count with two spaces; the query "n" finds 5
        // channels, 4 movies and 3 series in this catalogue.
        Assert.Equal(["Live TV  5", "Movies  4", "Series  3"], [search.LiveLabel, search.MoviesLabel, search.SeriesLabel]);
        Assert.Equal(3, search.VisibleSections.Count);

        // A kind filter narrows VisibleSections to that one section, whose items are then opened
        // on their own page.
        search.FilterMovies = true;
        var movies = Assert.Single(search.VisibleSections);
        search.OpenResultCommand.Execute(movies.Items.First(item => item.Title == "Sine Wave"));
        Assert.Same(shell.Movies, shell.CurrentPage);
        Assert.Equal("Sine Wave", shell.Movies.SelectedItem?.Title);

        // OpenFirstResult opens the first hit of the filtered section; for series that is Control
        // Room.
        search.FilterSeries = true;
        search.OpenFirstResult();
        Assert.Same(shell.Series, shell.CurrentPage);
        Assert.Equal("Control Room", shell.Series.SelectedItem?.Title);

        // The first live hit is a channel, and playing it waits behind the locked licence gate, so
        // the page stays on search and no player shows.
        shell.Navigate("search");
        search.FilterLive = true;
        search.OpenFirstResult();
        Assert.Same(shell.Search, shell.CurrentPage);
        Assert.False(shell.IsPlayerVisible);

        // A query with no hits sets NoResults; ClearCommand empties the query and drops every
        // section, which brings the prompt back.
        search.Query = "zzzz";
        await StandIns.Until(() => search.NoResults);
        search.ClearCommand.Execute(null);
        await StandIns.Until(() => !search.IsSearching);
        Assert.Equal("", search.Query);
        Assert.True(search.ShowPrompt);
        Assert.Empty(search.SearchSections);
    }

    [AvaloniaFact]
    public async Task SearchBoxTakesFocusTypingAndEnter()
    {
        var shell = Shell(await StandIns.ImportAsync());
        var window = new Window { FontFamily = Avalonia.Media.FontFamily.Default, DataContext = shell, Content = new SearchView { DataContext = shell.Search } };
        window.Show();
        var box = window.GetVisualDescendants().OfType<TextBox>().Single(box => box.Name == "SearchBox");
        // Focus is cleared first, so the IsFocused check below shows that RequestFocus moved it to
        // the box.
        window.FocusManager!.ClearFocus();

        // What the window does on Ctrl+K or Ctrl+F.
        shell.Navigate("search");
        shell.Search.RequestFocus();
        Dispatcher.UIThread.RunJobs();
        Assert.True(box.IsFocused);

        // Typed text reaches Query through the box's binding; once results are in, Enter opens the
        // first one, the movie Sine Wave.
        window.KeyTextInput("sine");
        Assert.Equal("sine", shell.Search.Query);
        await StandIns.Until(() => shell.Search.VisibleSections.Count > 0);
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.Equal("Sine Wave", shell.Movies.SelectedItem?.Title);
        Assert.Same(shell.Movies, shell.CurrentPage);
    }

    [AvaloniaFact]
    public async Task EscapeClearsTheSearchFirstAndOnlyThenAsksToQuit()
    {
        var shell = StandIns.Shell();
        var window = await StandIns.WindowAsync(shell);
        shell.Navigate("search");
        shell.Search.Query = "demo";
        // Waiting until the search box holds focus makes the Escape presses below go to it first.
        await StandIns.Until(() => window.FocusManager?.GetFocusedElement() is TextBox { Name: "SearchBox" });

        // The first Escape only clears the non-empty query; the second, with nothing left to
        // clear, opens the exit confirmation, and the third closes it again.
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.Equal(("", false), (shell.Search.Query, shell.ExitConfirmationVisible));
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.True(shell.ExitConfirmationVisible);
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.False(shell.ExitConfirmationVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task SearchSectionsPreviewShowAllAndLoadMore()
    {
        // A database of its own: one movie category with 60 titles and one live category of three
        // channels whose titles also contain "movie", so the query fills two sections.
        var database = new CyvofenDatabase(TestData.NewDatabasePath());
        var id = database.AddPlaylist("P", "http://127.0.0.1:1", Guid.NewGuid().ToString("N"));
        database.InsertCategories(id, [new CategoryRecord(CatalogueKind.Movie, "1", "Films", 0, 0), new CategoryRecord(CatalogueKind.Live, "2", "News", 0, 0)]);
        database.InsertContent(id, [.. Enumerable.Range(1, 60).Select(n => new ContentItem { ProviderId = $"{n}", Kind = CatalogueKind.Movie, Title = $"Movie {n:00}", CategoryId = "1" }),
            .. Enumerable.Range(1, 3).Select(n => new ContentItem { ProviderId = $"{n}", Kind = CatalogueKind.Live, Title = $"Movie Channel {n}", CategoryId = "2" })]);
        database.SelectPlaylist(id);
        var search = StandIns.Shell(database).Search;

        search.Query = "movie";
        await StandIns.Until(() => search.SearchSections.Count == 2);
        // Sections come live first, then movies.
        var (live, movies) = (search.SearchSections[0], search.SearchSections[1]);
        // The first page stops at 48 movie hits, so the count reads "48+"; the section previews 7
        // posters and offers Show all but not yet Show more. Live hits are listed as rows, with no
        // posters and no Show all.
        Assert.Equal((48, "48+", 7, true, false), (movies.Items.Count, movies.CountText, movies.PosterItems.Count, movies.ShowAllVisible, movies.ShowMoreVisible));
        Assert.Equal((3, 0, false), (live.LiveItems.Count, live.PosterItems.Count, live.ShowAllVisible));
        Assert.Equal("Movies  48+", search.MoviesLabel);

        // Show all turns the movie filter on, expands the section to all 48 loaded posters and
        // reveals Show more.
        movies.ShowAllCommand!.Execute(null);
        Assert.True(search.FilterMovies);
        Assert.Equal([movies], search.VisibleSections);
        Assert.Equal((48, true), (movies.PosterItems.Count, movies.ShowMoreVisible));
        movies.LoadMoreCommand!.Execute(null);
        movies.LoadMoreCommand.Execute(null); // a double click fetches the next page once
        // Both clicks together load the remaining 12. The pause leaves time for a second fetch to
        // land, and 60 distinct ids show that none did; with the end reached, the count loses its
        // "+" and Show more hides.
        await StandIns.Until(() => movies.Items.Count >= 60);
        await Task.Delay(250);
        Assert.Equal(("60", false, "Movies  60"), (movies.CountText, movies.ShowMoreVisible, search.MoviesLabel));
        Assert.Equal(60, movies.Items.Select(item => item.ProviderId).Distinct().Count());

        // A kind with no hits gives the filtered empty state with the query in curly quotes; back
        // on All both sections show again, with movies no longer expanded.
        search.FilterSeries = true;
        Assert.True(search.NoFilteredResults);
        Assert.Equal("No series results for “movie”", search.FilteredEmptyText);
        search.FilterAll = true;
        Assert.Equal(2, search.VisibleSections.Count);
        Assert.False(movies.Expanded);
    }
}

// The browser is whatever xdg-open is first on PATH; these tests put their own there, so they run alone.
[CollectionDefinition(nameof(YouTubeTests), DisableParallelization = true)]
public sealed class YouTubeCollection;

[Collection(nameof(YouTubeTests))]
public sealed class YouTubeTests
{
    [AvaloniaFact]
    public async Task YouTubePageOpensSearchHomeAndHistoryInTheBrowser()
    {
        var youtube = StandIns.Shell().YouTube;
        var opened = await StandIns.WithBrowser(StandIns.Recorder, async file =>
        {
            // This first search runs before Query is set and opens nothing, which is why one
            // opening is awaited after the second search and only three addresses are recorded in
            // all.
            youtube.SearchCommand.Execute(null);
            youtube.Query = "lofi beats";
            youtube.SearchCommand.Execute(null);
            await StandIns.Opened(file, 1);
            youtube.OpenCommand.Execute(null);
            await StandIns.Opened(file, 2);
            youtube.HistoryCommand.Execute(null);
            return await StandIns.Opened(file, 3);
        });
        // Search goes to the results page with the escaped words, Open goes to the site's home and
        // History goes to the watch history feed.
        Assert.Equal(["https://www.youtube.com/results?search_query=lofi%20beats", "https://www.youtube.com/", "https://www.youtube.com/feed/history"], opened);
    }

    [AvaloniaFact]
    public async Task YouTubeSearchWordsAreTrimmedAndEscaped()
    {
        var youtube = StandIns.Shell().YouTube;
        // The surrounding spaces are trimmed, the inner spaces become %20, and "/", "&", "?" and
        // "#" are percent-escaped, so the words stay inside the query value.
        youtube.Query = "  AC/DC & more?#1  ";
        var opened = await StandIns.WithBrowser(StandIns.Recorder, file => { youtube.SearchCommand.Execute(null); return StandIns.Opened(file, 1); });
        Assert.Equal("https://www.youtube.com/results?search_query=AC%2FDC%20%26%20more%3F%231", Assert.Single(opened));
    }

    [AvaloniaFact]
    public async Task BrowserThatCannotStartGivesAnErrorToast()
    {
        var shell = StandIns.Shell();
        // The launcher script names an interpreter that does not exist, so starting it fails, and
        // Open reports this as an error toast.
        await StandIns.WithBrowser("#!/nonexistent/interpreter\n", _ => { shell.YouTube.OpenCommand.Execute(null); return Task.FromResult(0); });
        Assert.Contains(shell.Toasts, toast => toast.Kind == ToastKind.Error && toast.Message.StartsWith("Couldn't open your browser"));
    }
}
