/*
 * Drives a TV guide page. It builds a 24-hour timeline, loads live channels page by page from the
 * database with their programmes for that window, and turns each channel into a row of positioned
 * programme blocks. Changing the query, day or category starts RefreshAsync, and a shared version
 * counter means only the latest load applies its results. Paging, per-channel short guide fetches
 * and the provider refresh check that counter and the active playlist again before touching the
 * collections. A separate detail pane for one programme is opened by ShowProgramme and cleared by
 * CloseProgramme.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows.Input;
using Cyvofen.Windows.Data;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.Services;

namespace Cyvofen.Windows.ViewModels;

public sealed class GuideViewModel : ObservableObject, MainWindowViewModel.IPageViewModel
{
    /// <summary>
    /// Sets the grid scale: 1440 minutes at 4.5 pixels gives a timeline 6480 pixels wide.
    /// </summary>
    public const double PixelsPerMinute = 4.5;
    public const int PageSize = 24;
    /// <summary>
    /// Once this many channels are loaded, LoadMoreAsync stops fetching pages.
    /// </summary>
    public const int MaxChannels = 240;

    private readonly CyvofenDatabase _database;
    private readonly PlaylistService _playlists;
    private readonly MainWindowViewModel _shell;
    /// <summary>
    /// An entry with an empty ProviderId, so choosing it sends no category filter and leaves
    /// IsFiltered false.
    /// </summary>
    private static readonly CategoryRecord AllChannels = new(CatalogueKind.Live, "", "All channels", 0, -1, null);
    private Programme? _selectedProgramme;
    private GuideChannel? _selectedChannel;
    private int _dayOffset;
    /// <summary>
    /// Bumped on every full refresh but not on appended pages, so the view can tell a reload from a
    /// longer list.
    /// </summary>
    private int _resetToken;
    /// <summary>
    /// Every RefreshAsync call increments this. Async work compares its captured copy against it
    /// and drops its results if a newer refresh has started.
    /// </summary>
    private int _version;
    private string _query = "";
    private CategoryRecord? _selectedCategory;
    /// <summary>
    /// Starts at -1 so the first refresh always loads categories, including when the active
    /// playlist id is null.
    /// </summary>
    private long? _categoriesPlaylist = -1;
    private bool _loading;
    /// <summary>
    /// Set once a provider download has been forced, so ActivateAsync never forces another one.
    /// </summary>
    private bool _providerRefreshAttempted;
    private bool _providerRefreshing;
    private string? _guideError;
    private DateTimeOffset _timelineStart = DateTimeOffset.UtcNow;
    private bool _loadingMore;
    private bool _hasMore = true;
    public ObservableCollection<GuideDayChip> DayChips { get; } = new();
    public ObservableCollection<GuideChannelTile> Tiles { get; } = new();

    public ObservableCollection<CategoryRecord> Categories { get; } = new();
    public ObservableCollection<GuideChannel> Channels { get; } = new();
    public ObservableCollection<GuideRow> Rows { get; } = new();

    public GuideViewModel(CyvofenDatabase database, PlaylistService playlists, ArtworkCache artwork, MainWindowViewModel shell)
    {
        _database = database;
        _playlists = playlists;
        _shell = shell;
        PreviousChannelsCommand = new AsyncRelayCommand(_ => RefreshAsync(false));
        NextChannelsCommand = new AsyncRelayCommand(_ => LoadMoreAsync());
        CloseProgrammeCommand = new RelayCommand(_ => CloseProgramme());
        NowCommand = new RelayCommand(_ =>
        {
            // From another day this switches back to today, which triggers a refresh. When already
            // on today, the view is asked to scroll to the current time.
            if (DayOffset != 0) DayOffset = 0;
            else JumpToNowRequested?.Invoke(this, EventArgs.Empty);
        });
        // Seven chips for offsets 0 to 6, the same range that PreviousDayCommand and
        // NextDayCommand allow.
        for (var i = 0; i < 7; i++) DayChips.Add(new GuideDayChip(this, i));
        // Plays the channel of the selected programme through PlayCommand, not the programme
        // itself.
        WatchProgrammeCommand = new RelayCommand(_ => PlayCommand?.Execute(_selectedChannel));
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync(forceProvider: true));
        PreviousDayCommand = new RelayCommand(_ => { if (DayOffset > 0) DayOffset--; });
        NextDayCommand = new RelayCommand(_ => { if (DayOffset < 6) DayOffset++; });
        PlayCommand = new RelayCommand(parameter =>
        {
            // Without a GuideChannel parameter or an active playlist, nothing is played.
            if (parameter is not GuideChannel channel || _shell.ActivePlaylistId is not { } playlist) return;
            var item = new ContentItem
            {
                ProviderId = channel.ProviderId,
                Kind = CatalogueKind.Live,
                Title = channel.Name,
                ArtworkUrl = channel.ArtworkUrl,
                EpgChannelId = channel.EpgChannelId,
                ContainerExtension = channel.ContainerExtension
            };
            // Wraps the guide channel in a live ContentItem, so it opens through the same playlist
            // target path as catalogue items.
            _shell.OpenTarget(_playlists.Target(playlist, item), item);
        });
    }

    public event EventHandler? JumpToNowRequested;
    public Programme? SelectedProgramme => _selectedProgramme;
    public bool HasProgramme => _selectedProgramme is not null;
    public string ProgrammeTitle => _selectedProgramme?.Title ?? "";
    public string ProgrammeChannel => _selectedChannel?.Name ?? "";
    public string? ProgrammeChannelArt => _selectedChannel?.ArtworkUrl;
    public string ProgrammeDescription => string.IsNullOrWhiteSpace(_selectedProgramme?.Description) ? "No description supplied for this programme." : _selectedProgramme!.Description;
    public string ProgrammeTime => _selectedProgramme is null ? "" : TimeFormat.DayAndTime(_selectedProgramme.Start) + " – " + TimeFormat.Short(_selectedProgramme.End);
    public string ProgrammeDuration => _selectedProgramme is null ? "" : TimeFormat.Duration(_selectedProgramme.End - _selectedProgramme.Start);
    public bool IsProgrammeLive => _selectedProgramme is not null && _selectedProgramme.Start <= DateTimeOffset.UtcNow && _selectedProgramme.End > DateTimeOffset.UtcNow;
    public bool IsProgrammeUpcoming => _selectedProgramme is not null && _selectedProgramme.Start > DateTimeOffset.UtcNow;
    public double ProgrammeProgressPercent => _selectedProgramme is null ? 0 : _selectedProgramme.Progress * 100;
    /// <summary>
    /// For a live programme this shows the time remaining. For an upcoming one it uses the relative
    /// start time with " ago" removed, and anything else counts as already aired.
    /// </summary>
    public string ProgrammeStatus => _selectedProgramme is null ? "" : IsProgrammeLive ? TimeFormat.Remaining(_selectedProgramme.End) : IsProgrammeUpcoming ? "Starts " + TimeFormat.Relative(_selectedProgramme.Start).Replace(" ago", "") : "Already aired";
    public ICommand CloseProgrammeCommand { get; }
    public ICommand WatchProgrammeCommand { get; }
    public ICommand NowCommand { get; }

    public int ResetToken => _resetToken;

    public void ShowProgramme(GuideChannel channel, Programme programme)
    {
        _selectedChannel = channel;
        _selectedProgramme = programme;
        RaiseProgramme();
    }

    private void CloseProgramme()
    {
        _selectedProgramme = null;
        RaiseProgramme();
    }

    private void RaiseProgramme()
    {
        // Every detail property is computed from the two selected fields, so each must be raised
        // by hand whenever either field changes.
        foreach (var name in new[] { nameof(HasProgramme), nameof(SelectedProgramme), nameof(ProgrammeTitle), nameof(ProgrammeChannel), nameof(ProgrammeChannelArt), nameof(ProgrammeDescription), nameof(ProgrammeTime), nameof(ProgrammeDuration), nameof(IsProgrammeLive), nameof(IsProgrammeUpcoming), nameof(ProgrammeProgressPercent), nameof(ProgrammeStatus) }) Raise(name);
    }

    public ICommand PreviousChannelsCommand { get; }
    public ICommand NextChannelsCommand { get; }

    /// <summary>
    /// Typing starts a debounced refresh that is not awaited. A quick run of keystrokes ends up
    /// running only the last query.
    /// </summary>
    public string Query { get => _query; set { if (SetProperty(ref _query, value)) RefreshAsync(false, true); } }
    public int DayOffset
    {
        get => _dayOffset;
        set
        {
            if (SetProperty(ref _dayOffset, value))
            {
                // Chips are told to re-read their state so the highlighted day follows DayOffset.
                foreach (var c in DayChips) c.Notify();
                RefreshAsync();
            }
        }
    }

    /// <summary>
    /// Setting the category to null changes the field but does not refresh.
    /// </summary>
    public CategoryRecord? SelectedCategory { get => _selectedCategory; set { if (SetProperty(ref _selectedCategory, value) && value is not null) RefreshAsync(); } }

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
    /// Filtered means a non-blank query or a category with a non-empty provider id, so AllChannels
    /// does not count.
    /// </summary>
    public bool IsFiltered => !string.IsNullOrWhiteSpace(Query) || SelectedCategory?.ProviderId?.Length > 0;
    public string EmptyTitle => IsFiltered ? "No channels match your filters" : "No guide data yet";
    public string EmptyText => IsFiltered ? "Try a different search or pick another category." : "Cyvofen could not find any programme schedule for this playlist. Refresh the guide to download it from your provider.";
    public DateTimeOffset VisibleDay => DateTimeOffset.Now.Date.AddDays(DayOffset);
    public string DayTitle => DayOffset == 0 ? "Today" : DayOffset == 1 ? "Tomorrow" : VisibleDay.ToString("ddd dd MMM");
    /// <summary>
    /// The provider-refresh note comes first, then any error, then the empty message or the range
    /// of channels.
    /// </summary>
    public string StatusText => _providerRefreshing ? MoreText + " · refreshing provider guide…" : _guideError ?? (Channels.Count == 0 ? "No channels found for this selection" : MoreText);
    public bool HasChannels => Channels.Count > 0;
    public bool HasNoChannels => !IsLoading && Channels.Count == 0;
    public string MoreText => Channels.Count == 0 ? "" : (!_hasMore || Channels.Count >= MaxChannels) ? $"Channels 1–{Channels.Count}" : $"Channels 1–{Channels.Count} · scroll for more";
    public ICommand RefreshCommand { get; }
    public ICommand PreviousDayCommand { get; }
    public ICommand NextDayCommand { get; }
    public ICommand PlayCommand { get; }

    public async Task ActivateAsync()
    {
        // A provider download is forced on activation only if none was tried before and the
        // playlist either has no guide programmes or the database reports it needs a complete
        // refresh.
        var needsProvider = !_providerRefreshAttempted && (_database.GuideProgrammeCount(_shell.ActivePlaylistId) == 0 || _database.RequiresCompleteGuideRefresh(_shell.ActivePlaylistId));
        await RefreshAsync(needsProvider);
    }

    public Task RefreshAsync(bool forceProvider = false) => RefreshAsync(forceProvider, false);

    private async Task RefreshAsync(bool forceProvider, bool debounce)
    {
        // Example: typing gives versions 5 and 6 within 250 ms. Version 5 wakes, sees that
        // _version is 6, and returns without loading.
        var version = ++_version;
        if (debounce) await Task.Delay(250);
        if (version != _version) return;
        IsLoading = true;
        try
        {
            _guideError = null;
            if (forceProvider) _providerRefreshAttempted = true;
            var playlistId = _shell.ActivePlaylistId;
            // For today the window starts two hours before the current half hour, so at 14:47 the
            // start is 12:30. Other days start at local midnight.
            var day = DayOffset == 0
                ? DateTimeOffset.Now.Date.AddHours(DateTimeOffset.Now.Hour).AddMinutes(DateTimeOffset.Now.Minute - DateTimeOffset.Now.Minute % 30).AddHours(-2)
                : DateTimeOffset.Now.Date.AddDays(DayOffset);
            var utcOffset = TimeZoneInfo.Local.GetUtcOffset(day);
            // The local start time is converted to UTC using the zone offset in force on that day,
            // so the database query and block positions share one reference.
            var timelineStart = new DateTimeOffset(day, utcOffset).ToUniversalTime();
            var timelineEnd = timelineStart.AddHours(24);
            var categoryId = SelectedCategory?.ProviderId is { Length: > 0 } ? SelectedCategory.ProviderId : null;
            var query = Query; var offset = 0; 
            // Categories are only re-read when the playlist has changed since they were last
            // loaded.
            var categories = _categoriesPlaylist != playlistId ? await Task.Run(() => _database.GetCategories(playlistId, CatalogueKind.Live, false)) : null;
            var channels = await Task.Run(() => _database.GetGuide(playlistId, CatalogueKind.Live, categoryId, day, PageSize, offset, query, timelineStart, timelineEnd));
            // The result is dropped if a newer refresh began or the active playlist changed while
            // the queries ran.
            if (version != _version || playlistId != _shell.ActivePlaylistId) return;
            if (categories is not null)
            {
                _categoriesPlaylist = playlistId;
                Categories.Clear();
                Categories.Add(AllChannels);
                foreach (var c in categories) Categories.Add(c);
                // The field is set directly so that falling back to AllChannels does not go
                // through the setter and start another refresh.
                if (_selectedCategory is null || !Categories.Contains(_selectedCategory)) { _selectedCategory = AllChannels; Raise(nameof(SelectedCategory)); }
            }
            _timelineStart = timelineStart;
            // A short page means the database has no further channels for this filter.
            _hasMore = channels.Count >= PageSize;
            Channels.Clear(); Tiles.Clear();
            foreach (var c in channels) { Channels.Add(c); Tiles.Add(new GuideChannelTile(c, Tiles.Count + 1)); }
            _resetToken++;
            RebuildRows(); Raise(nameof(ResetToken)); RaiseGuideState();
            // Short guide data is fetched in the background. The version passed in lets that work
            // stop once this load is superseded.
            _ = AttachShortEpgAsync(channels, playlistId, version, timelineStart, timelineEnd);
            // The provider download runs in the background after local data is shown, and it
            // reloads the guide when finished.
            if (forceProvider && playlistId is { } refreshedPlaylist) _ = RefreshProviderInBackground(refreshedPlaylist);
        }
        catch (Exception ex) { if (version == _version) _guideError = "Guide unavailable: " + ex.GetBaseException().Message; }
        finally
        {
            // Only the newest call clears the loading flag, so an older call finishing late cannot
            // hide the spinner of a newer one.
            if (version == _version) { IsLoading = false; RaiseGuideState(); }
        }
    }

    public async Task LoadMoreAsync()
    {
        if (_loadingMore || IsLoading || !_hasMore || Channels.Count >= MaxChannels) return;
        // The version is captured without being incremented, so a full refresh that starts
        // meanwhile causes this page to be discarded.
        _loadingMore = true; var version = _version;
        try
        {
            var playlistId = _shell.ActivePlaylistId;
            var day = DateTimeOffset.Now.Date.AddDays(DayOffset);
            // Reuses the window from the last full refresh so that appended rows line up with rows
            // already on screen.
            var timelineStart = TimelineStart;
            var timelineEnd = timelineStart.AddHours(24);
            var categoryId = SelectedCategory?.ProviderId is { Length: > 0 } ? SelectedCategory.ProviderId : null;
            // The next page starts after the channels already loaded, for example at offset 24
            // after one page.
            var query = Query; var offset = Channels.Count;
            var channels = await Task.Run(() => _database.GetGuide(playlistId, CatalogueKind.Live, categoryId, day, PageSize, offset, query, timelineStart, timelineEnd));
            if (version != _version || playlistId != _shell.ActivePlaylistId) return;
            _hasMore = channels.Count >= PageSize;
            foreach (var c in channels) { Channels.Add(c); Tiles.Add(new GuideChannelTile(c, Tiles.Count + 1)); }
            RebuildRows(); RaiseGuideState();
                _ = AttachShortEpgAsync(channels, playlistId, version, timelineStart, timelineEnd);
        }
        catch (Exception ex) { if (version == _version) { _guideError = "Guide unavailable: " + ex.GetBaseException().Message; RaiseGuideState(); } }
        finally { _loadingMore = false; }
    }

    public DateTimeOffset TimelineStart => _timelineStart;
    /// <summary>
    /// 48 labels, one every 30 minutes, cover the full 24 hours from TimelineStart.
    /// </summary>
    public IReadOnlyList<string> TimeLabels => Enumerable.Range(0, 48).Select(i => TimeFormat.Short(TimelineStart.AddMinutes(i * 30))).ToList();
    public bool IsCurrentDay => DayOffset == 0;
    public double TimelineStartUnix => TimelineStart.ToUnixTimeSeconds();
    public double TimelineWidth => 1440 * PixelsPerMinute;
    /// <summary>
    /// Returns -1 on other days to hide the now marker. Example: 2 h 15 min after the start gives
    /// 135 × 4.5 = 607.5, clamped to 0–6480.
    /// </summary>
    public double CurrentTimeLeft => DayOffset != 0 ? -1 : Math.Clamp((DateTimeOffset.UtcNow.ToUnixTimeSeconds() - TimelineStartUnix) / 60.0 * PixelsPerMinute, 0, TimelineWidth);

    private async Task AttachShortEpgAsync(List<GuideChannel> channels, long? playlistId, int version, DateTimeOffset timelineStart, DateTimeOffset timelineEnd)
    {
        // Only today's grid is topped up, and only for channels that came back from the database
        // with no programmes.
        if (DayOffset != 0 || playlistId is not { } playlist) return;
        var candidates = channels.Where(channel => channel.Programmes.Count == 0).ToList();
        // Channels are fetched in concurrent batches of four, with checks between batches so the
        // loop stops early when superseded.
        for (var offset = 0; offset < candidates.Count; offset += 4)
        {
            if (version != _version || playlist != _shell.ActivePlaylistId) return;
            var results = await Task.WhenAll(candidates.Skip(offset).Take(4).ToList().Select(async channel =>
            {
                // A failed fetch becomes an empty list, so one channel failing does not fail the
                // rest of its batch.
                try { return (channel, programmes: await _playlists.FetchShortEpgAsync(playlist, channel.ProviderId, channel.EpgChannelId)); }
                catch { return (channel, programmes: new List<Programme>()); }
            }));
            if (version != _version || playlist != _shell.ActivePlaylistId) return;
            foreach (var (channel, programmes) in results)
                channel.Programmes = programmes.Where(programme => programme.End > timelineStart && programme.Start < timelineEnd).ToList();
            // Rows are rebuilt after each batch, so the grid fills in as results arrive.
            RebuildRows(); RaiseGuideState();
        }
    }

    private async Task RefreshProviderInBackground(long playlist)
    {
        // Only one provider refresh runs at a time, and further requests are ignored until it
        // ends.
        if (_providerRefreshing) return;
        _providerRefreshing = true; RaiseGuideState();
        // The reload after downloading does not force the provider, so it cannot start another
        // download.
        try { await _playlists.RefreshGuideAsync(playlist); await RefreshAsync(); }
        catch (Exception ex) { _guideError = "Provider guide refresh failed: " + ex.GetBaseException().Message; }
        finally { _providerRefreshing = false; RaiseGuideState(); }
    }

    private void RaiseGuideState()
    {
        foreach (var name in new[] { nameof(StatusText), nameof(DayTitle), nameof(Rows), nameof(CurrentTimeLeft), nameof(TimeLabels), nameof(IsCurrentDay), nameof(HasChannels), nameof(HasNoChannels), nameof(IsFirstLoading), nameof(IsFiltered), nameof(EmptyTitle), nameof(EmptyText), nameof(MoreText) }) Raise(name);
    }

    private void RebuildRows()
    {
        var rows = new List<GuideRow>(Channels.Count);
        foreach (var channel in Channels)
        {
            // Keeps programmes that overlap the 86400-second window starting at TimelineStart.
            var blocks = channel.Programmes.Where(programme => programme.End.ToUnixTimeSeconds() > TimelineStartUnix && programme.Start.ToUnixTimeSeconds() < TimelineStartUnix + 86400)
                .OrderBy(programme => programme.Start)
                .Select(programme =>
                {
                    // Example: a programme starting 30 minutes before the window and lasting 60
                    // minutes gets left 0 and right 30 × 4.5 = 135. Its width is 135 − 0 − 3 =
                    // 132, leaving a 3-pixel gap, with 8 pixels as the minimum.
                    var left = Math.Max(0, (programme.Start.ToUnixTimeSeconds() - TimelineStartUnix) / 60.0 * PixelsPerMinute);
                    var right = Math.Min(TimelineWidth, (programme.End.ToUnixTimeSeconds() - TimelineStartUnix) / 60.0 * PixelsPerMinute);
                    return new GuideBlock { Programme = programme, Left = left, Width = Math.Max(8, right - left - 3) };
                }).ToList();
            rows.Add(new GuideRow { Channel = channel, Blocks = blocks });
        }
        // When the list grows, existing rows are replaced in place and new ones appended instead
        // of clearing, so a grown page does not reset the list. When it shrinks, the list is
        // rebuilt from empty.
        if (rows.Count >= Rows.Count)
        {
            for (var i = 0; i < Rows.Count; i++) Rows[i] = rows[i];
            for (var i = Rows.Count; i < rows.Count; i++) Rows.Add(rows[i]);
        }
        else
        {
            Rows.Clear();
            foreach (var row in rows) Rows.Add(row);
        }
    }
}
