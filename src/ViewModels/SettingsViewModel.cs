/*
 * Backs the settings page: a string key picks the visible section, and commands act on app
 * preferences, the active playlist's Live TV categories, the guide and playlist refresh, the local
 * artwork cache and account sign-out. Reload reads the categories and the hidden set from the
 * database into _all and _options, and ApplyFilter copies the ones matching the text filter into
 * the two observable collections the page binds to. Each category edit writes to the database
 * first, then updates the in-memory state and clears _signature so the next Reload rebuilds.
 * Destructive commands go through Ask, which holds one pending action until ConfirmCommand or
 * CancelConfirmCommand runs.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Avalonia.Media;
using Cyvofen.Windows.Data;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.Services;

namespace Cyvofen.Windows.ViewModels;

public sealed class SettingsViewModel : ObservableObject, MainWindowViewModel.IPageViewModel
{
    /// <summary>
    /// Source for categories, hidden flags, category order, playlist records, favourites and watch
    /// history.
    /// </summary>
    private readonly CyvofenDatabase _database;
    private readonly PlaylistService _playlists;
    /// <summary>
    /// Shell used for the active playlist id and name, toasts, the licence view model and
    /// invalidating the home page after edits.
    /// </summary>
    private readonly MainWindowViewModel _shell;

    // Match on the category name. "Hide adult" only ever hides; it never unhides, so a
    // second click is harmless.
    private static readonly Regex AdultPattern = new(
        "xxx|adult|18\\+|porn|for adults|erotic",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Live categories of the active playlist in display order, hidden ones included. Reload
    /// replaces it and Move reorders it in place of a fresh read.
    /// </summary>
    private List<CategoryRecord> _all = new();
    /// <summary>
    /// One option per category, keyed by ProviderId. ApplyFilter looks up an entry for every
    /// category in _all, so Reload builds both from the same list.
    /// </summary>
    private readonly Dictionary<string, HiddenCategoryOption> _options = new();
    /// <summary>
    /// Fingerprint of the last data Reload built from. Writing "" after an edit makes the next
    /// Reload rebuild even when the database content looks unchanged.
    /// </summary>
    private string _signature = "";
    /// <summary>
    /// Guards that stop a second guide or playlist refresh from starting while one is still
    /// awaited. Each is cleared in a finally block.
    /// </summary>
    private bool _busyGuide, _busyPlaylist;

    public SettingsViewModel(CyvofenDatabase database, PlaylistService playlists, MainWindowViewModel shell)
    {
        _database = database;
        _playlists = playlists;
        _shell = shell;
        CategoryLanguages = new SettingsLanguagesViewModel(database, shell);

        // Each section's key must match a string tested by the Is* properties and the list raised
        // in SelectedKey. Icon geometries are parsed once, here.
        Sections =
        [
            new SettingsSection("general", "General", "General", "Startup behaviour and window preferences.",
                Geometry.Parse("M19.43 12.98C19.47 12.66 19.5 12.34 19.5 12S19.47 11.34 19.42 11.02L21.54 9.37C21.73 9.22 21.78 8.95 21.66 8.73L19.66 5.27C19.54 5.05 19.27 4.96 19.05 5.05L16.56 6.05C16.04 5.66 15.5 5.32 14.87 5.07L14.5 2.42C14.47 2.18 14.25 2 14 2H10C9.75 2 9.54 2.18 9.5 2.42L9.13 5.07C8.5 5.33 7.96 5.66 7.44 6.05L4.95 5.05C4.72 4.97 4.46 5.05 4.34 5.27L2.34 8.73C2.21 8.95 2.27 9.22 2.46 9.37L4.58 11.02C4.53 11.34 4.5 11.67 4.5 12S4.53 12.66 4.58 12.98L2.46 14.63C2.27 14.78 2.21 15.05 2.34 15.27L4.34 18.73C4.46 18.95 4.73 19.04 4.95 18.95L7.44 17.95C7.96 18.34 8.5 18.68 9.13 18.93L9.5 21.58C9.54 21.82 9.75 22 10 22H14C14.25 22 14.47 21.82 14.5 21.58L14.87 18.93C15.5 18.67 16.04 18.34 16.56 17.95L19.05 18.95C19.28 19.03 19.54 18.95 19.66 18.73L21.66 15.27C21.78 15.05 21.73 14.78 21.54 14.63ZM12 15.5C10.07 15.5 8.5 13.93 8.5 12S10.07 8.5 12 8.5 15.5 10.07 15.5 12 13.93 15.5 12 15.5Z")),
            new SettingsSection("appearance", "Appearance", "Appearance", "How artwork, numbers and time are shown.",
                Geometry.Parse("M3 11H11V3H3M3 21H11V13H3M13 21H21V13H13M13 3V11H21V3")),
            new SettingsSection("playback", "Playback", "Playback", "Decoding, buffering, languages and player behaviour.",
                Geometry.Parse("M8 5.14V19.14L19 12.14L8 5.14Z")),
            new SettingsSection("live", "Live TV & Guide", "Live TV & Guide", "Default layout and channel memory.",
                Geometry.Parse("M21 3H3C1.9 3 1 3.9 1 5V17C1 18.1 1.9 19 3 19H8V21H16V19H21C22.1 19 23 18.1 23 17V5C23 3.9 22.1 3 21 3M21 17H3V5H21V17Z")),
            new SettingsSection("languages", "Languages", "Languages",
                "Cyvofen guesses each category's language from its name (\"UK:\", \"FR |\", \"Sweden\"…). Unprefixed categories count as English. Choose which languages to show and in what order. Stored per playlist.",
                Geometry.Parse("M12.87 15.07L10.33 12.56L10.36 12.53C12.1 10.59 13.34 8.36 14.07 6H17V4H10V2H8V4H1V6H12.17C11.5 7.92 10.44 9.75 9 11.35C8.07 10.32 7.3 9.19 6.69 8H4.69C5.42 9.63 6.42 11.17 7.67 12.56L2.58 17.58L4 19L9 14L12.11 17.11L12.87 15.07M18.5 10H16.5L12 22H14L15.12 19H19.87L21 22H23L18.5 10M15.88 17L17.5 12.67L19.12 17H15.88Z")),
            new SettingsSection("categories", "Categories", "Categories", "Order and hide Live TV categories. Stored per playlist.",
                Geometry.Parse("M3 4H21V8H3V4M3 10H21V14H3V10M3 16H21V20H3V16Z")),
            new SettingsSection("data", "Refresh & Data", "Refresh & Data",
                "Keep your guide and playlists current, and manage data stored on this device.",
                Geometry.Parse("M17.65 6.35C16.2 4.9 14.21 4 12 4C7.58 4 4.01 7.58 4.01 12S7.58 20 12 20C15.73 20 18.84 17.45 19.73 14H17.65C16.83 16.33 14.61 18 12 18C8.69 18 6 15.31 6 12S8.69 6 12 6C13.66 6 15.14 6.69 16.22 7.78L13 11H20V4L17.65 6.35Z")),
            new SettingsSection("shortcuts", "Keyboard shortcuts", "Keyboard shortcuts", "Everything you can do without leaving the keyboard.",
                Geometry.Parse("M19 10H17V8H19M19 13H17V11H19M16 10H14V8H16M16 13H14V11H16M16 17H8V15H16M7 10H5V8H7M7 13H5V11H7M8 11H10V13H8M8 8H10V10H8M11 11H13V13H11M11 8H13V10H11M20 5H4C2.89 5 2 5.89 2 7V17A2 2 0 0 0 4 19H20A2 2 0 0 0 22 17V7C22 5.89 21.1 5 20 5Z")),
            new SettingsSection("account", "Account", "Account", "Your Cyvofen plan and this device.",
                Geometry.Parse("M12 12C14.21 12 16 10.21 16 8S14.21 4 12 4 8 5.79 8 8 9.79 12 12 12M12 14C9.33 14 4 15.34 4 18V20H20V18C20 15.34 14.67 14 12 14Z")),
            new SettingsSection("about", "About", "About", "Version, credits and where your data lives.",
                Geometry.Parse("M13 9H11V7H13M13 17H11V11H13M12 2A10 10 0 0 0 2 12A10 10 0 0 0 12 22A10 10 0 0 0 22 12A10 10 0 0 0 12 2Z")),
        ];

        // int.MinValue is a marker that Move reads as "move to top". It is not used as a step
        // size.
        MoveTopCommand = new RelayCommand(p => Move(p, int.MinValue));
        MoveUpCommand = new RelayCommand(p => Move(p, -1));
        MoveDownCommand = new RelayCommand(p => Move(p, +1));
        RefreshGuideCommand = new AsyncRelayCommand(_ => RefreshGuideAsync());
        RefreshPlaylistCommand = new AsyncRelayCommand(_ => RefreshPlaylistAsync());
        CheckAllCommand = new RelayCommand(_ => SetVisibleHidden(true));
        UncheckAllCommand = new RelayCommand(_ => SetVisibleHidden(false));
        HideAdultCommand = new RelayCommand(_ => HideAdult());
        // A null parameter falls back to "general".
        SelectSectionCommand = new RelayCommand(p => SelectedKey = p?.ToString() ?? "general");
        // The parameter arrives as an object, often a string from the view. Text that does not
        // parse as an int is ignored, so the preference keeps its value.
        SetBufferCommand = new RelayCommand(p => { if (int.TryParse(p?.ToString(), out var ms)) Prefs.NetworkCachingMs = ms; });
        ClearFilterCommand = new RelayCommand(_ => CategoryFilter = "");

        // The action runs only after the user accepts the prompt. See ConfirmCommand.
        ClearHistoryCommand = new RelayCommand(_ => Ask(
            "Clear watch history?",
            "Resume positions and Continue Watching entries for every playlist will be removed. This cannot be undone.",
            "Clear history",
            () =>
            {
                // ClearWatchHistory returns how many entries it removed. Zero gets its own
                // message; otherwise N0 adds group separators, as in "Cleared 1,204 watch history
                // entries."
                var count = _database.ClearWatchHistory();
                _shell.Home.Invalidate();
                _shell.Notify(count == 0 ? "Watch history was already empty." : $"Cleared {count:N0} watch history entries.",
                              ToastKind.Success);
            }));

        ClearFavouritesCommand = new RelayCommand(_ => Ask(
            "Clear all favourites?",
            "Every favourite channel, movie and series across your playlists will be removed. This cannot be undone.",
            "Clear favourites",
            () =>
            {
                var count = _database.ClearFavourites();
                _shell.Home.Invalidate();
                _shell.Notify(count == 0 ? "You had no favourites." : $"Removed {count:N0} favourites.",
                              ToastKind.Success);
            }));

        // The async lambda is passed where Ask expects an Action, so ConfirmCommand returns at the
        // first await. Deleting files and measuring the folder both run on the thread pool, and
        // the toast appears after the new size is set.
        ClearCacheCommand = new RelayCommand(_ => Ask(
            "Clear the artwork cache?",
            "Channel logos and posters are removed from this device and downloaded again when they are shown.",
            "Clear cache",
            async () =>
        {
            await Task.Run(ClearArtwork);
            await RefreshCacheSizeAsync();
            _shell.Notify("Artwork cache cleared.", ToastKind.Success);
        }));

        ResetCommand = new RelayCommand(_ => Ask(
            "Reset all settings?",
            "Every preference on these pages returns to its default. Playlists, favourites and history are not affected.",
            "Reset settings",
            () =>
            {
                // Settings bound through Prefs are reset in AppSettings itself. The two
                // auto-refresh wrappers on this class are raised by hand so their bindings read
                // the new values.
                AppSettings.Current.ResetToDefaults();
                Raise(nameof(AutoRefreshEpg)); Raise(nameof(AutoRefreshPlaylist));
                _shell.Notify("Settings restored to defaults.", ToastKind.Success);
            }));

        SignOutDeviceCommand = new RelayCommand(_ => Ask(
            "Sign out of this device?",
            "This device will be removed from your account and Cyvofen will ask you to sign in again. Your playlists, favourites and history stay on this computer.",
            "Sign out",
            () => _shell.Licence.SignOutCommand.Execute(null)));
        OpenFolderCommand = new RelayCommand(_ => OpenFolder());

        // The action is copied before CancelConfirm clears _confirmAction and hides the prompt.
        // That way it runs exactly once, and if it calls Ask again, the new prompt is not hidden
        // straight after.
        ConfirmCommand = new RelayCommand(_ =>
        {
            var action = _confirmAction;
            CancelConfirm();
            action?.Invoke();
        });
        CancelConfirmCommand = new RelayCommand(_ => CancelConfirm());
    }

    /// <summary>
    /// Most setting controls bind through this to the shared AppSettings instance, not to wrapper
    /// properties here.
    /// </summary>
    public AppSettings Prefs => AppSettings.Current;

    public IReadOnlyList<SettingsChoice> StartPages { get; } =
    [
        new("home", "Home"), new("live", "Live TV"), new("guide", "TV Guide"),
        new("movies", "Movies"), new("series", "Series"), new("last", "Last opened page"),
    ];

    public IReadOnlyList<SettingsChoice> PosterSizes { get; } =
    [
        new("small", "Small"), new("medium", "Medium"), new("large", "Large"),
    ];

    public IReadOnlyList<SettingsChoice> Deinterlacing { get; } =
    [
        new("auto", "Automatic"), new("on", "Always on"), new("off", "Off"),
    ];

    public IReadOnlyList<SettingsChoice> LiveLayouts { get; } =
    [
        new("list", "List"), new("grid", "Grid"),
    ];

    public IReadOnlyList<SettingsChoice> SeekSteps { get; } =
    [
        new(5, "5 seconds"), new(10, "10 seconds"), new(15, "15 seconds"),
        new(30, "30 seconds"), new(60, "60 seconds"),
    ];

    public IReadOnlyList<SettingsChoice> AudioLanguages { get; } = Languages("Stream default");
    public IReadOnlyList<SettingsChoice> SubtitleLanguages { get; } = Languages("None");

    /// <summary>
    /// Codes are three-letter ISO 639-2 bibliographic forms (fre, ger, chi). The first entry has an
    /// empty code, labelled with the caller's text, for "no preference".
    /// </summary>
    private static IReadOnlyList<SettingsChoice> Languages(string none) =>
    [
        new("", none), new("eng", "English"), new("spa", "Spanish"), new("fre", "French"),
        new("ger", "German"), new("ita", "Italian"), new("por", "Portuguese"), new("dut", "Dutch"),
        new("pol", "Polish"), new("tur", "Turkish"), new("ara", "Arabic"), new("rus", "Russian"),
        new("hin", "Hindi"), new("jpn", "Japanese"), new("kor", "Korean"), new("chi", "Chinese"),
        new("swe", "Swedish"), new("gre", "Greek"), new("rum", "Romanian"), new("urd", "Urdu"),
    ];

    public IReadOnlyList<SettingsSection> Sections { get; }

    private string _selectedKey = "general";

    public SettingsSection? SelectedSection
    {
        // Looks the section up by key on each read, so it follows SelectedKey.
        get => Sections.First(s => s.Key == _selectedKey);
        set { if (value is not null) SelectedKey = value.Key; }
    }

    public string SelectedKey
    {
        get => _selectedKey;
        set
        {
            // SetProperty returns false when the key is unchanged, which skips the notifications
            // and reloads.
            if (!SetProperty(ref _selectedKey, value)) return;
            Raise(nameof(SelectedSection));
            foreach (var k in new[] { "IsGeneral", "IsAppearance", "IsPlayback", "IsLive", "IsLanguages", "IsCategories", "IsData", "IsShortcuts", "IsAccount", "IsAbout" })
                Raise(k);
            // Entering the data section starts a cache-size scan, and entering languages reloads
            // that view model. Neither is awaited, so the setter returns at once.
            if (value == "data") _ = RefreshCacheSizeAsync();
            if (value == "languages") _ = CategoryLanguages.ReloadAsync();
        }
    }

    public bool IsGeneral => _selectedKey == "general";
    public bool IsAppearance => _selectedKey == "appearance";
    public bool IsPlayback => _selectedKey == "playback";
    public bool IsLive => _selectedKey == "live";
    public bool IsCategories => _selectedKey == "categories";
    public bool IsLanguages => _selectedKey == "languages";
    public SettingsLanguagesViewModel CategoryLanguages { get; }
    public bool IsData => _selectedKey == "data";
    public bool IsShortcuts => _selectedKey == "shortcuts";
    public bool IsAccount => _selectedKey == "account";
    public bool IsAbout => _selectedKey == "about";

    public LicenceViewModel Licence => _shell.Licence;
    public bool HasPlaylist => _shell.ActivePlaylistId is not null;

    public ICommand CheckAllCommand { get; }
    public ICommand UncheckAllCommand { get; }
    public ICommand HideAdultCommand { get; }
    public ICommand MoveTopCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }
    public ICommand ClearFilterCommand { get; }
    public ICommand SelectSectionCommand { get; }
    public ICommand SetBufferCommand { get; }

    private bool _showOrderTab = true;
    public bool ShowOrderTab
    {
        get => _showOrderTab;
        set { if (SetProperty(ref _showOrderTab, value)) Raise(nameof(ShowVisibilityTab)); }
    }
    /// <summary>
    /// Both tab flags are stored in _showOrderTab, so exactly one of them is true. Setting either
    /// one raises both.
    /// </summary>
    public bool ShowVisibilityTab { get => !_showOrderTab; set => ShowOrderTab = !value; }

    private string _filter = "";
    public string CategoryFilter
    {
        get => _filter;
        // Null is stored as "". A changed filter rebuilds the visible lists right away.
        set { if (SetProperty(ref _filter, value ?? "")) { Raise(nameof(HasFilter)); ApplyFilter(); } }
    }

    public bool HasFilter => _filter.Length > 0;
    public bool HasNoCategories => _all.Count == 0;
    /// <summary>
    /// True only when there are categories but the filter matches none, so the view can tell "no
    /// data" from "no matches".
    /// </summary>
    public bool HasNoMatches => _all.Count > 0 && LiveCategories.Count == 0;

    public string CategorySummary
    {
        get
        {
            // Hidden is counted over every option, not just the filtered ones. For example, 120
            // categories with 15 hidden gives "120 categories · 105 visible · 15 hidden", whatever
            // the filter.
            int hidden = _options.Values.Count(o => o.IsHidden);
            int visible = _all.Count - hidden;
            return _all.Count == 0 ? "" : $"{_all.Count:N0} categories · {visible:N0} visible · {hidden:N0} hidden";
        }
    }

    public string ActivePlaylistName => _shell.ActivePlaylistName;

    public bool AutoRefreshEpg
    {
        get => Prefs.AutoRefreshEpg;
        // Raised here by hand after writing through to AppSettings.
        set { Prefs.AutoRefreshEpg = value; Raise(nameof(AutoRefreshEpg)); }
    }

    public bool AutoRefreshPlaylist
    {
        get => Prefs.AutoRefreshPlaylist;
        set { Prefs.AutoRefreshPlaylist = value; Raise(nameof(AutoRefreshPlaylist)); }
    }

    public ICommand RefreshGuideCommand { get; }
    public ICommand RefreshPlaylistCommand { get; }
    public ICommand ClearHistoryCommand { get; }
    public ICommand ClearFavouritesCommand { get; }
    public ICommand ClearCacheCommand { get; }
    public ICommand ResetCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand SignOutDeviceCommand { get; }

    public ObservableCollection<CategoryRecord> LiveCategories { get; } = new();
    public ObservableCollection<HiddenCategoryOption> HiddenCategories { get; } = new();

    public IReadOnlyList<SettingsCredit> Credits { get; } =
    [
        new("Avalonia UI", "MIT"),
        new("LibVLC / VLC media player", "LGPL 2.1+"),
        new("Inter typeface", "SIL OFL 1.1"),
        new("Microsoft.Data.Sqlite", "MIT"),
    ];

    public IReadOnlyList<SettingsShortcutGroup> ShortcutGroups { get; } =
    [
        new("Application",
        [
            Row("Search", "Ctrl+K", "Ctrl+F"), Row("Toggle sidebar", "Ctrl+B"),
            Row("Open local file", "Ctrl+O"), Row("Back, close player or quit dialog", "Esc"),
        ]),
        new("Player",
        [
            Row("Play / pause", "Space", "K"), Row("Seek back / forward (by your seek step)", "←  /  →"),
            Row("Seek back / forward 30 seconds", "J  /  L"), Row("Previous / next channel", "↑  /  ↓", "Page Up  /  Page Down"),
            Row("Jump to 0–90 %", "0 – 9"), Row("Mute", "M"), Row("Volume down / up (or mouse wheel)", "−  /  +"),
            Row("Audio tracks", "A"), Row("Subtitles", "S"), Row("Cycle aspect ratio", "V"),
            Row("Playback speed down / up", "[  /  ]"), Row("Next episode", "N"), Row("Stream info", "I"),
            Row("Fullscreen", "F", "Double-click"),
        ]),
    ];

    /// <summary>
    /// Builds one shortcut row. Each argument is one alternative, and alternatives are separated by
    /// an "or" part flagged false. Within an argument, "  /  " (spaces included) splits pairs with
    /// a "/" part. For example, ("Play / pause", "Space", "K") gives [Space, or, K], and "←  /  →"
    /// gives [←, /, →]. Key text is flagged true.
    /// </summary>
    private static SettingsShortcut Row(string action, params string[] keys)
    {
        var parts = new List<SettingsShortcutKey>();
        foreach (var group in keys)
        {
            if (parts.Count > 0) parts.Add(new SettingsShortcutKey("or", false));
            var pieces = group.Split("  /  ");
            for (int i = 0; i < pieces.Length; i++)
            {
                if (i > 0) parts.Add(new SettingsShortcutKey("/", false));
                parts.Add(new SettingsShortcutKey(pieces[i], true));
            }
        }
        return new SettingsShortcut(action, parts);
    }

    // MARK: Lifecycle

    public Task ActivateAsync()
    {
        // Reload itself returns early when nothing changed, so activating the page repeatedly is
        // cheap. All the work here is synchronous, hence the completed task.
        Reload();
        Raise(nameof(HasPlaylist)); Raise(nameof(ActivePlaylistName));
        // The cache size is refreshed only if the data section is already selected. Selecting it
        // later triggers the refresh from SelectedKey.
        if (IsData) _ = RefreshCacheSizeAsync();
        return Task.CompletedTask;
    }

    public void Reload()
    {
        if (IsLanguages) _ = CategoryLanguages.ReloadAsync();

        var playlistId = _shell.ActivePlaylistId;
        var hidden = _database.GetHiddenLiveCategories(playlistId);
        // includeHidden is true so hidden categories stay listed and can be unhidden from this
        // page.
        var categories = _database.GetCategories(playlistId, CatalogueKind.Live, includeHidden: true);

        // The fingerprint joins the playlist id, each category's ProviderId:Name:ItemCount in
        // database order, and the hidden ids sorted. For example, "7|12:News:40;15:Sport:22|15".
        // The sort keeps the order of the hidden set from mattering, while the category order does
        // matter.
        var signature = $"{playlistId}|{string.Join(';', categories.Select(c => $"{c.ProviderId}:{c.Name}:{c.ItemCount}"))}|{string.Join(',', hidden.OrderBy(h => h))}";
        // Unchanged data keeps the existing option objects and lists, so the view is not rebuilt.
        if (signature == _signature) return;
        _signature = signature;
        _all = categories;

        _options.Clear();
        foreach (var category in categories)
        {
            var providerId = category.ProviderId;
            // The callback runs when one option is toggled. It writes only that category to the
            // database and does nothing if no playlist is active.
            _options[providerId] = new HiddenCategoryOption(category, hidden.Contains(providerId), value =>
            {
                if (_shell.ActivePlaylistId is not { } id) return;
                _database.SetLiveCategoriesHidden(id, [providerId], value);
                // Clearing _signature makes the next Reload rebuild from the new database state.
                _signature = "";
                _shell.Home.Invalidate();
                Raise(nameof(CategorySummary));
            });
        }

        ApplyFilter();
        Raise(nameof(HasPlaylist)); Raise(nameof(ActivePlaylistName));
    }

    private void ApplyFilter()
    {
        // Filtering is a case-insensitive substring match on the category name. With an empty
        // filter, _all is used as is.
        var visible = _filter.Length == 0
            ? _all
            : _all.Where(c => c.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase)).ToList();

        LiveCategories.Clear();
        HiddenCategories.Clear();
        foreach (var category in visible)
        {
            LiveCategories.Add(category);
            // Relies on Reload having created an option for every category in _all.
            HiddenCategories.Add(_options[category.ProviderId]);
        }

        Raise(nameof(HasNoCategories)); Raise(nameof(HasNoMatches)); Raise(nameof(CategorySummary));
    }

    /// <summary>
    /// Acts only on the categories the current filter shows. The database is written in one call,
    /// and then the in-memory options are set to match.
    /// </summary>
    private void SetVisibleHidden(bool hidden)
    {
        if (_shell.ActivePlaylistId is not { } id) return;
        var ids = LiveCategories.Select(c => c.ProviderId).ToList();
        _database.SetLiveCategoriesHidden(id, ids, hidden);
        foreach (var category in LiveCategories) _options[category.ProviderId].SetSilently(hidden);
        _signature = ""; _shell.Home.Invalidate(); Raise(nameof(CategorySummary));
    }

    private void HideAdult()
    {
        if (_shell.ActivePlaylistId is not { } id) return;

        // Matches are taken from all categories, not just the filtered view, so a filter does not
        // limit what gets hidden.
        var matches = _all.Where(c => AdultPattern.IsMatch(c.Name)).ToList();
        if (matches.Count == 0) { _shell.Notify("No adult categories found.", ToastKind.Info); return; }

        // Computed before the options are changed, so the toast can report how many were newly
        // hidden.
        var changed = matches.Where(c => !_options[c.ProviderId].IsHidden).ToList();
        _database.SetLiveCategoriesHidden(id, matches.Select(c => c.ProviderId), hidden: true);
        foreach (var category in matches) _options[category.ProviderId].SetSilently(true);

        _signature = ""; _shell.Home.Invalidate(); Raise(nameof(CategorySummary));
        // The wording follows the count: one change gives "Hid 1 adult category.", three give "Hid
        // 3 adult categories.", and none gives the "already hidden" message.
        _shell.Notify(changed.Count == 0 ? $"All {matches.Count:N0} adult categories were already hidden."
                                         : $"Hid {changed.Count:N0} adult categor{(changed.Count == 1 ? "y" : "ies")}.",
                      ToastKind.Success);
    }

    private void Move(object? parameter, int direction)
    {
        if (parameter is not CategoryRecord category || _shell.ActivePlaylistId is not { } id) return;

        // The saved order always covers every category, even while a filter shows only some of
        // them.
        var order = _all.Select(c => c.ProviderId).ToList();
        var from = order.IndexOf(category.ProviderId);
        if (from < 0) return;

        int target;
        if (direction == int.MinValue)
        {
            target = 0;
        }
        else
        {
            // Up and down step to the neighbour in the filtered list, then move the category to
            // that neighbour's place in the full order. Categories the filter hides keep their
            // relative positions.
            var visible = LiveCategories.ToList();
            var at = visible.FindIndex(c => c.ProviderId == category.ProviderId);
            var neighbour = at + direction;
            // The first item cannot move up and the last cannot move down, so the call is ignored
            // there.
            if (at < 0 || neighbour < 0 || neighbour >= visible.Count) return;
            target = order.IndexOf(visible[neighbour].ProviderId);
        }

        if (target == from) return;
        // Removing before inserting gives the right slot both ways. With [A,B,C,D] and a filter
        // showing [A,C], moving C up gives target 0 and [C,A,B,D]. Moving A down gives target 2:
        // removing A leaves [B,C,D], and inserting at 2 gives [B,C,A,D], so A lands just after C.
        order.RemoveAt(from); order.Insert(target, category.ProviderId);
        _database.SaveCategoryOrder(id, CatalogueKind.Live, order);

        var byId = _all.ToDictionary(c => c.ProviderId);
        // _all is rebuilt from the saved order, not re-read from the database. The ProviderIds are
        // unchanged, so the _options entries stay valid.
        _all = order.Select(providerId => byId[providerId]).ToList();
        _signature = "";
        ApplyFilter();
        _shell.Home.Invalidate();
    }

    // MARK: Playlist & guide

    private async Task RefreshGuideAsync()
    {
        if (_busyGuide) return;
        if (_shell.ActivePlaylistId is not { } id) { _shell.Notify("Add or select a playlist first.", ToastKind.Warning); return; }
        _busyGuide = true; _shell.Notify("Refreshing guide…", ToastKind.Info);
        try
        {
            // The toast is shown when the refresh completes without throwing. GetBaseException
            // below unwraps nested exceptions so the toast shows the innermost message.
            await _playlists.RefreshGuideAsync(id);
            _shell.Notify("Guide refreshed.", ToastKind.Success);
        }
        catch (Exception ex) { _shell.Notify("Guide refresh failed: " + ex.GetBaseException().Message, ToastKind.Error); }
        finally { _busyGuide = false; }
    }

    private async Task RefreshPlaylistAsync()
    {
        if (_busyPlaylist) return;
        if (_shell.ActivePlaylistId is not { } id) { _shell.Notify("Add or select a playlist first.", ToastKind.Warning); return; }
        _busyPlaylist = true; _shell.Notify("Refreshing playlist…", ToastKind.Info);
        try
        {
            // Success is judged by the playlist's SyncState after the retry, not only by whether
            // RetryAsync returned. A missing record or a null LastError gives "unknown error".
            await _playlists.RetryAsync(id);
            var record = _database.GetPlaylist(id);
            if (record?.SyncState == "ready") _shell.Notify("Playlist refreshed.", ToastKind.Success);
            else _shell.Notify("Playlist refresh failed: " + (record?.LastError ?? "unknown error"), ToastKind.Error);
        }
        catch (Exception ex) { _shell.Notify("Playlist refresh failed: " + ex.GetBaseException().Message, ToastKind.Error); }
        finally { _busyPlaylist = false; }
    }

    // MARK: Data

    private static readonly string DataFolder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyvofen");
    private static readonly string ArtworkFolder = Path.Combine(DataFolder, "artwork");

    public string CacheSize { get => _cacheSize; private set => SetProperty(ref _cacheSize, value); }
    private string _cacheSize = "Calculating…";

    public string DataPath => DataFolder;

    private async Task RefreshCacheSizeAsync()
    {
        var bytes = await Task.Run(() =>
        {
            try
            {
                // Only files directly in the artwork folder are summed. A missing folder, or an IO
                // or access error, reports 0, which shows as "0 B".
                return Directory.Exists(ArtworkFolder)
                    ? new DirectoryInfo(ArtworkFolder).EnumerateFiles().Sum(f => f.Length)
                    : 0L;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0L; }
        });
        CacheSize = FormatBytes(bytes);
    }

    /// <summary>
    /// Uses 1024-based units: 1536 bytes gives "1.5 KB", 5,368,709,120 bytes gives "5 GB". Below 1
    /// KB the raw byte count is shown.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB",
    };

    private static void ClearArtwork()
    {
        if (!Directory.Exists(ArtworkFolder)) return;
        // Each file is deleted on its own, so a locked or protected file is skipped and the rest
        // are still removed.
        foreach (var file in new DirectoryInfo(ArtworkFolder).EnumerateFiles())
            try { file.Delete(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void OpenFolder()
    {
        try
        {
            // The folder is created first so the opener always gets an existing path. ArgumentList
            // passes the path as one argument even if it contains spaces.
            Directory.CreateDirectory(DataFolder);
            // explorer.exe is used on Windows and xdg-open everywhere else.
            Process.Start(new ProcessStartInfo(OperatingSystem.IsWindows() ? "explorer.exe" : "xdg-open") { UseShellExecute = false, ArgumentList = { DataFolder } });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        { _shell.Notify("Could not open the data folder.", ToastKind.Error); }
    }

    // MARK: Confirmation

    public bool ConfirmVisible { get => _confirmVisible; private set => SetProperty(ref _confirmVisible, value); }
    private bool _confirmVisible;

    public string ConfirmTitle { get => _confirmTitle; private set => SetProperty(ref _confirmTitle, value); }
    private string _confirmTitle = "";

    public string ConfirmText { get => _confirmText; private set => SetProperty(ref _confirmText, value); }
    private string _confirmText = "";

    public string ConfirmButton { get => _confirmButton; private set => SetProperty(ref _confirmButton, value); }
    private string _confirmButton = "Confirm";

    private Action? _confirmAction;

    public ICommand ConfirmCommand { get; }
    public ICommand CancelConfirmCommand { get; }

    /// <summary>
    /// Only one prompt exists at a time. Calling this again replaces the texts and the pending
    /// action.
    /// </summary>
    private void Ask(string title, string text, string button, Action action)
    {
        ConfirmTitle = title; ConfirmText = text; ConfirmButton = button;
        _confirmAction = action; ConfirmVisible = true;
    }

    private void CancelConfirm()
    {
        ConfirmVisible = false;
        _confirmAction = null;
    }

    public string Version
    {
        get
        {
            // Prefers the informational version, then the assembly version, then "1.0".
            var info = typeof(SettingsViewModel).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                       ?? typeof(SettingsViewModel).Assembly.GetName().Version?.ToString() ?? "1.0";
            var plus = info.IndexOf('+');
            // Drops anything from the first '+' onward, so "2.3.1+build" becomes "2.3.1". A '+' at
            // position 0 leaves the string whole.
            return plus > 0 ? info[..plus] : info;
        }
    }
}
