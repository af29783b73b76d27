/*
 * Backs a programme guide page: it loads live channels for the active playlist from the local
 * database, a page at a time, for a 24-hour window, and lays each channel's programmes out as
 * pixel-positioned blocks in Rows. A version counter sequences the work: each RefreshAsync
 * increments it, and any awaited result (first page, later page, short EPG batch) whose captured
 * version no longer matches is dropped. After a page lands, channels with no programmes get short
 * EPG fetched from the provider four at a time. A forced refresh also starts a background provider
 * guide download and then reloads locally.
 */
using Cyvofen.Linux.Data;
using Cyvofen.Linux.Models;
using Cyvofen.Linux.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Cyvofen.Linux.ViewModels;

public sealed class GuideViewModel : ObservableObject, MainWindowViewModel.IPageViewModel
{
    /// <summary>
    /// Its ProviderId has zero length, so selecting it gives a null categoryId and leaves
    /// IsFiltered false.
    /// </summary>
    private static readonly CategoryRecord AllChannels = new(CatalogueKind.Live, "", "All channels", 0, -1);
    private readonly CyvofenDatabase _database;
    private readonly PlaylistService _playlists;
    private readonly MainWindowViewModel _shell;
    private Programme? _selectedProgramme;
    private GuideChannel? _selectedChannel;
    /// <summary>
    /// Kept within 0–6 by the day commands, one value per entry in DayChips.
    /// </summary>
    private int _dayOffset;
    /// <summary>
    /// Incremented by every refresh; async continuations compare their captured copy against it to
    /// detect that they are stale.
    /// </summary>
    private int _version;
    private CategoryRecord? _selectedCategory;
    private bool _loading;
    /// <summary>
    /// Set by the first forced refresh, so ActivateAsync asks the provider for a guide at most
    /// once.
    /// </summary>
    private bool _providerRefreshAttempted;
    private bool _providerRefreshing;
    private string? _guideError;
    private string _query = "";
    /// <summary>
    /// UTC start of the 24-hour window that programme filtering and block positions are measured
    /// from; set only when a first page is applied.
    /// </summary>
    private DateTimeOffset _timelineStart = DateTimeOffset.UtcNow;
    public ObservableCollection<GuideDayChip> DayChips { get; } = new();
    public ObservableCollection<GuideChannelTile> Tiles { get; } = new();
    public ObservableCollection<CategoryRecord> Categories { get; } = new();
    public ObservableCollection<GuideChannel> Channels { get; } = new();
    // Row/timeline view-models, rebuilt from Channels, consumed by the EPG grid.
    public ObservableCollection<GuideRow> Rows { get; } = new();

