/*
 * Exercises the settings page through SettingsViewModel and checks each change where it lands: in
 * settings.json, in the live page's rail, in the database and in the home rows. Each test opens a
 * new shell over a freshly imported playlist with OpenAsync, so database state never carries
 * across tests. AppSettings.Current and the settings file, on the other hand, are shared, and
 * Dispose puts them back. Saved re-reads the file from disk, so its assertions see what was
 * written rather than what is held in memory. Destructive commands first open a confirmation,
 * which Confirm answers after checking its title.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.Services;
using Cyvofen.Windows.ViewModels;
using Cyvofen.Windows.Views;
using Xunit;

namespace Cyvofen.Tests;

// AppSettings.Current is shared by the whole run: these tests run alone and put the defaults back.
[CollectionDefinition("Settings", DisableParallelization = true)]
public sealed class SettingsCollection;

[Collection("Settings")]
public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test and disposes it afterwards, so each test's changes to the
    /// shared settings are reset before the next test starts.
    /// </summary>
    public void Dispose() => AppSettings.Current.ResetToDefaults();

    /// <summary>
    /// On Linux, .NET resolves LocalApplicationData through XDG_DATA_HOME, which TestData points
    /// into this run's own folder, so this is the run's own copy of the file.
    /// </summary>
    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyvofen", "settings.json");

    private static AppSettings Saved() => JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile))!;

    private static async Task<(MainWindowViewModel Shell, SettingsViewModel Page, Imported Data)> OpenAsync()
    {
        var data = await StandIns.ImportAsync();
        var shell = new MainWindowViewModel(data.Database, data.Playlists, data.Credentials);
        shell.Navigate("settings");
        Assert.Same(shell.Settings, shell.CurrentPage);
        return (shell, shell.Settings, data);
    }

    /// <summary>
    /// Activates the live page so it rebuilds its rail from the current settings and database, then
    /// keeps only real category names by dropping pseudo entries.
    /// </summary>
    private static async Task<List<string>> LiveRailAsync(MainWindowViewModel shell)
    {
        await shell.Live.ActivateAsync();
        return shell.Live.RailEntries.Where(e => !e.IsPseudo).Select(e => e.Name).ToList();
    }

    /// <summary>
    /// Matches by prefix and allows 60 seconds, longer than Until's default, since some toasts only
    /// follow a refresh.
    /// </summary>
    private static async Task ToastAsync(MainWindowViewModel shell, string text) =>
        await StandIns.Until(() => shell.Toasts.Any(t => t.Message.StartsWith(text)), TimeSpan.FromSeconds(60));

    private static void Confirm(SettingsViewModel page, string title)
    {
        Assert.True(page.ConfirmVisible);
        Assert.Equal(title, page.ConfirmTitle);
        // Confirming must close the dialog as well as run the action.
        page.ConfirmCommand.Execute(null);
        Assert.False(page.ConfirmVisible);
    }

    // ----- One per job -------------------------------------------------------------------------

    [AvaloniaFact]
    public async Task PreferencesTakeEffectAndAreKeptForTheNextStart()
    {
        var (shell, page, _) = await OpenAsync();

        page.Prefs.StartPage = "live";
        page.Prefs.SeekStepSeconds = 30;
        page.Prefs.Deinterlace = "off";
        // The buffer command takes its value as text. 5000 is saved as NetworkCachingMs and
        // appears in the player's media options as :network-caching=5000, just as Deinterlace
        // "off" becomes :deinterlace=0.
        page.SetBufferCommand.Execute("5000");

        shell.NavigateToStartPage();
        Assert.Same(shell.Live, shell.CurrentPage);
        Assert.Contains(":network-caching=5000", VlcPlayerService.MediaOptions(page.Prefs));
        Assert.Contains(":deinterlace=0", VlcPlayerService.MediaOptions(page.Prefs));
        var saved = Saved();
        Assert.Equal(("live", 30, "off", 5000), (saved.StartPage, saved.SeekStepSeconds, saved.Deinterlace, saved.NetworkCachingMs));

        // Reading the file writes nothing back, so a value that cannot be read costs none of the others.
        var text = File.ReadAllText(SettingsFile).Replace("\"Muted\": false", "\"Muted\": \"no\"");
        // The replacement relies on the exact spelling "Muted": false in the saved file. If it
        // matched nothing, Saved would not throw and the next assertion would fail.
        File.WriteAllText(SettingsFile, text);
        Assert.ThrowsAny<JsonException>(Saved);
        Assert.Equal(text, File.ReadAllText(SettingsFile));
    }

    [AvaloniaFact]
    public async Task HiddenCategoryLeavesTheLiveRailAndComesBack()
    {
        var (shell, page, _) = await OpenAsync();
        Assert.Contains("FR | Sport", await LiveRailAsync(shell));

        page.HiddenCategories.Single(o => o.Name == "FR | Sport").IsVisible = false;
        // Four categories in all, one of them now hidden.
        Assert.Equal("4 categories · 3 visible · 1 hidden", page.CategorySummary);
        Assert.DoesNotContain("FR | Sport", await LiveRailAsync(shell));
        // The page's count is what its list holds.
        shell.Live.SelectedRailEntry = shell.Live.RailEntries.Single(e => e.IsAll);
        await StandIns.Until(() => !shell.Live.IsLoading);
        // With FR | Sport hidden, the All entry's count, the page's count text and the number of
        // loaded items all agree at 6.
        Assert.Equal(("6", "6 channels", 6), (shell.Live.SelectedRailEntry.CountText, shell.Live.CountText, shell.Live.Items.Count));

        // Checking all leaves the rail empty, so here checked means hidden; unchecking all brings
        // back all four categories.
        page.CheckAllCommand.Execute(null);
        Assert.Empty(await LiveRailAsync(shell));
        page.UncheckAllCommand.Execute(null);
        Assert.Equal(4, (await LiveRailAsync(shell)).Count);
    }

    [AvaloniaFact]
    public async Task CategoriesReorderAndFilterAndTheLivePageFollows()
    {
        var (shell, page, _) = await OpenAsync();
        CategoryRecord Named(string name) => page.LiveCategories.Single(c => c.Name == name);

        // Starting from EN | News, FR | Sport, DE | Unterhaltung, XXX | Adult, moving DE to the
        // top gives DE, EN, FR, XXX. Moving EN down one place then gives the order asserted below.
        page.MoveTopCommand.Execute(Named("DE | Unterhaltung"));
        page.MoveDownCommand.Execute(Named("EN | News"));
        Assert.Equal(["DE | Unterhaltung", "FR | Sport", "EN | News", "XXX | Adult"], await LiveRailAsync(shell));

        // With a filter, Up swaps with the neighbour the list shows.
        page.CategoryFilter = "U";
        // The filter ignores case: XXX | Adult matches through the lowercase u in Adult.
        Assert.Equal(["DE | Unterhaltung", "XXX | Adult"], page.LiveCategories.Select(c => c.Name));
        page.MoveUpCommand.Execute(Named("XXX | Adult"));
        page.ClearFilterCommand.Execute(null);
        // In the full list, XXX lands just above DE, and FR and EN keep their order behind it.
        Assert.Equal(["XXX | Adult", "DE | Unterhaltung", "FR | Sport", "EN | News"], await LiveRailAsync(shell));
    }

    [AvaloniaFact]
    public async Task HiddenLanguageHidesItsCategoriesOnEveryPage()
    {
        var (shell, page, data) = await OpenAsync();
        // Selecting the languages section loads its rows, hence the wait for all three.
        page.SelectedKey = "languages";
        var languages = page.CategoryLanguages;
        await StandIns.Until(() => languages.Rows.Count == 3);

        languages.Rows.Single(r => r.Group.Key == "fr").IsVisible = false;
        Assert.DoesNotContain("FR | Sport", await LiveRailAsync(shell));
        // Hiding French also hides the French film category, leaving only EN | Movies among the
        // movie categories.
        Assert.Equal(["EN | Movies"], data.Database.GetCategories(data.Id, CatalogueKind.Movie).Select(c => c.Name));

        languages.OnlyThisCommand.Execute(languages.Rows.Single(r => r.Group.Key == "de"));
        Assert.Equal(["DE | Unterhaltung"], await LiveRailAsync(shell));
        // Showing only German hides English's four categories (two live, one film, one series) and
        // French's two, which gives the 6 in the summary.
        Assert.Equal("3 languages detected · 1 shown · 6 categories hidden", languages.Summary);

        languages.ShowAllCommand.Execute(null);
        // Moving a language to the top switches on sorting by language, so French's only live
        // category heads the rail while all four remain.
        languages.MoveTopCommand.Execute(languages.Rows.Single(r => r.Group.Key == "fr"));
        Assert.True(page.Prefs.SortCategoriesByLanguage);
        Assert.Equal("FR | Sport", (await LiveRailAsync(shell))[0]);
        Assert.Equal(4, (await LiveRailAsync(shell)).Count);
    }

    [AvaloniaFact]
    public async Task RefreshNowAndTheAutomaticSwitches()
    {
        var (shell, page, _) = await OpenAsync();

        page.RefreshGuideCommand.Execute(null);
        await ToastAsync(shell, "Guide refreshed.");
        page.RefreshPlaylistCommand.Execute(null);
        await ToastAsync(shell, "Playlist refreshed.");

        // Each switch is written to the file as soon as it changes. Saved reads the file once for
        // each value.
        page.AutoRefreshEpg = false;
        page.AutoRefreshPlaylist = false;
        Assert.Equal((false, false), (Saved().AutoRefreshEpg, Saved().AutoRefreshPlaylist));
    }

    [AvaloniaFact]
    public async Task ClearHistoryEmptiesHomeRowsAfterConfirmation()
    {
        var (shell, page, data) = await OpenAsync();
        data.Database.SaveProgress(data.Id, CatalogueKind.Movie, "201", 600, 5400);
        data.Database.SaveProgress(data.Id, CatalogueKind.Live, "101", 0, null);
        data.Database.SetFavourite(data.Id, CatalogueKind.Live, "101", true);
        await shell.Home.ActivateAsync();
        await StandIns.Until(() => shell.Home.HasContinue && shell.Home.HasRecents && shell.Home.HasFavouriteChannels);

        page.ClearHistoryCommand.Execute(null);
        // Cancelling leaves the history in place.
        page.CancelConfirmCommand.Execute(null);
        Assert.True(shell.Home.HasContinue);

        page.ClearHistoryCommand.Execute(null);
        Confirm(page, "Clear watch history?");
        // Clearing history empties Continue and Recents but keeps the favourite channel, which
        // needs its own confirmation below.
        await StandIns.Until(() => !shell.Home.HasContinue && !shell.Home.HasRecents);
        page.ClearFavouritesCommand.Execute(null);
        Confirm(page, "Clear all favourites?");
        await StandIns.Until(() => !shell.Home.HasFavouriteChannels);
    }

    [AvaloniaFact]
    public async Task ArtworkCacheIsMeasuredClearedAndTheDataFolderOpens()
    {
        var (shell, page, _) = await OpenAsync();
        var artwork = Path.Combine(page.DataPath, "artwork");
        Directory.CreateDirectory(artwork);
        // A 300,000-byte file makes the measured size show in KB or MB before clearing. After
        // clearing, the size must read 0 B and the folder must be empty.
        File.WriteAllBytes(Path.Combine(artwork, "settings-test.img"), new byte[300_000]);

        page.SelectedKey = "data";
        await StandIns.Until(() => page.CacheSize.EndsWith("KB") || page.CacheSize.EndsWith("MB"));
        page.ClearCacheCommand.Execute(null);
        Confirm(page, "Clear the artwork cache?");
        await StandIns.Until(() => page.CacheSize == "0 B");
        Assert.Empty(Directory.GetFiles(artwork));

        // The folder is handed to the desktop's opener (xdg-open here).
        var opened = await StandIns.WithBrowser(StandIns.Recorder, file => { page.OpenFolderCommand.Execute(null); return StandIns.Opened(file, 1); });
        // The recorder wrote exactly one line, the data folder's path, and no error toast was
        // raised.
        Assert.Equal([page.DataPath], opened);
        Assert.DoesNotContain(shell.Toasts, t => t.IsError);
    }

    [AvaloniaFact]
    public async Task ResetRestoresTheDefaultsAndSavesThem()
    {
        var (_, page, _) = await OpenAsync();
        page.Prefs.StartPage = "guide";
        page.Prefs.PosterSize = "large";
        page.AutoRefreshEpg = false;
        var raised = new List<string?>();
        // Both handlers record property names, so the test can check that Reset notifies bindings
        // on the preferences and on the page, not only that the values change.
        page.Prefs.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        page.PropertyChanged += (_, e) => raised.Add("page." + e.PropertyName);

        page.ResetCommand.Execute(null);
        Confirm(page, "Reset all settings?");

        Assert.Equal(("home", "medium", true), (page.Prefs.StartPage, page.Prefs.PosterSize, page.AutoRefreshEpg));
        Assert.Equal(("home", "medium", true), (Saved().StartPage, Saved().PosterSize, Saved().AutoRefreshEpg));
        Assert.Contains("PosterSize", raised);
        Assert.Contains("page.AutoRefreshEpg", raised);
    }

    [AvaloniaFact]
    public async Task AccountSignOutAsksFirstAndReturnsToTheWelcomeScreen()
    {
        var (shell, page, _) = await OpenAsync();
        // The gate stays locked throughout, and the page shows no account, with a dash in place of
        // the email.
        Assert.True(shell.Licence.IsLocked);
        Assert.False(page.Licence.HasAccount);
        Assert.Equal("—", page.Licence.AccountEmail);

        page.SignOutDeviceCommand.Execute(null);
        page.CancelConfirmCommand.Execute(null);
        // Cancelling keeps the page off the welcome screen; only the confirmed sign-out reaches
        // it.
        Assert.False(page.Licence.IsWelcome);

        page.SignOutDeviceCommand.Execute(null);
        Confirm(page, "Sign out of this device?");
        await StandIns.Until(() => page.Licence.IsWelcome);
        Assert.True(shell.Licence.IsLocked);
    }

    // The page as the window shows it: code-built rows and templates in the lists they fit.
    [AvaloniaFact]
    public async Task ViewShowsEachSectionWithItsRows()
    {
        var (shell, page, _) = await OpenAsync();
        var view = new SettingsView { DataContext = page };
        // The headless platform has no Inter faces; the desktop one does.
        var window = new Window { Width = 1200, Height = 900, Content = view, FontFamily = FontFamily.Default };
        // Controls that take their font from the ContentControlThemeFontFamily resource get the
        // default face as well.
        window.Resources["ContentControlThemeFontFamily"] = FontFamily.Default;
        window.Show();
        // Texts runs pending dispatcher jobs first, so it sees the layout after the latest section
        // change, and it returns only visible text.
        IEnumerable<string?> Texts() { Dispatcher.UIThread.RunJobs(); return view.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text); }

        Assert.Contains("Start page", Texts());
        // The first visible combo box is the start page choice, and index 1 selects live.
        view.GetVisualDescendants().OfType<ComboBox>().First(c => c.IsEffectivelyVisible).SelectedIndex = 1;
        Assert.Equal("live", page.Prefs.StartPage);
        page.SelectedKey = "playback";
        Dispatcher.UIThread.RunJobs();
        // The playback section shows a single number box, the OSD timeout in seconds.
        view.GetVisualDescendants().OfType<NumericUpDown>().Single().Value = 7;
        Assert.Equal(7, page.Prefs.OsdTimeoutSeconds);
        page.SelectedKey = "categories";
        Assert.Contains("EN | News", Texts());

        page.ShowVisibilityTab = true;
        Dispatcher.UIThread.RunJobs();
        // Each visibility toggle has its HiddenCategoryOption as DataContext. Unchecking the one
        // for EN | News removes it from the live rail.
        var toggle = view.GetVisualDescendants().OfType<ToggleSwitch>().First(t => t.IsEffectivelyVisible && t.DataContext is HiddenCategoryOption { Name: "EN | News" });
        toggle.IsChecked = false;
        Assert.DoesNotContain("EN | News", await LiveRailAsync(shell));

        page.ShowOrderTab = true;
        Dispatcher.UIThread.RunJobs();
        // Finds the Move to top button on the XXX | Adult row by its tooltip, then runs its
        // command with its own parameter, as a click would.
        var top = view.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && ToolTip.GetTip(b) as string == "Move to top" && b.DataContext is CategoryRecord { Name: "XXX | Adult" });
        top.Command!.Execute(top.CommandParameter);
        Assert.Equal("XXX | Adult", page.LiveCategories[0].Name);

        page.SelectedKey = "languages";
        // The languages section loads asynchronously, so the test waits for the German row instead
        // of reading the texts once.
        await StandIns.Until(() => Texts().Contains("German"));
        page.SelectedKey = "shortcuts";
        Assert.Contains("Ctrl+K", Texts());
        page.SelectedKey = "about";
        Assert.Contains("SIL OFL 1.1", Texts());
        Assert.Contains("Version " + page.Version, Texts());
        window.Close();
    }

    // ----- The rules they rest on ---------------------------------------------------------------

    [AvaloniaFact]
    public async Task CategoryOrderIsKeptPerPlaylistAcrossRestarts()
    {
        var (_, page, data) = await OpenAsync();
        // Moving the first category down turns EN, FR, DE, XXX into FR, EN, DE, XXX.
        page.MoveDownCommand.Execute(page.LiveCategories[0]);
        page.MoveDownCommand.Execute(page.LiveCategories[^1]);   // already last: nothing moves
        page.MoveUpCommand.Execute(page.LiveCategories[0]);      // already first: nothing moves

        // A second database object on the same file reads the stored order, as a restart would.
        var reopened = new Cyvofen.Windows.Data.CyvofenDatabase(data.Database.DatabasePath);
        Assert.Equal(["FR | Sport", "EN | News", "DE | Unterhaltung", "XXX | Adult"], reopened.GetCategories(data.Id, CatalogueKind.Live).Select(c => c.Name));
    }

    [AvaloniaFact]
    public async Task HideAdultHidesOnlyAdultNamesAndSaysWhenNothingChanged()
    {
        var (shell, page, data) = await OpenAsync();
        page.HideAdultCommand.Execute(null);
        // Only XXX | Adult is hidden: the database's hidden list holds one entry, "4".
        Assert.Equal("4", Assert.Single(data.Database.GetHiddenLiveCategories(data.Id)));
        Assert.True(page.HiddenCategories.Single(o => o.Name == "XXX | Adult").IsHidden);
        await ToastAsync(shell, "Hid 1 adult category.");

        page.HideAdultCommand.Execute(null);
        // A second run changes nothing and says so, counting the categories that were already
        // hidden.
        await ToastAsync(shell, "All 1 adult categories were already hidden.");

        // A playlist imported under the user "empty" has no categories, and the command then
        // reports that none were found.
        var empty = await StandIns.ImportAsync("empty");
        var bare = new MainWindowViewModel(empty.Database, empty.Playlists, empty.Credentials);
        bare.Navigate("settings");
        Assert.True(bare.Settings.HasNoCategories);
        bare.Settings.HideAdultCommand.Execute(null);
        await ToastAsync(bare, "No adult categories found.");
    }

    [AvaloniaFact]
    public async Task CategoryNamesAreGroupedByTheirLanguagePrefix()
    {
        var (_, page, _) = await OpenAsync();
        await page.CategoryLanguages.ReloadAsync();
        // Rows are flattened to text and sorted, so the assertion does not depend on the order in
        // which the page lists languages. Each row counts categories by kind and the titles in
        // them.
        Assert.Equal(
            ["English|EN|2 live · 1 film · 1 series categories · 9 titles", "French|FR|1 live · 1 film categories · 5 titles", "German|DE|1 live · 1 series categories · 3 titles"],
            page.CategoryLanguages.Rows.Select(r => $"{r.Name}|{r.Codes}|{r.Counts}").OrderBy(s => s));
    }
}
