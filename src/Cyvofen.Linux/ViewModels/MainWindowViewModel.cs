/*
 * Runs the main window: page navigation, playlist switching and import status, toast messages, and
 * a full-window player built on a VLC-backed service. Catalogue data comes from CyvofenDatabase
 * and PlaylistService and is passed to page view models, each of which is given this instance.
 * When PlaylistService raises Changed, the shell re-reads the database on the UI thread and
 * reactivates the current page after a 350 ms settle. Playback runs from OpenTarget through
 * BeginPlayerSession into StartPlaybackAsync, and an incremented request counter lets every later
 * open, close or shutdown make in-flight async work give up. A 500 ms dispatcher timer samples the
 * engine into an immutable HUD record, raises the bound player properties, applies resume
 * positions and track defaults, saves progress every tenth tick and starts the Up Next countdown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Cyvofen.Linux.Data;
using Cyvofen.Linux.Models;
using Cyvofen.Linux.Licensing;
using Cyvofen.Linux.Services;

namespace Cyvofen.Linux.ViewModels;

/// <summary>
/// Derives from ObservableObject for SetProperty and Raise. Many bindable properties here are
/// computed from the database, from AppSettings.Current or from the sampled HUD rather than backed
/// by a field, so each change has to be published with explicit Raise calls for every property that
/// depends on it.
/// </summary>
public sealed class MainWindowViewModel : ObservableObject
{
    private readonly CyvofenDatabase _database;
    private readonly PlaylistService _playlists;
    private readonly CredentialStore _credentials;
    /// <summary>
    /// One artwork cache is shared by the three catalogue views and the guide.
    /// </summary>
    private readonly ArtworkCache _artwork = new();
    /// <summary>
    /// Constructed here and handed only to YouTubeViewModel.
    /// </summary>
    private readonly YouTubeService _youtube = new();

    /// <summary>
    /// Null until the first playback. It is created either synchronously in GetPlayer or on a
    /// background thread in StartPlaybackAsync, and it is kept across sessions until Dispose.
    /// </summary>
    private VlcPlayerService? _player;
    private readonly RefreshScheduler _scheduler;
    /// <summary>
    /// Holds whichever page view model is showing. Navigate is the only writer after construction.
    /// </summary>
    private object _currentPage;
    private NavigationItem _selectedNavigation;
    private bool _isPlayerVisible;
    /// <summary>
    /// Message shown in place of the engine's own failure text, because PlayerError reads this
    /// first. OpenTarget clears it, while StartPlaybackAsync and ClosePlayer set it.
    /// </summary>
    private string? _playerStartupError;
    /// <summary>
    /// Catalogue item behind the current playback. It feeds the EPG lines, the favourite toggle,
    /// the banner and zapping. OpenEpisode passes no source, so it is null for episodes.
    /// </summary>
    private ContentItem? _playerSource;

    /// <summary>
    /// Current track lists, re-read from the engine on every tick and compared with SequenceEqual,
    /// so bindings only hear about real changes.
    /// </summary>
    private IReadOnlyList<PlayerTrackOption> _audioTracks = [];
    private IReadOnlyList<PlayerTrackOption> _subtitleTracks = [];
    /// <summary>
    /// Video surface for the visible session. It is reused across titles while the player stays
    /// open and is dropped in ClosePlayer.
    /// </summary>
    private PlayerSurfaceViewModel? _activePlayerSurface;
    /// <summary>
    /// In-flight background construction of the engine. Overlapping StartPlaybackAsync calls await
    /// this same task, and GetPlayer returns null while it exists so that a second engine is not
    /// built.
    /// </summary>
    private Task<VlcPlayerService>? _playerInitialization;
    /// <summary>
    /// Pending engine stop, shared by ClosePlayer, PrepareShutdownAsync and the next
    /// StartPlaybackAsync, so a new title does not start until the previous stop has finished.
    /// </summary>
    private Task? _playerStopTask;
    /// <summary>
    /// Generation counter for playback. OpenTarget, ClosePlayer and PrepareShutdownAsync each
    /// increment it, and async continuations compare the value they captured so they can abandon
    /// superseded work.
    /// </summary>
    private int _playbackRequest;
    /// <summary>
    /// Playlist that progress and favourites are written against. It is null for items whose
    /// provider id starts with "local:" and after ClosePlayer.
    /// </summary>
    private long? _playbackPlaylist;
    private PlaybackTarget? _playbackTarget;
    /// <summary>
    /// Resume position still waiting to be applied. TickPlayer seeks to it on the first tick where
    /// the media is seekable and then zeroes it. While it is non-zero, SavePlayerProgress writes
    /// nothing, so the engine's starting position near zero cannot overwrite the stored one.
    /// </summary>
    private int _resumeSeconds;
    /// <summary>
    /// Counts position-timer ticks. Every tenth tick (every 5 s at 500 ms) saves progress.
    /// </summary>
    private int _saveTicks;
    private string _status = "On-device catalogue ready";
    private bool _exitConfirmationVisible;

    public MainWindowViewModel(CyvofenDatabase database, PlaylistService playlists, CredentialStore credentials, LicenceGate? licence = null)
    {
        _database = database;
        _playlists = playlists;
        _credentials = credentials;
        // The licence view model reads IsPlayerVisible through a delegate at the moment it asks,
        // not a copy taken now.
        Licence = new LicenceViewModel(licence ?? LicenceGate.CreateDefault())
        {
            PlaybackActive = () => IsPlayerVisible,
        };
        // A quit from the licence gate raises ExitRequested directly and skips the ConfirmExit
        // dialog that RequestExit would show.
        Licence.QuitRequested += () => ExitRequested?.Invoke(this, EventArgs.Empty);
        // Page view models are given this shell instance so they can reach it for playback and
        // notifications.
        Home = new HomeViewModel(_database, this);
        Search = new SearchViewModel(_database, this);
        // The scheduler is created from the same database and playlist service.
        // PrepareShutdownAsync and Dispose both dispose it.
        _scheduler = new RefreshScheduler(_database, playlists);
        Live = new CatalogueViewModel(CatalogueKind.Live, _database, _playlists, _artwork, this);
        Movies = new CatalogueViewModel(CatalogueKind.Movie, _database, _playlists, _artwork, this);
        Series = new CatalogueViewModel(CatalogueKind.Series, _database, _playlists, _artwork, this);
        Guide = new GuideViewModel(_database, _playlists, _artwork, this);
        PlaylistManager = new PlaylistManagerViewModel(_database, _playlists, this);
        Settings = new SettingsViewModel(_database, _playlists, this);
        YouTube = new YouTubeViewModel(_youtube, this);

        // The Key strings here must match the cases in Navigate's switch. Any key that does not
        // match falls back to Navigation[0], the Home entry, which is also the one marked selected
        // at start.
        Navigation =
        [
            new() { Key = "home", Label = "Home", Icon = Icon("M10 20V14H14V20H19V12H22L12 3L2 12H5V20Z"), IsSelected = true },
            new() { Key = "search", Label = "Search", Icon = Icon("M15.5 14H14.71L14.43 13.73C15.41 12.59 16 11.11 16 9.5C16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16C11.11 16 12.59 15.41 13.73 14.43L14 14.71V15.5L19 20.49L20.49 19L15.5 14M9.5 14C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14Z") },
            new() { Key = "live", Label = "Live TV", Icon = Icon("M21 6H14.59L17.29 3.29L16 2L12 6L8 2L6.71 3.29L9.41 6H3C1.9 6 1 6.9 1 8V20C1 21.1 1.9 22 3 22H21C22.1 22 23 21.1 23 20V8C23 6.9 22.1 6 21 6M21 20H3V8H21V20Z") },
            new() { Key = "guide", Label = "TV Guide", Icon = Icon("M19 4H18V2H16V4H8V2H6V4H5C3.9 4 3 4.9 3 6V20C3 21.1 3.9 22 5 22H19C20.1 22 21 21.1 21 20V6C21 4.9 20.1 4 19 4M19 20H5V9H19V20M19 7H5V6H19V7ZM7 11H11V15H7ZM13 11H17V15H13ZM7 16H11V19H7ZM13 16H17V19H13Z") },
            new() { Key = "movies", Label = "Movies", Icon = Icon("M18 4L20 8H17L15 4H13L15 8H12L10 4H8L10 8H7L5 4H3L5 8H2V20C2 21.1 2.9 22 4 22H20C21.1 22 22 21.1 22 20V4Z") },
            new() { Key = "series", Label = "Series", Icon = Icon("M4 6H20V20H4ZM2 3H18V5H4V18H2ZM8 9V17L15 13Z") },
            new() { Key = "youtube", Label = "YouTube", Icon = Icon("M4 4H20V6H4ZM4 18H20V20H4ZM2 6H4V18H2ZM20 6H22V18H20ZM9 8L16 12L9 16Z") },
        ];

        SecondaryNavigation =
        [
            new() { Key = "playlists", Label = "Playlists", Icon = Icon("M3 4H21V6H3ZM3 8H21V10H3ZM3 12H14V14H3ZM3 16H14V18H3ZM17 12L23 16L17 20Z") },
            new() { Key = "settings", Label = "Settings", Icon = Icon("M19.43 12.98C19.47 12.66 19.5 12.34 19.5 12S19.47 11.34 19.42 11.02L21.54 9.37C21.73 9.22 21.78 8.95 21.66 8.73L19.66 5.27C19.54 5.05 19.27 4.96 19.05 5.05L16.56 6.05C16.04 5.66 15.5 5.32 14.87 5.07L14.5 2.42C14.47 2.18 14.25 2 14 2H10C9.75 2 9.54 2.18 9.5 2.42L9.13 5.07C8.5 5.33 7.96 5.66 7.44 6.05L4.95 5.05C4.72 4.97 4.46 5.05 4.34 5.27L2.34 8.73C2.21 8.95 2.27 9.22 2.46 9.37L4.58 11.02C4.53 11.34 4.5 11.67 4.5 12S4.53 12.66 4.58 12.98L2.46 14.63C2.27 14.78 2.21 15.05 2.34 15.27L4.34 18.73C4.46 18.95 4.73 19.04 4.95 18.95L7.44 17.95C7.96 18.34 8.5 18.68 9.13 18.93L9.5 21.58C9.54 21.82 9.75 22 10 22H14C14.25 22 14.47 21.82 14.5 21.58L14.87 18.93C15.5 18.67 16.04 18.34 16.56 17.95L19.05 18.95C19.28 19.03 19.54 18.95 19.66 18.73L21.66 15.27C21.78 15.05 21.73 14.78 21.54 14.63ZM12 15.5C10.07 15.5 8.5 13.93 8.5 12S10.07 8.5 12 8.5 15.5 10.07 15.5 12 13.93 15.5 12 15.5Z") },
        ];

        // The fields are set directly rather than through Navigate, which would overwrite
        // AppSettings.Current.LastPage with "home" and activate the page before the window asks
        // for its start page.
        _selectedNavigation = Navigation[0];
        _currentPage = Home;
        // A null command parameter navigates home.
        NavigateCommand = new RelayCommand(parameter => Navigate(parameter?.ToString() ?? "home"));
        ToggleSidebarCommand = new RelayCommand(_ => IsSidebarCollapsed = !IsSidebarCollapsed);
        SwitchPlaylistCommand = new RelayCommand(parameter =>
        {
            // Accepts either a PlaylistOption wrapping a non-null record or a bare PlaylistRecord.
            // Any other parameter is ignored.
            if (parameter is not PlaylistOption { Record: { } row } && parameter is not PlaylistRecord record)
            {
                return;
            }
            var target = parameter is PlaylistOption option ? option.Record : (PlaylistRecord)parameter;
            // Choosing the playlist that is already active does nothing, with no toast.
            if (target is null || target.Id == ActivePlaylistId) { return; }
            // A playlist still waiting in the import queue cannot be made active, so the user gets
            // a warning instead.
            if (target.SyncState == "queued")
            {
                Notify($"{target.Name} is still queued for import.", ToastKind.Warning);
                return;
            }
            // The order matters. The selection is stored first, then every derived shell property
            // is re-raised, and only then is the current page reactivated so it reads the new
            // playlist. Activation is not awaited.
            _database.SelectPlaylist(target.Id);
            RefreshFromDatabase();
            Notify($"Switched to {target.Name}", ToastKind.Success);
            if (CurrentPage is IPageViewModel page) { _ = page.ActivateAsync(); }
        });
        DismissToastCommand = new RelayCommand(parameter =>
        {
            // The toast may already have been removed by its own timer, and in that case Remove
            // simply does nothing.
            if (parameter is ToastItem toast) { Toasts.Remove(toast); }
        });
        // Runs the same full reload as RefreshAsync, wrapped as an async command.
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync());
        // Home rows are played through PlayHomeRow, which turns the row into a catalogue item.
        PlayHomeCommand = new RelayCommand(parameter =>
        {
            if (parameter is HomeRow row)
            {
                PlayHomeRow(row);
            }
        });
        // Assigns every player command property, which are declared with null! initialisers. It
        // must therefore run in the constructor before any view binds to them.
        InitializePlayerCommands();
        ClosePlayerCommand = new RelayCommand(_ => ClosePlayer());
        ConfirmExitCommand = new RelayCommand(_ => ExitRequested?.Invoke(this, EventArgs.Empty));
        CancelExitCommand = new RelayCommand(_ => ExitConfirmationVisible = false);

        // Unsubscribed again in Dispose.
        _playlists.Changed += OnCatalogueChanged;
        // The position timer runs at background priority for the whole life of the shell, whether
        // or not the player is open. TickPlayer returns early for most of its work while the
        // player is hidden.
        _positionTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background, (_, _) => TickPlayer());
        _positionTimer.Start();
        // Fills Snapshot and Status before the first binding reads them.
        RefreshFromDatabase();
    }

    /// <summary>
    /// Parses SVG-style path markup into an Avalonia geometry for the navigation icons.
    /// </summary>
    private static Geometry Icon(string data) => Geometry.Parse(data);

    public ObservableCollection<ToastItem> Toasts { get; } = new();
    /// <summary>
    /// All counts stay at zero until RefreshFromDatabase replaces the snapshot.
    /// </summary>
    public CatalogueSnapshot Snapshot { get; private set; } = new(0, 0, 0, 0, 0);
    /// <summary>
    /// Ordered list used for channel zapping and banner numbering. OpenTarget replaces it for each
    /// title.
    /// </summary>
    public IReadOnlyList<ContentItem> PlaybackQueue { get; private set; } = [];
    public IReadOnlyList<SeriesEpisode> EpisodeQueue { get; private set; } = [];

    public IReadOnlyList<NavigationItem> Navigation { get; }
    public IReadOnlyList<NavigationItem> SecondaryNavigation { get; }
    public HomeViewModel Home { get; }
    public SearchViewModel Search { get; }
    /// <summary>
    /// Exposes the process-wide settings object itself, so bindings through it write straight into
    /// AppSettings.Current.
    /// </summary>
    public AppSettings Preferences => AppSettings.Current;

    // Sidebar expand/collapse is an explicit click on a control that is always
    // there -- never hover.
    public ICommand ToggleSidebarCommand { get; }

    public bool IsSidebarCollapsed
    {
        get => AppSettings.Current.SidebarCollapsed;
        set
        {
            if (AppSettings.Current.SidebarCollapsed == value) { return; }
            // The bindable property is only a view onto the settings: writing the
            // flag is what makes the collapse survive a restart, and every change
            // goes through here, so there is exactly one path.
            AppSettings.Current.SidebarCollapsed = value;
            // SidebarWidth and IsSidebarExpanded are computed from the same flag and carry no
            // notification of their own, so they are raised here.
            Raise(nameof(IsSidebarCollapsed));
            Raise(nameof(SidebarWidth));
            Raise(nameof(IsSidebarExpanded));
        }
    }

    public bool IsSidebarExpanded => !IsSidebarCollapsed;

    // Driven by the same flag as the column width, so the rail and its content
    // cannot disagree about which state they are in.
    public double SidebarWidth => IsSidebarCollapsed ? 76 : 240;
    public ICommand SwitchPlaylistCommand { get; }
    /// <summary>
    /// Builds new option objects on every read and queries the database through Playlists each
    /// time. IsActive marks the one whose Id matches the selected playlist.
    /// </summary>
    public IReadOnlyList<PlaylistOption> PlaylistOptions => Playlists.Select(p => new PlaylistOption { Record = p, IsActive = p.Id == ActivePlaylistId }).ToList();

    public ICommand DismissToastCommand { get; }
    public bool HasPlaylists => Playlists.Count > 0;
    /// <summary>
    /// The first playlist that is syncing or queued drives the import banner. IsSyncing,
    /// SyncProgress and SyncText each re-query through Playlists.
    /// </summary>
    private PlaylistRecord? SyncingPlaylist => Playlists.FirstOrDefault(p => p.SyncState is "syncing" or "queued");
    public bool IsSyncing => SyncingPlaylist is not null;
    public int SyncProgress => SyncingPlaylist?.SyncProgress ?? 0;
    public string SyncText => SyncingPlaylist is { } p ? $"Importing {p.Name} · {p.SyncProgress}%" : "";
    /// <summary>
    /// For a ready playlist whose snapshot holds 1,200 live, 8,000 movie and 3,000 series entries,
    /// the total of 12,200 is shown through FormatCount as "Ready · 12k titles". Unrecognised
    /// states are shown as their raw text, and having no active playlist shows the prompt to add
    /// one.
    /// </summary>
    public string ActivePlaylistState => Playlists.FirstOrDefault(p => p.Id == ActivePlaylistId) is { } active
        ? active.SyncState switch
        {
            "ready" => Snapshot.HasCatalogue ? $"Ready · {FormatCount(Snapshot.LiveCount + Snapshot.MovieCount + Snapshot.SeriesCount)} titles" : "Ready",
            "error" => "Last refresh failed",
            "syncing" => $"Importing · {active.SyncProgress}%",
            _ => active.SyncState
        }
        : "Add a playlist to begin";

    /// <summary>
    /// Compact form for narrow spaces. For example 950 live, 1,234 movies and 15,600 series reads
    /// "950 live · 1.2k films · 16k series".
    /// </summary>
    public string SnapshotShortText => !Snapshot.HasCatalogue
        ? "No catalogue yet"
        : $"{FormatCount(Snapshot.LiveCount)} live · {FormatCount(Snapshot.MovieCount)} films · {FormatCount(Snapshot.SeriesCount)} series";

    /// <summary>
    /// Values under 1,000 are printed as they are. From 1,000 up one decimal is kept, with a
    /// trailing zero dropped, so 1,234 gives "1.2k" and 1,000 gives "1k". From 10,000 up the value
    /// is rounded to whole thousands, so 15,600 gives "16k". The value 9,999 falls in the middle
    /// band and prints as "10k".
    /// </summary>
    private static string FormatCount(int value) => value switch
    {
        >= 10000 => $"{value / 1000.0:0}k",
        >= 1000 => $"{value / 1000.0:0.#}k",
        _ => value.ToString()
    };

    // ------------------------------------------------------------------ toasts

    public void Notify(string message, ToastKind kind = ToastKind.Info)
    {
        // Blank or whitespace-only messages never produce a toast.
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }
        // A local function, so the same code can run directly or be posted to the UI thread with
        // message and kind captured.
        void Show()
        {
            var toast = new ToastItem { Message = message, Kind = kind };
            Toasts.Add(toast);
            // At most four toasts are kept, and the oldest are dropped first.
            while (Toasts.Count > 4) { Toasts.RemoveAt(0); }
            // Errors linger -- a user should not have to catch them.
            DispatcherTimer.RunOnce(() => Toasts.Remove(toast), TimeSpan.FromSeconds(kind == ToastKind.Error ? 7 : 4));
        }
        // Notify is called from background work as well as from the UI, and
        // Avalonia's dispatcher refuses to be touched from anywhere else. Marshal
        // rather than trust every caller to have checked.
        if (Dispatcher.UIThread.CheckAccess()) { Show(); }
        else { Dispatcher.UIThread.Post(Show); }
    }

    public CatalogueViewModel Live { get; }
    public CatalogueViewModel Movies { get; }
    public CatalogueViewModel Series { get; }
    public GuideViewModel Guide { get; }
    public PlaylistManagerViewModel PlaylistManager { get; }
    public SettingsViewModel Settings { get; }
    public YouTubeViewModel YouTube { get; }
    /// <summary>
    /// Null until the engine has been created. GetPlayer and StartPlaybackAsync raise a change when
    /// it appears.
    /// </summary>
    public VlcPlayerService? Player => _player;
    public object CurrentPage
    {
        get => _currentPage;
        private set => SetProperty(ref _currentPage, value);
    }

    public NavigationItem SelectedNavigation
    {
        get => _selectedNavigation;
        private set => SetProperty(ref _selectedNavigation, value);
    }

    /// <summary>
    /// Every read queries the database, so this and the properties built on it show fresh data
    /// whenever they are re-raised.
    /// </summary>
    public IReadOnlyList<PlaylistRecord> Playlists => _database.GetPlaylists();
    public long? ActivePlaylistId => _database.GetSelectedPlaylistId();
    /// <summary>
    /// Takes the first letter of the active playlist's name in upper case, so "news" gives "N". It
    /// shows "+" when no playlist is selected or the name is empty.
    /// </summary>
    public string ActivePlaylistInitial => ActivePlaylistName is { Length: > 0 } name && ActivePlaylistId is not null ? name[..1].ToUpperInvariant() : "+";
    public string ActivePlaylistName => Playlists.FirstOrDefault(p => p.Id == ActivePlaylistId)?.Name ?? "No playlist";
    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public LicenceViewModel Licence { get; }

    /// <summary>
    /// Any playback state that reads this property, including the licence gate's delegate, sees the
    /// change as soon as the setter runs.
    /// </summary>
    public bool IsPlayerVisible
    {
        get => _isPlayerVisible;
        private set
        {
            // SetProperty returns true only when the value actually changes, so the licence gate
            // is told once per close, not on every write of false.
            if (SetProperty(ref _isPlayerVisible, value) && !value)
            {
                Licence.NotifyPlayerClosed();
            }
        }
    }

    /// <summary>
    /// Public setter so the view can also dismiss the dialog. CancelExitCommand clears it and
    /// RequestExit sets it.
    /// </summary>
    public bool ExitConfirmationVisible
    {
        get => _exitConfirmationVisible;
        set => SetProperty(ref _exitConfirmationVisible, value);
    }

    public PlayerSurfaceViewModel? ActivePlayerSurface => _activePlayerSurface;
    /// <summary>
    /// Full counts with thousands separators, for example "12,345 live", as opposed to the
    /// abbreviated SnapshotShortText.
    /// </summary>
    public string SnapshotText => Snapshot.HasCatalogue
        ? $"{Snapshot.LiveCount:N0} live · {Snapshot.MovieCount:N0} movies · {Snapshot.SeriesCount:N0} series"
        : "No playlist imported";
    public bool HasReadyCatalogue => Snapshot.HasCatalogue;

    public ICommand NavigateCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand PlayHomeCommand { get; }
    public ICommand ConfirmExitCommand { get; }
    public ICommand CancelExitCommand { get; }
    public event EventHandler? ExitRequested;

    /// <summary>
    /// Resolves the key against both navigation lists, falls back to Home for unknown keys, and
    /// sets IsSelected on every item so that exactly one entry is highlighted.
    /// </summary>
    public void Navigate(string key)
    {
        var item = Navigation.Concat(SecondaryNavigation).FirstOrDefault(item => item.Key == key) ?? Navigation[0];
        foreach (var navigationItem in Navigation.Concat(SecondaryNavigation))
        {
            navigationItem.IsSelected = ReferenceEquals(navigationItem, item);
        }
        SelectedNavigation = item;
        // Search is a stateless overlay -- remember the last real destination instead.
        if (item.Key != "search") { AppSettings.Current.LastPage = item.Key; }
        // Search, Live, Movies, Series, Guide, YouTube, Playlists and Settings map to their pages,
        // and anything else lands on Home.
        CurrentPage = item.Key switch
        {
            "search" => Search,
            "live" => Live,
            "movies" => Movies,
            "series" => Series,
            "guide" => Guide,
            "youtube" => YouTube,
            "playlists" => PlaylistManager,
            "settings" => Settings,
            _ => Home
        };
        // Activation is started but not awaited, so navigation returns at once and the page loads
        // in the background.
        if (CurrentPage is IPageViewModel page) { _ = page.ActivateAsync(); }
    }

    /// <summary>
    /// Reloads the shell, then reactivates the five catalogue-backed pages one after another.
    /// Search, the playlist manager, Settings and YouTube are not reactivated here.
    /// </summary>
    public async Task RefreshAsync()
    {
        RefreshFromDatabase();
        await Home.ActivateAsync();
        await Live.ActivateAsync();
        await Movies.ActivateAsync();
        await Series.ActivateAsync();
        await Guide.ActivateAsync();
    }

    public SeriesEpisode? CurrentEpisode { get; private set; }
    public string? CurrentSeriesTitle { get; private set; }

    // ----------------------------------------------------- playback-queue hooks

    public void PlayItem(ContentItem item, IReadOnlyList<ContentItem>? queue = null)
    {
        // With no selected playlist there is nothing to resolve the item against, so the request
        // is dropped silently.
        if (ActivePlaylistId is not { } playlistId)
        {
            return;
        }
        OpenTarget(_playlists.Target(playlistId, item), item, queue: queue);
    }

    /// <summary>
    /// Plays an episode and keeps the season's episode list for next-episode handling. OpenTarget
    /// clears the episode fields, so they are set only after it returns, and the player state is
    /// raised again so the episode-based subtitle, next tip and commands pick them up.
    /// </summary>
    public void OpenEpisode(SeriesEpisode episode, IReadOnlyList<SeriesEpisode> episodes, string? seriesTitle = null, string? seriesArtworkUrl = null)
    {
        if (ActivePlaylistId is not { } playlistId)
        {
            return;
        }
        var target = _playlists.EpisodeTarget(playlistId, episode);
        // No source item is passed for episodes, so no banner, EPG lookup or favourite toggle
        // applies to them.
        OpenTarget(target, duration: episode.DurationSeconds);
        EpisodeQueue = episodes;
        CurrentEpisode = episode;
        CurrentSeriesTitle = seriesTitle;
        // The series title, when given, replaces the episode title in the player header. The
        // episode title then appears in PlayerSubtitle instead.
        PlayerTitle = string.IsNullOrWhiteSpace(seriesTitle) ? episode.Title : seriesTitle;
        RaisePlayerState();
    }

    /// <summary>
    /// Main entry for starting any playback. It closes the previous session, chooses the queue and
    /// resume point, bumps the request counter, shows the player, and starts engine start-up and,
    /// for live channels, the EPG fetch in the background.
    /// </summary>
    public void OpenTarget(PlaybackTarget target, ContentItem? source = null, int? duration = null, IReadOnlyList<ContentItem>? queue = null)
    {
        // Defence in depth -- the catalogue lists stop offering to play while locked.
        if (Licence.IsLocked)
        {
            return;
        }
        // A single title plays without a queue, so prev/next stay disabled
        // rather than going stale from whatever was loaded before.
        var resolvedQueue = queue ?? (source is not null && PlaybackQueue.Contains(source) ? PlaybackQueue : []);
        // An explicit queue wins. Without one, the existing queue is kept only when the new source
        // is already in it, as when zapping to a channel from the same list. Otherwise the queue
        // becomes empty.
        PlaybackQueue = resolvedQueue;
        EpisodeQueue = [];
        CurrentEpisode = null;
        CurrentSeriesTitle = null;
        // Runs before _playbackTarget is replaced, so the outgoing title's position is saved
        // against the outgoing target.
        SavePlayerProgress();
        BeginPlayerSession(target, source);
        // Local items have no persisted progress; everything else is saved
        // against the playlist it was browsed under.
        _playbackPlaylist = target.ProviderId.StartsWith("local:", StringComparison.Ordinal)
            ? null
            : ActivePlaylistId;
        // Setting the resume point to zero here means a title opened without stored progress never
        // inherits the previous title's resume point.
        _playbackTarget = target;
        _resumeSeconds = 0;
        // Live channels never resume. With ResumePlayback on, stored progress of 600 s on a 3,600
        // s film resumes at 600. Progress of 3,580 s is within 30 s of the end and starts from
        // zero, as does anything of 30 s or less. An unknown duration resumes whenever progress
        // exceeds 30 s.
        if (_playbackPlaylist is { } resumePlaylistId && target.Kind != CatalogueKind.Live)
        {
            var (progress, resumeDuration) = _database.GetProgress(resumePlaylistId, target.Kind, target.ProviderId);
            if (AppSettings.Current.ResumePlayback && progress > 30 && (resumeDuration is null || progress < resumeDuration - 30))
            {
                _resumeSeconds = progress;
            }
        }
        // Incremented before any async work starts, so a start still running for an earlier title
        // sees a mismatch and stops.
        var request = Interlocked.Increment(ref _playbackRequest);
        _playerSource = source;
        _playerStartupError = null;
        PlayerTitle = target.Title;
        // Must be true before StartPlaybackAsync runs, because its UI-thread checks treat a hidden
        // player as a cancelled request.
        IsPlayerVisible = true;
        RaisePlayerState();
        Status = $"Playing {target.Title}";
        // Neither task is awaited. Each reports back through the UI thread and checks the captured
        // request before touching state.
        _ = StartPlaybackAsync(target, request);
        if (target.Kind == CatalogueKind.Live && source is not null)
        {
            _ = LoadPlayerEpgAsync(target, source, request);
        }
    }

    /// <summary>
    /// Rebuilds a catalogue item from a home row's stored fields and plays it without a queue of
    /// its own.
    /// </summary>
    public void PlayHomeRow(HomeRow row)
    {
        if (ActivePlaylistId is not { } playlistId)
        {
            return;
        }
        var item = new ContentItem { ProviderId = row.ProviderId, Kind = row.Kind, Title = row.Title, Subtitle = row.Subtitle, ArtworkUrl = row.ArtworkUrl, ContainerExtension = row.ContainerExtension };
        OpenTarget(_playlists.Target(playlistId, item), item, row.DurationSeconds);
    }

    /// <summary>
    /// Writes the current position in seconds against the playback playlist. It skips writing when
    /// watch history is off, when there is no playlist or target, when the engine is on some other
    /// target, or while a resume seek is still pending. For example, an engine time of 754,321 ms
    /// is saved as 754 s.
    /// </summary>
    private void SavePlayerProgress()
    {
        if (!AppSettings.Current.KeepWatchHistory) { return; }
        if (_playbackPlaylist is not { } playlistId || _playbackTarget is not { } target || _player is null || _player.CurrentTarget != target || _resumeSeconds > 0)
        {
            return;
        }
        var positionSeconds = Math.Max(0, (int)(_player.Player.Time / 1000));
        // A length of zero or less means the engine does not know the duration yet, so it is
        // stored as null.
        int? durationSeconds = _player.Player.Length > 0 ? (int)(_player.Player.Length / 1000) : null;
        // A negative engine time means there is no position yet, so nothing is written.
        if (_player.Player.Time >= 0)
        {
            _database.SaveProgress(playlistId, target.Kind, target.ProviderId, positionSeconds, durationSeconds);
        }
    }

    /// <summary>
    /// Closes the player in a fixed order. Overlays are torn down first. Progress is saved while
    /// the target is still set. Then the request counter is bumped so in-flight starts give up, and
    /// the targets are cleared so later ticks cannot save against them.
    /// </summary>
    public async void ClosePlayer()
    {
        EndPlayerSession();
        SavePlayerProgress();
        var request = Interlocked.Increment(ref _playbackRequest);
        _playbackPlaylist = null;
        _playbackTarget = null;
        Status = "Stopping playback…";
        if (_player is { } player)
        {
            // The engine is stopped on the thread pool, and the task is shared. A second Back
            // press while it is stopping awaits the same stop instead of starting another one.
            _playerStopTask ??= Task.Run(player.Stop);
            try
            {
                // If the stop takes longer than 8 s, the player stays on screen with an
                // explanatory error. The stop task is kept, so the next Back waits on the same
                // stop.
                await _playerStopTask.WaitAsync(TimeSpan.FromSeconds(8));
            }
            catch (TimeoutException)
            {
                _playerStartupError = "The media engine is still stopping. Wait a moment, then choose Back again.";
                RaisePlayerState();
                return;
            }
            catch
            {
                // Any other failure from the stop is swallowed, the task is forgotten, and closing
                // continues as if the stop had finished.
                _playerStopTask = null;
            }
        }
        // If a new title was opened while the stop was being awaited, this close is stale and must
        // not hide the new session.
        if (request != _playbackRequest)
        {
            return;
        }
        _playerStopTask = null;
        IsPlayerVisible = false;
        // The surface reference is taken and cleared first, so the binding sees no surface before
        // its handshake is cancelled.
        var surface = _activePlayerSurface;
        _activePlayerSurface = null;
        _playerSource = null;
        Raise(nameof(ActivePlayerSurface));
        // A close requested before VLC finishes binding its window abandons the
        // handshake.
        surface?.CancelNativeHostReady();
        RaisePlayerState();
        Status = "On-device catalogue ready";
        // Home is invalidated so it can show updated watch progress.
        Home.Invalidate();
    }

    /// <summary>
    /// Saves progress and invalidates in-flight playback before waiting up to 8 s for the engine to
    /// stop. Unlike ClosePlayer, a timeout here reaches the caller as a TimeoutException.
    /// </summary>
    public async Task PrepareShutdownAsync()
    {
        SavePlayerProgress();
        Interlocked.Increment(ref _playbackRequest);
        _scheduler.Dispose();
        if (_player is { } player)
        {
            _playerStopTask ??= Task.Run(player.Stop);
            await _playerStopTask.WaitAsync(TimeSpan.FromSeconds(8));
        }
    }

    /// <summary>
    /// When ConfirmExit is on, the first request only shows the dialog, and ConfirmExitCommand
    /// raises ExitRequested afterwards.
    /// </summary>
    public void RequestExit()
    {
        if (AppSettings.Current.ConfirmExit)
        {
            ExitConfirmationVisible = true;
            return;
        }
        ExitRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A start page of "last" resolves to the remembered LastPage. A blank result, or "search",
    /// which is never remembered as a real destination, falls back to "home".
    /// </summary>
    public void NavigateToStartPage()
    {
        var page = AppSettings.Current.StartPage == "last" ? AppSettings.Current.LastPage : AppSettings.Current.StartPage;
        if (string.IsNullOrWhiteSpace(page) || page == "search") { page = "home"; }
        Navigate(page);
    }

    /// <summary>
    /// Saves progress while the engine still exists, then detaches from the playlist service, stops
    /// the timer and scheduler, cancels any pending page refresh, and disposes the engine and
    /// licence view model.
    /// </summary>
    public void Dispose()
    {
        SavePlayerProgress();
        _playlists.Changed -= OnCatalogueChanged;
        _positionTimer.Stop();
        _scheduler.Dispose();
        _catalogueRefresh?.Cancel();
        _player?.Dispose();
        Licence.Dispose();
    }

    /// <summary>
    /// The Changed event can arrive from import work off the UI thread, so all the handling is
    /// posted. Each change cancels the previous delayed page refresh, so a burst of changes leads
    /// to one reactivation, 350 ms after the last of them.
    /// </summary>
    private void OnCatalogueChanged(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            RefreshFromDatabase();
            PlaylistManager.Reload();
            Settings.Reload();
            _catalogueRefresh?.Cancel();
            _catalogueRefresh = new CancellationTokenSource();
            _ = RefreshCurrentPageWhenStableAsync(_catalogueRefresh.Token);
        });
    }

    /// <summary>
    /// Waits 350 ms, then reactivates whatever page is current at that time. Cancellation by a
    /// later change is expected and is swallowed.
    /// </summary>
    private async Task RefreshCurrentPageWhenStableAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(350, cancellationToken);
            if (!cancellationToken.IsCancellationRequested && CurrentPage is IPageViewModel page)
            {
                await page.ActivateAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Replaces the snapshot and raises every shell property computed from it or from the playlist
    /// list, because none of them notify on their own. Status is then reset from the snapshot, and
    /// Home is invalidated.
    /// </summary>
    public void RefreshFromDatabase()
    {
        Snapshot = _database.Snapshot();
        Raise(nameof(SnapshotText));
        Raise(nameof(HasReadyCatalogue));
        Raise(nameof(ActivePlaylistName));
        Raise(nameof(Playlists));
        Raise(nameof(PlaylistOptions));
        Raise(nameof(HasPlaylists));
        Raise(nameof(IsSyncing));
        Raise(nameof(SyncProgress));
        Raise(nameof(SyncText));
        Raise(nameof(ActivePlaylistState));
        Raise(nameof(SnapshotShortText));
        Raise(nameof(ActivePlaylistInitial));
        Status = Snapshot.HasCatalogue ? "On-device catalogue ready" : "Add a playlist in Playlists to begin";
        Home.Invalidate();
    }

    /// <summary>
    /// Synchronous engine access for TogglePlayback. It returns the existing engine, or null while
    /// a background initialisation is running so that no second engine is built. Otherwise it
    /// constructs one on the calling thread. A construction failure is logged and shown in Status,
    /// and the method returns null.
    /// </summary>
    private VlcPlayerService? GetPlayer()
    {
        if (_player is not null)
        {
            return _player;
        }
        if (_playerInitialization is not null)
        {
            return null;
        }
        try
        {
            _player = new VlcPlayerService();
            Raise(nameof(Player));
            return _player;
        }
        catch (Exception exception)
        {
            StartupDiagnostics.Write("player initialization", exception);
            Status = $"Playback unavailable: {exception.GetBaseException().Message}";
            return null;
        }
    }

    /// <summary>
    /// Background start-up for one request. It waits for any previous stop, obtains or builds the
    /// engine off the UI thread, binds a surface on the UI thread, waits for the native video host,
    /// and then issues Play on the UI thread if the request is still current.
    /// </summary>
    private async Task StartPlaybackAsync(PlaybackTarget target, int request)
    {
        try
        {
            var stopTask = _playerStopTask;
            if (stopTask is not null)
            {
                // Starting a new title before the previous stop completes would issue Play on an
                // engine that is still stopping.
                await stopTask;
            }
            _playerStopTask = null;

            var player = _player;
            if (player is null)
            {
                // Concurrent starts share one construction task. Whichever start reaches the
                // UI-thread step first adopts the result.
                _playerInitialization ??= Task.Run(() => new VlcPlayerService());
                player = await _playerInitialization;
            }
            PlayerSurfaceViewModel? surface = null;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A superseded or hidden request does nothing. The freshly built engine is
                // disposed only when nothing has adopted one and the player is hidden. If a newer
                // request is still visible, the initialisation task is left for that request to
                // await and adopt.
                if (request != _playbackRequest || !IsPlayerVisible)
                {
                    if (_player is null && !IsPlayerVisible)
                    {
                        _playerInitialization = null;
                        player.Dispose();
                    }
                    return;
                }
                if (_player is null)
                {
                    _player = player;
                    _playerInitialization = null;
                    Raise(nameof(Player));
                }
                // The surface persists for the visible session, so a retune within the session
                // reuses the existing native host.
                if (_activePlayerSurface is null)
                {
                    _activePlayerSurface = new PlayerSurfaceViewModel(player.Player, this);
                    Raise(nameof(ActivePlayerSurface));
                }
                surface = _activePlayerSurface;
            });
            if (surface is null)
            {
                return;
            }
            // WaitAsync raises a TimeoutException after 5 s if the view never reports its native
            // host. That exception lands in the catch below and is shown as a startup error.
            await surface.NativeHostReady.WaitAsync(TimeSpan.FromSeconds(5));
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Rechecked after the wait. The close or newer open may have happened while
                // waiting, and a new surface may have replaced this one.
                if (request != _playbackRequest || !IsPlayerVisible || !ReferenceEquals(_activePlayerSurface, surface))
                {
                    return;
                }
                player.Play(target);
                // Runs right after Play so the chosen aspect is re-applied to the new stream.
                OnPlaybackStarted();
                RaisePlayerState();
            });
        }
        catch (Exception exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Only the current request may report an error, so a failure from superseded work
                // never replaces a newer session's state.
                if (request != _playbackRequest)
                {
                    return;
                }
                // Clearing the initialisation task lets the next attempt try construction again
                // instead of awaiting a task that has already failed.
                _playerInitialization = null;
                _playerStartupError = exception.GetBaseException().Message;
                Status = $"Playback unavailable: {exception.GetBaseException().Message}";
                StartupDiagnostics.Write("player startup", exception);
                RaisePlayerState();
            });
        }
    }

    /// <summary>
    /// Fetches the short EPG for a live channel, using the stream id when present and otherwise the
    /// provider id. It stores the current and next programmes on the source item itself, so
    /// anything else holding the same item object sees them too. Results for a superseded or closed
    /// request are discarded.
    /// </summary>
    private async Task LoadPlayerEpgAsync(PlaybackTarget target, ContentItem source, int request)
    {
        if (ActivePlaylistId is not { } playlistId || target.Kind != CatalogueKind.Live)
        {
            return;
        }
        try
        {
            var programmes = await _playlists.FetchShortEpgAsync(playlistId, target.StreamId ?? target.ProviderId, source.EpgChannelId);
            if (request != _playbackRequest || !IsPlayerVisible)
            {
                return;
            }
            var now = DateTimeOffset.UtcNow;
            // Now is the first programme, in list order, that spans the current UTC time. Next is
            // the first one starting after it.
            source.Now = programmes.FirstOrDefault(programme => programme.Start <= now && programme.End > now);
            source.Next = programmes.FirstOrDefault(programme => programme.Start > now);
            RaisePlayerEpgState();
        }
        catch
        {
            // On failure the EPG properties are still raised, so the view shows its "unavailable"
            // texts rather than stale ones.
            RaisePlayerEpgState();
        }
    }

    // ----------------------------------------------------------------- player

    // The window owns true fullscreen (it is a Window property); the view model
    // only asks. Raised, not injected, so this class stays headless-testable.
    public event EventHandler? FullscreenToggleRequested;

    /// <summary>
    /// Declared with null! because InitializePlayerCommands assigns them all from the constructor.
    /// </summary>
    public ICommand PlayerToggleCommand { get; private set; } = null!;
    public ICommand PlayerSeekBackCommand { get; private set; } = null!;
    public ICommand PlayerSeekForwardCommand { get; private set; } = null!;
    public ICommand PlayerAudioCommand { get; private set; } = null!;
    public ICommand PlayerSubtitleCommand { get; private set; } = null!;
    public ICommand PlayerAspectCommand { get; private set; } = null!;
    public ICommand PlayerSpeedCommand { get; private set; } = null!;
    public ICommand PlayerInfoCommand { get; private set; } = null!;
    public ICommand PlayerMuteCommand { get; private set; } = null!;
    public ICommand PlayerFullscreenCommand { get; private set; } = null!;
    public ICommand PlayerExternalCommand { get; private set; } = null!;
    public ICommand PlayerPreviousCommand { get; private set; } = null!;
    public ICommand PlayerNextCommand { get; private set; } = null!;

    public ICommand ClosePlayerCommand { get; private set; } = null!;
    public ICommand CloseTrackPickerCommand { get; private set; } = null!;
    public ICommand SelectPlayerTrackCommand { get; private set; } = null!;
    public ICommand RetryPlayerCommand { get; private set; } = null!;
    public ICommand StartOverCommand { get; private set; } = null!;
    public ICommand PlayerFavouriteCommand { get; private set; } = null!;
    public ICommand UpNextPlayNowCommand { get; private set; } = null!;
    public ICommand UpNextCancelCommand { get; private set; } = null!;

    // Left/right and the seek buttons step by the amount from settings.
    private static int StepSeconds => Math.Clamp(AppSettings.Current.SeekStepSeconds, 5, 120);

    /// <summary>
    /// Creates the player commands. Can-execute predicates such as HasAudioTracks,
    /// IsPlayerSeekable, CanOpenExternal, CanZap and CanPlayNext are re-queried only when
    /// RelayCommand.Refresh is called in RefreshPlayerTracks, TickPlayer, RaisePlayerState and
    /// RaisePlayerStateForPreview.
    /// </summary>
    private void InitializePlayerCommands()
    {
        PlayerToggleCommand = new RelayCommand(_ => TogglePlayback());
        PlayerSeekBackCommand = new RelayCommand(_ => SeekBy(-StepSeconds));
        PlayerSeekForwardCommand = new RelayCommand(_ => SeekBy(StepSeconds));
        PlayerAudioCommand = new RelayCommand(_ => OpenMenu(PlayerMenuKind.Audio), _ => HasAudioTracks);
        PlayerSubtitleCommand = new RelayCommand(_ => OpenMenu(PlayerMenuKind.Subtitles), _ => HasSubtitleTracks);
        PlayerAspectCommand = new RelayCommand(_ => OpenMenu(PlayerMenuKind.Aspect));
        PlayerSpeedCommand = new RelayCommand(_ => OpenMenu(PlayerMenuKind.Speed), _ => IsPlayerSeekable);
        PlayerInfoCommand = new RelayCommand(_ => ToggleInfo());
        PlayerMuteCommand = new RelayCommand(_ => ToggleMute());
        PlayerFullscreenCommand = new RelayCommand(_ => FullscreenToggleRequested?.Invoke(this, EventArgs.Empty));
        PlayerExternalCommand = new RelayCommand(_ => OpenExternal(), _ => CanOpenExternal);
        PlayerPreviousCommand = new RelayCommand(_ => Zap(-1), _ => CanZap);
        PlayerNextCommand = new RelayCommand(_ => PlayNext(), _ => CanPlayNext);

        CloseTrackPickerCommand = new RelayCommand(_ => CloseMenu());
        SelectPlayerTrackCommand = new RelayCommand(selected =>
        {
            // A selection must equal one of the currently published options, and record equality
            // includes the highlight flag. A stale click from an earlier list is therefore
            // ignored.
            if (_player is null || selected is not PlayerTrackOption option || !PlayerTrackOptions.Contains(option))
            {
                return;
            }
            ApplyMenuSelection(option);
        });
        // Retry re-enters through OpenEpisode or OpenTarget, so it gets a new request number and a
        // fully reset session. The episode path does not pass series artwork.
        RetryPlayerCommand = new RelayCommand(_ =>
        {
            if (_playbackTarget is not { } target) { return; }
            if (CurrentEpisode is { } episode)
            {
                OpenEpisode(episode, EpisodeQueue, CurrentSeriesTitle);
            }
            else
            {
                OpenTarget(target, _playerSource, queue: PlaybackQueue);
            }
        });
        StartOverCommand = new RelayCommand(_ =>
        {
            // The pending resume is cancelled first. Otherwise the next tick would jump straight
            // back to the saved position.
            _resumeSeconds = 0;
            if (_player is not null)
            {
                _player.Player.Time = 0;
            }
        });
        // Flips the flag on the in-memory item and persists it against the playback playlist. It
        // does nothing for local items, which have no playback playlist, and for episodes, which
        // have no source item.
        PlayerFavouriteCommand = new RelayCommand(_ =>
        {
            if (_playbackPlaylist is not { } playlist || _playerSource is null)
            {
                return;
            }
            _playerSource.IsFavourite = !_playerSource.IsFavourite;
            _database.SetFavourite(playlist, _playerSource.Kind, _playerSource.ProviderId, _playerSource.IsFavourite);
            Raise(nameof(PlayerFavouriteLabel));
        });

        // Play Now skips the countdown. Cancel only hides the card, and the current episode stays
        // ended.
        UpNextPlayNowCommand = new RelayCommand(_ => PlayNext());
        UpNextCancelCommand = new RelayCommand(_ => CancelUpNext());
    }

    // ---- Controls overlay -------------------------------------------------

    public bool PlayerControlsVisible
    {
        // The channel banner yields to the controls, so PlayerBannerShown is raised whenever this
        // changes.
        get => _playerControlsVisible;
        set
        {
            if (SetProperty(ref _playerControlsVisible, value))
            {
                Raise(nameof(PlayerBannerShown));
            }
        }
    }

    public bool PlayerPointerOverControls
    {
        get => _pointerOverControls;
        set => SetProperty(ref _pointerOverControls, value);
    }

    /// <summary>
    /// Written by the window, which owns real fullscreen. Only the icon is derived from it here.
    /// </summary>
    public bool IsPlayerFullscreen
    {
        get => _isFullscreen;
        set
        {
            if (SetProperty(ref _isFullscreen, value))
            {
                Raise(nameof(PlayerFullscreenIcon));
            }
        }
    }

    public Geometry PlayerFullscreenIcon => _isFullscreen ? FullscreenExitGeometry : FullscreenGeometry;

    public string PlayerTitle
    {
        get => _playerTitle;
        private set => SetProperty(ref _playerTitle, value);
    }

    /// <summary>
    /// For an episode this reads, for example, "S01 E03 · The Title". Otherwise it uses the source
    /// item's subtitle, then the engine target's, and finally an empty string.
    /// </summary>
    public string PlayerSubtitle
    {
        get
        {
            if (CurrentEpisode is { } episode)
            {
                return $"S{episode.SeasonNumber:00} E{episode.EpisodeNumber:00} · {episode.Title}";
            }
            return _playerSource?.Subtitle ?? _player?.CurrentTarget?.Subtitle ?? "";
        }
    }

    public bool HasPlayerSubtitle => !string.IsNullOrWhiteSpace(PlayerSubtitle);

    /// <summary>
    /// A startup error set here takes precedence over the engine's own failure text.
    /// </summary>
    public string PlayerError => _playerStartupError ?? _player?.Failure ?? "";
    public bool HasPlayerError => !string.IsNullOrWhiteSpace(PlayerError);

    public string PlayerRecoveryStatus => _player?.RecoveryStatus ?? "";

    public string PlayerFavouriteLabel => _playerSource?.IsFavourite == true ? "★ Favourite" : "☆ Favourite";

    public string? PlayerArtworkUrl => _playerSource?.ArtworkUrl;

    /// <summary>
    /// Prefers the target being played, then the engine's current target, then the source item, so
    /// the kind is known before the engine has been created.
    /// </summary>
    private CatalogueKind? PlayerKind => _playbackTarget?.Kind ?? _player?.CurrentTarget?.Kind ?? _playerSource?.Kind;
    public bool IsLivePlayer => PlayerKind == CatalogueKind.Live;

    /// <summary>
    /// Any known kind other than Live counts as VOD, but only while the player is visible.
    /// </summary>
    public bool IsVodPlayer => IsPlayerVisible && PlayerKind is not null && !IsLivePlayer;

    /// <summary>
    /// Transport flags are read from the sampled HUD, not from the engine, so they change only on a
    /// tick or on an explicit optimistic update such as TogglePlayback.
    /// </summary>
    public bool IsPlayerSeekable => _hud.Seekable;
    public bool IsPlayerPaused => _hud.State == LibVLCSharp.Shared.VLCState.Paused;
    public bool IsPlayerEnded => _hud.State == LibVLCSharp.Shared.VLCState.Ended;
    /// <summary>
    /// Shows Pause in every state except paused, stopped, ended and error, so opening and buffering
    /// also offer Pause.
    /// </summary>
    public bool PlayerShowsPause => _hud.State is not (LibVLCSharp.Shared.VLCState.Paused or LibVLCSharp.Shared.VLCState.Stopped or LibVLCSharp.Shared.VLCState.Ended or LibVLCSharp.Shared.VLCState.Error);
    public Geometry PlayerToggleIcon => PlayerShowsPause ? PauseIcon : PlayIcon;
    public string PlayerToggleLabel => PlayerShowsPause ? "Pause" : "Play";
    public Geometry PlayerSeekBackIcon => SeekBackIcon;
    public Geometry PlayerSeekForwardIcon => SeekForwardIcon;

    // The amount, not just the arrow: 10 and 30 were easy to confuse at a
    // glance on a couch-distance screen.
    public string PlayerSeekStepText => StepSeconds.ToString();
    public string PlayerSeekBackTip => $"Back {StepSeconds} seconds   ←";
    public string PlayerSeekForwardTip => $"Forward {StepSeconds} seconds   →";

    /// <summary>
    /// True whenever something on screen needs the controls to stay up: an error, an open picker,
    /// the Up Next card, a paused or ended stream, or the pointer resting on the controls.
    /// </summary>
    public bool PlayerHoldsControls =>
        HasPlayerError || IsPlayerTrackPickerOpen || IsUpNextVisible ||
        IsPlayerPaused || IsPlayerEnded || PlayerPointerOverControls;

    /// <summary>
    /// The getter is the HUD fraction from 0 to 1. Writes from the slider are ignored for
    /// non-seekable media and otherwise go through SeekToFraction.
    /// </summary>
    public double PlayerPosition
    {
        get => _hud.Position;
        set
        {
            if (!IsPlayerSeekable)
            {
                return;
            }
            SeekToFraction(value);
        }
    }

    /// <summary>
    /// HUD values are in milliseconds. A negative length is treated as zero.
    /// </summary>
    public double PlayerDurationSeconds => Math.Max(0, _hud.LengthMs) / 1000.0;
    public string PlayerCurrentTimeText => FormatClock(_hud.TimeMs / 1000.0);
    public string PlayerDurationText => FormatClock(_hud.LengthMs / 1000.0);
    /// <summary>
    /// For a length of 5,400,000 ms at 1,200,000 ms elapsed, this shows "−1:10:00". The remainder
    /// never goes below zero.
    /// </summary>
    public string PlayerRemainingText => "−" + FormatClock(Math.Max(0, _hud.LengthMs - _hud.TimeMs) / 1000.0);

    /// <summary>
    /// Seeks by fraction of the length after clamping to the range 0 to 1. A target within 0.0005
    /// of the engine's position is ignored, which is about 3.6 s on a two-hour film. The HUD is
    /// updated at once, so the slider and the times do not wait for the next tick.
    /// </summary>
    public void SeekToFraction(double fraction)
    {
        if (_player is null || !IsPlayerSeekable)
        {
            return;
        }
        fraction = Math.Clamp(fraction, 0, 1);
        if (Math.Abs(_player.Player.Position - fraction) < 0.0005)
        {
            return;
        }
        _player.Player.Position = (float)fraction;
        _hud = _hud with { Position = fraction, TimeMs = (long)(fraction * _hud.LengthMs) };
        Raise(nameof(PlayerPosition));
        Raise(nameof(PlayerCurrentTimeText));
        Raise(nameof(PlayerRemainingText));
    }

    /// <summary>
    /// Sub-hour values show minutes and seconds, and longer ones show hours as well. For example 75
    /// s gives "1:15" and 3,725 s gives "1:02:05". NaN, infinite and negative inputs show "0:00".
    /// </summary>
    public static string FormatClock(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0)
        {
            seconds = 0;
        }
        var t = TimeSpan.FromSeconds(seconds);
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes}:{t.Seconds:00}";
    }

    // ---- EPG --------------------------------------------------------------

    public string PlayerNowText => _playerSource?.Now is { } now
        ? $"{TimeFormat.Range(now.Start, now.End)}  {now.Title}"
        : "Programme information unavailable";

    /// <summary>
    /// Same layout as PlayerNowText, time range then title, for the following programme.
    /// </summary>
    public string PlayerNextText => _playerSource?.Next is { } next
        ? $"{TimeFormat.Range(next.Start, next.End)}  {next.Title}"
        : "Next programme unavailable";

    // Structured parts for the controls bar (time then title, in its own colours)
    // and the progress strip -- PlayerNowText is still there for anything composed.
    public string PlayerNowTitle => _playerSource?.Now?.Title ?? "Programme information unavailable";
    public string PlayerNowRange => _playerSource?.Now is { } live ? TimeFormat.Range(live.Start, live.End) : "";
    /// <summary>
    /// Empty once the programme's end time has passed, so a stale countdown is never shown.
    /// </summary>
    public string PlayerNowRemaining => _playerSource?.Now is { End: { } end } && end > DateTimeOffset.UtcNow
        ? TimeFormat.Remaining(end) : "";
    public string PlayerNextTitle => _playerSource?.Next?.Title ?? "";
    public string PlayerNextTime => _playerSource?.Next is { } coming ? TimeFormat.Short(coming.Start) : "";
    public bool HasPlayerNow => _playerSource?.Now is not null;
    public bool HasPlayerNext => _playerSource?.Next is not null;
    public double PlayerNowProgress => _playerSource?.Now?.Progress ?? 0;

    public string PlayerClockText
    {
        get => _clockText;
        private set => SetProperty(ref _clockText, value);
    }

    /// <summary>
    /// Set once per session from the video size in TickPlayer. It is reset by field write in
    /// BeginPlayerSession, which raises it explicitly.
    /// </summary>
    public string PlayerResolutionBadge
    {
        get => _resolutionBadge;
        private set
        {
            if (SetProperty(ref _resolutionBadge, value))
            {
                Raise(nameof(HasPlayerResolution));
            }
        }
    }

    public bool HasPlayerResolution => _resolutionBadge.Length > 0;

    // The container of the stream, shown as a badge. A .m3u8 is shown as HLS.
    public string PlayerContainerBadge =>
        (_playbackTarget?.Extension ?? _playerSource?.ContainerExtension)?.Trim().TrimStart('.').ToUpperInvariant() switch
        {
            null or "" => "",
            "M3U8" => "HLS",
            { Length: <= 5 } name => name,
            _ => "",
        };

    /// <summary>
    /// The badge comes from the target's extension or, failing that, the source's container
    /// extension. For example ".m3u8" becomes "HLS" and "mkv" becomes "MKV", while names longer
    /// than five characters are dropped.
    /// </summary>
    public bool HasPlayerContainer => PlayerContainerBadge.Length > 0;

    /// <summary>
    /// Live channels always read "LIVE". Other media show the container badge when there is one, or
    /// else "STREAM".
    /// </summary>
    public string PlayerStreamBadge => IsLivePlayer
        ? "LIVE"
        : PlayerContainerBadge is { Length: > 0 } container ? container : "STREAM";

    // Rebuffering and reconnecting render the same banner as the initial load.
    private bool Recovering => !HasPlayerError && !string.IsNullOrEmpty(PlayerRecoveryStatus);
    /// <summary>
    /// Before playback begins the HUD is NothingSpecial, and a visible player that is still opening
    /// or stopped also counts as connecting. An error always suppresses it.
    /// </summary>
    public bool IsPlayerConnecting => IsPlayerVisible && !HasPlayerError && _hud.State is LibVLCSharp.Shared.VLCState.NothingSpecial or LibVLCSharp.Shared.VLCState.Opening or LibVLCSharp.Shared.VLCState.Stopped;
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this reads as Buffering, or Playing with a buffer
    /// under 100%. A playing stream at 60% buffer therefore still shows as buffering.
    /// </summary>
    public bool IsPlayerBuffering => IsPlayerVisible && !HasPlayerError && (_hud.State == LibVLCSharp.Shared.VLCState.Buffering || _hud.State == LibVLCSharp.Shared.VLCState.Playing && _hud.BufferPercent < 100);
    /// <summary>
    /// Combines connecting, buffering and recovery into the one busy flag, and an error state hides
    /// all of them.
    /// </summary>
    public bool IsPlayerBusy => IsPlayerVisible && !HasPlayerError && (IsPlayerConnecting || IsPlayerBuffering || Recovering);

    // "Reconnecting…" is a truthful label for a stream the watchdog has to
    // restart; and when LibVLC is filling its buffer it says so, with the number.
    public string PlayerBusyText => Recovering
        ? "Reconnecting…"
        : IsPlayerBuffering && _hud.BufferPercent is > 0 and < 100
            ? $"Buffering {_hud.BufferPercent}%"
            : IsPlayerBuffering ? "Buffering…" : "Connecting…";

    /// <summary>
    /// The engine's recovery text appears only while recovering. Otherwise the detail line is
    /// empty.
    /// </summary>
    public string PlayerBusyDetail => Recovering ? PlayerRecoveryStatus : "";
    public bool HasPlayerBusyDetail => Recovering;

    // ---- Volume -----------------------------------------------------------

    // The slider spans 0–100.
    public double PlayerVolumeLevel
    {
        // Stored volume can go up to 200 through SetVolume, but the slider only spans 0 to 100, so
        // values above 100 show as a full slider.
        get => Math.Min(100, AppSettings.Current.Volume);
        set => SetVolume((int)Math.Round(value), flash: false);
    }

    // 0…1 for the slider's visible span.
    public double PlayerVolumeFraction => Math.Min(100, AppSettings.Current.Volume) / 100.0;

    public bool PlayerMuted => AppSettings.Current.Muted;
    public Geometry PlayerVolumeIcon => AppSettings.Current.Muted || AppSettings.Current.Volume == 0 ? VolumeOffIcon : VolumeIcon;
    public string PlayerMuteTip => AppSettings.Current.Muted ? "Unmute   M" : "Mute   M";

    /// <summary>
    /// Clamps to the range 0 to 200. Any volume above zero also clears mute. The flash bar fraction
    /// is capped at 1, so 150 shows "Volume 150%" with a full bar.
    /// </summary>
    public void SetVolume(int volume, bool flash)
    {
        volume = Math.Clamp(volume, 0, 200);
        var settings = AppSettings.Current;
        if (volume > 0 && settings.Muted) { settings.Muted = false; }
        settings.Volume = volume;
        _player?.SetVolume(settings.Volume, settings.Muted);
        RaiseVolume();
        if (flash)
        {
            Flash(PlayerVolumeIcon, $"Volume {volume}%", Math.Min(1.0, volume / 100.0));
        }
    }

    /// <summary>
    /// Keyboard steps clamp to the range 0 to 100. A stored 150 plus 5 therefore drops to 100
    /// instead of rising.
    /// </summary>
    public void AdjustVolume(int delta) => SetVolume(Math.Min(100, Math.Max(0, AppSettings.Current.Volume + delta)), flash: true);

    /// <summary>
    /// Muting keeps the stored volume, so unmuting restores it. The flash has no bar while muted.
    /// </summary>
    public void ToggleMute()
    {
        var settings = AppSettings.Current;
        settings.Muted = !settings.Muted;
        _player?.SetVolume(settings.Volume, settings.Muted);
        RaiseVolume();
        Flash(PlayerVolumeIcon, settings.Muted ? "Muted" : $"Volume {settings.Volume}%", settings.Muted ? null : Math.Min(1.0, settings.Volume / 100.0));
    }

    private void RaiseVolume()
    {
        Raise(nameof(PlayerVolumeLevel));
        Raise(nameof(PlayerVolumeFraction));
        Raise(nameof(PlayerMuted));
        Raise(nameof(PlayerVolumeIcon));
        Raise(nameof(PlayerMuteTip));
    }

    // ---- Transport and seeking -------------------------------------------

    public void TogglePlayback()
    {
        // Uses GetPlayer, so with no engine yet it may build one synchronously, or do nothing
        // while background initialisation is running.
        var player = GetPlayer();
        if (player is null)
        {
            return;
        }
        var pausing = PlayerShowsPause;
        player.TogglePause();
        // The HUD is flipped optimistically, so the icon changes at once instead of on the next
        // tick.
        _hud = _hud with { State = pausing ? LibVLCSharp.Shared.VLCState.Paused : LibVLCSharp.Shared.VLCState.Playing };
        RaiseTransportState();
        Flash(pausing ? PauseIcon : PlayIcon, pausing ? "Paused" : "Play");
    }

    /// <summary>
    /// Relative seek for seekable media. The HUD time is clamped to the known length, so seeking
    /// back 30 s from 20 s shows 0:00, and the position fraction is recomputed from the result.
    /// </summary>
    public void SeekBy(int seconds)
    {
        if (_player is null || !IsPlayerSeekable)
        {
            return;
        }
        _player.SeekRelative(seconds);
        var length = _hud.LengthMs;
        var time = Math.Clamp(_hud.TimeMs + seconds * 1000L, 0L, Math.Max(0L, length));
        _hud = _hud with { TimeMs = time, Position = length > 0 ? (double)time / length : 0 };
        Raise(nameof(PlayerPosition));
        Raise(nameof(PlayerCurrentTimeText));
        Raise(nameof(PlayerRemainingText));
        Flash(seconds < 0 ? SeekBackIcon : SeekForwardIcon, $"{(seconds < 0 ? "−" : "+")}{Math.Abs(seconds)} s");
    }

    // The digit keys jump to the matching tenth.
    private void JumpPercent(int tenths)
    {
        // Digit 7 seeks to 0.7 of the length and flashes "70%". Digit 0 goes back to the start.
        if (!IsPlayerSeekable)
        {
            return;
        }
        SeekToFraction(tenths / 10.0);
        Flash(SeekForwardIcon, $"{tenths * 10}%");
    }

    // ---- Queue: channel zap and episode advance --------------------------

    public bool CanZap => IsLivePlayer && PlaybackQueue.Count > 1;
    /// <summary>
    /// Mirrors CanZap under the name the view binds for showing the channel-queue controls.
    /// </summary>
    public bool HasChannelQueue => CanZap;

    /// <summary>
    /// Finds the current episode in the queue by provider id and returns the one after it. The loop
    /// stops before the last entry, so the final episode, or one missing from the queue, gives
    /// null.
    /// </summary>
    public SeriesEpisode? NextEpisode
    {
        get
        {
            if (CurrentEpisode is not { } current)
            {
                return null;
            }
            for (var index = 0; index < EpisodeQueue.Count - 1; index++)
            {
                if (EpisodeQueue[index].ProviderId == current.ProviderId)
                {
                    return EpisodeQueue[index + 1];
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Next is available either as a channel zap or as an episode advance.
    /// </summary>
    public bool CanPlayNext => CanZap || NextEpisode is not null;
    public bool HasPlayerPrevious => CanZap;

    // The tooltip states the exact target and its shortcut, so a jump that was
    // not noticed never needs explaining afterwards.
    public string PlayerNextTip => CanZap
        ? "Next channel   PgDn"
        : NextEpisode is { } episode
            ? $"Next episode   N   (S{episode.SeasonNumber:00} E{episode.EpisodeNumber:00})"
            : "Next";

    public string PlayerPreviousTip => "Previous channel   PgUp";

    /// <summary>
    /// Live zapping takes priority over episodes. The queue and series title are captured before
    /// HideUpNext and OpenEpisode. OpenEpisode receives them as arguments and writes them back
    /// after OpenTarget has cleared the fields.
    /// </summary>
    private void PlayNext()
    {
        if (CanZap)
        {
            Zap(1);
            return;
        }
        if (NextEpisode is { } next)
        {
            var episodes = EpisodeQueue;
            var seriesTitle = CurrentSeriesTitle;
            HideUpNext();
            OpenEpisode(next, episodes, seriesTitle);
        }
    }

    // Zapping shows the banner at once but retunes only once the dial stops,
    // so the settle timer commits to the channel that actually matters.
    private void Zap(int delta)
    {
        // Steps from the pending zap target when there is one, so repeated presses move along the
        // dial rather than starting again from the playing channel. Channels are matched by
        // reference or by provider id.
        var queue = PlaybackQueue;
        if (queue.Count < 2)
        {
            return;
        }
        var current = _zapTarget ?? _playerSource;
        var index = -1;
        for (var i = 0; i < queue.Count; i++)
        {
            if (ReferenceEquals(queue[i], current) || current is not null && queue[i].ProviderId == current.ProviderId)
            {
                index = i;
                break;
            }
        }
        // When the current channel is not in the queue, starting at -1 makes a forward step land
        // on the first channel, and starting at 0 makes a backward step wrap to the last.
        if (index < 0)
        {
            index = delta > 0 ? -1 : 0;
        }
        // The double modulo keeps the index non-negative. With five channels, index 0 and delta -1
        // give ((-1 % 5) + 5) % 5 = 4, the last channel.
        var target = queue[((index + delta) % queue.Count + queue.Count) % queue.Count];
        _zapTarget = target;
        ShowBanner(target);
        // Each press restarts the 450 ms settle timer. Removing the handler before adding it keeps
        // exactly one CommitZap attached however many times this runs.
        _zapTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        _zapTimer.Tick -= CommitZap;
        _zapTimer.Tick += CommitZap;
        _zapTimer.Stop();
        _zapTimer.Start();
    }

    /// <summary>
    /// Fires once the dial has been still for 450 ms. It consumes the pending target and retunes
    /// only if the player is still open.
    /// </summary>
    private void CommitZap(object? sender, EventArgs e)
    {
        _zapTimer?.Stop();
        var target = _zapTarget;
        _zapTarget = null;
        if (target is null || !IsPlayerVisible)
        {
            return;
        }
        // Landed back where the dial started -- nothing to do.
        if (ReferenceEquals(target, _playerSource))
        {
            return;
        }
        // The current queue is passed on, so zapping keeps the channel list and its numbering.
        PlayItem(target, PlaybackQueue);
    }

    // ---- Channel banner ---------------------------------------------------

    public bool PlayerBannerShown => _bannerVisible && !PlayerControlsVisible;
    /// <summary>
    /// The banner describes the channel being dialled, which can differ from the one playing until
    /// the zap commits.
    /// </summary>
    public string PlayerBannerName => _bannerItem?.Title ?? "";
    public string? PlayerBannerArtwork => _bannerItem?.ArtworkUrl;

    // The channel number from the queue order -- a viewer zapping by dial thinks
    // in numbers, so the numeral has to be on the banner.
    public string PlayerBannerNumber
    {
        // One-based position of the bannered channel in the queue, matched by reference or
        // provider id. The third channel shows "3". It is empty when the channel is not in the
        // queue.
        get
        {
            if (_bannerItem is null || PlaybackQueue.Count == 0)
            {
                return "";
            }
            for (var index = 0; index < PlaybackQueue.Count; index++)
            {
                if (ReferenceEquals(PlaybackQueue[index], _bannerItem) ||
                    PlaybackQueue[index].ProviderId == _bannerItem.ProviderId)
                {
                    return (index + 1).ToString();
                }
            }
            return "";
        }
    }

    public bool HasPlayerBannerNumber => PlayerBannerNumber.Length > 0;
    public string PlayerBannerNow => _bannerItem?.Now is { } now
        ? $"{TimeFormat.Short(now.Start)}  {now.Title}"
        : "";
    public bool HasPlayerBannerNow => _bannerItem?.Now is not null;
    public double PlayerBannerProgress => _bannerItem?.Now?.Progress ?? 0;

    /// <summary>
    /// Shows the banner for three seconds, and each call restarts the timer. The handler swap keeps
    /// a single HideBanner attached.
    /// </summary>
    private void ShowBanner(ContentItem item)
    {
        _bannerItem = item;
        _bannerVisible = true;
        RaiseBanner();
        _bannerTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _bannerTimer.Tick -= HideBanner;
        _bannerTimer.Tick += HideBanner;
        _bannerTimer.Stop();
        _bannerTimer.Start();
    }

    /// <summary>
    /// Only clears visibility. The banner item stays set, so the EPG refresh can still raise its
    /// texts.
    /// </summary>
    private void HideBanner(object? sender, EventArgs e)
    {
        _bannerTimer?.Stop();
        _bannerVisible = false;
        Raise(nameof(PlayerBannerShown));
    }

    private void RaiseBanner()
    {
        Raise(nameof(PlayerBannerShown));
        Raise(nameof(PlayerBannerName));
        Raise(nameof(PlayerBannerArtwork));
        Raise(nameof(PlayerBannerNumber));
        Raise(nameof(HasPlayerBannerNumber));
        Raise(nameof(PlayerBannerNow));
        Raise(nameof(HasPlayerBannerNow));
        Raise(nameof(PlayerBannerProgress));
    }

    // ---- Action flash -----------------------------------------------------

    public bool PlayerFlashVisible
    {
        get => _flashVisible;
        private set => SetProperty(ref _flashVisible, value);
    }

    public string PlayerFlashText
    {
        get => _flashText;
        private set => SetProperty(ref _flashText, value);
    }

    public Geometry PlayerFlashIcon
    {
        get => _flashIcon;
        private set => SetProperty(ref _flashIcon, value);
    }

    public bool PlayerFlashShowsBar
    {
        get => _flashShowsBar;
        private set => SetProperty(ref _flashShowsBar, value);
    }

    public double PlayerFlashValue
    {
        get => _flashValue;
        private set => SetProperty(ref _flashValue, value);
    }

    /// <summary>
    /// Shows a transient icon and text for 950 ms, with an optional level bar from 0 to 1. Each new
    /// flash replaces the previous one and restarts the timer.
    /// </summary>
    private void Flash(Geometry icon, string text, double? bar = null)
    {
        PlayerFlashIcon = icon;
        PlayerFlashText = text;
        PlayerFlashShowsBar = bar is not null;
        PlayerFlashValue = bar ?? 0;
        PlayerFlashVisible = true;
        _flashTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(950) };
        _flashTimer.Tick -= EndFlash;
        _flashTimer.Tick += EndFlash;
        _flashTimer.Stop();
        _flashTimer.Start();
    }

    private void EndFlash(object? sender, EventArgs e)
    {
        _flashTimer?.Stop();
        PlayerFlashVisible = false;
    }

    // ---- Track picker -----------------------------------------------------

    public PlayerMenuKind PlayerMenuKindValue => _menuKind;

    /// <summary>
    /// The picker holds the controls open, so PlayerHoldsControls is raised with it.
    /// </summary>
    public bool IsPlayerTrackPickerOpen
    {
        get => _isPlayerTrackPickerOpen;
        private set
        {
            if (SetProperty(ref _isPlayerTrackPickerOpen, value))
            {
                Raise(nameof(PlayerHoldsControls));
            }
        }
    }

    public string PlayerTrackPickerTitle
    {
        get => _playerTrackPickerTitle;
        private set => SetProperty(ref _playerTrackPickerTitle, value);
    }

    public IReadOnlyList<PlayerTrackOption> PlayerTrackOptions
    {
        get => _playerTrackOptions;
        private set => SetProperty(ref _playerTrackOptions, value);
    }

    /// <summary>
    /// Gated on the player being visible, which also keeps the audio command disabled when the
    /// player is closed.
    /// </summary>
    public bool HasAudioTracks => IsPlayerVisible && _audioTracks.Count > 0;
    public bool HasSubtitleTracks => IsPlayerVisible && _subtitleTracks.Count > 0;

    public bool IsAudioMenu => _menuKind == PlayerMenuKind.Audio;
    public bool IsSubtitleMenu => _menuKind == PlayerMenuKind.Subtitles;
    public bool IsAspectMenu => _menuKind == PlayerMenuKind.Aspect;
    public bool IsSpeedMenu => _menuKind == PlayerMenuKind.Speed;

    public string PlayerAspectLabel => AspectModes[_aspectIndex].Label;
    public string PlayerAspectTip => $"Aspect ratio · {AspectModes[_aspectIndex].Label}   V";
    /// <summary>
    /// Index 2 (1.0) reads "1×" and index 3 reads "1.25×". The "0.##" format trims trailing zeros,
    /// so 0.5 reads "0.5×".
    /// </summary>
    public string PlayerSpeedLabel => SpeedSteps[_speedIndex] != 1.0 ? $"{SpeedSteps[_speedIndex]:0.##}×" : "1×";
    public string PlayerSpeedTip => $"Playback speed · {PlayerSpeedLabel}   [ ]";
    /// <summary>
    /// Index 2 is the 1.0 entry in SpeedSteps, the value BeginPlayerSession resets to.
    /// </summary>
    public bool IsPlayerSpeedChanged => _speedIndex != 2;
    public bool IsPlayerAspectChanged => _aspectIndex != 0;

    /// <summary>
    /// Track menus use the engine's lists as they are. Aspect and speed options are built so that
    /// Id is the index into AspectModes or SpeedSteps, which is how ApplyMenuSelection passes them
    /// to SetAspect and SetSpeed.
    /// </summary>
    private IReadOnlyList<PlayerTrackOption> BuildOptions(PlayerMenuKind kind) => kind switch
    {
        PlayerMenuKind.Audio => _audioTracks,
        PlayerMenuKind.Subtitles => _subtitleTracks,
        PlayerMenuKind.Aspect => AspectModes.Select((mode, index) => new PlayerTrackOption(index, mode.Label, index == _aspectIndex, false)).ToList(),
        PlayerMenuKind.Speed => SpeedSteps.Select((speed, index) => new PlayerTrackOption(index, speed == 1.0 ? "1× · Normal" : $"{speed:0.##}×", index == _speedIndex, false)).ToList(),
        _ => [],
    };

    /// <summary>
    /// Opens the picker for one kind. Pressing the same kind again closes it, and a different kind
    /// replaces it.
    /// </summary>
    private void OpenMenu(PlayerMenuKind kind)
    {
        if (!IsPlayerVisible)
        {
            return;
        }
        // Pressing the key again closes; a different kind switches over.
        if (_menuKind == kind)
        {
            CloseMenu();
            return;
        }
        var options = BuildOptions(kind);
        // Aspect and speed lists are never empty. Only the track menus can be empty, and they
        // explain why with a flash instead of opening.
        if (options.Count == 0)
        {
            if (kind is PlayerMenuKind.Audio or PlayerMenuKind.Subtitles)
            {
                Flash(InfoFlashIcon, kind == PlayerMenuKind.Audio ? "No alternative audio tracks" : "No subtitles available");
            }
            return;
        }
        _menuKind = kind;
        _menuRaw = options;
        // The highlight starts on the selected option. When none is selected, FindIndex gives -1
        // and the highlight starts on the first entry.
        _menuIndex = Math.Max(0, options.ToList().FindIndex(o => o.IsSelected));
        PlayerTrackPickerTitle = kind switch
        {
            PlayerMenuKind.Audio => "Audio",
            PlayerMenuKind.Subtitles => "Subtitles",
            PlayerMenuKind.Aspect => "Aspect ratio",
            _ => "Playback speed",
        };
        PublishMenu();
        IsPlayerTrackPickerOpen = true;
        // Opening a menu also brings up the controls, and the open picker then keeps them up.
        PlayerControlsVisible = true;
        RaiseMenuKind();
    }

    /// <summary>
    /// Already closed with no kind set means nothing to raise.
    /// </summary>
    private void CloseMenu()
    {
        if (_menuKind == PlayerMenuKind.None && !IsPlayerTrackPickerOpen)
        {
            return;
        }
        _menuKind = PlayerMenuKind.None;
        IsPlayerTrackPickerOpen = false;
        RaiseMenuKind();
    }

    private void RaiseMenuKind()
    {
        Raise(nameof(PlayerMenuKindValue));
        Raise(nameof(IsAudioMenu));
        Raise(nameof(IsSubtitleMenu));
        Raise(nameof(IsAspectMenu));
        Raise(nameof(IsSpeedMenu));
    }

    /// <summary>
    /// Publishes copies of the raw options with only the highlighted index flagged. The raw list is
    /// left unchanged for later moves.
    /// </summary>
    private void PublishMenu()
    {
        PlayerTrackOptions = _menuRaw
            .Select((option, index) => option with { IsHighlighted = index == _menuIndex })
            .ToList();
    }

    /// <summary>
    /// Clamps the highlight to the list. Home and End pass ±999 to reach the ends.
    /// </summary>
    private void MoveMenu(int delta)
    {
        if (_menuRaw.Count == 0)
        {
            return;
        }
        _menuIndex = Math.Clamp(_menuIndex + delta, 0, _menuRaw.Count - 1);
        PublishMenu();
    }

    /// <summary>
    /// Applies the chosen option for the open menu kind. The track lists are then re-read with
    /// force, so their IsSelected flags move to the new choice, and the menu closes. Nothing
    /// happens without an engine, aspect and speed included.
    /// </summary>
    private void ApplyMenuSelection(PlayerTrackOption option)
    {
        if (_player is null)
        {
            return;
        }
        switch (_menuKind)
        {
            case PlayerMenuKind.Audio:
                _player.SetAudioTrack(option.Id);
                break;
            case PlayerMenuKind.Subtitles:
                _player.SetSubtitleTrack(option.Id);
                break;
            case PlayerMenuKind.Aspect:
                SetAspect(option.Id);
                break;
            case PlayerMenuKind.Speed:
                SetSpeed(option.Id);
                break;
        }
        RefreshPlayerTracks(force: true);
        CloseMenu();
    }

    /// <summary>
    /// The viewport size is passed along because the fill mode is turned into the viewport
    /// rectangle, as the AspectModes note says.
    /// </summary>
    private void SetAspect(int index)
    {
        _aspectIndex = Math.Clamp(index, 0, AspectModes.Length - 1);
        _player?.SetAspect(AspectModes[_aspectIndex].Crop, _viewportWidth, _viewportHeight);
        Raise(nameof(PlayerAspectLabel));
        Raise(nameof(PlayerAspectTip));
        Raise(nameof(IsPlayerAspectChanged));
        Flash(InfoFlashIcon, $"Aspect · {AspectModes[_aspectIndex].Label}");
    }

    /// <summary>
    /// Cycles through the modes and wraps, so from "Fill / crop" (index 4) it returns to "Auto"
    /// (index 0).
    /// </summary>
    private void CycleAspect() => SetAspect((_aspectIndex + 1) % AspectModes.Length);

    private void SetSpeed(int index)
    {
        if (!IsPlayerSeekable)
        {
            // Speed on a network live stream drops frames rather than playing faster,
            // and libVLC reports it "not seekable" -- the cleanest single test we have.
            return;
        }
        // Only reached for seekable media. The index is clamped, so stepping past either end stays
        // at 0.5× or 2×.
        _speedIndex = Math.Clamp(index, 0, SpeedSteps.Length - 1);
        _player?.SetRate((float)SpeedSteps[_speedIndex]);
        Raise(nameof(PlayerSpeedLabel));
        Raise(nameof(PlayerSpeedTip));
        Raise(nameof(IsPlayerSpeedChanged));
        Flash(SpeedFlashIcon, $"Speed {PlayerSpeedLabel}");
    }

    /// <summary>
    /// Keeps the viewport size for aspect changes. Only fill depends on that size, so only fill is
    /// re-applied when the size changes.
    /// </summary>
    public void SetPlayerViewport(double width, double height)
    {
        _viewportWidth = (int)Math.Round(width);
        _viewportHeight = (int)Math.Round(height);
        if (AspectModes[_aspectIndex].Crop is "fill")
        {
            _player?.SetAspect("fill", _viewportWidth, _viewportHeight);
        }
    }

    /// <summary>
    /// Handles navigation keys while a menu is open and returns true for each one it consumes.
    /// Other keys return false and fall through to the normal player shortcuts.
    /// </summary>
    private bool HandleMenuKey(global::Avalonia.Input.Key key)
    {
        switch (key)
        {
            case global::Avalonia.Input.Key.Up:
                MoveMenu(-1);
                return true;
            case global::Avalonia.Input.Key.Down:
                MoveMenu(1);
                return true;
            case global::Avalonia.Input.Key.Home:
                MoveMenu(-999);
                return true;
            case global::Avalonia.Input.Key.End:
                MoveMenu(999);
                return true;
            case global::Avalonia.Input.Key.Return:
            case global::Avalonia.Input.Key.Space:
                // The highlight index is checked against the published list before applying the
                // option.
                if (_menuIndex >= 0 && _menuIndex < PlayerTrackOptions.Count)
                {
                    ApplyMenuSelection(PlayerTrackOptions[_menuIndex]);
                }
                return true;
            case global::Avalonia.Input.Key.Back:
            case global::Avalonia.Input.Key.Escape:
                CloseMenu();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Reads the engine's track lists only while the player is visible and the engine is on the
    /// current target, and uses empty lists otherwise. Without force, unchanged lists do nothing.
    /// Otherwise the lists are stored, their flags and commands are refreshed, and an open track
    /// menu is re-synced: it is closed if its list emptied, or its highlight is clamped to the new
    /// length.
    /// </summary>
    private void RefreshPlayerTracks(bool force = false)
    {
        var ready = IsPlayerVisible && _player?.CurrentTarget == _playbackTarget;
        // Tracks are only read while the engine is on the current target.
        var audio = ready ? _player?.AudioTracks ?? [] : [];
        var sub = ready ? _player?.SubtitleTracks ?? [] : [];
        if (!force && audio.SequenceEqual(_audioTracks) && sub.SequenceEqual(_subtitleTracks))
        {
            return;
        }
        _audioTracks = audio;
        _subtitleTracks = sub;
        Raise(nameof(HasAudioTracks));
        Raise(nameof(HasSubtitleTracks));
        (PlayerAudioCommand as RelayCommand)?.Refresh();
        (PlayerSubtitleCommand as RelayCommand)?.Refresh();
        if (_menuKind is PlayerMenuKind.Audio or PlayerMenuKind.Subtitles)
        {
            _menuRaw = _menuKind == PlayerMenuKind.Audio ? audio : sub;
            if (_menuRaw.Count == 0)
            {
                CloseMenu();
                return;
            }
            _menuIndex = Math.Min(_menuIndex, _menuRaw.Count - 1);
            PublishMenu();
        }
    }

    // ---- Information panel ------------------------------------------------

    public bool IsPlayerInfoOpen
    {
        // Opening the panel resets its refresh counter and fills the rows at once, instead of
        // waiting for the next second.
        get => _isInfoOpen;
        private set
        {
            if (SetProperty(ref _isInfoOpen, value) && value)
            {
                _infoTick = 0;
                RefreshInfo();
            }
        }
    }

    public IReadOnlyList<PlayerInfoRow> PlayerInfoRows
    {
        get => _infoRows;
        private set => SetProperty(ref _infoRows, value);
    }

    private void ToggleInfo() => IsPlayerInfoOpen = !IsPlayerInfoOpen;

    /// <summary>
    /// Builds the info rows from the engine's stream statistics. Sections with missing values are
    /// left out. Before the engine reports anything, it shows a waiting status with just the source
    /// host.
    /// </summary>
    private void RefreshInfo()
    {
        var rows = new List<PlayerInfoRow>();
        var stream = _player?.ReadStreamInfo();
        var kind = PlayerKind switch
        {
            CatalogueKind.Live => "Live TV",
            CatalogueKind.Movie => "Movie",
            CatalogueKind.Series => "Episode",
            _ => "",
        };
        if (kind.Length > 0)
        {
            rows.Add(new PlayerInfoRow("Type", kind + (PlayerContainerBadge.Length > 0 ? $" · {PlayerContainerBadge}" : "")));
        }
        if (stream is not null)
        {
            if (stream.Width > 0)
            {
                // Frame rates of 1 or less, including a missing 0, are left off the video line.
                rows.Add(new PlayerInfoRow("Video", $"{stream.Width} × {stream.Height}" + (stream.Fps > 1 ? $" · {stream.Fps:0.##} fps" : "")));
            }
            if (!string.IsNullOrEmpty(stream.VideoCodec))
            {
                rows.Add(new PlayerInfoRow("Video codec", stream.VideoCodec + (stream.VideoBitrateKbps > 0 ? $" · {FormatBitrate(stream.VideoBitrateKbps)}" : "")));
            }
            if (!string.IsNullOrEmpty(stream.AudioCodec))
            {
                // An audio stream with codec AAC, 2 channels, a rate of 48,000 and language "eng"
                // reads "AAC · Stereo · 48 kHz · eng".
                var parts = new List<string> { stream.AudioCodec };
                if (stream.AudioChannels > 0)
                {
                    parts.Add(ChannelLayout(stream.AudioChannels));
                }
                if (stream.AudioRate > 0)
                {
                    parts.Add($"{stream.AudioRate / 1000.0:0.#} kHz");
                }
                if (!string.IsNullOrWhiteSpace(stream.AudioLanguage))
                {
                    parts.Add(stream.AudioLanguage);
                }
                rows.Add(new PlayerInfoRow("Audio", string.Join(" · ", parts)));
            }
            // Input rates of 1 kbps or less are treated as not yet known. The value is truncated
            // to whole kbps.
            if (stream.InputKbps > 1)
            {
                rows.Add(new PlayerInfoRow("Bitrate", FormatBitrate((int)stream.InputKbps)));
            }
            rows.Add(new PlayerInfoRow("Buffer", $"{_hud.BufferPercent}%" + (stream.LostBuffers > 0 ? $" · {stream.LostBuffers} lost" : "")));
            if (stream.DecodedFrames > 0)
            {
                rows.Add(new PlayerInfoRow("Frames", $"{stream.DecodedFrames:N0} decoded · {stream.DroppedFrames:N0} dropped"));
            }
            if (!string.IsNullOrEmpty(stream.Host))
            {
                rows.Add(new PlayerInfoRow("Source", stream.Host));
            }
        }
        else if (_playbackTarget is not null)
        {
            rows.Add(new PlayerInfoRow("Status", "Waiting for stream details…"));
            // The source is useful before VLC has spoken to it -- and on a dead
            // provider it may be the only thing that ever resolves.
            try
            {
                // A URL that cannot be parsed as an absolute URI throws UriFormatException. That
                // is swallowed, and only the status row remains.
                var source = new Uri(_playbackTarget.Url).Host;
                if (source.Length > 0)
                {
                    rows.Add(new PlayerInfoRow("Source", source));
                }
            }
            catch (UriFormatException)
            {
            }
        }
        PlayerInfoRows = rows;
    }

    /// <summary>
    /// 8,200 kbps reads "8.2 Mbps" and 640 kbps reads "640 kbps".
    /// </summary>
    private static string FormatBitrate(int kbps) => kbps >= 1000 ? $"{kbps / 1000.0:0.0} Mbps" : $"{kbps} kbps";

    /// <summary>
    /// Common layouts get names, so 6 channels reads "5.1". Other counts read, for example, "4 ch".
    /// </summary>
    private static string ChannelLayout(int channels) => channels switch
    {
        1 => "Mono",
        2 => "Stereo",
        6 => "5.1",
        8 => "7.1",
        _ => $"{channels} ch",
    };

    // ---- Up Next ----------------------------------------------------------

    public bool IsUpNextVisible
    {
        // The Up Next card holds the controls open, so PlayerHoldsControls is raised with it.
        get => _isUpNextVisible;
        private set
        {
            if (SetProperty(ref _isUpNextVisible, value))
            {
                Raise(nameof(PlayerHoldsControls));
            }
        }
    }

    /// <summary>
    /// Formatted like the player subtitle, for example "S01 E04 · Title".
    /// </summary>
    public string UpNextTitle => _upNextEpisode is { } e ? $"S{e.SeasonNumber:00} E{e.EpisodeNumber:00} · {e.Title}" : "";
    public int UpNextSeconds
    {
        get => _upNextSeconds;
        private set => SetProperty(ref _upNextSeconds, value);
    }

    public double UpNextSweep
    {
        get => _upNextSweep;
        private set => SetProperty(ref _upNextSweep, value);
    }

    /// <summary>
    /// Starts a ten-second countdown to the next episode, measured against a UTC deadline so late
    /// timer ticks do not stretch it. The ring starts just under a full turn. The timer ticks every
    /// 100 ms, and the handler swap keeps one UpNextTick attached.
    /// </summary>
    private void ShowUpNext(SeriesEpisode next)
    {
        _upNextEpisode = next;
        _upNextDeadline = DateTime.UtcNow.AddSeconds(UpNextDelaySeconds);
        UpNextSeconds = (int)UpNextDelaySeconds;
        UpNextSweep = 359.9;
        Raise(nameof(UpNextTitle));
        IsUpNextVisible = true;
        PlayerControlsVisible = true;
        _upNextTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _upNextTimer.Tick -= UpNextTick;
        _upNextTimer.Tick += UpNextTick;
        _upNextTimer.Start();
    }

    /// <summary>
    /// With 6.3 s left, the counter shows 7 and the ring sweeps 359.9 × 6.3 / 10 ≈ 226.7 degrees,
    /// with a floor of 1 degree. At the deadline it plays the next episode, and PlayNext hides the
    /// card, which stops the timer.
    /// </summary>
    private void UpNextTick(object? sender, EventArgs e)
    {
        var remaining = (_upNextDeadline - DateTime.UtcNow).TotalSeconds;
        if (remaining <= 0)
        {
            PlayNext();
            return;
        }
        UpNextSeconds = (int)Math.Ceiling(remaining);
        UpNextSweep = Math.Max(1, 359.9 * remaining / UpNextDelaySeconds);
    }

    /// <summary>
    /// Stops the countdown and clears the pending episode before hiding the card.
    /// </summary>
    private void HideUpNext()
    {
        _upNextTimer?.Stop();
        _upNextEpisode = null;
        IsUpNextVisible = false;
    }

    private void CancelUpNext()
    {
        HideUpNext();
    }

    // ---- External player --------------------------------------------------

    public bool CanOpenExternal => !string.IsNullOrWhiteSpace(AppSettings.Current.ExternalPlayer) && _playbackTarget is not null;
    /// <summary>
    /// Tooltip naming the configured external program, from ExternalPlayerName.
    /// </summary>
    public string PlayerExternalTip => $"Open in {ExternalPlayerName}";

    /// <summary>
    /// The file name of the first word of the configured command. For "/opt/viewer/bin/viewer
    /// --fullscreen" this is "viewer". With nothing configured it reads "external player".
    /// </summary>
    private static string ExternalPlayerName
    {
        get
        {
            var parts = SplitCommand(AppSettings.Current.ExternalPlayer);
            return parts is { Count: > 0 } ? Path.GetFileName(parts[0]) : "external player";
        }
    }

    /// <summary>Splits a command line the way a shell would, honouring quotes.</summary>
    private static List<string> SplitCommand(string command)
    {
        // Splits on whitespace outside quotes. A single or double quote opens a span that only the
        // same character closes, and the quote characters themselves are dropped. "/opt/My
        // App/run" -x 'a b' gives three parts: /opt/My App/run, -x and a b. There is no escape
        // character, a quoted span next to text joins the same word, and an unclosed quote runs to
        // the end.
        var parts = new List<string>();
        var current = new System.Text.StringBuilder();
        char quote = '\0';
        var text = command.Trim();
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quote != '\0')
            {
                if (c == quote)
                {
                    quote = '\0';
                    continue;
                }
                current.Append(c);
            }
            else if (c is '"' or '\'')
            {
                quote = c;
            }
            else if (char.IsWhiteSpace(c))
            {
                if (current.Length > 0)
                {
                    parts.Add(current.ToString());
                    current.Clear();
                }
            }
            else
            {
                current.Append(c);
            }
        }
        if (current.Length > 0)
        {
            parts.Add(current.ToString());
        }
        return parts;
    }

    /// <summary>
    /// Starts the configured program with its own arguments, followed by the stream URL as the last
    /// argument. ArgumentList passes each part as one argument, so no re-quoting is needed. The
    /// internal player is paused if it is playing, so two players do not play at once.
    /// </summary>
    private void OpenExternal()
    {
        if (_playbackTarget is not { } target)
        {
            return;
        }
        var parts = SplitCommand(AppSettings.Current.ExternalPlayer);
        if (parts.Count == 0)
        {
            return;
        }
        try
        {
            var info = new ProcessStartInfo(parts[0]) { UseShellExecute = false };
            foreach (var argument in parts.Skip(1))
            {
                info.ArgumentList.Add(argument);
            }
            info.ArgumentList.Add(target.Url);
            Process.Start(info)?.Dispose();
            if (PlayerShowsPause)
            {
                _player?.TogglePause();
            }
            Notify($"Opened in {Path.GetFileName(parts[0])}");
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Notify($"Could not start {Path.GetFileName(parts[0])}. Check Settings → Playback → External player.", ToastKind.Error);
        }
    }

    // ---- Keyboard and remote ---------------------------------------------

    public bool PlayerKeyIsQuiet(global::Avalonia.Input.Key key) => key is
        global::Avalonia.Input.Key.PageUp or global::Avalonia.Input.Key.PageDown or
        global::Avalonia.Input.Key.Up or global::Avalonia.Input.Key.Down or
        global::Avalonia.Input.Key.I or global::Avalonia.Input.Key.M or global::Avalonia.Input.Key.N or
        global::Avalonia.Input.Key.Add or global::Avalonia.Input.Key.Subtract or
        global::Avalonia.Input.Key.OemPlus or global::Avalonia.Input.Key.OemMinus or
        global::Avalonia.Input.Key.OemOpenBrackets or global::Avalonia.Input.Key.OemCloseBrackets;

    /// <summary>
    /// Returns true when the key was consumed by the player. It returns false while the player is
    /// hidden, for any Alt, Meta or Control chord, and for keys that have nothing to act on, so the
    /// window can handle those.
    /// </summary>
    public bool HandlePlayerKey(global::Avalonia.Input.Key key, global::Avalonia.Input.KeyModifiers modifiers)
    {
        if (!IsPlayerVisible)
        {
            return false;
        }
        // Alt/Ctrl/Cmd shortcuts belong to the application, never to the player.
        if ((modifiers & (global::Avalonia.Input.KeyModifiers.Alt | global::Avalonia.Input.KeyModifiers.Meta | global::Avalonia.Input.KeyModifiers.Control)) != 0)
        {
            return false;
        }
        // An open menu gets the first look at the key, and its navigation keys never reach the
        // shortcuts below.
        if (_menuKind != PlayerMenuKind.None && HandleMenuKey(key))
        {
            return true;
        }
        switch (key)
        {
            case global::Avalonia.Input.Key.Escape:
            case global::Avalonia.Input.Key.Back:
                // Escape or Back peels away one layer at a time: an open menu, then the info
                // panel, then the Up Next card, and only then the player itself.
                if (_menuKind != PlayerMenuKind.None)
                {
                    CloseMenu();
                }
                else if (IsPlayerInfoOpen)
                {
                    IsPlayerInfoOpen = false;
                }
                else if (IsUpNextVisible)
                {
                    CancelUpNext();
                }
                else
                {
                    ClosePlayer();
                }
                return true;
            case global::Avalonia.Input.Key.Space:
            case global::Avalonia.Input.Key.K:
                TogglePlayback();
                return true;
            case global::Avalonia.Input.Key.Left:
                SeekBy(-StepSeconds);
                return true;
            case global::Avalonia.Input.Key.Right:
                SeekBy(StepSeconds);
                return true;
            case global::Avalonia.Input.Key.J:
                SeekBy(-30);
                return true;
            case global::Avalonia.Input.Key.L:
                SeekBy(30);
                return true;
            case global::Avalonia.Input.Key.Up:
                // Up and Down zap when there is a live channel queue and change the volume by 5
                // otherwise.
                if (CanZap) { Zap(-1); } else { AdjustVolume(5); }
                return true;
            case global::Avalonia.Input.Key.Down:
                if (CanZap) { Zap(1); } else { AdjustVolume(-5); }
                return true;
            case global::Avalonia.Input.Key.PageUp:
                // Page keys are left unhandled when there is nothing to zap through.
                if (!CanZap) { return false; }
                Zap(-1);
                return true;
            case global::Avalonia.Input.Key.PageDown:
                if (!CanZap) { return false; }
                Zap(1);
                return true;
            case global::Avalonia.Input.Key.M:
                ToggleMute();
                return true;
            case global::Avalonia.Input.Key.OemMinus:
            case global::Avalonia.Input.Key.Subtract:
                AdjustVolume(-5);
                return true;
            case global::Avalonia.Input.Key.OemPlus:
            case global::Avalonia.Input.Key.Add:
                AdjustVolume(5);
                return true;
            case global::Avalonia.Input.Key.A:
                OpenMenu(PlayerMenuKind.Audio);
                return true;
            case global::Avalonia.Input.Key.S:
                OpenMenu(PlayerMenuKind.Subtitles);
                return true;
            case global::Avalonia.Input.Key.V:
                CycleAspect();
                return true;
            case global::Avalonia.Input.Key.I:
                ToggleInfo();
                return true;
            case global::Avalonia.Input.Key.F:
                FullscreenToggleRequested?.Invoke(this, EventArgs.Empty);
                return true;
            case global::Avalonia.Input.Key.N:
                // N is left unhandled when there is no next episode.
                if (NextEpisode is null)
                {
                    return false;
                }
                PlayNext();
                return true;
            case global::Avalonia.Input.Key.OemOpenBrackets:
                StepSpeed(-1);
                return true;
            case global::Avalonia.Input.Key.OemCloseBrackets:
                StepSpeed(1);
                return true;
            case >= global::Avalonia.Input.Key.D0 and <= global::Avalonia.Input.Key.D9:
                // Assumes the digit keys are consecutive enum values, so D7 minus D0 is 7. The key
                // counts as handled only when the media can be seeked.
                JumpPercent((int)key - (int)global::Avalonia.Input.Key.D0);
                return IsPlayerSeekable;
            case >= global::Avalonia.Input.Key.NumPad0 and <= global::Avalonia.Input.Key.NumPad9:
                JumpPercent((int)key - (int)global::Avalonia.Input.Key.NumPad0);
                return IsPlayerSeekable;
            default:
                return false;
        }
    }

    /// <summary>
    /// Steps one entry along SpeedSteps and clamps at both ends, so one step up from 2× stays at
    /// 2×.
    /// </summary>
    private void StepSpeed(int delta)
    {
        if (!IsPlayerSeekable)
        {
            return;
        }
        SetSpeed(Math.Clamp(_speedIndex + delta, 0, SpeedSteps.Length - 1));
    }

    /// <summary>
    /// Resets every per-session overlay and flag before a new title: menus, info, Up Next, pending
    /// zap, HUD, aspect back to Auto, speed back to 1×, resolution badge, and the once-per-session
    /// audio, subtitle and Up Next guards. Live channels with a source open with their banner
    /// shown. Several fields are written directly, so their properties are raised explicitly at the
    /// end.
    /// </summary>
    private void BeginPlayerSession(PlaybackTarget target, ContentItem? source)
    {
        CloseMenu();
        IsPlayerInfoOpen = false;
        HideUpNext();
        _zapTimer?.Stop();
        _zapTarget = null;
        _hud = PlayerHud.Empty;
        _aspectIndex = 0;
        _speedIndex = 2;
        _resolutionBadge = "";
        _audioApplied = false;
        _subtitleDefaultApplied = false;
        _upNextHandled = false;
        PlayerControlsVisible = true;
        if (target.Kind == CatalogueKind.Live && source is not null)
        {
            ShowBanner(source);
        }
        else
        {
            _bannerTimer?.Stop();
            _bannerVisible = false;
        }
        Raise(nameof(PlayerAspectLabel));
        Raise(nameof(PlayerAspectTip));
        Raise(nameof(PlayerSpeedLabel));
        Raise(nameof(PlayerSpeedTip));
        Raise(nameof(IsPlayerSpeedChanged));
        Raise(nameof(IsPlayerAspectChanged));
        Raise(nameof(PlayerResolutionBadge));
        Raise(nameof(HasPlayerResolution));
    }

    /// <summary>
    /// Hides the per-session overlays when the player closes. It does not reset aspect, speed or
    /// the HUD, which BeginPlayerSession handles on the next open.
    /// </summary>
    private void EndPlayerSession()
    {
        CloseMenu();
        IsPlayerInfoOpen = false;
        HideUpNext();
        _zapTimer?.Stop();
        _zapTarget = null;
        _bannerTimer?.Stop();
        _bannerVisible = false;
        PlayerFlashVisible = false;
        PlayerPointerOverControls = false;
        Raise(nameof(PlayerBannerShown));
    }

    /// <summary>
    /// Clearing the audio guard lets TickPlayer apply audio preferences again for the new stream.
    /// </summary>
    private void OnPlaybackStarted()
    {
        _audioApplied = false;
        // A fresh asset loses any engine-side aspect, so put the chosen one back
        // on once the new stream's video output exists.
        if (AspectModes[_aspectIndex].Crop is not null)
        {
            _player?.SetAspect(AspectModes[_aspectIndex].Crop, _viewportWidth, _viewportHeight);
        }
    }

    // Sampled twice a second by the position timer.
    private PlayerHud ReadHud()
    {
        // An empty HUD is returned whenever the engine is not on the target this view model is
        // showing, so a previous title's state is never displayed.
        if (_player is null || _playbackTarget is null || _player.CurrentTarget != _playbackTarget)
        {
            return PlayerHud.Empty;
        }
        var media = _player.Player;
        var length = media.Length;
        // Time and length are floored at zero and the position is clamped to the range 0 to 1.
        // Seekable means non-live with a known length.
        return new PlayerHud(
            Math.Max(0, media.Time),
            Math.Max(0, length),
            Math.Clamp(media.Position, 0f, 1f),
            _playbackTarget.Kind != CatalogueKind.Live && length > 0,
            media.State,
            _player.BufferPercent);
    }

    /// <summary>
    /// Position-timer handler, called twice a second. A pending resume is applied and progress is
    /// saved every tenth tick even while the player is hidden. Everything else (sampling the HUD,
    /// raising bindings, track defaults, the info panel and the Up Next trigger) runs only while
    /// the player is visible.
    /// </summary>
    private void TickPlayer()
    {
        if (_resumeSeconds > 0 && _player?.Player.IsSeekable == true)
        {
            // The resume seek waits until the engine reports the media as seekable. Zeroing
            // afterwards also re-enables progress saving.
            _player.Player.Time = _resumeSeconds * 1000L;
            _resumeSeconds = 0;
        }
        if (++_saveTicks % 10 == 0)
        {
            SavePlayerProgress();
        }
        if (!IsPlayerVisible)
        {
            return;
        }

        // The previous HUD is kept to detect a change in seekability, which moves IsVodPlayer and
        // the speed command's can-execute state.
        var before = _hud;
        _hud = ReadHud();
        RaiseTransportState();
        Raise(nameof(PlayerError));
        Raise(nameof(HasPlayerError));
        Raise(nameof(PlayerRecoveryStatus));
        Raise(nameof(PlayerPosition));
        Raise(nameof(PlayerCurrentTimeText));
        Raise(nameof(PlayerDurationText));
        Raise(nameof(PlayerRemainingText));
        Raise(nameof(PlayerDurationSeconds));
        Raise(nameof(PlayerNowProgress));
        Raise(nameof(PlayerBannerProgress));
        Raise(nameof(IsPlayerBusy));
        Raise(nameof(IsPlayerBuffering));
        Raise(nameof(IsPlayerConnecting));
        Raise(nameof(PlayerBusyText));
        Raise(nameof(PlayerBusyDetail));
        Raise(nameof(HasPlayerBusyDetail));
        Raise(nameof(PlayerHoldsControls));
        // Speed and the track count move with the media, not the command.
        if (before.Seekable != _hud.Seekable)
        {
            Raise(nameof(IsVodPlayer));
            (PlayerSpeedCommand as RelayCommand)?.Refresh();
        }
        // The clock uses local time, unlike the UTC comparisons used for EPG and Up Next.
        PlayerClockText = TimeFormat.Short(DateTimeOffset.Now);
        RefreshPlayerTracks();

        // Loading-time defaults: this is the first moment the real tracks exist
        // to choose from.
        if (_player is not null && _hud.State is LibVLCSharp.Shared.VLCState.Playing or LibVLCSharp.Shared.VLCState.Paused)
        {
            // Audio preferences are applied once per stream. OnPlaybackStarted clears the guard
            // for the next one.
            if (!_audioApplied)
            {
                _audioApplied = true;
                _player.ApplyAudioPreferences();
            }
            // The resolution is taken from the first tick that reports a non-zero height, then
            // kept for the session.
            if (_resolutionBadge.Length == 0)
            {
                var (width, height) = _player.VideoSize();
                if (height > 0)
                {
                    PlayerResolutionBadge = ResolutionLabel(width, height);
                }
            }
            ApplySubtitleDefault();
        }
        // Counting only while the panel is open refreshes it on every other tick, once a second.
        if (IsPlayerInfoOpen && ++_infoTick % 2 == 0)
        {
            RefreshInfo();
        }

        // Triggers at most once per session: only for episodes, only with auto-play enabled, and
        // only when a next episode exists.
        if (_hud.State == LibVLCSharp.Shared.VLCState.Ended && !_upNextHandled && CurrentEpisode is not null && AppSettings.Current.AutoPlayNextEpisode)
        {
            if (NextEpisode is { } next)
            {
                _upNextHandled = true;
                ShowUpNext(next);
            }
        }
    }

    /// <summary>
    /// Applies the default subtitle choice once per session, as soon as subtitle tracks exist. With
    /// a preferred subtitle language set, nothing is changed here. With subtitles off by default,
    /// track -1 is selected. With them on, the first real track is selected when no real track is
    /// selected yet. Tracks with a negative Id are treated as "off" entries.
    /// </summary>
    private void ApplySubtitleDefault()
    {
        if (_subtitleDefaultApplied || _player is null || _subtitleTracks.Count == 0)
        {
            return;
        }
        _subtitleDefaultApplied = true;
        if (!string.IsNullOrWhiteSpace(AppSettings.Current.PreferredSubtitleLanguage))
        {
            return;
        }
        if (!AppSettings.Current.SubtitlesByDefault)
        {
            _player.SetSubtitleTrack(-1);
            RefreshPlayerTracks(force: true);
            return;
        }
        var first = _subtitleTracks.FirstOrDefault(t => t.Id >= 0);
        if (first is not null && _subtitleTracks.All(t => !t.IsSelected || t.Id < 0))
        {
            _player.SetSubtitleTrack(first.Id);
            RefreshPlayerTracks(force: true);
        }
    }

    /// <summary>
    /// Either dimension can qualify, so widescreen crops still get their nominal label. 1920×800
    /// gives "1080p" through the width, 1280×536 gives "720p", 720×576 gives "576p", and 3840×1600
    /// gives "4K". A zero height gives an empty label.
    /// </summary>
    private static string ResolutionLabel(int width, int height)
    {
        if (height >= 2000 || width >= 3600)
        {
            return "4K";
        }
        if (height >= 1300)
        {
            return "1440p";
        }
        if (height >= 1000 || width >= 1800)
        {
            return "1080p";
        }
        if (height >= 700 || width >= 1200)
        {
            return "720p";
        }
        if (height >= 500)
        {
            return "576p";
        }
        return height > 0 ? "SD" : "";
    }

    /// <summary>
    /// Publishes the flags derived from the HUD's state and refreshes the toggle command's
    /// can-execute state.
    /// </summary>
    private void RaiseTransportState()
    {
        Raise(nameof(IsPlayerSeekable));
        Raise(nameof(IsPlayerPaused));
        Raise(nameof(IsPlayerEnded));
        Raise(nameof(PlayerShowsPause));
        Raise(nameof(PlayerToggleIcon));
        Raise(nameof(PlayerToggleLabel));
        (PlayerToggleCommand as RelayCommand)?.Refresh();
    }

    /// <summary>
    /// Full refresh of player bindings after a session change. It samples the HUD, or empties it
    /// while hidden, then re-reads tracks, raises every derived property and refreshes the command
    /// states, ending with the EPG texts.
    /// </summary>
    private void RaisePlayerState()
    {
        // Adopt the engine's current state before anything below reads it, so a
        // reopened player does not report stale state until the next tick.
        _hud = IsPlayerVisible ? ReadHud() : PlayerHud.Empty;
        RefreshPlayerTracks();
        RaiseTransportState();
        Raise(nameof(PlayerError));
        Raise(nameof(HasPlayerError));
        Raise(nameof(PlayerFavouriteLabel));
        Raise(nameof(PlayerArtworkUrl));
        Raise(nameof(PlayerPosition));
        Raise(nameof(IsLivePlayer));
        Raise(nameof(IsVodPlayer));
        Raise(nameof(PlayerStreamBadge));
        Raise(nameof(PlayerContainerBadge));
        Raise(nameof(HasPlayerContainer));
        Raise(nameof(PlayerSubtitle));
        Raise(nameof(HasPlayerSubtitle));
        Raise(nameof(PlayerCurrentTimeText));
        Raise(nameof(PlayerDurationText));
        Raise(nameof(PlayerRemainingText));
        Raise(nameof(CanZap));
        Raise(nameof(HasChannelQueue));
        Raise(nameof(HasPlayerPrevious));
        Raise(nameof(CanPlayNext));
        Raise(nameof(NextEpisode));
        Raise(nameof(PlayerNextTip));
        Raise(nameof(PlayerSeekBackTip));
        Raise(nameof(PlayerSeekForwardTip));
        Raise(nameof(PlayerSeekStepText));
        Raise(nameof(CanOpenExternal));
        Raise(nameof(PlayerExternalTip));
        (PlayerPreviousCommand as RelayCommand)?.Refresh();
        (PlayerNextCommand as RelayCommand)?.Refresh();
        (PlayerExternalCommand as RelayCommand)?.Refresh();
        (PlayerSpeedCommand as RelayCommand)?.Refresh();
        RaisePlayerEpgState();
    }

    /// <summary>
    /// Raises the EPG texts, and the banner texts too when a banner item exists, since both read
    /// the same programme data.
    /// </summary>
    private void RaisePlayerEpgState()
    {
        Raise(nameof(PlayerNowText));
        Raise(nameof(PlayerNextText));
        Raise(nameof(PlayerNowTitle));
        Raise(nameof(PlayerNowRange));
        Raise(nameof(PlayerNowRemaining));
        Raise(nameof(PlayerNextTitle));
        Raise(nameof(PlayerNextTime));
        Raise(nameof(HasPlayerNow));
        Raise(nameof(HasPlayerNext));
        Raise(nameof(PlayerNowProgress));
        if (_bannerItem is not null)
        {
            RaiseBanner();
        }
    }

    /// <summary>
    /// Stages the player overlay with made-up data and no engine, for a named scenario. The
    /// position timer is stopped so TickPlayer cannot overwrite the staged HUD. Several fields are
    /// written directly and their properties raised by hand. The staged volume of 80 is written
    /// into the shared settings.
    /// </summary>
    public void ApplyPlayerPreview(string scenario)
    {
        var settings = AppSettings.Current;
        _positionTimer.Stop();
        IsPlayerVisible = true;
        PlayerControlsVisible = true;
        _playerStartupError = null;
        CloseMenu();
        _isInfoOpen = false;
        Raise(nameof(IsPlayerInfoOpen));
        HideUpNext();
        _bannerVisible = false;
        PlayerFlashVisible = false;

        // Scenarios starting with "live", and "banner", stage a live channel. All others stage a
        // film.
        var live = scenario.StartsWith("live", StringComparison.Ordinal) || scenario == "banner";
        var target = new PlaybackTarget("http://example.invalid/stream",
            live ? "BBC One HD" : "Dune: Part Two",
            live ? CatalogueKind.Live : CatalogueKind.Movie,
            "1", live ? "ts" : "mkv", live ? "UK Entertainment" : "Sci-Fi · Adventure · 2024");
        _playbackTarget = target;
        _playerTitle = target.Title;
        Raise(nameof(PlayerTitle));

        if (live)
        {
            var now = DateTimeOffset.UtcNow;
            // Five channels give zapping and banner numbering something to work with. The first is
            // the one playing, with a programme that started 17 minutes ago and ends in 23.
            var channels = Enumerable.Range(1, 5).Select(i => new ContentItem { ProviderId = i.ToString(), Kind = CatalogueKind.Live, Title = i == 1 ? "BBC One HD" : $"Channel {i}" }).ToList();
            channels[0].Now = new Programme("a", "The One Show", null, now.AddMinutes(-17), now.AddMinutes(23));
            channels[0].Next = new Programme("a", "EastEnders", null, now.AddMinutes(23), now.AddMinutes(53));
            PlaybackQueue = channels;
            _playerSource = channels[0];
            channels[0].Subtitle = target.Subtitle;
            _hud = new PlayerHud(0, 0, 0, false, LibVLCSharp.Shared.VLCState.Playing, 100);
        }
        else
        {
            PlaybackQueue = [];
            _playerSource = new ContentItem { ProviderId = "m", Kind = CatalogueKind.Movie, Title = target.Title, Subtitle = target.Subtitle };
            // Halfway through a film: 4,980,000 of 9,960,000 ms, which is 83 of 166 minutes.
            _hud = new PlayerHud(4980_000, 9_960_000, 0.5, true, LibVLCSharp.Shared.VLCState.Playing, 100);
        }
        _resolutionBadge = "1080p";
        _clockText = "21:42";

        if (scenario is "series" or "upnext")
        {
            // Six episodes with the third one playing, so NextEpisode is the fourth. The HUD sits
            // 60 s before the end of a 44-minute episode.
            var episodes = Enumerable.Range(1, 6).Select(i => new SeriesEpisode { SeriesId = "s", ProviderId = $"e{i}", SeasonNumber = 1, EpisodeNumber = i, Title = i == 3 ? "The Long Night" : i == 4 ? "Winter Is Coming Again" : $"Episode {i}" }).ToList();
            EpisodeQueue = episodes;
            CurrentEpisode = episodes[2];
            CurrentSeriesTitle = "Northern Lights";
            _playerTitle = "Northern Lights";
            Raise(nameof(PlayerTitle));
            _hud = new PlayerHud(2_580_000, 2_640_000, 0.977, true, LibVLCSharp.Shared.VLCState.Playing, 100);
        }
        else
        {
            EpisodeQueue = [];
            CurrentEpisode = null;
            CurrentSeriesTitle = null;
        }
        // RaisePlayerState re-reads the HUD from the engine, which gives an empty HUD when there
        // is no engine, so the staged HUD is saved first and restored afterwards.
        var glanceable = _hud;
        RaisePlayerState();
        _hud = glanceable;

        switch (scenario)
        {
            case "picker":
                _audioTracks = [new PlayerTrackOption(1, "English · Dolby Digital 5.1", true), new PlayerTrackOption(2, "English · Stereo"), new PlayerTrackOption(3, "Español · Stereo"), new PlayerTrackOption(4, "Deutsch · Dolby Digital 5.1")];
                _subtitleTracks = [new PlayerTrackOption(-1, "Off"), new PlayerTrackOption(5, "English", true), new PlayerTrackOption(6, "English (SDH)"), new PlayerTrackOption(7, "Español")];
                OpenMenu(PlayerMenuKind.Subtitles);
                // Moves the highlight to the third subtitle entry, away from the selected one.
                _menuIndex = 2;
                PublishMenu();
                break;
            case "error":
                _playerStartupError = "The stream could not be opened. The provider may be offline or your subscription has expired.";
                break;
            case "upnext":
                // The ended state with a part-run countdown (7 s left, 252 degrees, which is 0.7
                // of a turn) shows the Up Next card mid-way.
                _hud = _hud with { State = LibVLCSharp.Shared.VLCState.Ended, Position = 1, TimeMs = _hud.LengthMs };
                _upNextEpisode = NextEpisode;
                Raise(nameof(UpNextTitle));
                UpNextSeconds = 7;
                UpNextSweep = 252;
                IsUpNextVisible = true;
                PlayerControlsVisible = true;
                break;
            case "info":
                _infoRows = [new PlayerInfoRow("Type", "Movie · MKV"), new PlayerInfoRow("Video", "1920 × 1080 · 23.976 fps"), new PlayerInfoRow("Video codec", "HEVC · 8.2 Mbps"), new PlayerInfoRow("Audio", "E-AC-3 · 5.1 · 48 kHz · eng"), new PlayerInfoRow("Bitrate", "9.4 Mbps"), new PlayerInfoRow("Buffer", "100%"), new PlayerInfoRow("Frames", "119,402 decoded · 3 dropped"), new PlayerInfoRow("Source", "cdn.example-provider.tv")];
                _isInfoOpen = true;
                Raise(nameof(IsPlayerInfoOpen));
                Raise(nameof(PlayerInfoRows));
                PlayerControlsVisible = false;
                break;
            case "buffering":
                _hud = new PlayerHud(0, 0, 0, false, LibVLCSharp.Shared.VLCState.Opening, 100);
                PlayerControlsVisible = false;
                break;
            case "flash-volume":
                PlayerControlsVisible = false;
                Flash(VolumeIcon, "Volume 80%", 0.8);
                break;
            case "flash-seek":
                PlayerControlsVisible = false;
                Flash(SeekForwardIcon, "+10 s");
                break;
            case "banner":
                PlayerControlsVisible = false;
                ShowBanner(PlaybackQueue[0]);
                break;
        }

        settings.Volume = 80;
        // The staged state is published with one final set of property notifications, because much
        // of it was written to fields directly.
        RaisePlayerStateForPreview();
    }

    /// <summary>
    /// Raises the properties the staged scenarios change and refreshes the audio and subtitle
    /// commands, since the staged track lists bypass RefreshPlayerTracks.
    /// </summary>
    private void RaisePlayerStateForPreview()
    {
        foreach (var name in new[] { nameof(PlayerPosition), nameof(PlayerCurrentTimeText), nameof(PlayerDurationText), nameof(PlayerRemainingText),
            nameof(IsPlayerSeekable), nameof(PlayerToggleIcon), nameof(IsPlayerBusy), nameof(IsPlayerConnecting), nameof(IsPlayerBuffering),
            nameof(PlayerBusyText), nameof(HasPlayerResolution), nameof(PlayerResolutionBadge), nameof(PlayerClockText), nameof(PlayerError),
            nameof(HasPlayerError), nameof(PlayerSubtitle), nameof(HasPlayerSubtitle), nameof(CanZap), nameof(CanPlayNext), nameof(HasChannelQueue),
            nameof(HasPlayerPrevious), nameof(PlayerNextTip), nameof(IsLivePlayer), nameof(IsVodPlayer), nameof(PlayerPointerOverControls),
            nameof(PlayerVolumeLevel), nameof(PlayerVolumeFraction), nameof(PlayerVolumeIcon), nameof(PlayerStreamBadge), nameof(PlayerContainerBadge),
            nameof(HasPlayerContainer), nameof(HasAudioTracks), nameof(HasSubtitleTracks), nameof(PlayerBannerShown) })
        {
            Raise(name);
        }
        (PlayerAudioCommand as RelayCommand)?.Refresh();
        (PlayerSubtitleCommand as RelayCommand)?.Refresh();
    }

    // ---------------------------------------------------------------- state --

    private readonly DispatcherTimer _positionTimer;
    private CancellationTokenSource? _catalogueRefresh;
    /// <summary>
    /// None while no picker is open. OpenMenu and CloseMenu are the only places that change it
    /// outside preview staging.
    /// </summary>
    private PlayerMenuKind _menuKind;
    /// <summary>
    /// Index into _menuRaw of the highlighted option.
    /// </summary>
    private int _menuIndex;
    private bool _isPlayerTrackPickerOpen;
    private bool _isInfoOpen;
    /// <summary>
    /// Index into AspectModes, where 0 is Auto.
    /// </summary>
    private int _aspectIndex;
    /// <summary>
    /// Last viewport size in whole pixels, passed with every aspect change.
    /// </summary>
    private int _viewportWidth;
    private int _viewportHeight;
    /// <summary>
    /// Once-per-session guards for audio preferences, the subtitle default and the Up Next trigger.
    /// BeginPlayerSession clears them.
    /// </summary>
    private bool _audioApplied;
    private bool _subtitleDefaultApplied;
    private bool _upNextHandled;
    /// <summary>
    /// Tick counter for the info panel's once-a-second refresh.
    /// </summary>
    private int _infoTick;
    private DispatcherTimer? _flashTimer;
    private DispatcherTimer? _bannerTimer;
    private DispatcherTimer? _zapTimer;
    private DispatcherTimer? _upNextTimer;
    private bool _flashVisible;
    private bool _flashShowsBar;
    private double _flashValue;
    private ContentItem? _bannerItem;
    /// <summary>
    /// Channel chosen by zapping but not yet tuned. It is null when no zap is pending.
    /// </summary>
    private ContentItem? _zapTarget;
    private bool _bannerVisible;
    private bool _pointerOverControls;
    private bool _isFullscreen;
    private SeriesEpisode? _upNextEpisode;
    private bool _isUpNextVisible;
    private double _upNextSweep;
    private int _upNextSeconds;
    /// <summary>
    /// UTC moment at which Up Next plays the next episode.
    /// </summary>
    private DateTime _upNextDeadline;
    private const double UpNextDelaySeconds = 10;
    /// <summary>
    /// The controls start visible, matching the reset in BeginPlayerSession.
    /// </summary>
    private bool _playerControlsVisible = true;
    private string _playerTitle = "";
    private PlayerHud _hud = PlayerHud.Empty;
    private IReadOnlyList<PlayerTrackOption> _menuRaw = [];
    private IReadOnlyList<PlayerTrackOption> _playerTrackOptions = [];
    private string _playerTrackPickerTitle = "";
    private IReadOnlyList<PlayerInfoRow> _infoRows = [];
    /// <summary>
    /// Index into SpeedSteps. Index 2 is 1.0, normal speed.
    /// </summary>
    private int _speedIndex = 2;
    private string _resolutionBadge = "";
    private string _flashText = "";
    private Geometry _flashIcon = PlayIcon;
    private string _clockText = "";

    private static readonly Geometry PlayIcon = Geometry.Parse("M8 5.14V19.14L19 12.14L8 5.14Z");
    private static readonly Geometry PauseIcon = Geometry.Parse("M14 19H18V5H14M6 19H10V5H6V19Z");
    private static readonly Geometry VolumeIcon = Geometry.Parse("M14 3.23V5.29C16.89 6.15 19 8.83 19 12S16.89 17.84 14 18.7V20.77C18 19.86 21 16.28 21 12S18 4.14 14 3.23M16.5 12C16.5 10.23 15.5 8.71 14 7.97V16C15.5 15.29 16.5 13.76 16.5 12M3 9V15H7L12 20V4L7 9H3Z");
    private static readonly Geometry VolumeOffIcon = Geometry.Parse("M12 4L9.91 6.09L12 8.18M4.27 3L3 4.27L7.73 9H3V15H7L12 20V13.27L16.25 17.53C15.58 18.04 14.83 18.46 14 18.7V20.77C15.38 20.45 16.63 19.82 17.68 18.96L19.73 21L21 19.73L12 10.73M19 12C19 12.94 18.8 13.82 18.46 14.64L19.97 16.15C20.62 14.91 21 13.5 21 12C21 7.72 18 4.14 14 3.23V5.29C16.89 6.15 19 8.83 19 12M16.5 12C16.5 10.23 15.5 8.71 14 7.97V10.18L16.45 12.63C16.5 12.43 16.5 12.21 16.5 12Z");
    private static readonly Geometry SeekBackIcon = Geometry.Parse("M7.41 8.59L12 4V7C16.42 7 20 10.58 20 15C20 19.42 16.42 23 12 23C8.55 23 5.5 20.82 4.27 17.75L6.12 17.05C7.04 19.35 9.28 21 12 21C15.31 21 18 18.31 18 15C18 11.69 15.31 9 12 9V12L7.41 8.59Z");
    private static readonly Geometry SeekForwardIcon = Geometry.Parse("M16.59 8.59L12 4V7C7.58 7 4 10.58 4 15C4 19.42 7.58 23 12 23C15.45 23 18.5 20.82 19.73 17.75L17.88 17.05C16.96 19.35 14.72 21 12 21C8.69 21 6 18.31 6 15C6 11.69 8.69 9 12 9V12L16.59 8.59Z");
    private static readonly Geometry SkipNextIcon = Geometry.Parse("M6 18L14.5 12L6 6V18M16 6V18H18V6H16Z");
    private static readonly Geometry InfoFlashIcon = Geometry.Parse("M13 9H11V7H13M13 17H11V11H13M12 2A10 10 0 0 0 2 12A10 10 0 0 0 12 22A10 10 0 0 0 22 12A10 10 0 0 0 12 2Z");
    private static readonly Geometry SpeedFlashIcon = Geometry.Parse("M20.38 8.57L19.15 10.42A8 8 0 0 1 18.93 18H5.07A8 8 0 0 1 15.58 6.85L17.43 5.62A10 10 0 0 0 3.35 19A2 2 0 0 0 5.07 20H18.93A2 2 0 0 0 20.67 19A10 10 0 0 0 20.38 8.57M10.59 15.41A2 2 0 0 0 13.42 15.41L19.08 6.92L10.59 12.58A2 2 0 0 0 10.59 15.41Z");
    /// <summary>
    /// Index 2 (1.0) is the default, and SetSpeed clamps to these seven steps.
    /// </summary>
    private static readonly double[] SpeedSteps = [0.5, 0.75, 1.0, 1.25, 1.5, 1.75, 2.0];
    /// <summary>
    /// A Crop of null means Auto, so no aspect is forced, and OnPlaybackStarted skips re-applying
    /// it. Other entries pass their ratio string to the engine.
    /// </summary>
    private static readonly (string Label, string? Crop)[] AspectModes =
    [
        ("Auto", null),
        ("16:9", "16:9"),
        ("4:3", "4:3"),
        ("21:9", "21:9"),
        // "fill" reaches the engine as the viewport rectangle.
        ("Fill / crop", "fill"),
    ];

    private static readonly Geometry FullscreenGeometry = Geometry.Parse("M5 5H10V7H7V10H5V5M14 5H19V10H17V7H14V5M17 14H19V19H14V17H17V14M10 17V19H5V14H7V17H10Z");
    private static readonly Geometry FullscreenExitGeometry = Geometry.Parse("M14 14H19V16H16V19H14V14M5 14H10V19H8V16H5V14M8 5H10V10H5V8H8V5M19 8V10H14V5H16V8H19Z");

    /// <summary>
    /// Immutable snapshot of the engine's transport state, replaced each tick or through
    /// with-expressions on optimistic updates. Time and length are in milliseconds and Position is
    /// a fraction from 0 to 1.
    /// </summary>
    private sealed record PlayerHud(long TimeMs, long LengthMs, double Position, bool Seekable, LibVLCSharp.Shared.VLCState State, int BufferPercent)
    {
        /// <summary>
        /// The empty HUD has a 100% buffer, so an idle player is never reported as buffering.
        /// </summary>
        public static readonly PlayerHud Empty = new(0, 0, 0, false, LibVLCSharp.Shared.VLCState.NothingSpecial, 100);
    }

    /// <summary>
    /// Pages that load data on activation implement this, and Navigate, playlist switching and the
    /// catalogue-change refresh call it.
    /// </summary>
    public interface IPageViewModel
    {
        Task ActivateAsync();
    }
}
