/*
 * Home dashboard state for the active playlist. ActivateAsync and Invalidate both run ReloadAsync,
 * which does all database reads in one background task, drops the result if a newer reload has
 * started, and hands it to Apply. Apply rebuilds the five card and tile collections and the
 * Sections list, then raises the matching Has* properties. Whether the setup screen or the
 * dashboard shows depends only on the shell's HasReadyCatalogue. The commands send navigation,
 * playback and clearing back through the shell.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Avalonia.Threading;
using Cyvofen.Linux.Services;
using Cyvofen.Linux.Data;
using Cyvofen.Linux.Models;

namespace Cyvofen.Linux.ViewModels;

public sealed class HomeViewModel : ObservableObject, MainWindowViewModel.IPageViewModel
{
    private readonly CyvofenDatabase _database;
    private readonly MainWindowViewModel _shell;
    /// <summary>
    /// Incremented by every reload; a load whose captured number no longer matches has been
    /// superseded and its rows are discarded.
    /// </summary>
    private int _version;
    /// <summary>
    /// Stays false until the first Apply, so ShowHint cannot show the empty-state hint before any
    /// load has finished.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// The favourite live channels from the last Apply; they become the playback queue when a
    /// channel is played from the home page.
    /// </summary>
    private List<ContentItem> _channelQueue = [];

    public ObservableCollection<HomeSection> Sections { get; } = [];
    public ObservableCollection<HomeCard> ContinueCards { get; } = [];
    public ObservableCollection<HomeTile> FavouriteChannels { get; } = [];
    public ObservableCollection<HomeTile> FavouriteMedia { get; } = [];
    public ObservableCollection<HomeCard> RecentCards { get; } = [];

    public HomeViewModel(CyvofenDatabase database, MainWindowViewModel shell)
    {
        _database = database;
        _shell = shell;
        OpenSettingsCommand = new RelayCommand(_ => _shell.Navigate("playlists"));
        OpenPlaylistsCommand = new RelayCommand(_ => _shell.Navigate("playlists"));
        // Does nothing without an active playlist; afterwards Invalidate reloads, so the recent
        // row empties right away.
        ClearRecentCommand = new RelayCommand(_ =>
        {
            if (_shell.ActivePlaylistId is not { } playlist) return;
            _database.ClearRecentlyWatched(playlist);
            Invalidate();
            _shell.Notify("Recently watched cleared. Resume positions are kept.", ToastKind.Success);
        });
        OpenSearchCommand = new RelayCommand(_ => _shell.Navigate("search"));
        PlayChannelCommand = new RelayCommand(parameter =>
        {
            // The whole favourite channel list goes along as the queue, so playback can move
            // between favourites.
            if (parameter is ContentItem channel) _shell.PlayItem(channel, _channelQueue);
        });
        OpenMediaCommand = new RelayCommand(parameter =>
        {
            if (parameter is not ContentItem item) return;
            // Movies open on the movies page; every other kind is opened on the series page.
            if (item.Kind == CatalogueKind.Movie) { _shell.Navigate("movies"); _shell.Movies.OpenItem(item); }
            else { _shell.Navigate("series"); _shell.Series.OpenItem(item); }
        });
    }

    public bool HasSections => Sections.Count > 0;
    public bool HasContinue => ContinueCards.Count > 0;
    public bool HasFavouriteChannels => FavouriteChannels.Count > 0;
    public bool HasFavouriteMedia => FavouriteMedia.Count > 0;
    public bool HasRecents => RecentCards.Count > 0;
    public bool ShowSetup => !_shell.HasReadyCatalogue;
    public bool ShowDashboard => !ShowSetup;
    /// <summary>
    /// True only after a load has been applied and produced no sections, and never while the setup
    /// screen is showing.
    /// </summary>
    public bool ShowHint => ShowDashboard && _loaded && !HasSections;

    public string WelcomeText => _shell.HasReadyCatalogue ? Greeting : "Start your Cyvofen space";

    public string Greeting
    {
        get
        {
            var hour = DateTime.Now.Hour;
            // Hours 0 to 4 count as evening: 3 a.m. gives "Good evening", 13:00 gives "Good
            // afternoon".
            return hour switch
            {
                < 5 => "Good evening",
                < 12 => "Good morning",
                < 18 => "Good afternoon",
                _ => "Good evening"
            };
        }
    }

    public string DateText => DateTime.Now.ToString("dddd, d MMMM");

    /// <summary>
    /// During setup there is no playlist or snapshot to show, so only the date appears.
    /// </summary>
    public string Caption => ShowSetup ? DateText : $"{DateText}  ·  {_shell.ActivePlaylistName}  ·  {_shell.SnapshotText}";

    public string LiveCountText => Count(_shell.Snapshot.LiveCount, "channel");
    public string MovieCountText => Count(_shell.Snapshot.MovieCount, "title");
    public string SeriesCountText => Count(_shell.Snapshot.SeriesCount, "show");
    public string ContinueCountText => ContinueCards.Count.ToString();

    public ICommand OpenSettingsCommand { get; }
    public ICommand OpenPlaylistsCommand { get; }
    public ICommand ClearRecentCommand { get; }
    public ICommand OpenSearchCommand { get; }
    public ICommand PlayChannelCommand { get; }
    public ICommand OpenMediaCommand { get; }

    /// <summary>
    /// Exactly 1 stays singular; every other value uses culture group separators and a plural "s",
    /// so 0 gives "0 channels" and 1234 gives "1,234 channels" in an English culture.
    /// </summary>
    private static string Count(int value, string noun) => value == 1 ? $"1 {noun}" : $"{value:N0} {noun}s";

    public Task ActivateAsync() => ReloadAsync();

    /// <summary>
    /// Raises the catalogue-dependent properties and then starts a reload without awaiting it;
    /// ReloadAsync catches its own failures.
    /// </summary>
    public void Invalidate()
    {
        Raise(nameof(ShowSetup));
        Raise(nameof(ShowDashboard));
        Raise(nameof(WelcomeText));
        Raise(nameof(Caption));
        Raise(nameof(LiveCountText));
        Raise(nameof(MovieCountText));
        Raise(nameof(SeriesCountText));
        _ = ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // The number is captured before any await, so later calls can tell whether this load is
        // still the newest one.
        var version = ++_version;
        var playlist = _shell.ActivePlaylistId;
        Raise(nameof(Greeting));
        Raise(nameof(WelcomeText));
        Raise(nameof(DateText));
        Raise(nameof(Caption));
        Raise(nameof(LiveCountText));
        Raise(nameof(MovieCountText));
        Raise(nameof(SeriesCountText));
        // With no playlist or no ready catalogue, everything is cleared at once through the normal
        // Apply path, which also marks the page as loaded.
        if (playlist is not { } pid || !_shell.HasReadyCatalogue)
        {
            Apply([], [], [], [], []);
            return;
        }

        try
        {
            // One worker round trip for all five reads.
            var (cont, last, channels, movies, series) = await Task.Run(() =>
            {
                // Limits: 20 continue rows, 30 recent rows and 30 favourites for each kind.
                var cont = _database.HomeRows(pid, "continue", 20);
                var last = _database.HomeRows(pid, "last", 30);
                var channels = _database.FavouriteItems(pid, CatalogueKind.Live, 30);
                var movies = _database.FavouriteItems(pid, CatalogueKind.Movie, 30);
                var series = _database.FavouriteItems(pid, CatalogueKind.Series, 30);
                return (cont, last, channels, movies, series);
            });
            // A reload that started during the await owns the page now, so this result is dropped.
            if (version != _version) return;
            Apply(cont, last, channels, movies, series);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged; the collections keep whatever the previous
            // Apply put in them.
            StartupDiagnostics.Write("home", new InvalidOperationException($"Home failed to load ({ex.GetType().Name})."));
        }
    }

    private void Apply(List<HomeRow> cont, List<HomeRow> last, List<ContentItem> channels, List<ContentItem> movies, List<ContentItem> series)
    {
        // Live rows never appear under continue watching; the key set lets the recent row skip
        // items already shown there.
        cont = [.. cont.Where(row => row.Kind != CatalogueKind.Live)];
        var continueKeys = cont.Select(row => (row.Kind, row.ProviderId)).ToHashSet();

        Replace(ContinueCards, cont.Select(row => HomeCard.From(row, true)));
        // Filtering comes before the cap: of 30 recent rows with 5 already in continue, the first
        // 16 of the remaining 25 become cards.
        Replace(RecentCards, last.Where(row => !continueKeys.Contains((row.Kind, row.ProviderId))).Take(16)
            .Select(row => HomeCard.From(row, false)));
        _channelQueue = channels;
        Replace(FavouriteChannels, channels.Select(item => new HomeTile(item)));
        // Movies come first, then series, with 30 in total, so 30 favourite movies leave no room
        // for series.
        Replace(FavouriteMedia, movies.Concat(series).Take(30).Select(item => new HomeTile(item)));

        _loaded = true;
        // The Favourites section carries an empty list because its tiles come from
        // FavouriteChannels and FavouriteMedia; the recent section holds the unfiltered rows, not
        // RecentCards.
        Sections.Clear();
        if (HasContinue) Sections.Add(new HomeSection("Continue watching", cont));
        if (HasFavouriteChannels || HasFavouriteMedia) Sections.Add(new HomeSection("Favourites", []));
        if (HasRecents) Sections.Add(new HomeSection("Recently watched", last));
        Raise(nameof(Sections));
        Raise(nameof(HasSections));
        Raise(nameof(HasContinue));
        Raise(nameof(HasFavouriteChannels));
        Raise(nameof(HasFavouriteMedia));
        Raise(nameof(HasRecents));
        Raise(nameof(ContinueCountText));
        Raise(nameof(ShowHint));
    }

    /// <summary>
    /// Clears and re-adds rather than swapping the instance, so existing bindings to the collection
    /// keep working.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var item in source) target.Add(item);
    }
}

public sealed class HomeTile
{
    public HomeTile(ContentItem item)
    {
        Item = item;
        Title = Clean(item.Title);
    }

    public ContentItem Item { get; }
    public string Title { get; }
    public string? ArtworkUrl => Item.ArtworkUrl;
    public string KindTitle => Item.Kind switch
    {
        CatalogueKind.Movie => "Movie",
        CatalogueKind.Series => "Series",
        _ => "Live TV"
    };

    public static string Clean(string title)
    {
        // Removes every bracketed tag and the whitespace before it: "News [HD] [UK]" becomes
        // "News". If nothing would be left, as with "[HD]", the original title is returned.
        var value = Regex.Replace(title, @"\s*\[[^\]]*\]", "").Trim();
        return value.Length > 0 ? value : title;
    }
}

public sealed record HomeSection(string Title, IReadOnlyList<HomeRow> Items);

public sealed class HomeCard
{
    public required HomeRow Row { get; init; }
    public string Title => HomeTile.Clean(Row.Title);
    public bool IsLive => Row.Kind == CatalogueKind.Live;
    public string? LogoUrl => IsLive ? Row.ArtworkUrl : null;
    public string? PosterUrl => IsLive ? null : Row.ArtworkUrl;
    public double Progress { get; init; }
    public bool HasProgress { get; init; }
    public bool IsMedia => !IsLive;
    public string Meta { get; init; } = "";

    public static HomeCard From(HomeRow row, bool withProgress)
    {
        var kind = row.Kind switch
        {
            CatalogueKind.Live => "Live TV",
            CatalogueKind.Movie => "Movie",
            _ => "Episode"
        };
        // Progress needs the caller to ask for it, a positive duration and a non-live row; recent
        // cards are built without it.
        var hasProgress = withProgress && row.DurationSeconds is > 0 && row.Kind != CatalogueKind.Live;
        // The ratio is clamped to 0 to 1: a position of 600 in a duration of 3000 gives 0.2, and a
        // position past the end gives 1.
        var progress = hasProgress ? Math.Clamp((double)row.PositionSeconds / row.DurationSeconds!.Value, 0d, 1d) : 0d;
        // The time left is raised to at least 60 seconds, so 30 seconds remaining is formatted as
        // 60.
        var meta = hasProgress
            ? $"{kind}  ·  {TimeFormat.Duration(TimeSpan.FromSeconds(Math.Max(60, row.DurationSeconds!.Value - row.PositionSeconds)))} left"
            : kind;
        return new HomeCard { Row = row, Meta = meta, Progress = progress, HasProgress = hasProgress };
    }
}
