/*
 * Builds the home dashboard. HomeViewModel reads the continue, recently watched and favourite rows
 * for the active playlist on a background task. Apply then filters and dedupes those rows into
 * observable collections for the view and raises change notifications for the flags derived from
 * them. A version counter discards results from reloads that a later reload has overtaken.
 * HomeCard and HomeTile shape rows and items for display and share one title cleaner, while the
 * guide chip, channel tile, DeviceChoice and PlanOption types format data for other pickers and
 * menus.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using Cyvofen.Windows.Data;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.Services;

namespace Cyvofen.Windows.ViewModels;

/// <summary>
/// One chip of the guide's day strip: today, tomorrow, or a calendar
/// day. Selecting one moves the owner's day offset to that date.
/// </summary>
public sealed class GuideDayChip(GuideViewModel owner, int offset) : ObservableObject
{
    public int Offset { get; } = offset;
    /// <summary>
    /// Computed once at construction from the current clock, so the label does not change after
    /// midnight. An offset of 3 gives the abbreviated weekday and day of month three days ahead, in
    /// "ddd d" form.
    /// </summary>
    public string Label { get; } = offset switch
    {
        0 => "Today",
        1 => "Tomorrow",
        _ => DateTime.Now.Date.AddDays(offset).ToString("ddd d"),
    };

    public bool IsSelected
    {
        // The chip stores no selection of its own; exactly the chip whose offset equals the
        // owner's DayOffset reads as selected.
        get => owner.DayOffset == Offset;
        set
        {
            // A false write leaves the offset alone. The IsSelected notification is posted to the
            // UI thread rather than raised here, so it runs after the current set returns.
            if (value)
            {
                owner.DayOffset = Offset;
            }
            else
            {
                // Write-back when the strip unloads. We keep our own
                // selection, so republish it rather than clearing it.
                Dispatcher.UIThread.Post(Notify);
            }
        }
    }

    public void Notify() => Raise(nameof(IsSelected));
}

/// <summary>A channel-numbered row in the Now and next menu.</summary>
public sealed class GuideChannelTile(GuideChannel channel, int number)
{
    public GuideChannel Channel { get; } = channel;
    public int Number { get; } = number;
    /// <summary>
    /// Pads to at least two digits: 7 gives "07", while 123 stays "123".
    /// </summary>
    public string NumberText => Number.ToString("00");
    public string Name => Channel.Name;
    public string? ArtworkUrl => Channel.ArtworkUrl;
}

/// <summary>
/// User homepage. Continue leads, favourites provide a compact row, and the rest provides the
/// wider recently watched row.
/// </summary>
public sealed class HomeViewModel : ObservableObject, MainWindowViewModel.IPageViewModel
{
    private readonly CyvofenDatabase _database;
    private readonly MainWindowViewModel _shell;
    /// <summary>
    /// Incremented by each reload; a background result is applied only if no later reload has
    /// started in the meantime.
    /// </summary>
    private int _version;
    /// <summary>
    /// Stays false until the first Apply, which keeps ShowHint off before any data has arrived.
    /// </summary>
    private bool _loaded;

    public ObservableCollection<HomeSection> Sections { get; } = [];
    public ObservableCollection<HomeCard> ContinueCards { get; } = [];
    public ObservableCollection<HomeTile> FavouriteChannels { get; } = [];
    public ObservableCollection<HomeTile> FavouriteMedia { get; } = [];
    public ObservableCollection<HomeCard> RecentCards { get; } = [];
    /// <summary>
    /// Favourite live items from the last Apply, handed to PlayItem together with the chosen
    /// channel.
    /// </summary>
    private List<ContentItem> _channelQueue = [];

    public HomeViewModel(CyvofenDatabase database, MainWindowViewModel shell)
    {
        _database = database;
        _shell = shell;
        // The settings and playlists commands both navigate to "playlists".
        OpenSettingsCommand = new RelayCommand(_ => _shell.Navigate("playlists"));
        OpenPlaylistsCommand = new RelayCommand(_ => _shell.Navigate("playlists"));
        ClearRecentCommand = new RelayCommand(_ =>
        {
            // Without an active playlist, nothing is cleared and no toast is shown.
            if (_shell.ActivePlaylistId is not { } playlist) return;
            _database.ClearRecentlyWatched(playlist);
            // Reloads so the cleared recent row disappears from the collections.
            Invalidate();
            _shell.Notify("Recently watched cleared. Resume positions are kept.", ToastKind.Success);
        });
        OpenSearchCommand = new RelayCommand(_ => _shell.Navigate("search"));
        PlayChannelCommand = new RelayCommand(parameter =>
        {
            if (parameter is ContentItem item) _shell.PlayItem(item, _channelQueue);
        });
        OpenMediaCommand = new RelayCommand(parameter =>
        {
            if (parameter is not ContentItem item) return;
            // Any kind other than Movie, Live included, is opened on the series page.
            if (item.Kind == CatalogueKind.Movie)
            {
                _shell.Navigate("movies");
                _shell.Movies.OpenItem(item);
            }
            else
            {
                _shell.Navigate("series");
                _shell.Series.OpenItem(item);
            }
        });
    }

    public bool HasSections => Sections.Count > 0;
    public bool HasContinue => ContinueCards.Count > 0;
    public bool HasFavouriteChannels => FavouriteChannels.Count > 0;
    public bool HasFavouriteMedia => FavouriteMedia.Count > 0;
    public bool HasRecents => RecentCards.Count > 0;
    /// <summary>
    /// Depends on shell state, so the view only sees a change when Invalidate raises it.
    /// </summary>
    public bool ShowSetup => !_shell.HasReadyCatalogue;
    public bool ShowDashboard => !ShowSetup;
    /// <summary>
    /// The hint appears only after a load has finished and produced no sections.
    /// </summary>
    public bool ShowHint => ShowDashboard && _loaded && !HasSections;
    public string WelcomeText => _shell.HasReadyCatalogue ? Greeting : "Start your Cyvofen space";
    /// <summary>
    /// Hours 0 to 4 count as evening, so 03:00 gives "Good evening".
    /// </summary>
    public string Greeting => DateTime.Now.Hour switch
    {
        < 5 => "Good evening",
        < 12 => "Good morning",
        < 18 => "Good afternoon",
        _ => "Good evening",
    };
    public string DateText => DateTime.Now.ToString("dddd, d MMMM");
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
    /// 1 gives "1 channel", 0 gives "0 channels", and 1234 gives "1,234 channels" where the culture
    /// groups with commas.
    /// </summary>
    private static string Count(int value, string noun) => value == 1 ? $"1 {noun}" : $"{value:N0} {noun}s";

    public Task ActivateAsync() => ReloadAsync();

    /// <summary>
    /// Raises the shell-derived properties, then starts a reload without awaiting it; ReloadAsync
    /// catches failures from the loading work itself.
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
        // Two quick reloads take versions 1 and 2. When reload 1's queries finish, _version is
        // already 2, so it returns without applying.
        int version = ++_version;
        // Captured so the background queries use the playlist that was active at call time.
        long? playlist = _shell.ActivePlaylistId;
        // Clock and count fields: always refresh, independent of any snapshot.
        Raise(nameof(Greeting));
        Raise(nameof(WelcomeText));
        Raise(nameof(DateText));
        Raise(nameof(Caption));
        Raise(nameof(LiveCountText));
        Raise(nameof(MovieCountText));
        Raise(nameof(SeriesCountText));
        // Clears every collection at once, so rows from a previous playlist do not stay visible
        // while no catalogue is ready.
        if (playlist is null || !_shell.HasReadyCatalogue)
        {
            Apply([], [], [], [], []);
            return;
        }
        try
        {
            // The queries run on the thread pool. The await resumes on the calling context, so
            // Apply touches the collections there when ReloadAsync starts on the UI thread.
            var (cont, last, channels, movies, series) = await Task.Run(() =>
            {
                var contRows = _database.HomeRows(playlist, "continue", 20);
                var lastRows = _database.HomeRows(playlist, "last", 30);
                // The items the user has favourited, up to 30 of each kind.
                var favouriteChannels = _database.FavouriteItems(playlist, CatalogueKind.Live, 30);
                var favouriteMovies = _database.FavouriteItems(playlist, CatalogueKind.Movie, 30);
                var favouriteSeries = _database.FavouriteItems(playlist, CatalogueKind.Series, 30);
                return (contRows, lastRows, favouriteChannels, favouriteMovies, favouriteSeries);
            });
            if (version != _version) return;
            Apply(cont, last, channels, movies, series);
        }
        catch (Exception ex)
        {
            // Only the exception type name is recorded. The collections keep whatever they held
            // before the failure.
            Services.StartupDiagnostics.Write("home", new InvalidOperationException(
                "Home failed to load (" + ex.GetType().Name + ")."));
        }
    }

    private void Apply(List<HomeRow> cont, List<HomeRow> last, List<ContentItem> channels, List<ContentItem> movies, List<ContentItem> series)
    {
        // Live rows are dropped, so continue watching never shows channels.
        cont = [.. cont.Where(row => row.Kind != CatalogueKind.Live)];
        // Keys of the continue rows, used so an item is not shown twice. A movie with ProviderId
        // 42 in continue is skipped from recent, and the Take(16) counts only the rows that
        // remain.
        var continueKeys = cont.Select(row => (row.Kind, row.ProviderId)).ToHashSet();
        Replace(ContinueCards, cont.Select(row => HomeCard.From(row, true)));
        Replace(RecentCards, last.Where(row => !continueKeys.Contains((row.Kind, row.ProviderId))).Take(16).Select(row => HomeCard.From(row, false)));
        _channelQueue = channels;
        Replace(FavouriteChannels, channels.Select(item => new HomeTile(item)));
        // Movies come before series and the total is capped at 30, so movies alone can fill every
        // slot.
        Replace(FavouriteMedia, movies.Concat(series).Take(30).Select(item => new HomeTile(item)));
        _loaded = true;
        // Sections are rebuilt after the collections, so the Has flags reflect the new contents.
        // The Favourites section carries no rows because its tiles come from the favourite
        // collections. Recently watched receives the unfiltered last rows, not the deduped cards.
        Sections.Clear();
        if (HasContinue) Sections.Add(new HomeSection("Continue watching", cont));
        if (HasFavouriteChannels || HasFavouriteMedia) Sections.Add(new HomeSection("Favourites", Array.Empty<HomeRow>()));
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
    /// Clears and then adds one item at a time, keeping the same collection instance so existing
    /// bindings stay attached.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var item in source) target.Add(item);
    }
}

public sealed class HomeTile(ContentItem item)
{
    public ContentItem Item { get; } = item;
    public string Title { get; } = Clean(item.Title);
    public string? ArtworkUrl => Item.ArtworkUrl;
    /// <summary>
    /// Every kind other than Movie and Series is labelled "Live TV".
    /// </summary>
    public string KindTitle => Item.Kind switch
    {
        CatalogueKind.Movie => "Movie",
        CatalogueKind.Series => "Series",
        _ => "Live TV",
    };

    /// <summary>
    /// Each bracketed group is removed together with the whitespace before it, so "Film [Multi-Sub]
    /// (2020)" becomes "Film (2020)".
    /// </summary>
    public static string Clean(string title)
    {
        // Release-group suffixes such as [Multi-Sub] are provider metadata,
        // not useful titles for poster tiles.
        var clean = System.Text.RegularExpressions.Regex.Replace(title, @"\s*\[[^\]]*\]", string.Empty).Trim();
        // A title made only of bracketed groups, such as "[4K]", cleans to an empty string, so the
        // original title is returned instead.
        return clean.Length == 0 ? title : clean;
    }
}

/// <summary>
/// Items holds the raw rows; the Favourites section passes an empty array.
/// </summary>
public sealed record HomeSection(string Title, IReadOnlyList<HomeRow> Items);

public sealed class HomeCard
{
    public required HomeRow Row { get; init; }
    public string Title => HomeTile.Clean(Row.Title);
    public bool IsLive => Row.Kind == CatalogueKind.Live;
    public string? LogoUrl => IsLive ? Row.ArtworkUrl : null;
    public string? PosterUrl => IsLive ? null : Row.ArtworkUrl;
    public string Meta { get; init; } = "";
    public double Progress { get; init; }
    public bool HasProgress { get; init; }
    public bool IsMedia => !IsLive;

    public static HomeCard From(HomeRow row, bool withProgress)
    {
        var kind = row.Kind switch
        {
            CatalogueKind.Live => "Live TV",
            CatalogueKind.Movie => "Movie",
            _ => "Episode",
        };
        var total = row.DurationSeconds;
        // Progress is shown only when requested, when the duration is known and positive, and when
        // the row is not live.
        var hasProgress = withProgress && total is > 0 && row.Kind != CatalogueKind.Live;
        // A position of 1800 out of 5400 gives about 0.333; a position past the end clamps to 1.
        var progress = hasProgress ? Math.Clamp((double)row.PositionSeconds / total!.Value, 0, 1) : 0;
        // The remaining time is floored at 60 seconds, so a position of 5390 out of 5400 reports
        // one minute left rather than ten seconds.
        var meta = hasProgress
            ? $"{kind}  ·  {TimeFormat.Duration(TimeSpan.FromSeconds(Math.Max(60, total!.Value - row.PositionSeconds)))} left"
            : kind;
        return new HomeCard { Row = row, Meta = meta, Progress = progress, HasProgress = hasProgress };
    }
}

/// <summary>A device the account has activated, shaped for the sign-in pickers.</summary>
public sealed class DeviceChoice
{
    public DeviceChoice(Cyvofen.Windows.Licensing.DeviceSummary device)
    {
        Id = device.Id;
        // Null, empty or whitespace names all become the placeholder.
        Name = string.IsNullOrWhiteSpace(device.Name) ? "Unnamed device" : device.Name;
        Detail = PlatformLabel(device.Platform) + " · " + LastSeen(device.LastSeenAt);
    }

    public string Id { get; }
    public string Name { get; }
    public string Detail { get; }

    /// <summary>
    /// Platform strings without a mapping pass through unchanged.
    /// </summary>
    private static string? PlatformLabel(string? p) => p switch
    {
        "android-tv" => "Android TV",
        "fire-tv" => "Fire TV",
        "android-phone" => "Android phone",
        "android-tablet" => "Android tablet",
        "windows" => "Windows",
        "macos" => "Mac",
        "linux" => "Linux",
        "" => "Device",
        var other => other,
    };

    private static string LastSeen(string? iso)
    {
        // A null or unparsable value reads "never seen"; a timestamp without an offset is taken as
        // UTC.
        if (!DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var when)) return "never seen";
        var age = DateTimeOffset.UtcNow - when;
        // 45 minutes gives "last seen 45 min ago" and 90 minutes gives "last seen 1 h ago". A
        // future timestamp, with a negative age, falls into "active just now".
        return age switch
        {
            { } a when a < TimeSpan.FromMinutes(2) => "active just now",
            { } a when a < TimeSpan.FromHours(1) => $"last seen {(int)a.TotalMinutes} min ago",
            { } a when a < TimeSpan.FromDays(1) => $"last seen {(int)a.TotalHours} h ago",
            _ => $"last seen {when.ToLocalTime():d MMM yyyy}",
        };
    }
}

/// <summary>A selectable subscription plan on the buying page.</summary>
public sealed record PlanOption(string Key, string Name, string Price, string Period, string? Badge)
{
    /// <summary>
    /// True for any non-null badge, including an empty string.
    /// </summary>
    public bool HasBadge => Badge is not null;
}
