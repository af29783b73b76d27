/*
 * Core of the main window view model: it builds the page view models and navigation, mirrors
 * playlist and catalogue state from the database, shows toasts, and owns the playback lifecycle.
 * OpenTarget saves progress of the previous stream, resets the session, bumps the _playbackRequest
 * counter and starts StartPlaybackAsync. That method waits for any pending stop, creates the
 * engine off the UI thread if needed, waits for the native video window, and plays only if its
 * request is still current. ClosePlayer stops the engine on a background task with an eight-second
 * limit. Every async continuation compares its captured request number with _playbackRequest and
 * drops stale work.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Media;
using Cyvofen.Windows.Data;
using Cyvofen.Windows.Licensing;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.Services;

namespace Cyvofen.Windows.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly CyvofenDatabase _database;
    private readonly PlaylistService _playlists;
    private readonly CredentialStore _credentials;
    /// <summary>
    /// Created lazily, either synchronously by GetPlayer or in the background by
    /// StartPlaybackAsync; null until the first playback.
    /// </summary>
    private VlcPlayerService? _player;
    private readonly ArtworkCache _artwork = new();
    private readonly YouTubeService _youtube = new();
    private readonly RefreshScheduler _scheduler;
    private object? _currentPage;
    private NavigationItem? _selectedNavigation;
    private string _status = "On-device catalogue ready";
    private bool _isPlayerVisible;
    private string? _playerStartupError;
    private ContentItem? _playerSource;
    private PlayerSurfaceViewModel? _activePlayerSurface;
    /// <summary>
    /// In-flight background engine creation. While it is set, GetPlayer returns null instead of
    /// building a second engine.
    /// </summary>
    private Task<VlcPlayerService>? _playerInitialization;
    /// <summary>
    /// In-flight stop shared by ClosePlayer, PrepareShutdownAsync and StartPlaybackAsync, so a stop
    /// is not started twice and a new start waits for it.
    /// </summary>
    private Task? _playerStopTask;
    /// <summary>
    /// Generation counter bumped on each open and close. Async work captures it and gives up if it
    /// has changed.
    /// </summary>
    private int _playbackRequest;
    /// <summary>
    /// Playlist the current stream belongs to; null for local targets, which turns off resume,
    /// progress saving and favourites.
    /// </summary>
    private long? _playbackPlaylist;
    private PlaybackTarget? _playbackTarget;
    /// <summary>
    /// Pending resume point in seconds. TickPlayer seeks to it once the media is seekable, and
    /// SavePlayerProgress is held off while it is nonzero.
    /// </summary>
    private int _resumeSeconds;
    private int _saveTicks;
    private IReadOnlyList<PlayerTrackOption> _audioTracks = Array.Empty<PlayerTrackOption>();
    private IReadOnlyList<PlayerTrackOption> _subtitleTracks = Array.Empty<PlayerTrackOption>();
    private bool _playerControlsVisible = true;
    private bool _exitConfirmationVisible;
    private readonly Avalonia.Threading.DispatcherTimer _positionTimer;
    private CancellationTokenSource? _catalogueRefresh;

    private static Geometry Icon(string data) => Geometry.Parse(data);

    /// <summary>
    /// Licence is built first because OpenTarget checks it. InitializePlayerCommands must run
    /// before the position timer can tick. The 500 ms Background-priority timer drives TickPlayer,
    /// and RefreshFromDatabase fills the initial state last.
    /// </summary>
    public MainWindowViewModel(CyvofenDatabase database, PlaylistService playlists, CredentialStore credentials, LicenceGate? licence = null)
    {
        _database = database;
        _playlists = playlists;
        _credentials = credentials;
        Licence = new LicenceViewModel(licence ?? LicenceGate.CreateDefault())
        {
            PlaybackActive = () => IsPlayerVisible
        };
        Licence.QuitRequested += () => ExitRequested?.Invoke(this, EventArgs.Empty);
        Home = new HomeViewModel(_database, this);
        Search = new SearchViewModel(_database, this);
        _scheduler = new RefreshScheduler(_database, playlists);
        Live = new CatalogueViewModel(CatalogueKind.Live, _database, _playlists, _artwork, this);
        Movies = new CatalogueViewModel(CatalogueKind.Movie, _database, _playlists, _artwork, this);
        Series = new CatalogueViewModel(CatalogueKind.Series, _database, _playlists, _artwork, this);
        Guide = new GuideViewModel(_database, _playlists, _artwork, this);
        PlaylistManager = new PlaylistManagerViewModel(_database, _playlists, this);
        Settings = new SettingsViewModel(_database, _playlists, this);
        YouTube = new YouTubeViewModel(_youtube, this);
        Navigation =
        [
            new NavigationItem
            {
                Key = "home", Label = "Home", Icon = Icon("M10 20V14H14V20H19V12H22L12 3L2 12H5V20Z"), IsSelected = true
            },
            new NavigationItem
            {
                Key = "search", Label = "Search",
                Icon = Icon(
                    "M15.5 14H14.71L14.43 13.73C15.41 12.59 16 11.11 16 9.5C16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16C11.11 16 12.59 15.41 13.73 14.43L14 14.71V15.5L19 20.49L20.49 19L15.5 14M9.5 14C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14Z")
            },
            new NavigationItem
            {
                Key = "live", Label = "Live TV",
                Icon = Icon(
                    "M21 6H14.59L17.29 3.29L16 2L12 6L8 2L6.71 3.29L9.41 6H3C1.9 6 1 6.9 1 8V20C1 21.1 1.9 22 3 22H21C22.1 22 23 21.1 23 20V8C23 6.9 22.1 6 21 6M21 20H3V8H21V20Z")
            },
            new NavigationItem
            {
                Key = "guide", Label = "TV Guide",
                Icon = Icon(
                    "M19 4H18V2H16V4H8V2H6V4H5C3.9 4 3 4.9 3 6V20C3 21.1 3.9 22 5 22H19C20.1 22 21 21.1 21 20V6C21 4.9 20.1 4 19 4M19 20H5V9H19V20M19 7H5V6H19V7ZM7 11H11V15H7ZM13 11H17V15H13ZM7 16H11V19H7ZM13 16H17V19H13Z")
            },
            new NavigationItem
            {
                Key = "movies", Label = "Movies",
                Icon = Icon(
                    "M18 4L20 8H17L15 4H13L15 8H12L10 4H8L10 8H7L5 4H3L5 8H2V20C2 21.1 2.9 22 4 22H20C21.1 22 22 21.1 22 20V4Z")
            },
            new NavigationItem
            {
                Key = "series", Label = "Series",
                Icon = Icon(
                    "M4 6H20V20H4ZM2 3H18V5H4V18H2ZM8 9V17L15 13Z")
            },
            new NavigationItem
            {
                Key = "youtube", Label = "YouTube",
                Icon = Icon(
                    "M4 4H20V6H4ZM4 18H20V20H4ZM2 6H4V18H2ZM20 6H22V18H20ZM9 8L16 12L9 16Z")
            }
        ];
        SecondaryNavigation =
        [
            new NavigationItem
            {
                Key = "playlists", Label = "Playlists",
                Icon = Icon(
                    "M3 4H21V6H3ZM3 8H21V10H3ZM3 12H14V14H3ZM3 16H14V18H3ZM17 12L23 16L17 20Z")
            },
            new NavigationItem
            {
                Key = "settings", Label = "Settings",
                Icon = Icon(
                    "M19.43 12.98C19.47 12.66 19.5 12.34 19.5 12S19.47 11.34 19.42 11.02L21.54 9.37C21.73 9.22 21.78 8.95 21.66 8.73L19.66 5.27C19.54 5.05 19.27 4.96 19.05 5.05L16.56 6.05C16.04 5.66 15.5 5.32 14.87 5.07L14.5 2.42C14.47 2.18 14.25 2 14 2H10C9.75 2 9.54 2.18 9.5 2.42L9.13 5.07C8.5 5.33 7.96 5.66 7.44 6.05L4.95 5.05C4.72 4.97 4.46 5.05 4.34 5.27L2.34 8.73C2.21 8.95 2.27 9.22 2.46 9.37L4.58 11.02C4.53 11.34 4.5 11.67 4.5 12S4.53 12.66 4.58 12.98L2.46 14.63C2.27 14.78 2.21 15.05 2.34 15.27L4.34 18.73C4.46 18.95 4.73 19.04 4.95 18.95L7.44 17.95C7.96 18.34 8.5 18.68 9.13 18.93L9.5 21.58C9.54 21.82 9.75 22 10 22H14C14.25 22 14.47 21.82 14.5 21.58L14.87 18.93C15.5 18.67 16.04 18.34 16.56 17.95L19.05 18.95C19.28 19.03 19.54 18.95 19.66 18.73L21.66 15.27C21.78 15.05 21.73 14.78 21.54 14.63ZM12 15.5C10.07 15.5 8.5 13.93 8.5 12S10.07 8.5 12 8.5 15.5 10.07 15.5 12 13.93 15.5 12 15.5Z")
            }
        ];
        _selectedNavigation = Navigation[0];

        _currentPage = Home;
        NavigateCommand = new RelayCommand(p => Navigate(p?.ToString() ?? "home"));
        ToggleSidebarCommand = new RelayCommand(_ => IsSidebarCollapsed = !IsSidebarCollapsed);
        // Accepts either a list option or a raw record. Choosing the active playlist does nothing,
        // and a playlist still queued for import is refused with a warning.
        SwitchPlaylistCommand = new RelayCommand(parameter =>
        {
            if (parameter is PlaylistOption option) parameter = option.Record;
            if (parameter is not PlaylistRecord playlist || playlist.Id == ActivePlaylistId) return;
            if (playlist.SyncState == "queued")
            {
                Notify($"{playlist.Name} is still queued for import.", ToastKind.Warning);
                return;
            }

            _database.SelectPlaylist(playlist.Id);
            RefreshFromDatabase();
            Notify($"Switched to {playlist.Name}", ToastKind.Success);
            // The new page contents load without blocking the command.
            if (CurrentPage is IPageViewModel page) _ = page.ActivateAsync();
        });
        DismissToastCommand = new RelayCommand(parameter =>
        {
            if (parameter is ToastItem toast) Toasts.Remove(toast);
        });
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync());
        PlayHomeCommand = new RelayCommand(parameter =>
        {
            if (parameter is HomeRow row) PlayHomeRow(row);
        });
        InitializePlayerCommands();
        ClosePlayerCommand = new RelayCommand(_ => ClosePlayer());
        ConfirmExitCommand = new RelayCommand(_ => ExitRequested?.Invoke(this, EventArgs.Empty));
        CancelExitCommand = new RelayCommand(_ => ExitConfirmationVisible = false);
        _playlists.Changed += OnCatalogueChanged;

        // Runs on the UI thread at Background priority, so TickPlayer yields to input and
        // rendering.
        _positionTimer = new Avalonia.Threading.DispatcherTimer(
            TimeSpan.FromMilliseconds(500),
            Avalonia.Threading.DispatcherPriority.Background,
            (_, _) => TickPlayer());
        _positionTimer.Start();
        RefreshFromDatabase();
    }

    public IReadOnlyList<NavigationItem> Navigation { get; }
    public IReadOnlyList<NavigationItem> SecondaryNavigation { get; }
    public HomeViewModel Home { get; }
    public SearchViewModel Search { get; }
    public AppSettings Preferences => AppSettings.Current;
    public ObservableCollection<ToastItem> Toasts { get; } = [];
    public CatalogueSnapshot Snapshot { get; private set; } = new CatalogueSnapshot(0, 0, 0, 0, 0);
    public IReadOnlyList<ContentItem> PlaybackQueue { get; private set; } = Array.Empty<ContentItem>();
    public IReadOnlyList<SeriesEpisode> EpisodeQueue { get; private set; } = Array.Empty<SeriesEpisode>();
    public ICommand ToggleSidebarCommand { get; }
    public ICommand SwitchPlaylistCommand { get; }
    public ICommand DismissToastCommand { get; }

    /// <summary>
    /// Stored in the shared settings so the collapsed state persists. It raises the width and the
    /// inverse flag together.
    /// </summary>
    public bool IsSidebarCollapsed
    {
        get => AppSettings.Current.SidebarCollapsed;
        set
        {
            if (AppSettings.Current.SidebarCollapsed == value) return;
            AppSettings.Current.SidebarCollapsed = value;
            Raise(nameof(IsSidebarCollapsed));
            Raise(nameof(SidebarWidth));
            Raise(nameof(IsSidebarExpanded));
        }
    }
    public bool IsSidebarExpanded => !IsSidebarCollapsed;
    public double SidebarWidth => IsSidebarCollapsed ? 76 : 240;

    /// <summary>
    /// Playlists reads the database on each access, so these properties query again every time they
    /// are re-read.
    /// </summary>
    public IReadOnlyList<PlaylistOption> PlaylistOptions =>
        Playlists.Select(p => new PlaylistOption { Record = p, IsActive = p.Id == ActivePlaylistId }).ToList();
    public bool HasPlaylists => Playlists.Count > 0;

    /// <summary>
    /// The first playlist that is syncing or queued drives the single import progress indicator.
    /// </summary>
    private PlaylistRecord? SyncingPlaylist =>
        Playlists.FirstOrDefault(p => p.SyncState is "syncing" or "queued");
    public bool IsSyncing => SyncingPlaylist is not null;
    public int SyncProgress => SyncingPlaylist?.SyncProgress ?? 0;
    public string SyncText => SyncingPlaylist is { } p
        ? $"Importing {p.Name} · {p.SyncProgress}%" : "";

    public string ActivePlaylistState
    {
        get
        {
            var playlist = Playlists.FirstOrDefault(p => p.Id == ActivePlaylistId);
            return playlist is null
                ? "Add a playlist to begin"
                : playlist.SyncState switch
                {
                    "ready" => Snapshot.HasCatalogue ? $"Ready · {FormatCount(Snapshot.LiveCount + Snapshot.MovieCount + Snapshot.SeriesCount)} titles" : "Ready",
                    "syncing" => $"Importing · {playlist.SyncProgress}%",
                    "error" => "Last refresh failed",
                    _ => playlist.SyncState
                };
        }
    }

    public string SnapshotShortText => Snapshot.HasCatalogue
        ? $"{FormatCount(Snapshot.LiveCount)} live · {FormatCount(Snapshot.MovieCount)} films · {FormatCount(Snapshot.SeriesCount)} series"
        : "No catalogue yet";

    /// <summary>
    /// 10,000 and up show whole thousands, so 12,345 gives "12k". 1,000 to 9,999 show one decimal,
    /// so 1,234 gives "1.2k". Smaller values are printed as is.
    /// </summary>
    private static string FormatCount(int value) => value >= 10000
        ? $"{value / 1000.0:0}k"
        : value >= 1000 ? $"{value / 1000.0:0.#}k" : value.ToString();

    /// <summary>
    /// Safe to call from any thread: off the UI thread the toast is posted there. Blank messages
    /// are ignored.
    /// </summary>
    public void Notify(string message, ToastKind kind = ToastKind.Info)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => NotifyOnUiThread(message, kind));
            return;
        }
        NotifyOnUiThread(message, kind);
    }

    /// <summary>
    /// Keeps the newest four toasts. Errors stay for 7 s, other kinds for 4 s, unless dismissed
    /// earlier.
    /// </summary>
    private void NotifyOnUiThread(string message, ToastKind kind)
    {
        var toast = new ToastItem { Message = message, Kind = kind };
        Toasts.Add(toast);
        while (Toasts.Count > 4) Toasts.RemoveAt(0);
        Avalonia.Threading.DispatcherTimer.RunOnce(
            () => Toasts.Remove(toast),
            TimeSpan.FromSeconds(kind == ToastKind.Error ? 7 : 4));
    }

    public CatalogueViewModel Live { get; }
    public CatalogueViewModel Movies { get; }
    public CatalogueViewModel Series { get; }
    public GuideViewModel Guide { get; }
    public PlaylistManagerViewModel PlaylistManager { get; }
    public SettingsViewModel Settings { get; }
    public YouTubeViewModel YouTube { get; }
    public VlcPlayerService? Player => _player;
    public object? CurrentPage
    {
        get => _currentPage;
        private set => SetProperty(ref _currentPage, value);
    }

    public NavigationItem? SelectedNavigation
    {
        get => _selectedNavigation;
        private set => SetProperty(ref _selectedNavigation, value);
    }

    public IReadOnlyList<PlaylistRecord> Playlists => _database.GetPlaylists();
    public long? ActivePlaylistId => _database.GetSelectedPlaylistId();
    /// <summary>
    /// First letter of the active playlist, or "+" when there is none.
    /// </summary>
    public string ActivePlaylistInitial =>
        ActivePlaylistName is { Length: > 0 } name && ActivePlaylistId is not null ? name[..1].ToUpperInvariant() : "+";
    public string ActivePlaylistName =>
        Playlists.FirstOrDefault(p => p.Id == ActivePlaylistId)?.Name ?? "No playlist";
    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public LicenceViewModel Licence { get; }
    /// <summary>
    /// Only the visible-to-hidden transition notifies the licence; opening and unchanged writes do
    /// not.
    /// </summary>
    public bool IsPlayerVisible
    {
        get => _isPlayerVisible;
        private set
        {
            if (!SetProperty(ref _isPlayerVisible, value) || value) return;
            Licence.NotifyPlayerClosed();
        }
    }

    public bool ExitConfirmationVisible
    {
        get => _exitConfirmationVisible;
        set => SetProperty(ref _exitConfirmationVisible, value);
    }

    public PlayerSurfaceViewModel? ActivePlayerSurface => _activePlayerSurface;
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
    /// Unknown keys fall back to the first navigation item. Search is not remembered as the last
    /// page, so the start page does not reopen it.
    /// </summary>
    public void Navigate(string key)
    {
        var item = Navigation.Concat(SecondaryNavigation).FirstOrDefault(item => item.Key == key)
            ?? Navigation[0];
        foreach (var navigationItem in Navigation.Concat(SecondaryNavigation))
            navigationItem.IsSelected = ReferenceEquals(navigationItem, item);
        SelectedNavigation = item;
        if (item.Key != "search") AppSettings.Current.LastPage = item.Key;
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
        if (CurrentPage is IPageViewModel page) _ = page.ActivateAsync();
    }

    /// <summary>
    /// Activates pages one after another, so each sees the snapshot refreshed just before.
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

    /// <summary>
    /// Needs an active playlist to build the stream target; otherwise nothing happens.
    /// </summary>
    public void PlayItem(ContentItem item, IReadOnlyList<ContentItem>? queue = null)
    {
        if (ActivePlaylistId is not { } playlistId) return;
        var target = _playlists.Target(playlistId, item);
        OpenTarget(target, item, queue: queue);
    }

    public SeriesEpisode? CurrentEpisode { get; private set; }
    public string? CurrentSeriesTitle { get; private set; }

    /// <summary>
    /// OpenTarget clears episode state, so the queue, episode and title are set after it, followed
    /// by a fresh RaisePlayerState. No source item is passed, so no banner or guide load happens
    /// for episodes.
    /// </summary>
    public void OpenEpisode(SeriesEpisode episode, IReadOnlyList<SeriesEpisode> episodes,
        string? seriesTitle = null, string? seriesArtworkUrl = null)
    {
        if (ActivePlaylistId is not { } playlistId) return;
        var target = _playlists.EpisodeTarget(playlistId, episode);
        OpenTarget(target, duration: episode.DurationSeconds);
        EpisodeQueue = episodes;
        CurrentEpisode = episode;
        CurrentSeriesTitle = seriesTitle;
        PlayerTitle = string.IsNullOrWhiteSpace(seriesTitle)
            ? episode.Title
            : seriesTitle;
        RaisePlayerState();
    }

    /// <summary>
    /// Does nothing while the licence is locked. An explicit queue wins. Otherwise the existing
    /// queue is kept only if the source is in it, so opening another channel from the same list
    /// keeps zapping; anything else clears it.
    /// </summary>
    public void OpenTarget(PlaybackTarget target, ContentItem? source = null, int? duration = null,
        IReadOnlyList<ContentItem>? queue = null)
    {
        if (Licence.IsLocked) return;
        PlaybackQueue = queue ?? (source is not null && PlaybackQueue.Contains(source)
            ? PlaybackQueue : Array.Empty<ContentItem>());
        EpisodeQueue = Array.Empty<SeriesEpisode>();
        CurrentEpisode = null;
        CurrentSeriesTitle = null;
        // Saves the outgoing stream's position while _playbackTarget still refers to it.
        SavePlayerProgress();
        BeginPlayerSession(target, source);
        // Targets whose provider id starts with "local:" are not tied to a playlist.
        _playbackPlaylist = target.ProviderId.StartsWith("local:", StringComparison.Ordinal)
            ? null : ActivePlaylistId;
        _playbackTarget = target;
        _resumeSeconds = 0;
        if (_playbackPlaylist is { } resumePlaylist && target.Kind is not CatalogueKind.Live)
        {
            var (savedSeconds, savedDuration) = _database.GetProgress(resumePlaylist, target.Kind, target.ProviderId);
            // Resume needs the setting on, more than 30 s watched, and more than 30 s left when
            // the duration is known. Saved 600 of 3000 resumes; 2980 of 3000 or 20 s starts from
            // the beginning.
            if (AppSettings.Current.ResumePlayback && savedSeconds > 30 &&
                (savedDuration is null || savedSeconds < savedDuration.Value - 30))
            {
                _resumeSeconds = savedSeconds;
            }
        }
        // Atomic bump; the new number tags this open for StartPlaybackAsync and the guide load.
        var request = System.Threading.Interlocked.Increment(ref _playbackRequest);
        _playerSource = source;
        _playerStartupError = null;
        PlayerTitle = target.Title;
        IsPlayerVisible = true;
        RaisePlayerState();
        Status = "Playing " + target.Title;
        _ = StartPlaybackAsync(target, request);

        // Guide data is loaded only for live streams that have a source item to write it onto.
        if (target.Kind is CatalogueKind.Live && source is not null)
            _ = LoadPlayerEpgAsync(target, source, request);
    }

    /// <summary>
    /// Builds a throwaway item from the home row so the source-based badges and favourite work; no
    /// queue is passed.
    /// </summary>
    public void PlayHomeRow(HomeRow row)
    {
        if (ActivePlaylistId is not { } playlistId) return;
        var item = new ContentItem
        {
            ProviderId = row.ProviderId,
            Kind = row.Kind,
            Title = row.Title,
            Subtitle = row.Subtitle,
            ArtworkUrl = row.ArtworkUrl,
            ContainerExtension = row.ContainerExtension
        };
        var target = _playlists.Target(playlistId, item);
        OpenTarget(target, item, row.DurationSeconds);
    }

    /// <summary>
    /// Skips when history is off, for local targets, when the engine is on another target, and
    /// while a resume is pending, which would otherwise overwrite the saved point with an early
    /// time. Engine times are in ms, so 754,300 saves 754 s.
    /// </summary>
    private void SavePlayerProgress()
    {
        if (!AppSettings.Current.KeepWatchHistory) return;
        if (_playbackPlaylist is not { } playlist || _playbackTarget is null ||
            _player is null || _player.CurrentTarget != _playbackTarget || _resumeSeconds > 0) return;
        var target = _playbackTarget;
        var seconds = Math.Max(0, (int)(_player.Player.Time / 1000));
        var duration = _player.Player.Length > 0 ? (int?)(_player.Player.Length / 1000) : null;
        if (_player.Player.Time >= 0)
        {
            _database.SaveProgress(playlist, target.Kind, target.ProviderId, seconds, duration);
        }
    }

    /// <summary>
    /// Order matters: overlays close and progress is saved before the target is cleared, and the
    /// request bump cancels any start in flight. If stopping takes over 8 s the player stays
    /// visible with a message and the stop task is kept, so the next Back waits on the same stop.
    /// </summary>
    public async void ClosePlayer()
    {
        EndPlayerSession();
        SavePlayerProgress();
        var request = System.Threading.Interlocked.Increment(ref _playbackRequest);
        _playbackPlaylist = null;
        _playbackTarget = null;
        Status = "Stopping playback…";
        if (_player is { } player)
        {
            _playerStopTask ??= Task.Run(player.Stop);
            try { await _playerStopTask.WaitAsync(TimeSpan.FromSeconds(8)); }
            catch (TimeoutException)
            {
                _playerStartupError = "The media engine is still stopping. Wait a moment, then choose Back again.";
                RaisePlayerState();
                return;
            }
            catch { _playerStopTask = null; }
        }
        // A newer open during the stop owns the player now, so this close does not hide it.
        if (request != _playbackRequest) return;
        _playerStopTask = null;
        IsPlayerVisible = false;
        // The old surface is dropped and its host wait cancelled, so a start still waiting on it
        // fails instead of playing into a removed view.
        var oldSurface = _activePlayerSurface;
        _activePlayerSurface = null;
        _playerSource = null;
        Raise(nameof(ActivePlayerSurface));
        oldSurface?.CancelNativeHostReady();
        RaisePlayerState();
        Status = "On-device catalogue ready";
        Home.Invalidate();
    }

    /// <summary>
    /// Bumps the request so no pending start plays. Unlike ClosePlayer, a stop timeout is not
    /// caught here and reaches the caller.
    /// </summary>
    public async Task PrepareShutdownAsync()
    {
        SavePlayerProgress();
        System.Threading.Interlocked.Increment(ref _playbackRequest);
        _scheduler.Dispose();
        if (_player is { } player)
        {
            _playerStopTask ??= Task.Run(player.Stop);
            await _playerStopTask.WaitAsync(TimeSpan.FromSeconds(8));
        }
    }

    public void RequestExit()
    {
        if (AppSettings.Current.ConfirmExit)
            ExitConfirmationVisible = true;
        else
            ExitRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// "last" reopens the remembered page; a blank value or search falls back to home.
    /// </summary>
    public void NavigateToStartPage()
    {
        var key = AppSettings.Current.StartPage == "last"
            ? AppSettings.Current.LastPage
            : AppSettings.Current.StartPage;
        if (string.IsNullOrWhiteSpace(key) || key == "search") key = "home";
        Navigate(key);
    }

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
    /// The event can arrive off the UI thread, so the work is posted. Each change cancels the
    /// previous delayed page refresh, so a burst of writes refreshes the page once.
    /// </summary>
    private void OnCatalogueChanged(object? sender, EventArgs e)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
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
    /// Waits 350 ms of quiet before re-activating the current page; a cancel from a newer change
    /// ends it quietly.
    /// </summary>
    private async Task RefreshCurrentPageWhenStableAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(350, cancellationToken);
            if (!cancellationToken.IsCancellationRequested && CurrentPage is IPageViewModel page)
                await page.ActivateAsync();
        }
        catch (OperationCanceledException)
        {
            // A newer catalogue write supersedes this refresh.
        }
    }

    /// <summary>
    /// Re-reads counts from the database and raises every dependent property, including the status
    /// line and the home page.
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
        Status = Snapshot.HasCatalogue
            ? "On-device catalogue ready"
            : "Add a playlist in Playlists to begin";
        Home.Invalidate();
    }

    /// <summary>
    /// Creates the engine synchronously on first use and returns null while a background creation
    /// is pending. A failure is logged and shown in the status line, not thrown.
    /// </summary>
    private VlcPlayerService? GetPlayer()
    {
        if (_player is not null) return _player;
        if (_playerInitialization is not null) return null;
        try
        {
            _player = new VlcPlayerService();
            Raise(nameof(Player));
            return _player;
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write("player initialization", ex);
            Status = "Playback unavailable: " + ex.GetBaseException().Message;
            return null;
        }
    }

    /// <summary>
    /// Pipeline for one open: await any pending stop, get or create the engine, adopt it and create
    /// the surface on the UI thread, wait for the native window, then play. Each step after an
    /// await checks that this request is still current and the player visible.
    /// </summary>
    private async Task StartPlaybackAsync(PlaybackTarget target, int request)
    {
        try
        {
            var stopTask = _playerStopTask;
            if (stopTask is not null) await stopTask;
            _playerStopTask = null;
            // Reuses the engine or joins the shared background creation, so concurrent opens share
            // one creation.
            var player = _player ?? await (_playerInitialization ??= Task.Run(() => new VlcPlayerService()));
            PlayerSurfaceViewModel? surface = null;
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A stale request drops out here. If the player was closed and the engine never
                // adopted, the new engine is disposed. If a newer open is running, the creation
                // task is left set so it can adopt the engine.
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
                if (_activePlayerSurface is null)
                {
                    _activePlayerSurface = new PlayerSurfaceViewModel(player.Player, this);
                    Raise(nameof(ActivePlayerSurface));
                }
                surface = _activePlayerSurface;
            });
            if (surface is null) return;
            // Play needs a native window to render into, so this waits for the view's host.
            await WaitForNativeHostAsync(surface, player);
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Re-checked after the wait, because the player may have closed or reopened with a
                // new surface meanwhile.
                if (request != _playbackRequest || !IsPlayerVisible || _activePlayerSurface != surface) return;
                player.Play(target);
                OnPlaybackStarted();
                RaisePlayerState();
            });
        }
        catch (Exception ex)
        {
            // Only the current request reports errors. Clearing _playerInitialization lets the
            // next attempt create the engine again.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (request != _playbackRequest) return;
                _playerInitialization = null;
                _playerStartupError = ex.GetBaseException().Message;
                Status = "Playback unavailable: " + ex.GetBaseException().Message;
                StartupDiagnostics.Write("player startup", ex);
                RaisePlayerState();
            });
        }
    }

    /// <summary>
    /// Polls every 25 ms until the surface reports its host ready or the engine already has a
    /// window handle. After 8 s it throws TimeoutException; a cancelled surface throws
    /// TaskCanceledException. Both reach StartPlaybackAsync's error handler.
    /// </summary>
    private static async Task WaitForNativeHostAsync(
        PlayerSurfaceViewModel surface, VlcPlayerService player)
    {
        var deadline = DateTime.UtcNow.AddSeconds(8);
        while (!surface.NativeHostReady.IsCompleted && !NativeWindowReady(player))
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The video area did not open in time.");
            await Task.Delay(25);
        }
        if (surface.NativeHostReady.IsCanceled)
            throw new TaskCanceledException();
    }

    /// <summary>
    /// Checks the Win32 handle on Windows and the X11 window id elsewhere.
    /// </summary>
    private static bool NativeWindowReady(VlcPlayerService player) =>
        OperatingSystem.IsWindows()
            ? player.Player.Hwnd != IntPtr.Zero
            : player.Player.XWindow != 0;

    /// <summary>
    /// Asks for the short guide using the stream id or, failing that, the provider id. The current
    /// programme is the first one spanning now, the next is the first starting later, and both are
    /// written onto the source item for the panel and banner. Results for a closed or replaced
    /// player are dropped.
    /// </summary>
    private async Task LoadPlayerEpgAsync(PlaybackTarget target, ContentItem source, int request)
    {
        if (ActivePlaylistId is not { } playlistId || target.Kind is not CatalogueKind.Live) return;
        try
        {
            var programs = await _playlists.FetchShortEpgAsync(
                playlistId, target.StreamId ?? target.ProviderId, source.EpgChannelId);
            if (request != _playbackRequest || !IsPlayerVisible) return;
            var now = DateTimeOffset.UtcNow;
            source.Now = programs.FirstOrDefault(programme => programme.Start <= now && programme.End > now);
            source.Next = programs.FirstOrDefault(programme => programme.Start > now);
            RaisePlayerEpgState();
        }
        catch
        {
            // Guide data is optional and must never interrupt watching.
            RaisePlayerEpgState();
        }
    }

    /// <summary>
    /// Pages that load their data when shown; Navigate, playlist switching and catalogue changes
    /// call ActivateAsync without awaiting it.
    /// </summary>
    public interface IPageViewModel
    {
        Task ActivateAsync();
    }
}