    public GuideViewModel(CyvofenDatabase database, PlaylistService playlists, ArtworkCache artwork, MainWindowViewModel shell)
    {
        _database = database; _playlists = playlists; _shell = shell;
        PreviousChannelsCommand = new AsyncRelayCommand(_ => RefreshAsync(false));
        NextChannelsCommand = new AsyncRelayCommand(_ => LoadMoreAsync());
        // Seven chips, matching the 0–6 range that NextDayCommand allows.
        for (var index = 0; index < 7; index++) DayChips.Add(new GuideDayChip(this, index));
        CloseProgrammeCommand = new RelayCommand(_ => CloseProgramme());
        NowCommand = new RelayCommand(_ =>
        {
            // On another day, switching to today triggers a reload through the DayOffset setter;
            // on today, the view is asked to scroll to the current time instead.
            if (DayOffset != 0) DayOffset = 0; else JumpToNowRequested?.Invoke(this, EventArgs.Empty);
        });
        // Plays the live channel of the selected programme, not the programme itself.
        WatchProgrammeCommand = new RelayCommand(_ => PlayCommand?.Execute(_selectedChannel));
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync(true));
        PreviousDayCommand = new RelayCommand(_ => { if (DayOffset > 0) DayOffset--; });
        NextDayCommand = new RelayCommand(_ => { if (DayOffset < 6) DayOffset++; });
        PlayCommand = new RelayCommand(parameter =>
        {
            // Does nothing unless the parameter is a GuideChannel and a playlist is active.
            if (parameter is not GuideChannel channel || _shell.ActivePlaylistId is not { } playlist) return;
            var item = new ContentItem { ProviderId = channel.ProviderId, Kind = CatalogueKind.Live, Title = channel.Name, ArtworkUrl = channel.ArtworkUrl, EpgChannelId = channel.EpgChannelId, ContainerExtension = channel.ContainerExtension };
            _shell.OpenTarget(_playlists.Target(playlist, item), item);
        });
    }
    public event EventHandler? JumpToNowRequested;
    // ---- programme detail pane (tap a guide cell) ----
    public Programme? SelectedProgramme => _selectedProgramme;
    public bool HasProgramme => _selectedProgramme is not null;
    public string ProgrammeTitle => _selectedProgramme?.Title ?? "";
    public string ProgrammeChannel => _selectedChannel?.Name ?? "";
    public string? ProgrammeChannelArt => _selectedChannel?.ArtworkUrl;
    /// <summary>
    /// A null, empty or whitespace-only description falls back to fixed text.
    /// </summary>
    public string ProgrammeDescription => string.IsNullOrWhiteSpace(_selectedProgramme?.Description) ? "No description supplied for this programme." : _selectedProgramme!.Description;
    public string ProgrammeTime => _selectedProgramme is { } p ? $"{TimeFormat.DayAndTime(p.Start)} – {TimeFormat.Short(p.End)}" : "";
    public string ProgrammeDuration => _selectedProgramme is { } p ? TimeFormat.Duration(p.End - p.Start) : "";
    /// <summary>
    /// Live means start &lt;= now &lt; end; both checks read the clock separately.
    /// </summary>
    public bool IsProgrammeLive => _selectedProgramme is { } p && p.Start <= DateTimeOffset.UtcNow && p.End > DateTimeOffset.UtcNow;
    public bool IsProgrammeUpcoming => _selectedProgramme is { } p && p.Start > DateTimeOffset.UtcNow;
    public double ProgrammeProgressPercent => (_selectedProgramme?.Progress ?? 0) * 100;
    /// <summary>
    /// Upcoming times have " ago" stripped from the relative text, so "Starts" is followed by the
    /// bare interval.
    /// </summary>
    public string ProgrammeStatus => _selectedProgramme is { } p
        ? (IsProgrammeLive ? TimeFormat.Remaining(p.End) : IsProgrammeUpcoming ? $"Starts {TimeFormat.Relative(p.Start).Replace(" ago", "")}" : "Already aired")
        : "";
    public ICommand CloseProgrammeCommand { get; }
    public ICommand WatchProgrammeCommand { get; }
    public ICommand NowCommand { get; }
    // Bumped only when a genuinely new channel set lands (page one / refresh).
    public int ResetToken => _resetToken;
    /// <summary>
    /// Lets the view tell a fresh channel set (reset scroll) apart from an appended page.
    /// </summary>
    private int _resetToken;

    public void ShowProgramme(GuideChannel channel, Programme programme)
    {
        _selectedChannel = channel;
        _selectedProgramme = programme;
        RaiseProgramme();
    }

    /// <summary>
    /// Only the programme is cleared; the channel stays but is hidden because HasProgramme turns
    /// false.
    /// </summary>
    private void CloseProgramme() { _selectedProgramme = null; RaiseProgramme(); }

    private void RaiseProgramme()
    {
        // These strings must match the property names exactly or the bound fields will not update.
        foreach (var property in new[] { "HasProgramme", "SelectedProgramme", "ProgrammeTitle", "ProgrammeChannel", "ProgrammeChannelArt", "ProgrammeDescription", "ProgrammeTime", "ProgrammeDuration", "IsProgrammeLive", "IsProgrammeUpcoming", "ProgrammeProgressPercent", "ProgrammeStatus" })
            Raise(property);
    }
    // ---- channel paging: 24 at a time, 240 maximum ----
    public const double PixelsPerMinute = 4.5;
    public const int PageSize = 24;
    public const int MaxChannels = 240;
    private bool _loadingMore;
    public ICommand PreviousChannelsCommand { get; }
    public ICommand NextChannelsCommand { get; }
    public string Query
    {
        get => _query;
        // Fire-and-forget with debounce: each keystroke bumps the version, so only the last change
        // within 250 ms goes on to query.
        set { if (SetProperty(ref _query, value)) RefreshAsync(false, debounce: true); }
    }

    public int DayOffset
    {
        get => _dayOffset;
        set
        {
            if (SetProperty(ref _dayOffset, value))
            {
                // Each chip is re-notified so its selected look follows the new day before the
                // reload runs.
                foreach (var chip in DayChips) chip.Notify();
                RefreshAsync();
            }
        }
    }

    public CategoryRecord? SelectedCategory
    {
        get => _selectedCategory;
        // Null is ignored, so a list clearing its selection cannot drop the category or trigger a
        // reload.
        set { if (value is not null && SetProperty(ref _selectedCategory, value)) RefreshAsync(); }
    }
    public bool IsLoading
    {
        get => _loading;
        private set
        {
            if (SetProperty(ref _loading, value))
            {
                Raise(nameof(HasNoChannels));
                Raise(nameof(IsFirstLoading));
            }
        }
    }

    public bool IsFirstLoading => IsLoading && Channels.Count == 0;
    /// <summary>
    /// A category counts as a filter only when its ProviderId is non-empty, so AllChannels does
    /// not.
    /// </summary>
    public bool IsFiltered => !string.IsNullOrWhiteSpace(Query) || SelectedCategory?.ProviderId?.Length > 0;
    public string EmptyTitle => IsFiltered ? "No channels match your filters" : "No guide data yet";
    public string EmptyText => IsFiltered ? "Try a different search or pick another category." : "Cyvofen could not find any programme schedule for this playlist. Refresh the guide to download it from your provider.";
    /// <summary>
    /// Local midnight of the shown day, used only for the title.
    /// </summary>
    public DateTimeOffset VisibleDay => DateTimeOffset.Now.Date.AddDays(DayOffset);
    public string DayTitle => DayOffset switch { 0 => "Today", 1 => "Tomorrow", _ => VisibleDay.ToString("ddd dd MMM") };
    /// <summary>
    /// Order of precedence: provider refresh in progress, then the last error, then the empty
    /// message, then the paging text.
    /// </summary>
    public string StatusText => _providerRefreshing ? $"{MoreText} · refreshing provider guide…" : _guideError ?? (Channels.Count == 0 ? "No channels found for this selection" : MoreText);
    public bool HasChannels => Channels.Count > 0;
    public bool HasNoChannels => !IsLoading && Channels.Count == 0;
    /// <summary>
    /// With 48 channels loaded and more available this reads "Channels 1–48 · scroll for more"; at
    /// 240 the hint is dropped.
    /// </summary>
    public string MoreText => Channels.Count == 0 ? "" : _hasMore && Channels.Count < MaxChannels ? $"Channels 1–{Channels.Count} · scroll for more" : $"Channels 1–{Channels.Count}";
    public ICommand RefreshCommand { get; }
    public ICommand PreviousDayCommand { get; }
    public ICommand NextDayCommand { get; }
    public ICommand PlayCommand { get; }
    /// <summary>
    /// Forces a provider download only on first activation, and only when the database holds no
    /// programmes for the playlist or reports that a complete refresh is needed.
    /// </summary>
    public async Task ActivateAsync() => await RefreshAsync(
        !_providerRefreshAttempted && (_database.GuideProgrammeCount(_shell.ActivePlaylistId) == 0 || _database.RequiresCompleteGuideRefresh(_shell.ActivePlaylistId)));
    public Task RefreshAsync(bool forceProvider = false) => RefreshAsync(forceProvider, debounce: false);

    private async Task RefreshAsync(bool forceProvider, bool debounce)
    {
        var version = ++_version;
        // The delay runs before the version check, so a newer call made during it makes this one
        // return without querying.
        if (debounce) await Task.Delay(250);
        if (version != _version) return;
        IsLoading = true;
        try
        {
            _guideError = null;
            if (forceProvider) _providerRefreshAttempted = true;
            long? playlistId = _shell.ActivePlaylistId;
            var local = DateTimeOffset.Now;
            // For today the window starts two hours before the current half hour: at 14:47 it
            // rounds to 14:30 and starts at 12:30; other days start at local midnight.
            var midnight = DayOffset == 0
                ? local.Date.AddHours(local.Hour).AddMinutes(local.Minute - local.Minute % 30).AddHours(-2)
                : local.Date.AddDays(DayOffset);
            // Converts the local wall-clock time to UTC using the offset in force at that moment,
            // so days with a daylight-saving change get the right instant.
            var start = new DateTimeOffset(midnight, TimeZoneInfo.Local.GetUtcOffset(midnight)).ToUniversalTime();
            var end = start.AddHours(24);
            var categoryId = SelectedCategory?.ProviderId is { Length: > 0 } categoryValue ? categoryValue : null;
            var query = Query;
            // Categories come out of their own query, so skip it when the
            // playlist has not changed since the last load.
            var categories = _categoriesPlaylist != playlistId
                ? await Task.Run(() => _database.GetCategories(playlistId, CatalogueKind.Live))
                : null;
            // A refresh always restarts at offset 0; later pages come from LoadMoreAsync.
            var page = await Task.Run(() => _database.GetGuide(playlistId, CatalogueKind.Live, categoryId,
                DateTimeOffset.Now.Date.AddDays(DayOffset), pageSize: PageSize, offset: 0, search: query, from: start, to: end));
            // A newer refresh or a playlist switch during the queries discards this result before
            // anything visible changes.
            if (version != _version || playlistId != _shell.ActivePlaylistId) return;
            if (categories is not null)
            {
                _categoriesPlaylist = playlistId;
                Categories.Clear();
                Categories.Add(AllChannels);
                foreach (var c in categories) Categories.Add(c);
                // The field is set directly rather than through the setter so resetting to
                // AllChannels does not start another refresh.
                if (_selectedCategory is null || !Categories.Contains(_selectedCategory))
                {
                    _selectedCategory = AllChannels;
                    Raise(nameof(SelectedCategory));
                }
            }
            _timelineStart = start;
            // A full page means more may exist; when the total is an exact multiple of 24 the next
            // load returns nothing and clears the flag.
            _hasMore = page.Count >= PageSize;
            Channels.Clear();
            Tiles.Clear();
            // Tiles are numbered from 1 in list order.
            foreach (var c in page) { Channels.Add(c); Tiles.Add(new GuideChannelTile(c, Tiles.Count + 1)); }
            // Bumped before Rows is rebuilt and raised after, so the view sees a new channel set.
            _resetToken++;
            RebuildRows();
            Raise(nameof(ResetToken));
            RaiseGuideState();
            // Not awaited, so the first page shows before any provider requests finish.
            _ = AttachShortEpgAsync(page, playlistId, version, start, end);
            if (forceProvider && playlistId is { } refreshPlaylist)
                _ = RefreshProviderInBackground(refreshPlaylist);
        }
        catch (Exception exception) { if (version == _version) _guideError = "Guide unavailable: " + exception.GetBaseException().Message; }
        finally { if (version == _version) { IsLoading = false; RaiseGuideState(); } }
    }

    public async Task LoadMoreAsync()
    {
        // Only one page load at a time; it never overlaps a refresh, and it stops at the
        // 240-channel cap or when the last page came back short.
        if (_loadingMore || IsLoading || !_hasMore || Channels.Count >= MaxChannels) return;
        _loadingMore = true;
        // Captured without incrementing, so a refresh started meanwhile invalidates this page
        // while the page cannot cancel the refresh.
        var version = _version;
        try
        {
            var playlistId = _shell.ActivePlaylistId;
            // Reuses the current window rather than recomputing it, so appended rows line up with
            // rows already shown.
            var timelineStart = TimelineStart;
            var timelineEnd = timelineStart.AddHours(24);
            var categoryId = SelectedCategory?.ProviderId is { Length: > 0 } value ? value : null;
            var query = Query;
            // Offset equals the number of channels loaded; with 24 loaded the next query skips 24.
            var offset = Channels.Count;
            var day = DateTimeOffset.Now.Date.AddDays(DayOffset);
            var page = await Task.Run(() => _database.GetGuide(playlistId, CatalogueKind.Live, categoryId, day,
                pageSize: PageSize, offset: offset, search: query, from: timelineStart, to: timelineEnd));
            // Apply only if nothing else happened meanwhile.
            if (version != _version || playlistId != _shell.ActivePlaylistId) return;
            // The same full-page rule as a refresh decides whether more may exist.
            _hasMore = page.Count >= PageSize;
            foreach (var c in page) { Channels.Add(c); Tiles.Add(new GuideChannelTile(c, Tiles.Count + 1)); }
            RebuildRows();
            RaiseGuideState();
            _ = AttachShortEpgAsync(page, playlistId, version, timelineStart, timelineEnd);
        }
        catch (Exception exception) { if (version == _version) { _guideError = "Guide unavailable: " + exception.GetBaseException().Message; RaiseGuideState(); } }
        finally { _loadingMore = false; }
    }

    public DateTimeOffset TimelineStart => _timelineStart;

    // Half-hour time-axis labels across the 24-hour timeline, from
    // TimelineStart.
    public IReadOnlyList<string> TimeLabels => Enumerable.Range(0, 24 * 2)
        .Select(index => TimeFormat.Short(TimelineStart.AddMinutes(index * 30))).ToList();
    public bool IsCurrentDay => DayOffset == 0;
    public double TimelineStartUnix => TimelineStart.ToUnixTimeSeconds();
    /// <summary>
    /// 24 hours × 60 minutes × 4.5 pixels gives a 6480-pixel-wide timeline.
    /// </summary>
    public double TimelineWidth => 24 * 60 * PixelsPerMinute;
    /// <summary>
    /// Minus one marks that no now-line is drawn on other days; otherwise 90 minutes after the
    /// window start gives 405 pixels, clamped to the timeline width.
    /// </summary>
    public double CurrentTimeLeft => DayOffset != 0 ? -1 : Math.Clamp((DateTimeOffset.UtcNow.ToUnixTimeSeconds() - TimelineStartUnix) / 60d * PixelsPerMinute, 0, TimelineWidth);

    private bool _hasMore = true;

    /// <summary>
    /// Playlist whose categories are currently loaded; -1 forces the first fetch.
    /// </summary>
    private long? _categoriesPlaylist = -1;

    // Fetches short EPG per provider for the next page, then re-annotates tiles.
    private async Task AttachShortEpgAsync(List<GuideChannel> channels, long? playlistId, int version, DateTimeOffset timelineStart, DateTimeOffset timelineEnd)
    {
        // Short EPG is only fetched for today and only with an active playlist.
        if (DayOffset != 0 || playlistId is not { } playlist) return;
        // Channels that already have programmes from the database are not sent to the provider.
        var candidates = channels.Where(channel => channel.Programmes.Count == 0).ToList();
        // Batches of four run in parallel; each batch is awaited before the next starts.
        for (var offset = 0; offset < candidates.Count; offset += 4)
        {
            if (version != _version || playlist != _shell.ActivePlaylistId) return;
            var results = await Task.WhenAll(candidates.Skip(offset).Take(4).Select(async channel =>
            {
                // A failed fetch yields an empty list, so that channel shows no blocks and the
                // rest of the batch still applies.
                try { return (Channel: channel, Programmes: await _playlists.FetchShortEpgAsync(playlist, channel.ProviderId, channel.EpgChannelId)); }
                catch { return (Channel: channel, Programmes: new List<Programme>()); }
            }));
            // Rechecked after the await because a refresh or playlist change may have happened
            // while the batch was running.
            if (version != _version || playlist != _shell.ActivePlaylistId) return;
            // Only programmes overlapping the window are kept, using the same window as the page
            // they came from.
            foreach (var result in results)
                result.Channel.Programmes = result.Programmes
                    .Where(programme => programme.End > timelineStart && programme.Start < timelineEnd)
                    .ToList();
            // Rows is rebuilt after each batch, so programmes appear progressively.
            RebuildRows();
            RaiseGuideState();
        }
    }

    private async Task RefreshProviderInBackground(long playlist)
    {
        // Only one provider refresh runs at a time; a second request while one is running is
        // ignored.
        if (_providerRefreshing) return;
        _providerRefreshing = true;
        RaiseGuideState();
        try
        {
            await _playlists.RefreshGuideAsync(playlist);
            // Reloads without forcing the provider, so finishing does not start another download.
            await RefreshAsync();
        }
        catch (Exception exception) { _guideError = "Provider guide refresh failed: " + exception.GetBaseException().Message; }
        finally { _providerRefreshing = false; RaiseGuideState(); }
    }


    /// <summary>
    /// Raised together because most of these derive from Channels, the loading flags or the day.
    /// </summary>
    private void RaiseGuideState()
    {
        Raise(nameof(StatusText)); Raise(nameof(DayTitle));
        // Paging appends one row per channel rather than replacing the
        // collection, so anything bound to Rows has to be told.
        Raise(nameof(Rows));
        Raise(nameof(CurrentTimeLeft));
        Raise(nameof(TimeLabels));
        Raise(nameof(IsCurrentDay));
        Raise(nameof(HasChannels)); Raise(nameof(HasNoChannels));
        Raise(nameof(IsFirstLoading)); Raise(nameof(IsFiltered));
        Raise(nameof(EmptyTitle)); Raise(nameof(EmptyText));
        Raise(nameof(MoreText));
    }

    // (re)builds the row/timeline view-models the grid consumes, from the
    // current channel window + programme timeline.
    private void RebuildRows()
    {
        // Rows are built from scratch for every channel; the in-place update below decides how
        // they reach the bound collection.
        var rows = new List<GuideRow>(Channels.Count);
        foreach (var channel in Channels)
        {
            // Keeps programmes overlapping the window; TimelineWidth / PixelsPerMinute * 60 is
            // 86,400 seconds, i.e. 24 hours.
            var blocks = channel.Programmes
                .Where(p => p.End.ToUnixTimeSeconds() > TimelineStartUnix
                         && p.Start.ToUnixTimeSeconds() < TimelineStartUnix + TimelineWidth / PixelsPerMinute * 60)
                .OrderBy(p => p.Start)
                .Select(p =>
                {
                    // A programme starting 30 minutes into the window sits at 135 pixels; one that
                    // started earlier is clamped to 0.
                    var left = Math.Max(0, (p.Start.ToUnixTimeSeconds() - TimelineStartUnix) / 60 * PixelsPerMinute);
                    var right = Math.Min(TimelineWidth, (p.End.ToUnixTimeSeconds() - TimelineStartUnix) / 60 * PixelsPerMinute);
                    // Three pixels are taken off as a gap between blocks, with an 8-pixel minimum;
                    // a 30-minute programme gets 132 pixels.
                    return new GuideBlock { Programme = p, Left = left, Width = Math.Max(8, right - left - 3) };
                })
                .ToList();
            rows.Add(new GuideRow { Channel = channel, Blocks = blocks });
        }
        // When the row count does not shrink, write each row back into its
        // existing slot and append the rest rather than clearing and
        // re-adding, so the rows that already exist are updated in place.
        if (rows.Count >= Rows.Count)
        {
            // Replacing each slot through the indexer keeps the collection instance and raises
            // replace notifications rather than a reset.
            for (var i = 0; i < Rows.Count; i++) Rows[i] = rows[i];
            for (var i = Rows.Count; i < rows.Count; i++) Rows.Add(rows[i]);
        }
        else
        {
            // When there are fewer rows than before, the collection is cleared and refilled.
            Rows.Clear();
            foreach (var row in rows) Rows.Add(row);
        }
    }
}
