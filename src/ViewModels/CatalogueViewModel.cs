/*
 * Backs one catalogue page (Live TV, Movies or Series) with observable state for views to bind to.
 * Category, favourites and language choices arrive through the rail, the language pill and their
 * setters, each of which calls LoadPageAsync. That method pages rows from CyvofenDatabase on a
 * worker thread and fills Items and GridRows, which are reflowed by column count. Selecting a VOD
 * title opens a detail panel that loads resume progress, movie details or episodes in the
 * background. The _loadVersion, _catalogueVersion and _detailVersion counters let late async
 * results be dropped once the user has moved on. _refreshingCategories stops selection setters
 * from reloading while collections are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using Cyvofen.Windows.Data;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.Services;

namespace Cyvofen.Windows.ViewModels;

/// <summary>
/// One shared browser for Live TV, Movies and Series.
/// </summary>
public sealed class CatalogueViewModel : ObservableObject, MainWindowViewModel.IPageViewModel
{
    /// <summary>
    /// Pixel gap between posters. SetGridViewport uses it for column maths, and PosterStride and
    /// GridSpacing expose it.
    /// </summary>
    private const double GridGap = 18;
    /// <summary>
    /// The sort index is cast straight to CatalogueSort in LoadPageAsync, so the order of these
    /// labels must match that enum's values.
    /// </summary>
    private static readonly string[] SortLabels = ["Default", "A–Z", "Z–A"];

    private readonly CyvofenDatabase _database;
    private readonly PlaylistService _playlists;
    private readonly ArtworkCache _artwork;
    private readonly MainWindowViewModel _shell;
    /// <summary>
    /// Rail entries for every category, built once per ReloadAsync. RebuildRail filters them by
    /// text and language without recreating them.
    /// </summary>
    private readonly List<CatalogueRailEntry> _categoryEntries = [];

    private string _query = "";
    private string _categoryFilter = "";
    private CategoryRecord? _selectedCategory;
    private CatalogueRailEntry? _selectedRail;
    private bool _showFavourites;
    private int _favouriteCount;
    private int _sortIndex;
    private ContentItem? _selectedItem;
    private bool _isGrid;
    private bool _loading;
    private int _offset;
    /// <summary>
    /// Bumped on every page request, first or appended. A page result whose captured value no
    /// longer matches is discarded.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Bumped only when a page load starts from scratch. Short EPG filling keeps going while more
    /// pages are appended, but stops once the catalogue is reset.
    /// </summary>
    private int _catalogueVersion;
    /// <summary>
    /// Poster width computed by SetGridViewport; zero until the first layout, when PosterWidth
    /// falls back to BaseCardWidth.
    /// </summary>
    private double _cardWidth;
    private int _gridColumns = 3;
    private int? _selectedSeason;
    /// <summary>
    /// Set while categories, languages or the rail are rebuilt. The SelectedCategory,
    /// SelectedRailEntry and SelectedLanguage setters ignore writes while it is true, so a rebuild
    /// cannot set off its own reloads.
    /// </summary>
    private bool _refreshingCategories;
    /// <summary>
    /// Playlist whose categories are loaded now. ReloadAsync compares it with the active playlist
    /// to decide whether the previous category selection can be restored.
    /// </summary>
    private long? _categoryPlaylist;

    /// <summary>
    /// Incremented each time SelectedItem changes, so detail loads that finish after a switch can
    /// tell they are stale.
    /// </summary>
    private int _detailVersion;
    private bool _detailLoading;
    private string? _episodesError;
    private int _resumeSeconds;
    /// <summary>
    /// Progress rows for the open series, matched to episodes by ProviderId in BuildRows and
    /// ChoosePrimary.
    /// </summary>
    private List<EpisodeProgress> _episodeProgress = [];
    private VodEpisodeRow? _primaryEpisode;
    private bool _anyEpisodeProgress;
    private LanguageOption? _selectedLanguage;

    public ObservableCollection<CategoryRecord> Categories { get; } = [];
    public ObservableCollection<CatalogueRailEntry> RailEntries { get; } = [];
    public ObservableCollection<ContentItem> Items { get; } = [];
    public ObservableCollection<CatalogueGridRow> GridRows { get; } = [];
    public ObservableCollection<SeriesEpisode> Episodes { get; } = [];
    public ObservableCollection<VodSeasonChip> SeasonChips { get; } = [];
    public ObservableCollection<VodEpisodeRow> VisibleEpisodeRows { get; } = [];
    public ObservableCollection<LanguageOption> LanguageOptions { get; } = [];

    public CatalogueViewModel(
        CatalogueKind kind,
        CyvofenDatabase database,
        PlaylistService playlists,
        ArtworkCache artwork,
        MainWindowViewModel shell)
    {
        Kind = kind;
        _database = database;
        _playlists = playlists;
        _artwork = artwork;
        _shell = shell;
        // Movies and Series always start in grid layout; Live TV follows the saved LiveLayout
        // setting.
        _isGrid = kind != CatalogueKind.Live || AppSettings.Current.LiveLayout == "grid";

        // Load-more is enabled only while more rows exist and no page is in flight. SetHasMore and
        // IsLoading refresh it when either changes.
        LoadMoreCommand = new AsyncRelayCommand(_ => LoadMoreAsync(), _ => HasMore && !IsLoading);
        PlayCommand = new RelayCommand(p => { if (p is ContentItem item) Play(item); });
        FavouriteCommand = new RelayCommand(p => { if (p is ContentItem item) ToggleFavourite(item); });
        SelectCommand = new RelayCommand(p => { if (p is ContentItem item) SelectedItem = item; });
        OpenItemCommand = new RelayCommand(p => { if (p is ContentItem item) OpenItem(item); });
        CloseDetailCommand = new RelayCommand(_ => SelectedItem = null);
        LoadEpisodesCommand = new AsyncRelayCommand(_ => LoadEpisodesAsync());
        // The argument may be an episode row or a bare SeriesEpisode. A bare episode is matched to
        // its visible row by reference, and the episode itself is passed too in case no row
        // matches.
        PlayEpisodeCommand = new RelayCommand(p => PlayEpisode(
            p as VodEpisodeRow ?? (p is SeriesEpisode se
                ? VisibleEpisodeRows.FirstOrDefault(r => r.Episode == se) : null),
            p as SeriesEpisode));
        PlayDetailCommand = new RelayCommand(_ => PlayDetail());
        StartOverCommand = new AsyncRelayCommand(_ => StartOverAsync());
        OpenExternalCommand = new RelayCommand(_ => OpenExternal());
        SelectSeasonCommand = new RelayCommand(p =>
        {
            // A non-int argument re-applies the chip state without changing the season.
            if (p is int season) SelectedSeason = season; else RefreshChips();
        });

        ShowFavouritesCommand = new RelayCommand(_ =>
        {
            // The rail drives this; keep the imperative entry point working for
            // any caller that navigates to favourites directly.
            if (_selectedRail is not { IsFavourites: true })
                SelectedRailEntry = RailEntries.FirstOrDefault(e => e.IsFavourites);
        });
        // Grid metrics, the external-player flag and channel-number visibility are computed from
        // settings, so they are re-raised when the matching setting changes.
        AppSettings.Current.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(AppSettings.PosterSize):
                    RaiseGridMetrics();
                    break;
                case nameof(AppSettings.ExternalPlayer):
                    Raise(nameof(CanOpenExternal));
                    break;
                case nameof(AppSettings.ShowChannelNumbers):
                    Raise(nameof(ShowChannelNumbers));
                    break;
            }
        };
        if (IsLive) _showFavourites = false;
    }

    public CatalogueKind Kind { get; }
    public string Title => Kind.Title();
    public bool IsLive => Kind == CatalogueKind.Live;
    public bool IsMovie => Kind == CatalogueKind.Movie;
    public bool IsSeries => Kind == CatalogueKind.Series;
    public string DetailKindLabel => IsMovie ? "Movie" : IsSeries ? "Series" : "Live";

    // Settings-driven; raised again when the setting changes so any
    // binding already in the tree picks up the change immediately.
    public bool ShowChannelNumbers => AppSettings.Current.ShowChannelNumbers;
    public bool CanOpenExternal => !string.IsNullOrWhiteSpace(AppSettings.Current.ExternalPlayer);

    // Poster size is a preference; the grid computes how many posters fit
    // and widens them evenly, reflowing when the panel changes.
    private double BaseCardWidth => IsLive ? 170 : AppSettings.Current.PosterSize switch
    {
        "small" => 150,
        "large" => 240,
        _ => 190
    };
    public double PosterWidth => _cardWidth > 0 ? _cardWidth : BaseCardWidth;
    /// <summary>
    /// VOD artwork uses a 2:3 poster ratio, e.g. width 190 → 285 high, card 353, row 371.
    /// </summary>
    public double PosterArtworkHeight => IsLive ? 76 : Math.Round(PosterWidth * 1.5);
    public double PosterHeight => IsLive ? 130 : PosterArtworkHeight + 68;
    public double PosterRowHeight => PosterHeight + (IsLive ? 14 : 18);
    /// <summary>
    /// Stride uses the base width, not the reflowed _cardWidth.
    /// </summary>
    public double PosterStride => BaseCardWidth + GridGap;
    public double GridSpacing => GridGap;
    /// <summary>
    /// Decode width is 1.6 × the base width, e.g. 190 → 304 pixels.
    /// </summary>
    public int PosterDecodeWidth => (int)(BaseCardWidth * 1.6);
    public double ListArtworkWidth => 64;
    public double ListArtworkHeight => 44;

    public IReadOnlyList<string> SortOptions => SortLabels;

    public string Query
    {
        get => _query;
        // Every edit to the search text restarts paging at offset 0. Earlier in-flight pages are
        // dropped by the version check in LoadPageAsync.
        set { if (SetProperty(ref _query, value)) LoadPageAsync(0); }
    }

    public string CategoryFilter
    {
        get => _categoryFilter;
        set { if (SetProperty(ref _categoryFilter, value)) RebuildRail(); }
    }

    public int SortIndex
    {
        get => _sortIndex;
        set
        {
            // Out-of-range indexes are clamped to the label range (0–2) before being stored.
            value = Math.Clamp(value, 0, SortLabels.Length - 1);
            if (SetProperty(ref _sortIndex, value)) LoadPageAsync(0);
        }
    }

    public CategoryRecord? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // Writes that arrive during a rebuild are ignored entirely, even the reset of the
            // favourites flag.
            if (_refreshingCategories) return;
            // Choosing the category already selected still counts as a change while favourites are
            // shown. That case leaves the favourites view and reloads.
            var changed = !Equals(_selectedCategory, value) || _showFavourites;
            _selectedCategory = value;
            _showFavourites = false;
            if (!changed) return;
            SyncRailSelection();
            Raise();
            Raise(nameof(IsFavouritesView));
            LoadPageAsync(0);
        }
    }

    /// <summary>The rail entry behind (or ahead of) the current browse state.</summary>
    public CatalogueRailEntry? SelectedRailEntry
    {
        get => _selectedRail;
        set
        {
            // Null picks and re-picks of the current entry are ignored. Otherwise the entry's
            // favourites flag and category become the browse state in one step.
            if (_refreshingCategories || value is null || value == _selectedRail) return;
            _selectedRail = value;
            _showFavourites = value.IsFavourites;
            _selectedCategory = value.Category;
            Raise();
            Raise(nameof(SelectedCategory));
            Raise(nameof(IsFavouritesView));
            LoadPageAsync(0);
        }
    }

    public bool IsFavouritesView => _showFavourites;

    public ContentItem? SelectedItem
    {
        get => _selectedItem;
        private set
        {
            // Everything below runs only when the selection actually changes. It clears the
            // previous title's detail state before any new load starts.
            if (!SetProperty(ref _selectedItem, value)) return;
            // Invalidates any episode load still running for the previous title.
            _detailVersion++;
            Episodes.Clear();
            SeasonChips.Clear();
            VisibleEpisodeRows.Clear();
            _episodeProgress = [];
            _primaryEpisode = null;
            _anyEpisodeProgress = false;
            _resumeSeconds = 0;
            _selectedSeason = null;
            EpisodesError = null;
            DetailLoading = false;
            Raise(nameof(Seasons));
            Raise(nameof(IsDetailOpen));
            Raise(nameof(VisibleEpisodes));
            Raise(nameof(SelectedSeason));
            RaisePlayState();
            // Series open their episode list; movies fetch details and resume position. Live items
            // load nothing extra.
            if (value?.Kind == CatalogueKind.Series) _ = LoadEpisodesAsync();
            if (value?.Kind == CatalogueKind.Movie)
            {
                _ = LoadMovieDetailsAsync(value);
                _ = LoadResumeAsync(value);
            }
        }
    }

    public bool IsDetailOpen => SelectedItem is not null;

    public bool IsGrid
    {
        get => _isGrid;
        set
        {
            // Switching layout on Live TV is saved as a preference; VOD layout is not saved.
            if (SetProperty(ref _isGrid, value))
            {
                if (IsLive) AppSettings.Current.LiveLayout = value ? "grid" : "list";
                Raise(nameof(IsList));
            }
            else
            {
                // Views bind IsChecked to both toggles; when the value is
                // unchanged they must still resync their own local property.
                Dispatcher.UIThread.Post(() => { Raise(nameof(IsGrid)); Raise(nameof(IsList)); });
            }
        }
    }
    /// <summary>
    /// Setting IsList to true switches to list. Setting it false does not switch to grid; it
    /// re-raises IsList on the UI thread so the toggle shows the real state again.
    /// </summary>
    public bool IsList { get => !IsGrid; set { if (value) IsGrid = false; else Dispatcher.UIThread.Post(() => Raise(nameof(IsList))); } }
    /// <summary>
    /// A loading change also re-evaluates load-more, the empty state and the initial spinner, which
    /// all depend on it.
    /// </summary>
    public bool IsLoading { get => _loading; private set { if (SetProperty(ref _loading, value)) { (LoadMoreCommand as AsyncRelayCommand)?.Refresh(); Raise(nameof(IsEmpty)); Raise(nameof(IsInitialLoading)); } } }
    public bool IsEmpty => !IsLoading && Items.Count == 0;
    public bool IsInitialLoading => IsLoading && Items.Count == 0;
    public bool HasMore { get; private set; }

    private string Noun => Kind switch { CatalogueKind.Live => "channels", CatalogueKind.Movie => "movies", _ => "series" };
    // What the list holds: the visible categories, of the chosen language.
    private int TotalCount => Categories.Where(c => ActiveLanguage is not { } language || (c.Language ?? "en") == language).Sum(c => c.ItemCount);
    /// <summary>
    /// With a search, shows how many rows are loaded, with "+" when more pages exist. Otherwise
    /// shows the favourites count, the selected category's count or the total over categories in
    /// the active language.
    /// </summary>
    public string CountText => !string.IsNullOrWhiteSpace(Query)
        ? $"{Items.Count:N0}{(HasMore ? "+" : "")} results"
        : _showFavourites
            ? $"{_favouriteCount:N0} favourites"
            : _selectedCategory is null ? $"{TotalCount:N0} {Noun}" : $"{_selectedCategory.ItemCount:N0} {Noun}";
    /// <summary>
    /// The empty message depends on whether the shell reports a ready catalogue. Without one, it
    /// points to adding a playlist rather than to search or favourites.
    /// </summary>
    public string EmptyText => _shell.HasReadyCatalogue
        ? _showFavourites && string.IsNullOrWhiteSpace(Query)
            ? "No favourites yet. Star a title to find it here."
            : "Nothing matched this search or category."
        : "Add a playlist in Playlists to start importing.";
    /// <summary>
    /// Distinct season numbers in ascending order, taken from the loaded episodes.
    /// </summary>
    public IEnumerable<int> Seasons => Episodes.Select(e => e.SeasonNumber).Distinct().Order();
    public int? SelectedSeason
    {
        get => _selectedSeason;
        set
        {
            if (SetProperty(ref _selectedSeason, value))
            {
                RebuildVisibleEpisodes();
                Raise(nameof(VisibleEpisodes));
                RefreshChips();
            }
        }
    }
    /// <summary>
    /// A null season shows every episode.
    /// </summary>
    public IEnumerable<SeriesEpisode> VisibleEpisodes => Episodes.Where(e => SelectedSeason == null || e.SeasonNumber == SelectedSeason);

    public bool DetailLoading
    {
        get => _detailLoading;
        private set { if (SetProperty(ref _detailLoading, value)) Raise(nameof(ShowEpisodeList)); }
    }
    public string? EpisodesError
    {
        get => _episodesError;
        private set
        {
            if (SetProperty(ref _episodesError, value))
            {
                Raise(nameof(HasEpisodesError));
                Raise(nameof(ShowEpisodeList));
            }
        }
    }
    public bool HasEpisodesError => !string.IsNullOrEmpty(_episodesError);
    public bool ShowEpisodeList => !DetailLoading && !HasEpisodesError;
    /// <summary>
    /// Series show resume when any episode has progress or is watched; other kinds when a saved
    /// position survived LoadResumeAsync.
    /// </summary>
    public bool HasResume => IsSeries ? _anyEpisodeProgress : _resumeSeconds > 0;
    /// <summary>
    /// A series can only play once ChoosePrimary has picked an episode, so not while episodes are
    /// loading or when none were found.
    /// </summary>
    public bool CanPlayDetail => SelectedItem is { } item
        && (item.Kind != CatalogueKind.Series || _primaryEpisode != null);
    public string PlayLabel
    {
        get
        {
            // Non-series titles use the movie resume position; zero or less means a plain Play.
            if (SelectedItem is not { Kind: CatalogueKind.Series })
                return _resumeSeconds > 0 ? $"Resume from {Clock(_resumeSeconds)}" : "Play";
            if (_primaryEpisode is not { } row) return "Play";
            var e = row.Episode;
            return row.ResumePosition > 0
                ? $"Resume S{e.SeasonNumber} E{e.EpisodeNumber} from {Clock(row.ResumePosition)}"
                : $"Play S{e.SeasonNumber} E{e.EpisodeNumber}";
        }
    }

    public ICommand LoadMoreCommand { get; }
    public ICommand PlayCommand { get; }
    public ICommand FavouriteCommand { get; }
    public ICommand SelectCommand { get; }
    public ICommand OpenItemCommand { get; }
    public ICommand CloseDetailCommand { get; }
    public ICommand LoadEpisodesCommand { get; }
    public ICommand PlayEpisodeCommand { get; }
    public ICommand PlayDetailCommand { get; }
    public ICommand StartOverCommand { get; }
    public ICommand OpenExternalCommand { get; }
    public ICommand SelectSeasonCommand { get; }
    public ICommand ShowFavouritesCommand { get; }
    public async Task ActivateAsync() => await ReloadAsync();
    /// <summary>
    /// The first option is always "All languages", so a real choice needs at least two languages
    /// besides it.
    /// </summary>
    public bool HasLanguageChoice => LanguageOptions.Count > 2;
    public LanguageOption? SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            // Writes during a rebuild, null values and re-picks of the same option are ignored.
            if (_refreshingCategories || value is null || value == _selectedLanguage) return;
            _selectedLanguage = value;
            Raise(nameof(SelectedLanguage));
            // An empty key means "All languages" and keeps any category. A category of another
            // language is replaced by the first category in the new language on Live TV, or by All
            // on VOD.
            var language = value.Key;
            // Keep the current category only if it exists in the chosen language.
            if (!_showFavourites && _selectedCategory is { } current && language.Length > 0 && (current.Language ?? "en") != language)
                _selectedCategory = IsLive ? Categories.FirstOrDefault(c => (c.Language ?? "en") == language) : null;
            RebuildRail();
            Raise(nameof(SelectedCategory));
            LoadPageAsync(0);
        }
    }

    /// <summary>The chosen language, or null for "All languages".</summary>
    private string? ActiveLanguage => _selectedLanguage?.Key is { Length: > 0 } key ? key : null;

    /// <summary>
    /// Builds "All languages" plus one option for each visible language group that has at least one
    /// category. Categories with no language count as "en".
    /// </summary>
    private void RebuildLanguageOptions(IReadOnlyList<LanguageGroup> groups)
    {
        // The previous key is kept so the same language stays selected after the options are
        // rebuilt, falling back to "All languages" when it is gone.
        var previous = _selectedLanguage?.Key ?? "";
        var present = Categories.Select(c => c.Language ?? "en").ToHashSet();
        LanguageOptions.Clear();
        LanguageOptions.Add(new LanguageOption("", "All languages", Categories.Count));
        foreach (var group in groups.Where(g => !g.Hidden && present.Contains(g.Key)))
            LanguageOptions.Add(new LanguageOption(group.Key, group.Name,
                Categories.Count(c => (c.Language ?? "en") == group.Key)));
        // Assigned to the field directly rather than the property, so rebuilding options does not
        // set off a page load.
        _selectedLanguage = LanguageOptions.FirstOrDefault(o => o.Key == previous) ?? LanguageOptions[0];
        Raise(nameof(HasLanguageChoice));
        Raise(nameof(SelectedLanguage));
    }

    /// <summary>
    /// Reads categories, the favourites count and language groups off the UI thread, then restores
    /// the selection, rebuilds languages and the rail, and reloads the first page.
    /// </summary>
    public async Task ReloadAsync()
    {
        var playlist = _shell.ActivePlaylistId;
        var (categories, favourites, languageGroups) = await Task.Run(() => (
            _database.GetCategories(playlist, Kind),
            _database.CountFavourites(playlist, Kind),
            _database.GetLanguageGroups(playlist)));
        // The active playlist may have changed during the query; those results then belong to
        // another playlist and are dropped.
        if (playlist != _shell.ActivePlaylistId) return;

        // The selection is restored only for the same playlist, matched by ProviderId so a
        // refreshed category record is found again.
        var sameSource = playlist == _categoryPlaylist;
        var previousId = sameSource ? _selectedCategory?.ProviderId : null;
        // Guards the selection setters while collections are rewritten, and is reset in finally
        // even if a rebuild throws.
        _refreshingCategories = true;
        try
        {
            // When the new list compares equal to the current one, the collection is left alone
            // and not cleared and refilled.
            if (!Categories.SequenceEqual(categories))
            {
                Categories.Clear();
                foreach (var category in categories) Categories.Add(category);
            }

            _categoryPlaylist = playlist;
            _favouriteCount = favourites;
            // A new playlist starts on All for VOD, or on its first category for Live TV, and
            // leaves favourites.
            if (!sameSource)
            {
                _showFavourites = false;
                _selectedCategory = IsLive ? Categories.FirstOrDefault() : null;
            }
            else if (!_showFavourites)
            {
                // If the previous category has vanished, Live TV falls back to the first category;
                // VOD returns to All.
                var respawned = Categories.FirstOrDefault(c => c.ProviderId == previousId);
                _selectedCategory = respawned ?? (IsLive && previousId != null ? Categories.FirstOrDefault() : null);
            }

            RebuildLanguageOptions(languageGroups);
            // A restored category outside the active language is dropped, the same way the
            // SelectedLanguage setter drops it.
            if (ActiveLanguage is { } lang && _selectedCategory is { } cur && (cur.Language ?? "en") != lang)
                _selectedCategory = IsLive ? Categories.FirstOrDefault(c => (c.Language ?? "en") == lang) : null;
            // Rail entries for categories are rebuilt here only; RebuildRail later filters this
            // list.
            _categoryEntries.Clear();
            foreach (var c in Categories)
                _categoryEntries.Add(new CatalogueRailEntry(CatalogueRailKind.Category, c.Name.Trim(), c.ItemCount, c));
        }
        finally
        {
            _refreshingCategories = false;
        }

        RebuildRail();
        Raise(nameof(SelectedCategory));
        Raise(nameof(IsFavouritesView));
        await LoadPageAsync(0);
    }

    /// <summary>
    /// Static rail: All / Favourites, then every category behind one filter box.
    /// </summary>
    private void RebuildRail()
    {
        // The All and Favourites entries are always first. Category entries follow only when they
        // match the filter text (case-insensitive) and the active language.
        _refreshingCategories = true;
        try
        {
            RailEntries.Clear();
            RailEntries.Add(new CatalogueRailEntry(
                CatalogueRailKind.All,
                IsLive ? "All channels" : "All",
                TotalCount));
            RailEntries.Add(new CatalogueRailEntry(
                CatalogueRailKind.Favourites,
                "Favourites",
                _favouriteCount));
            // The filter is trimmed; an empty or whitespace filter shows every category in the
            // language.
            var filter = _categoryFilter.Trim();
            var language = ActiveLanguage;
            foreach (var entry in _categoryEntries)
            {
                if (filter.Length == 0
                    || entry.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                {
                    // Categories with no language are treated as "en" when compared with the
                    // language pill.
                    if (language != null && (entry.Category?.Language ?? "en") != language) continue;
                    RailEntries.Add(entry);
                }
            }
            SyncRailSelection();
        }
        finally
        {
            _refreshingCategories = false;
        }

        Raise(nameof(SelectedRailEntry));
    }

    private void SyncRailSelection()
    {
        // Keeps the caller's guard state so this can run inside RebuildRail. In that case
        // RebuildRail raises SelectedRailEntry itself once it has finished.
        var wasRefreshing = _refreshingCategories;
        _refreshingCategories = true;
        _selectedRail = RailEntries.FirstOrDefault(e =>
            _showFavourites
                ? e.IsFavourites
                : _selectedCategory == null ? e.IsAll : e.Category == _selectedCategory);
        _refreshingCategories = wasRefreshing;
        // Picks the Favourites entry, the All entry when no category is set, or the entry holding
        // the selected category. It becomes null if that category is filtered out of the rail.
        if (!wasRefreshing) Raise(nameof(SelectedRailEntry));
    }

    /// <summary>
    /// Appends the next page from the offset reached so far; it does nothing while loading or when
    /// no more rows exist.
    /// </summary>
    private Task LoadMoreAsync() => IsLoading || !HasMore ? Task.CompletedTask : LoadPageAsync(_offset, append: true);

    /// <summary>
    /// Captures every filter before awaiting, so the query runs against a fixed snapshot even if
    /// the user changes something mid-flight.
    /// </summary>
    private async Task LoadPageAsync(int offset, bool append = false)
    {
        // Each call takes a new version; only the latest call may publish rows or clear IsLoading.
        var version = ++_loadVersion;
        // Fresh loads also move the catalogue version on, which stops EPG filling for the replaced
        // rows.
        if (!append) _catalogueVersion++;
        var catalogueVersion = _catalogueVersion;
        var playlist = _shell.ActivePlaylistId;
        var category = _selectedCategory?.ProviderId;
        var query = Query;
        var favourites = _showFavourites;
        var sort = (CatalogueSort)_sortIndex;
        // Favourites always stay global; a category pick wins over the language pill.
        var language = category == null && !favourites ? ActiveLanguage : null;
        IsLoading = true;
        try
        {
            // One more row than a page (49 for 48) is requested, so the extra row shows whether
            // more exist without a separate count.
            var page = await Task.Run(() => _database.PageCatalogue(playlist, Kind, category, query, offset, 49, sort, favourites, language));
            // A newer request or a playlist switch makes this result stale, and it is discarded.
            if (version != _loadVersion || playlist != _shell.ActivePlaylistId) return;
            if (!append)
            {
                Items.Clear();
                GridRows.Clear();
            }
            // Only 48 rows are shown; e.g. 49 returned → 48 shown, HasMore true, and the next
            // offset is offset + 48.
            var visible = page.Take(48).ToList();
            foreach (var item in visible) Items.Add(item);
            AppendGridRows(visible);
            _offset = offset + visible.Count;
            SetHasMore(page.Count > 48);
            // On a fresh load, the open item is matched by ProviderId in the new rows. Live TV
            // takes the new instance, or null when it is no longer listed.
            if (!append && SelectedItem is { } selected)
            {
                var fresh = Items.FirstOrDefault(i => i.ProviderId == selected.ProviderId);
                // An open VOD detail panel is preserved; Live TV adopts the
                // refreshed channel entry.
                if (IsLive) SelectedItem = fresh;
            }
            Raise(nameof(CountText)); Raise(nameof(IsList)); Raise(nameof(EmptyText)); Raise(nameof(IsEmpty)); Raise(nameof(IsInitialLoading));
            if (IsLive) _ = AttachShortEpgAsync(visible, playlist, catalogueVersion);
        }
        finally
        {
            // A superseded load leaves IsLoading to the newer load that replaced it.
            if (version == _loadVersion) IsLoading = false;
        }
    }

    /// <summary>
    /// Fills the viewport with the most whole posters that fit at the preferred
    /// width, then widens every poster evenly to share the leftover space.
    /// </summary>
    public void SetGridViewport(double width)
    {
        // A zero or negative width, e.g. before layout, is ignored.
        if (width <= 0) return;
        var target = BaseCardWidth;
        // Starts with as many target-width posters as fit with gaps, then adds one column if the
        // posters would still be at least 88% of the target.
        var columns = Math.Max(1, (int)Math.Floor((width + GridGap) / (target + GridGap)));
        // e.g. width 1000, target 190: floor(1018 / 208) = 4 columns. (1000 − 72) / 5 = 185 ≥
        // 167.2, so 5 columns.
        var fitsAtTarget = Math.Floor((width - GridGap * columns) / (columns + 1)) >= target * 0.88;
        if (fitsAtTarget) columns++;

        // The width is then shared out: floor((1000 − 4 × 18) / 5) = 185, clamped between 96 and
        // 1.3 × target (247).
        var exact = Math.Floor((width - GridGap * (columns - 1)) / columns);
        exact = Math.Clamp(exact, 96, target * 1.30);
        // Changes under one pixel are skipped, so small resizes do not raise every metric again.
        if (Math.Abs(exact - _cardWidth) >= 1)
        {
            _cardWidth = exact;
            RaiseGridMetrics();
        }
        SetGridColumns(columns);
    }

    private void RaiseGridMetrics()
    {
        Raise(nameof(PosterWidth));
        Raise(nameof(PosterHeight));
        Raise(nameof(PosterArtworkHeight));
        Raise(nameof(PosterRowHeight));
        Raise(nameof(PosterStride));
        Raise(nameof(PosterDecodeWidth));
    }

    public void SetGridColumns(int columns)
    {
        // Clamped to 1–20. An unchanged count keeps the existing rows; a change rebuilds every row
        // from Items.
        columns = Math.Clamp(columns, 1, 20);
        if (_gridColumns == columns) return;
        _gridColumns = columns;
        GridRows.Clear();
        AppendGridRows(Items);
    }

    private void AppendGridRows(IEnumerable<ContentItem> items)
    {
        foreach (var item in items)
        {
            // Starts a new row when none exist or the last one is full, so appended pages continue
            // filling the last partial row.
            if (GridRows.Count == 0 || GridRows[^1].Items.Count == _gridColumns)
                GridRows.Add(new CatalogueGridRow());
            GridRows[^1].Items.Add(item);
        }
    }

    /// <summary>Single-click opens details (VOD) or plays immediately (live TV).</summary>
    public void OpenItem(ContentItem item)
    {
        // Live items play at once; VOD items open the detail panel.
        if (IsLive) Play(item); else SelectedItem = item;
    }

    private void Play(ContentItem item)
    {
        if (_shell.ActivePlaylistId is null) return;
        // Live TV passes a copy of the loaded rows with the item; VOD passes none. Nothing happens
        // without an active playlist.
        _shell.PlayItem(item, IsLive ? [.. Items] : null);
    }

    private void SetHasMore(bool value)
    {
        if (HasMore == value) return;
        HasMore = value;
        Raise(nameof(HasMore));
        (LoadMoreCommand as AsyncRelayCommand)?.Refresh();
    }

    private void ToggleFavourite(ContentItem item)
    {
        if (_shell.ActivePlaylistId is not { } id) return;
        // The item's flag is flipped at once and written in the background; the write's result is
        // not awaited.
        item.IsFavourite = !item.IsFavourite;
        var favourite = item.IsFavourite;
        _ = Task.Run(() => _database.SetFavourite(id, Kind, item.ProviderId, favourite));
        // The count is kept in step locally and clamped at zero, instead of being queried again.
        _favouriteCount = Math.Max(0, _favouriteCount + (favourite ? 1 : -1));
        var favEntry = RailEntries.FirstOrDefault(e => e.IsFavourites);
        if (favEntry != null) favEntry.Count = _favouriteCount;
        Raise(nameof(Items));
        if (_showFavourites) Raise(nameof(CountText));
        _shell.Notify(favourite ? $"Added {item.Title} to favourites" : $"Removed {item.Title} from favourites", ToastKind.Success);
    }

    // ---------- VOD detail + episodes ----------

    private void PlayDetail()
    {
        if (SelectedItem is not { } item) return;
        if (item.Kind == CatalogueKind.Series)
        {
            // One action for both Play and Resume, honouring exactly the episode
            // the label announces — never a sorted Episodes[0].
            if (_primaryEpisode is { } primary) PlayEpisode(primary, null);
            return;
        }
        Play(item);
    }

    private void PlayEpisode(VodEpisodeRow? row, SeriesEpisode? episode)
    {
        // A row's episode wins over the bare episode argument; with neither there is nothing to
        // play.
        var target = row?.Episode ?? episode;
        if (target is null) return;
        // The whole loaded series is passed along with the episode, or just that episode if none
        // are loaded.
        var queue = Episodes.Count > 0 ? Episodes.ToList() : [target];
        _shell.OpenEpisode(target, queue, SelectedItem?.Title, SelectedItem?.ArtworkUrl);
    }

    private async Task StartOverAsync()
    {
        // Series restart from the first loaded episode with its saved position set to zero. Movies
        // reset their stored and shown resume position before playing.
        if (SelectedItem is not { } item || _shell.ActivePlaylistId is not { } id) return;
        if (item.Kind == CatalogueKind.Series)
        {
            // Does nothing until episodes are loaded.
            if (Episodes.FirstOrDefault() is not { } first) return;
            await Task.Run(() => _database.SaveProgress(id, CatalogueKind.Series,
                first.ProviderId, 0, first.DurationSeconds));
            PlayEpisode(null, first);
        }
        else
        {
            await Task.Run(() => _database.SaveProgress(id, item.Kind, item.ProviderId, 0, null));
            _resumeSeconds = 0;
            RaisePlayState();
            Play(item);
        }
    }

    private void OpenExternal()
    {
        // An empty player setting, no open title or no active playlist leaves this silently.
        var command = AppSettings.Current.ExternalPlayer.Trim();
        if (command.Length == 0 || SelectedItem is not { } item
            || _shell.ActivePlaylistId is not { } id) return;
        try
        {
            string url;
            if (item.Kind == CatalogueKind.Series)
            {
                // Series use the episode the play button announces, else the first loaded one. If
                // neither exists yet the user is told to wait.
                if ((_primaryEpisode?.Episode ?? Episodes.FirstOrDefault()) is not { } episode)
                {
                    _shell.Notify("Episodes are still loading.", ToastKind.Info);
                    return;
                }
                url = _playlists.EpisodeTarget(id, episode).Url;
            }
            else
            {
                url = _playlists.Target(id, item).Url;
            }
            // Split the player command but pass the stream as one literal
            // argument; never concatenate provider strings into a shell.
            var parts = MainWindowViewModel.SplitCommand(command);
            // The first token is the executable; its own arguments follow, and the stream URL goes
            // last as its own argument.
            var info = new ProcessStartInfo(parts[0]) { UseShellExecute = false };
            foreach (var part in parts.Skip(1)) info.ArgumentList.Add(part);
            info.ArgumentList.Add(url);
            Process.Start(info);
        }
        catch (Exception ex)
        {
            // Failures to resolve the stream or start the process are reported as an error toast.
            _shell.Notify($"Could not start external player: {ex.Message}", ToastKind.Error);
        }
    }

    private static string Clock(int seconds)
    {
        var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // e.g. 3725 s → "1:02:05", 125 s → "2:05". Negative input is shown as "0:00".
        return time.TotalHours >= 1 ? $"{(int)time.TotalHours}:{time:mm\\:ss}" : $"{time.Minutes}:{time.Seconds:00}";
    }

    private void RaisePlayState()
    {
        Raise(nameof(PlayLabel));
        Raise(nameof(HasResume));
        Raise(nameof(CanPlayDetail));
    }

    private async Task LoadResumeAsync(ContentItem item)
    {
        if (_shell.ActivePlaylistId is not { } id) return;
        try
        {
            var (position, duration) = await Task.Run(() => _database.GetProgress(id, item.Kind, item.ProviderId));
            // The user may have opened another title during the lookup; the result is then
            // ignored.
            if (!ReferenceEquals(SelectedItem, item)) return;
            // Positions of 30 s or less, and positions within 30 s of a known end, count as no
            // resume. e.g. 40 of 3600 → 40; 3580 of 3600 → 0.
            _resumeSeconds = position > 30
                ? duration is { } finished && position >= finished - 30 ? 0 : position
                : 0;
            RaisePlayState();
        }
        catch
        {
            // Resume is a convenience; lookup failures are ignored.
        }
    }

    private async Task LoadEpisodesAsync()
    {
        // Only series with a selection and an active playlist load episodes; the item is captured
        // so later checks can compare it.
        if (SelectedItem is null || Kind != CatalogueKind.Series || _shell.ActivePlaylistId is not { } id) return;
        var item = SelectedItem;
        // Captured before the (possibly slow) network fetch: switching title mid-flight
        // must not overwrite the panel with episodes for the previous series.
        var version = _detailVersion;
        DetailLoading = true;
        EpisodesError = null;
        try
        {
            // Episodes stored locally are used first; the provider is asked only when none are
            // stored, and a non-empty result is stored.
            var existing = await Task.Run(() => _database.GetEpisodes(id, item.ProviderId));
            if (existing.Count == 0)
            {
                var fresh = await _playlists.FetchEpisodesAsync(id, item.ProviderId);
                if (fresh.Count > 0)
                    await Task.Run(() => _database.ReplaceEpisodes(id, item.ProviderId, fresh));
                existing = [.. fresh];
            }

            var progress = await Task.Run(() => _database.GetSeriesProgress(id, item.ProviderId));
            // Any change of title, selection version or playlist during the awaits makes the
            // result stale.
            if (!ReferenceEquals(SelectedItem, item) || version != _detailVersion || _shell.ActivePlaylistId != id) return;
            Episodes.Clear();
            foreach (var episode in existing) Episodes.Add(episode);
            _episodeProgress = progress;
            // BuildSeasonState picks the season to show from the primary episode.
            _selectedSeason = null; // selection happens automatically below
            BuildSeasonState();
            if (Episodes.Count == 0) EpisodesError = "No episodes were found for this series.";
        }
        catch (Exception) when (ReferenceEquals(SelectedItem, item))
        {
            EpisodesError = "Couldn't load episodes. Check your connection and try again.";
        }
        finally
        {
            // Only the load that still owns the panel turns the spinner off; a newer selection has
            // already reset it.
            if (ReferenceEquals(SelectedItem, item) && version == _detailVersion)
                DetailLoading = false;
        }
    }

    /// <summary>
    /// Single pass: rows (which resolve artwork once, in the row — never in a
    /// XAML binding per render), primary selection and chips.
    /// </summary>
    private void BuildSeasonState()
    {
        // Rows are built once and shared by primary choice, the progress flag and the visible
        // list.
        var rows = BuildRows(Episodes);
        _primaryEpisode = ChoosePrimary(rows);
        _anyEpisodeProgress = rows.Any(r => r.ResumePosition > 0 || r.Watched);
        // Shows the primary episode's season, else the first loaded episode's season, else none.
        _selectedSeason = _primaryEpisode?.Episode.SeasonNumber
            ?? Episodes.Select(e => (int?)e.SeasonNumber).FirstOrDefault();

        SeasonChips.Clear();
        foreach (var season in Seasons)
            SeasonChips.Add(new VodSeasonChip(season) { IsSelected = season == _selectedSeason });

        RebuildVisibleEpisodes(rows);
        Raise(nameof(Seasons));
        Raise(nameof(VisibleEpisodes));
        Raise(nameof(SelectedSeason));
        RaisePlayState();
    }

    private List<VodEpisodeRow> BuildRows(IEnumerable<SeriesEpisode> episodes)
    {
        // Progress entries are keyed by episode ProviderId; ToDictionary requires those keys to be
        // unique.
        var progress = _episodeProgress.ToDictionary(p => p.ProviderId);
        var artwork = SelectedItem?.ArtworkUrl;
        return episodes.Select(e => progress.TryGetValue(e.ProviderId, out var p)
            ? new VodEpisodeRow(e, artwork, p.Position, p.Duration)
            : new VodEpisodeRow(e, artwork)).ToList();
    }

    /// <summary>
    /// Ranked exactly as a viewer expects: in-progress (most recent) →
    /// next unwatched → first episode S1E1.
    /// </summary>
    private VodEpisodeRow? ChoosePrimary(List<VodEpisodeRow> rows)
    {
        // An empty list has no primary, which keeps the series play button disabled.
        if (rows.Count == 0) return null;
        var updated = _episodeProgress.ToDictionary(p => p.ProviderId, p => p.UpdatedAt);
        // e.g. S1E2 in progress and S2E1 in progress but updated later → S2E1. With nothing in
        // progress, the first unwatched in loaded order. If all are watched, the first row.
        return rows.Where(r => r.ResumePosition > 0)
                .OrderByDescending(r => updated.GetValueOrDefault(r.Episode.ProviderId))
                   .FirstOrDefault() ??
               rows.FirstOrDefault(r => !r.Watched) ??
               rows[0];
    }

    private void RebuildVisibleEpisodes(List<VodEpisodeRow>? rows = null)
    {
        // Without prebuilt rows, they are rebuilt from Episodes and progress so artwork and
        // progress stay attached.
        rows ??= BuildRows(Episodes);
        VisibleEpisodeRows.Clear();
        foreach (var row in rows.Where(r => SelectedSeason == null || r.Episode.SeasonNumber == SelectedSeason))
            VisibleEpisodeRows.Add(row);
    }

    private void RefreshChips()
    {
        foreach (var chip in SeasonChips)
        {
            // Each chip is told to refresh after its selected flag is set.
            chip.IsSelected = chip.Number == SelectedSeason;
            chip.Refresh();
        }
    }

    private async Task LoadMovieDetailsAsync(ContentItem item)
    {
        if (_shell.ActivePlaylistId is not { } id) return;
        // Details are fetched only when the item has no synopsis yet. The item itself is updated
        // and written back in the background, so later openings skip the fetch.
        if (string.IsNullOrWhiteSpace(item.Synopsis))
        {
            try
            {
                var details = await _playlists.FetchMovieDetailsAsync(id, item.ProviderId);
                if (details is { } fetched)
                {
                    item.Synopsis = fetched.Plot;
                    if (!string.IsNullOrWhiteSpace(fetched.Duration)) item.Subtitle = fetched.Duration;
                    _ = Task.Run(() =>
                        _database.UpdateMovieDetails(id, item.ProviderId, fetched.Plot, fetched.Duration));
                    // The selection reference is unchanged, so SelectedItem is raised by name to
                    // make bindings re-read the updated fields.
                    Raise(nameof(SelectedItem));
                }
            }
            catch
            {
            }
        }
    }

    // ---------- short EPG ----------

    private async Task AttachShortEpgAsync(List<ContentItem> page, long? playlistId, int version)
    {
        // Only live channels from an active playlist get programme info.
        if (Kind != CatalogueKind.Live || playlistId is not { } playlist) return;
        // Channels that already show now or next are skipped.
        var candidates = page.Where(item => item.Now == null && item.Next == null).ToList();
        // Channels are fetched four at a time. The version and playlist are checked before and
        // after each batch, so a reset or switch stops the work.
        for (var offset = 0; offset < candidates.Count; offset += 4)
        {
            if (version != _catalogueVersion || playlist != _shell.ActivePlaylistId) return;
            var batch = candidates.Skip(offset).Take(4).ToList();
            var fetched = await Task.WhenAll(batch.Select(async item =>
            {
                // A failed fetch yields an empty list for that channel only, which leaves its now
                // and next empty.
                try { return (item, programmes: await _playlists.FetchShortEpgAsync(playlist, item.ProviderId, item.EpgChannelId)); }
                catch { return (item, programmes: new List<Programme>()); }
            }));
            if (version != _catalogueVersion || playlist != _shell.ActivePlaylistId) return;
            var now = DateTimeOffset.UtcNow;
            foreach (var result in fetched)
            {
                // Now is the programme covering the current UTC time; Next is the first programme
                // in list order that starts later.
                result.item.Now = result.programmes.FirstOrDefault(programme => programme.Start <= now && programme.End > now);
                result.item.Next = result.programmes.FirstOrDefault(programme => programme.Start > now);
            }
            Raise(nameof(Items));
        }
    }
}
