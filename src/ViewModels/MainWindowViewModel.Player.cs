/*
 * Drives the player overlay of the main window: transport, volume, the track, aspect and speed
 * menus, live channel zapping, episode chaining, the stream info panel and hand-off to an external
 * player. The 500 ms position timer calls TickPlayer, which reads the media engine into the
 * immutable _hud record and then raises change notifications for every property derived from it.
 * User actions also write _hud at once, so the rail and icons move before the next tick confirms
 * them. BeginPlayerSession and EndPlayerSession reset per-stream state around each open and close.
 * The zap, banner, flash and up-next DispatcherTimers are created lazily and restarted on each
 * trigger, so repeated triggers extend one timer rather than stacking.
 */
using System.Text;
using Avalonia.Media;
using Avalonia.Threading;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.Services;
using VLCState = LibVLCSharp.Shared.VLCState;

namespace Cyvofen.Windows.ViewModels;

// Player chrome logic — transport, volume, tracks, zap and info.
public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Raised by the fullscreen command and the F key. The view model does not change the window
    /// itself; a subscriber does, and then writes IsPlayerFullscreen so the icon follows.
    /// </summary>
    public event EventHandler? FullscreenToggleRequested;

    /// <summary>
    /// Each command is assigned in InitializePlayerCommands, which the constructor runs; null! only
    /// covers the gap until then. A RelayCommand's can-execute predicate is re-queried only when
    /// Refresh is called, which RefreshPlayerTracks, RaiseTransportState and RaisePlayerState do
    /// after the state it reads changes.
    /// </summary>
    public System.Windows.Input.ICommand PlayerToggleCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand PlayerSeekBackCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand PlayerSeekForwardCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand PlayerAudioCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand PlayerSubtitleCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand PlayerAspectCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand PlayerSpeedCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand PlayerInfoCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand PlayerMuteCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand PlayerFullscreenCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand PlayerExternalCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand PlayerPreviousCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand PlayerNextCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand ClosePlayerCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand CloseTrackPickerCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand SelectPlayerTrackCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand RetryPlayerCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand StartOverCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand PlayerFavouriteCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand UpNextPlayNowCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand UpNextCancelCommand { get; private set; } = null!;

    /// <summary>
    /// Snapshot of engine time, length, position, seekability, state and buffer. It is
    /// PlayerHud.Empty outside a session, or while the engine is still on a different target than
    /// this session's.
    /// </summary>
    private PlayerHud _hud = PlayerHud.Empty;
    /// <summary>
    /// Index into SpeedSteps whose value is 1.0. Reordering SpeedSteps means moving this too, or
    /// the speed label and IsPlayerSpeedChanged will misreport.
    /// </summary>
    private const int NormalSpeedIndex = 2;
    private int _speedIndex = NormalSpeedIndex;
    private int _aspectIndex;
    private int _viewportWidth;
    private int _viewportHeight;
    /// <summary>
    /// Set once audio preferences have been pushed to the engine for the current stream.
    /// BeginPlayerSession and OnPlaybackStarted clear it so each new media gets them again.
    /// </summary>
    private bool _audioApplied;
    /// <summary>
    /// One-shot guard for ApplySubtitleDefault. It is cleared per session, so a user's manual
    /// subtitle choice is not overridden on later ticks.
    /// </summary>
    private bool _subtitleDefaultApplied;
    /// <summary>
    /// Stops TickPlayer from reopening the up-next card on every tick while the state stays Ended.
    /// </summary>
    private bool _upNextHandled;
    /// <summary>
    /// Counts ticks while the info panel is open, so RefreshInfo runs on every second tick, about
    /// once a second at the 500 ms interval.
    /// </summary>
    private int _infoTick;
    private DispatcherTimer? _bannerTimer;
    private DispatcherTimer? _zapTimer;
    private DispatcherTimer? _upNextTimer;
    /// <summary>
    /// The channel the banner describes. During a pending zap this is the target being stepped to,
    /// not yet the playing _playerSource.
    /// </summary>
    private ContentItem? _bannerItem;
    private bool _bannerVisible;

    private void InitializePlayerCommands()
    {
        // Seek buttons use the same clamped step as the arrow keys, so buttons, keys and the flash
        // text agree.
        PlayerToggleCommand = new RelayCommand(_ => TogglePlayback());
        PlayerSeekBackCommand = new RelayCommand(_ => SeekBy(-StepSeconds));
        PlayerSeekForwardCommand = new RelayCommand(_ => SeekBy(StepSeconds));
        // The audio and subtitle buttons are disabled without tracks. The A and S keys still reach
        // OpenMenu, which then flashes a "none available" message instead.
        PlayerAudioCommand = new RelayCommand(_ => OpenMenu(PlayerMenuKind.Audio),
            _ => HasAudioTracks);
        PlayerSubtitleCommand = new RelayCommand(_ => OpenMenu(PlayerMenuKind.Subtitles),
            _ => HasSubtitleTracks);
        PlayerAspectCommand = new RelayCommand(_ => OpenMenu(PlayerMenuKind.Aspect));
        // Rate changes are offered only on seekable media, so the speed button is greyed on live
        // streams and while the length is still unknown.
        PlayerSpeedCommand = new RelayCommand(_ => OpenMenu(PlayerMenuKind.Speed),
            _ => IsPlayerSeekable);
        PlayerInfoCommand = new RelayCommand(_ => ToggleInfo());
        PlayerMuteCommand = new RelayCommand(_ => ToggleMute());
        PlayerFullscreenCommand = new RelayCommand(_ => FullscreenToggleRequested?.Invoke(this, EventArgs.Empty));
        PlayerExternalCommand = new RelayCommand(_ => OpenExternal(), _ => CanOpenExternal);
        // Previous only steps channels. Next goes through PlayNext, which zaps on a live queue or
        // otherwise chains to the following episode.
        PlayerPreviousCommand = new RelayCommand(_ => Zap(-1), _ => CanZap);
        PlayerNextCommand = new RelayCommand(_ => PlayNext(), _ => CanPlayNext);
        CloseTrackPickerCommand = new RelayCommand(_ => CloseMenu());
        SelectPlayerTrackCommand = new RelayCommand(parameter =>
        {
            // The option must be one of the currently published items. A click on an item from a
            // list that has since been replaced is ignored instead of applying a track id from
            // another stream.
            if (_player is null || parameter is not PlayerTrackOption option ||
                !PlayerTrackOptions.Contains(option)) return;
            ApplyMenuSelection(option);
        });
        RetryPlayerCommand = new RelayCommand(_ =>
        {
            // Retry needs a current target. Episodes reopen through OpenEpisode so the episode
            // queue and series title are restored, since OpenTarget clears them.
            if (_playbackTarget is not { } target) return;
            if (CurrentEpisode is { } episode)
                OpenEpisode(episode, EpisodeQueue, CurrentSeriesTitle);
            else
                OpenTarget(target, _playerSource, queue: PlaybackQueue);
        });
        StartOverCommand = new RelayCommand(_ =>
        {
            // _resumeSeconds is zeroed first. Otherwise TickPlayer would seek back to the saved
            // point, and SavePlayerProgress, which skips while a resume is pending, would stay
            // silent.
            _resumeSeconds = 0;
            if (_player is not null) _player.Player.Time = 0;
        });
        PlayerFavouriteCommand = new RelayCommand(_ =>
        {
            // Favourites need a playlist-backed session, so local targets (null _playbackPlaylist)
            // are skipped. The flag is flipped on the in-memory item, persisted, then the label is
            // re-raised.
            if (_playbackPlaylist is not { } playlist || _playerSource is null) return;
            _playerSource.IsFavourite = !_playerSource.IsFavourite;
            _database.SetFavourite(playlist, _playerSource.Kind, _playerSource.ProviderId, _playerSource.IsFavourite);
            Raise(nameof(PlayerFavouriteLabel));
        });
        UpNextPlayNowCommand = new RelayCommand(_ => PlayNext());
        UpNextCancelCommand = new RelayCommand(_ => CancelUpNext());
    }

    /// <summary>
    /// The user setting is clamped so a bad value cannot produce a zero or huge jump. For example,
    /// 3 becomes 5 and 300 becomes 120.
    /// </summary>
    private static int StepSeconds => Math.Clamp(AppSettings.Current.SeekStepSeconds, 5, 120);

    private bool _playerPointerOverControls;
    /// <summary>
    /// The channel banner only shows while the controls are hidden, so toggling the controls must
    /// re-raise PlayerBannerShown.
    /// </summary>
    public bool PlayerControlsVisible
    {
        get => _playerControlsVisible;
        // SetProperty returns true only on a real change, so the banner is re-evaluated only when
        // visibility actually flips.
        set { if (SetProperty(ref _playerControlsVisible, value)) Raise(nameof(PlayerBannerShown)); }
    }
    public bool PlayerPointerOverControls
    {
        get => _playerPointerOverControls;
        set => SetProperty(ref _playerPointerOverControls, value);
    }
    private bool _isFullscreen;
    public bool IsPlayerFullscreen
    {
        get => _isFullscreen;
        set { if (SetProperty(ref _isFullscreen, value)) Raise(nameof(PlayerFullscreenIcon)); }
    }
    public Geometry PlayerFullscreenIcon => _isFullscreen ? FullscreenExitGeometry : FullscreenGeometry;

    private string _playerTitle = "";
    public string PlayerTitle
    {
        get => _playerTitle;
        private set => SetProperty(ref _playerTitle, value);
    }

    /// <summary>
    /// For an episode the line reads like "S01 E03 · Title" with two-digit numbers. Otherwise it
    /// falls back to the source item's subtitle, then the engine target's, then empty.
    /// </summary>
    public string PlayerSubtitle
    {
        get
        {
            if (CurrentEpisode is { } ep)
                return $"S{ep.SeasonNumber:00} E{ep.EpisodeNumber:00} · {ep.Title}";
            return _playerSource?.Subtitle ?? _player?.CurrentTarget?.Subtitle ?? "";
        }
    }
    public bool HasPlayerSubtitle => !string.IsNullOrWhiteSpace(PlayerSubtitle);

    /// <summary>
    /// A startup error set by StartPlaybackAsync or ClosePlayer takes precedence over any failure
    /// the engine reports.
    /// </summary>
    public string PlayerError => _playerStartupError ?? _player?.Failure ?? "";
    public bool HasPlayerError => !string.IsNullOrWhiteSpace(PlayerError);
    public string PlayerRecoveryStatus => _player?.RecoveryStatus ?? "";
    public string PlayerFavouriteLabel => _playerSource?.IsFavourite == true ? "★ Favourite" : "☆ Favourite";
    public string? PlayerArtworkUrl => _playerSource?.ArtworkUrl;
    /// <summary>
    /// The kind comes from this session's target first. The engine's target and the source item are
    /// fallbacks for when no target is set.
    /// </summary>
    private CatalogueKind? PlayerKind => _playbackTarget?.Kind ?? _player?.CurrentTarget?.Kind ?? _playerSource?.Kind;
    public bool IsLivePlayer => PlayerKind == CatalogueKind.Live;
    /// <summary>
    /// Requires a visible player and a known kind, so a hidden or empty player is neither live nor
    /// VOD.
    /// </summary>
    public bool IsVodPlayer => IsPlayerVisible && PlayerKind is not null && !IsLivePlayer;
    public bool IsPlayerSeekable => _hud.Seekable;
    public bool IsPlayerPaused => _hud.State == VLCState.Paused;
    public bool IsPlayerEnded => _hud.State == VLCState.Ended;
    /// <summary>
    /// Every state except these four counts as running, including Opening and Buffering. The toggle
    /// therefore offers Pause while a stream is still connecting.
    /// </summary>
    public bool PlayerShowsPause => _hud.State is not
        (VLCState.Paused or VLCState.Stopped or VLCState.Ended or VLCState.Error);
    public Geometry PlayerToggleIcon => PlayerShowsPause ? PauseIcon : PlayIcon;
    public string PlayerToggleLabel => PlayerShowsPause ? "Pause" : "Play";
    public Geometry PlayerSeekBackIcon => SeekBackIcon;
    public Geometry PlayerSeekForwardIcon => SeekForwardIcon;

    // Seek step, clamped to 5–120 s. Arrow keys, the modal row and the flash must agree.
    public string PlayerSeekStepText => StepSeconds.ToString();
    public string PlayerSeekBackTip => $"Back {StepSeconds} seconds   ←";
    public string PlayerSeekForwardTip => $"Forward {StepSeconds} seconds   →";

    // One place that decides whether the chrome owns the whole screen. Anything
    // that can occlude the controls — a modal, a panel, a pause, the cursor
    // resting on a control — must appear here or it will strand the user
    // behind a hidden chrome.
    public bool PlayerHoldsControls =>
        HasPlayerError || IsPlayerTrackPickerOpen || IsUpNextVisible || IsPlayerPaused ||
        IsPlayerEnded || PlayerPointerOverControls;

    /// <summary>
    /// Two-way slider binding. Writes are dropped on non-seekable media; otherwise they become a
    /// real seek through SeekToFraction.
    /// </summary>
    public double PlayerPosition
    {
        get => _hud.Position;
        set
        {
            if (!IsPlayerSeekable) return;
            SeekToFraction(value);
        }
    }
    /// <summary>
    /// A negative or unknown length reads as 0 seconds, keeping the slider maximum valid.
    /// </summary>
    public double PlayerDurationSeconds => Math.Max(0, _hud.LengthMs) / 1000.0;

    public string PlayerCurrentTimeText => FormatClock(_hud.TimeMs / 1000.0);
    public string PlayerDurationText => FormatClock(_hud.LengthMs / 1000.0);
    /// <summary>
    /// Computed from _hud and clamped at zero. For example, length 9,960,000 ms and time 4,980,000
    /// ms give 4980 s, shown as "−1:23:00".
    /// </summary>
    public string PlayerRemainingText =>
        "−" + FormatClock(Math.Max(0, _hud.LengthMs - _hud.TimeMs) / 1000.0);

    /// <summary>
    /// Clamps to 0..1, writes the engine position, then updates _hud so the time labels follow at
    /// once. For example, fraction 0.25 with a length of 2,640,000 ms gives TimeMs 660,000, shown
    /// as "11:00".
    /// </summary>
    public void SeekToFraction(double fraction)
    {
        if (_player is null || !IsPlayerSeekable) return;
        fraction = Math.Clamp(fraction, 0, 1);
        if (Math.Abs(_player.Player.Position - fraction) < 0.0005) return;  // no feedback loop
        _player.Player.Position = (float)fraction;
        // TimeMs is derived from the fraction, not read back, because the engine may not report
        // the new time until a later tick.
        _hud = _hud with { Position = fraction, TimeMs = (long)(fraction * _hud.LengthMs) };
        Raise(nameof(PlayerPosition));
        Raise(nameof(PlayerCurrentTimeText));
        Raise(nameof(PlayerRemainingText));
    }

    /// <summary>
    /// NaN, infinity and negatives become 0:00. Under an hour the format is m:ss with unpadded
    /// minutes, so 65 s gives "1:05". From one hour the format is h:mm:ss, so 3725 s gives
    /// "1:02:05".
    /// </summary>
    public static string FormatClock(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0) seconds = 0;
        var span = TimeSpan.FromSeconds(seconds);
        return span.TotalHours >= 1
            ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
            : $"{span.Minutes}:{span.Seconds:00}";
    }

    // The broadcast status line — start–end, no date.
    public string PlayerNowText => _playerSource?.Now is { } now
        ? Services.TimeFormat.Range(now.Start, now.End) + "  " + now.Title
        : "Programme information unavailable";

    /// <summary>
    /// Same format as PlayerNowText but for the following programme, with its own fallback text.
    /// </summary>
    public string PlayerNextText => _playerSource?.Next is { } next
        ? Services.TimeFormat.Range(next.Start, next.End) + "  " + next.Title
        : "Next programme unavailable";

    // The parts the panel composes on its own.
    public string PlayerNowTitle => _playerSource?.Now?.Title ?? "Programme information unavailable";

    /// <summary>
    /// Empty when no current programme, so the panel can hide the range.
    /// </summary>
    public string PlayerNowRange => _playerSource?.Now is { } now
        ? Services.TimeFormat.Range(now.Start, now.End) : "";

    /// <summary>
    /// Shown only while the programme's end is still in the future, so an expired entry does not
    /// show a negative or zero remaining time.
    /// </summary>
    public string PlayerNowRemaining => _playerSource?.Now is { End: var end } && end > DateTimeOffset.UtcNow
        ? Services.TimeFormat.Remaining(end) : "";

    public string PlayerNextTitle => _playerSource?.Next?.Title ?? "";

    public string PlayerNextTime => _playerSource?.Next is { } next
        ? Services.TimeFormat.Short(next.Start) : "";

    public bool HasPlayerNow => _playerSource?.Now is not null;
    public bool HasPlayerNext => _playerSource?.Next is not null;
    public double PlayerNowProgress => _playerSource?.Now?.Progress ?? 0;

    private string _clockText = "";
    public string PlayerClockText
    {
        get => _clockText;
        private set => SetProperty(ref _clockText, value);
    }

    /// <summary>
    /// Filled once per session by TickPlayer from the engine's video size. BeginPlayerSession
    /// clears the field so the next stream measures again.
    /// </summary>
    private string _resolutionBadge = "";
    public string PlayerResolutionBadge
    {
        get => _resolutionBadge;
        private set { if (SetProperty(ref _resolutionBadge, value)) Raise(nameof(HasPlayerResolution)); }
    }
    public bool HasPlayerResolution => _resolutionBadge.Length > 0;

    /// <summary>
    /// Takes the target's extension, else the source item's. It trims it, drops a leading dot and
    /// upper-cases it, so ".mkv" gives "MKV". "M3U8" is shown as "HLS". Values longer than five
    /// characters give no badge at all.
    /// </summary>
    public string PlayerContainerBadge
    {
        get
        {
            var extension = (_playbackTarget?.Extension ?? _playerSource?.ContainerExtension)?.Trim().TrimStart('.').ToUpperInvariant();
            return extension switch
            {
                null or "" => "",
                "M3U8" => "HLS",
                var value when value.Length <= 5 => value,
                _ => ""
            };
        }
    }
    public bool HasPlayerContainer => PlayerContainerBadge.Length > 0;

    /// <summary>
    /// Live streams read "LIVE". On-demand streams use the container badge, or "STREAM" when there
    /// is none.
    /// </summary>
    public string PlayerStreamBadge => IsLivePlayer ? "LIVE" : PlayerContainerBadge is { Length: > 0 } value ? value : "STREAM";

    /// <summary>
    /// True while the engine reports a recovery status but no hard error, which switches the busy
    /// text to the reconnect wording.
    /// </summary>
    private bool Recovering => !HasPlayerError && !string.IsNullOrEmpty(PlayerRecoveryStatus);

    // Two stages read differently. "Connecting" is the chrome's natural state
    // the instant a channel opens and is not a fault, so it must not surface
    // the recovery banner. The banner is reserved for the engine admitting it
    // cannot play.
    public bool IsPlayerConnecting =>
        IsPlayerVisible && !HasPlayerError &&
        _hud.State is
            VLCState.NothingSpecial or
            VLCState.Opening or
            VLCState.Stopped;

    /// <summary>
    /// A Playing state with a buffer below 100% also counts as buffering, so a stall that does not
    /// change the state still shows the spinner.
    /// </summary>
    public bool IsPlayerBuffering =>
        IsPlayerVisible && !HasPlayerError && (
            _hud.State == VLCState.Buffering ||
            (_hud.State == VLCState.Playing && _hud.BufferPercent < 100));

    /// <summary>
    /// The single flag the overlay binds to for the spinner. An error suppresses it so the error
    /// panel is not covered.
    /// </summary>
    public bool IsPlayerBusy =>
        IsPlayerVisible && !HasPlayerError && (IsPlayerConnecting || IsPlayerBuffering || Recovering);

    /// <summary>
    /// Recovery wins over buffering, which wins over connecting. A buffer of 42 shows "Buffering
    /// 42%", while 0 or 100 show the plain "Buffering…".
    /// </summary>
    public string PlayerBusyText => Recovering
        ? "Reconnecting…"
        : IsPlayerBuffering
            ? _hud.BufferPercent is > 0 and < 100 ? $"Buffering {_hud.BufferPercent}%" : "Buffering…"
            : "Connecting…";

    /// <summary>
    /// Extra detail text appears only while recovering; otherwise it is empty and hidden.
    /// </summary>
    public string PlayerBusyDetail => Recovering ? PlayerRecoveryStatus : "";
    public bool HasPlayerBusyDetail => Recovering;

    /// <summary>
    /// SetVolume accepts up to 200, but the slider reads the setting capped at 100. Writes from the
    /// slider round to whole percent and show no flash.
    /// </summary>
    public double PlayerVolumeLevel
    {
        get => Math.Min(100, AppSettings.Current.Volume);
        set => SetVolume((int)Math.Round(value), flash: false);
    }
    public double PlayerVolumeFraction => Math.Min(100, AppSettings.Current.Volume) / 100.0;
    public bool PlayerMuted => AppSettings.Current.Muted;
    /// <summary>
    /// Muted and zero volume share the off icon.
    /// </summary>
    public Geometry PlayerVolumeIcon => AppSettings.Current.Muted || AppSettings.Current.Volume == 0 ? VolumeOffIcon : VolumeIcon;
    public string PlayerMuteTip => AppSettings.Current.Muted ? "Unmute   M" : "Mute   M";

    /// <summary>
    /// Clamps to 0..200 and unmutes on any positive volume, so dragging up from mute restores
    /// sound. The level goes to the engine only if it exists; the setting keeps it for the next
    /// stream. The flash bar is capped at full, so 150 shows a full bar.
    /// </summary>
    public void SetVolume(int volume, bool flash)
    {
        volume = Math.Clamp(volume, 0, 200);
        var settings = AppSettings.Current;
        if (volume > 0 && settings.Muted) settings.Muted = false;
        settings.Volume = volume;
        _player?.SetVolume(settings.Volume, settings.Muted);
        RaiseVolume();
        if (flash)
            Flash(PlayerVolumeIcon, $"Volume {volume}%",
                Math.Min(1, volume / 100.0));
    }

    /// <summary>
    /// Keyboard steps are bounded to 0..100 before SetVolume, so 98 + 5 gives 100 and 3 − 5 gives
    /// 0.
    /// </summary>
    public void AdjustVolume(int delta) => SetVolume(Math.Min(100, Math.Max(0, AppSettings.Current.Volume + delta)), true);

    /// <summary>
    /// Muting keeps the stored level, so unmuting returns to it. The mute flash carries no bar; the
    /// unmute flash shows the level.
    /// </summary>
    public void ToggleMute()
    {
        var settings = AppSettings.Current;
        settings.Muted = !settings.Muted;
        _player?.SetVolume(settings.Volume, settings.Muted);
        RaiseVolume();
        Flash(PlayerVolumeIcon, settings.Muted ? "Muted" : $"Volume {settings.Volume}%",
            settings.Muted ? null : Math.Min(1, settings.Volume / 100.0));
    }

    private void RaiseVolume()
    {
        Raise(nameof(PlayerVolumeLevel));
        Raise(nameof(PlayerVolumeFraction));
        Raise(nameof(PlayerMuted));
        Raise(nameof(PlayerVolumeIcon));
        Raise(nameof(PlayerMuteTip));
    }

    /// <summary>
    /// GetPlayer may create the engine on first use and returns null while it is still
    /// initialising. PlayerShowsPause is read before toggling to decide the direction, and _hud is
    /// set to match so the icon flips before the next tick.
    /// </summary>
    public void TogglePlayback()
    {
        var player = GetPlayer();
        if (player is null) return;
        var pausing = PlayerShowsPause;
        player.TogglePause();
        _hud = _hud with { State = pausing ? VLCState.Paused : VLCState.Playing };
        RaiseTransportState();
        Flash(pausing ? PauseIcon : PlayIcon, pausing ? "Paused" : "Play");
    }

    public void SeekBy(int seconds)
    {
        // Ignored on live or unknown-length media, where a relative seek has no meaning.
        if (_player is null || !IsPlayerSeekable) return;
        _player.SeekRelative(seconds);
        // Optimistic position so the rail jumps with the press instead of
        // waiting for the next pulse.
        var length = _hud.LengthMs;
        // Clamped to the programme bounds. For example, TimeMs 5,000 with a −10 s step gives 0 and
        // Position 0; with a zero length, Position stays 0 instead of dividing by zero.
        var newTime = Math.Clamp(_hud.TimeMs + seconds * 1000L, 0, Math.Max(0, length));
        _hud = _hud with { TimeMs = newTime, Position = length > 0 ? (double)newTime / length : 0 };
        Raise(nameof(PlayerPosition));
        Raise(nameof(PlayerCurrentTimeText));
        Raise(nameof(PlayerRemainingText));
        // Flash text shows the signed step, such as "−10 s" or "+30 s".
        Flash(seconds < 0 ? SeekBackIcon : SeekForwardIcon,
            (seconds < 0 ? "−" : "+") + Math.Abs(seconds) + " s");
    }

    // Digits 0–9 jump to that tenth of the programme. Meaningless on a live
    // stream, so nothing then.
    private void JumpPercent(int tenths)
    {
        if (!IsPlayerSeekable) return;
        // For example, key 3 seeks to 0.3 and flashes "30%"; key 0 returns to the start.
        SeekToFraction(tenths / 10.0);
        Flash(SeekForwardIcon, $"{tenths * 10}%");
    }

    // -- Live channel zapping and episode chaining ---------------------------

    // PlaybackQueue holds the channels the user came from. Stepping moves
    // through that same sequence.
    public bool CanZap => IsLivePlayer && PlaybackQueue.Count > 1;
    // True for any live stream with a sequence to walk, so the previous/next
    // buttons and their keys stay present between taps. Episodes chain
    // instead, and must not share the keys.
    public bool HasChannelQueue => CanZap;

    /// <summary>
    /// Finds the current episode by ProviderId and returns the one after it. The loop stops one
    /// short of the end, so the last episode, or an episode not in the queue, gives null.
    /// </summary>
    public SeriesEpisode? NextEpisode
    {
        get
        {
            if (CurrentEpisode is not { } current) return null;
            for (var i = 0; i < EpisodeQueue.Count - 1; i++)
                if (EpisodeQueue[i].ProviderId == current.ProviderId) return EpisodeQueue[i + 1];
            return null;
        }
    }

    /// <summary>
    /// Enables Next for either kind of stepping: channel zapping or episode chaining.
    /// </summary>
    public bool CanPlayNext => CanZap || NextEpisode is not null;

    // HasPlayerPrevious and CanPlayNext are distinct because an episode has no
    // "back" to step to.
    public bool HasPlayerPrevious => CanZap;
    /// <summary>
    /// The tip follows the same priority as PlayNext: channel first, then the next episode with its
    /// season and episode numbers, then a bare "Next".
    /// </summary>
    public string PlayerNextTip => CanZap
        ? "Next channel   PgDn"
        : NextEpisode is { } ep
            ? $"Next episode   N   (S{ep.SeasonNumber:00} E{ep.EpisodeNumber:00})"
            : "Next";
    public string PlayerPreviousTip => "Previous channel   PgUp";

    /// <summary>
    /// A channel queue takes priority. Otherwise the episode queue and series title are handed back
    /// to OpenEpisode, which restores them after OpenTarget clears them. The up-next card is hidden
    /// first so its countdown stops.
    /// </summary>
    private void PlayNext()
    {
        if (CanZap) { Zap(1); return; }
        if (NextEpisode is not { } next) return;
        var episodes = EpisodeQueue;
        var title = CurrentSeriesTitle;
        HideUpNext();
        OpenEpisode(next, episodes, title);
    }

    /// <summary>
    /// Pending channel during the zap debounce. Each further press steps from here, not from the
    /// still-playing source.
    /// </summary>
    private ContentItem? _zapTarget;

    // Arrows and the remote step the banner immediately but delay the actual
    // stream swap briefly, so a quick run of presses tunes only once.
    private void Zap(int delta)
    {
        // Finds the current entry by reference or ProviderId and wraps around. With five channels
        // at index 4, +1 gives ((5 % 5) + 5) % 5 = 0. If the current item is not in the queue, +1
        // lands on the first channel and −1 on the last.
        var queue = PlaybackQueue;
        if (queue.Count < 2) return;
        var current = _zapTarget ?? _playerSource;
        var index = -1;
        for (var i = 0; i < queue.Count; i++)
            if (ReferenceEquals(queue[i], current) || (current is not null && queue[i].ProviderId == current.ProviderId)) { index = i; break; }
        if (index < 0) index = delta > 0 ? -1 : 0;
        var length = queue.Count;
        var target = queue[((index + delta) % length + length) % length];
        _zapTarget = target;
        ShowBanner(target);
        // 450 ms after the last press the swap commits. The handler is detached before being
        // attached so it never fires twice, and Stop then Start restarts the interval.
        _zapTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        _zapTimer.Tick -= CommitZap;
        _zapTimer.Tick += CommitZap;
        _zapTimer.Stop();
        _zapTimer.Start();
    }

    /// <summary>
    /// Runs once per debounce. It does nothing if the player was closed meanwhile, or if the
    /// presses wrapped back to the channel already playing.
    /// </summary>
    private void CommitZap(object? sender, EventArgs e)
    {
        _zapTimer?.Stop();
        var target = _zapTarget;
        _zapTarget = null;
        if (target is null || !IsPlayerVisible) return;
        if (ReferenceEquals(target, _playerSource)) return;
        PlayItem(target, PlaybackQueue);
    }

    /// <summary>
    /// The banner hides behind the full controls, which show the same information.
    /// </summary>
    public bool PlayerBannerShown => _bannerVisible && !PlayerControlsVisible;
    public string PlayerBannerName => _bannerItem?.Title ?? "";

    // Each channel's own logo.
    public string? PlayerBannerArtwork => _bannerItem?.ArtworkUrl;

    /// <summary>
    /// One-based position of the banner channel in the queue, matched by reference or ProviderId.
    /// It is empty when the channel is not in the queue.
    /// </summary>
    public string PlayerBannerNumber
    {
        get
        {
            if (_bannerItem is null || PlaybackQueue.Count == 0) return "";
            for (var i = 0; i < PlaybackQueue.Count; i++)
                if (ReferenceEquals(PlaybackQueue[i], _bannerItem) ||
                    PlaybackQueue[i].ProviderId == _bannerItem.ProviderId)
                    return (i + 1).ToString();
            return "";
        }
    }
    public bool HasPlayerBannerNumber => PlayerBannerNumber.Length > 0;

    /// <summary>
    /// Start time plus title of the current programme on the banner channel; empty without guide
    /// data.
    /// </summary>
    public string PlayerBannerNow => _bannerItem?.Now is { } now
        ? Services.TimeFormat.Short(now.Start) + "  " + now.Title
        : "";
    public bool HasPlayerBannerNow => _bannerItem?.Now is not null;
    public double PlayerBannerProgress => _bannerItem?.Now?.Progress ?? 0;

    /// <summary>
    /// Shows the banner for three seconds. A new call replaces the item and restarts the timer, so
    /// rapid zaps keep it up.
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

    private void HideBanner(object? sender, EventArgs e)
    {
        _bannerTimer?.Stop();
        _bannerVisible = false;
        Raise(nameof(PlayerBannerShown));
    }

    /// <summary>
    /// Re-raises every banner property together because they all depend on _bannerItem.
    /// </summary>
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

    private bool _flashVisible;
    private string _flashText = "";
    private Geometry _flashIcon = PlayIcon;
    private bool _flashShowsBar;
    private double _flashValue;
    private DispatcherTimer? _flashTimer;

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
    /// One transient overlay shared by all actions. A new flash replaces icon, text and bar, then
    /// restarts the 950 ms timer. A null bar hides the bar and leaves its value at 0.
    /// </summary>
    private void Flash(Geometry icon, string text, double? bar = null)
    {
        PlayerFlashIcon = icon;
        PlayerFlashText = text;
        PlayerFlashShowsBar = bar.HasValue;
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

    /// <summary>
    /// _menuKind is which picker is open. _menuRaw holds its options without highlight flags, and
    /// _menuIndex is the keyboard-highlighted row within them.
    /// </summary>
    private PlayerMenuKind _menuKind = PlayerMenuKind.None;
    private IReadOnlyList<PlayerTrackOption> _menuRaw = Array.Empty<PlayerTrackOption>();
    private int _menuIndex;
    public PlayerMenuKind PlayerMenuKindValue => _menuKind;

    private bool _isPlayerTrackPickerOpen;
    private string _playerTrackPickerTitle = "";
    private IReadOnlyList<PlayerTrackOption> _playerTrackOptions = Array.Empty<PlayerTrackOption>();

    /// <summary>
    /// Opening or closing the picker changes whether the controls may auto-hide, so
    /// PlayerHoldsControls is re-raised.
    /// </summary>
    public bool IsPlayerTrackPickerOpen
    {
        get => _isPlayerTrackPickerOpen;
        private set { if (SetProperty(ref _isPlayerTrackPickerOpen, value)) Raise(nameof(PlayerHoldsControls)); }
    }
    public string PlayerTrackPickerTitle
    {
        get => _playerTrackPickerTitle;
        private set => SetProperty(ref _playerTrackPickerTitle, value);
    }
    /// <summary>
    /// The published copy of _menuRaw with IsHighlighted set on one row. Selection and Contains
    /// checks run against this list.
    /// </summary>
    public IReadOnlyList<PlayerTrackOption> PlayerTrackOptions
    {
        get => _playerTrackOptions;
        private set => SetProperty(ref _playerTrackOptions, value);
    }

    public bool HasAudioTracks => IsPlayerVisible && _audioTracks.Count > 0;
    public bool HasSubtitleTracks => IsPlayerVisible && _subtitleTracks.Count > 0;
    public bool IsAudioMenu => _menuKind == PlayerMenuKind.Audio;
    public bool IsSubtitleMenu => _menuKind == PlayerMenuKind.Subtitles;
    public bool IsAspectMenu => _menuKind == PlayerMenuKind.Aspect;
    public bool IsSpeedMenu => _menuKind == PlayerMenuKind.Speed;

    public string PlayerAspectLabel => AspectModes[_aspectIndex].Label;
    public string PlayerAspectTip => "Aspect ratio · " + AspectModes[_aspectIndex].Label + "   V";
    /// <summary>
    /// 1.0 reads "1×"; other steps use up to two decimals, so 0.75 gives "0.75×" and 1.5 gives
    /// "1.5×".
    /// </summary>
    public string PlayerSpeedLabel => SpeedSteps[_speedIndex] == 1 ? "1×" : SpeedSteps[_speedIndex].ToString("0.##") + "×";
    public string PlayerSpeedTip => "Playback speed · " + PlayerSpeedLabel + "   [ ]";
    public bool IsPlayerSpeedChanged => _speedIndex != NormalSpeedIndex;
    public bool IsPlayerAspectChanged => _aspectIndex != 0;

    /// <summary>
    /// Audio and subtitle options come from the engine. Aspect and speed options are generated with
    /// Id equal to their table index, which is what ApplyMenuSelection passes to SetAspect and
    /// SetSpeed.
    /// </summary>
    private IReadOnlyList<PlayerTrackOption> BuildOptions(PlayerMenuKind kind) => kind switch
    {
        PlayerMenuKind.Audio => _audioTracks,
        PlayerMenuKind.Subtitles => _subtitleTracks,
        PlayerMenuKind.Aspect => AspectModes.Select((m, i) => new PlayerTrackOption(i, m.Label, i == _aspectIndex, false)).ToList(),
        PlayerMenuKind.Speed => SpeedSteps.Select((s, i) => new PlayerTrackOption(i, s == 1 ? "1× · Normal" : s.ToString("0.##") + "×", i == _speedIndex, false)).ToList(),
        _ => Array.Empty<PlayerTrackOption>()
    };

    /// <summary>
    /// Asking for the kind already open closes it; another kind replaces it. Empty audio or
    /// subtitle lists flash a message and open nothing. Opening forces the controls visible so the
    /// picker is not shown over a hidden chrome.
    /// </summary>
    private void OpenMenu(PlayerMenuKind kind)
    {
        if (!IsPlayerVisible) { return; }
        if (_menuKind == kind) { CloseMenu(); return; }
        var options = BuildOptions(kind);
        if (options.Count == 0)
        {
            if (kind is PlayerMenuKind.Audio or PlayerMenuKind.Subtitles)
                Flash(InfoFlashIcon, kind == PlayerMenuKind.Audio ? "No alternative audio tracks"
                    : "No subtitles available");
            return;
        }
        _menuKind = kind;
        _menuRaw = options;
        // The highlight starts on the selected option; FindIndex returns −1 when none is selected,
        // which becomes row 0.
        _menuIndex = Math.Max(0, options.ToList().FindIndex(o => o.IsSelected));
        PlayerTrackPickerTitle = kind switch
        {
            PlayerMenuKind.Audio => "Audio",
            PlayerMenuKind.Subtitles => "Subtitles",
            PlayerMenuKind.Aspect => "Aspect ratio",
            _ => "Playback speed"
        };
        PublishMenu();
        IsPlayerTrackPickerOpen = true;
        PlayerControlsVisible = true;
        RaiseMenuKind();
    }

    /// <summary>
    /// A no-op when nothing is open. _menuRaw is left as is; the next OpenMenu rebuilds it.
    /// </summary>
    private void CloseMenu()
    {
        if (_menuKind == PlayerMenuKind.None && !IsPlayerTrackPickerOpen) return;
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
    /// A fresh list on each call gives SetProperty a new reference, so the view re-renders the
    /// highlight.
    /// </summary>
    private void PublishMenu()
    {
        PlayerTrackOptions = _menuRaw
            .Select((o, i) => o with { IsHighlighted = i == _menuIndex })
            .ToList();
    }

    /// <summary>
    /// Clamped, not wrapped. Home and End pass ±999 to reach the ends, so with four rows at index
    /// 1, +999 gives 3.
    /// </summary>
    private void MoveMenu(int delta)
    {
        if (_menuRaw.Count == 0) return;
        _menuIndex = Math.Clamp(_menuIndex + delta, 0, _menuRaw.Count - 1);
        PublishMenu();
    }

    /// <summary>
    /// Audio and subtitle ids go straight to the engine; aspect and speed ids are table indices.
    /// Tracks are then re-read with force so the selected marks update even if the lists compare
    /// equal, and the picker closes.
    /// </summary>
    private void ApplyMenuSelection(PlayerTrackOption option)
    {
        if (_player is null) return;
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
    /// The viewport size is passed because the fill mode crops to the current video area.
    /// </summary>
    private void SetAspect(int index)
    {
        _aspectIndex = Math.Clamp(index, 0, AspectModes.Length - 1);
        _player?.SetAspect(AspectModes[_aspectIndex].Ratio, _viewportWidth, _viewportHeight);
        Raise(nameof(PlayerAspectLabel));
        Raise(nameof(PlayerAspectTip));
        Raise(nameof(IsPlayerAspectChanged));
        Flash(InfoFlashIcon, "Aspect · " + AspectModes[_aspectIndex].Label);
    }

    /// <summary>
    /// Wraps after the last mode, so from "Fill / crop" (index 4) the V key returns to "Auto".
    /// </summary>
    private void CycleAspect() => SetAspect((_aspectIndex + 1) % AspectModes.Length);

    /// <summary>
    /// Ignored on non-seekable media, matching the disabled speed button.
    /// </summary>
    private void SetSpeed(int index)
    {
        if (!IsPlayerSeekable) return;
        _speedIndex = Math.Clamp(index, 0, SpeedSteps.Length - 1);
        _player?.SetRate((float)SpeedSteps[_speedIndex]);
        Raise(nameof(PlayerSpeedLabel));
        Raise(nameof(PlayerSpeedTip));
        Raise(nameof(IsPlayerSpeedChanged));
        Flash(SpeedFlashIcon, "Speed " + PlayerSpeedLabel);
    }

    /// <summary>
    /// Called by the view on resize. Only the fill mode depends on the viewport, so it alone is
    /// reapplied.
    /// </summary>
    public void SetPlayerViewport(double width, double height)
    {
        _viewportWidth = (int)Math.Round(width);
        _viewportHeight = (int)Math.Round(height);
        if (AspectModes[_aspectIndex].Ratio == "fill")
            _player?.SetAspect("fill", _viewportWidth, _viewportHeight);
    }

    /// <summary>
    /// Returns true when the picker consumed the key. Any other key falls through to the normal
    /// player keys, so M still mutes with the picker open.
    /// </summary>
    private bool HandleMenuKey(Avalonia.Input.Key key)
    {
        switch (key)
        {
            case Avalonia.Input.Key.Up:
                MoveMenu(-1);
                return true;
            case Avalonia.Input.Key.Down:
                MoveMenu(1);
                return true;
            case Avalonia.Input.Key.Home:
                MoveMenu(-999);
                return true;
            case Avalonia.Input.Key.End:
                MoveMenu(999);
                return true;
            case Avalonia.Input.Key.Enter:
            case Avalonia.Input.Key.Space:
                // Enter and Space act on the published row at the highlight, guarded in case the
                // list shrank.
                if (_menuIndex >= 0 && _menuIndex < PlayerTrackOptions.Count)
                    ApplyMenuSelection(PlayerTrackOptions[_menuIndex]);
                return true;
            case Avalonia.Input.Key.Escape:
            case Avalonia.Input.Key.Back:
                CloseMenu();
                return true;
        }
        return false;
    }

    /// <summary>
    /// Track lists are read only when the engine is on this session's target; otherwise they are
    /// empty, so tracks from the previous stream are not offered. Unchanged lists return early
    /// unless forced. An open audio or subtitle picker is rebuilt in place with its highlight
    /// clamped, or closed if its list emptied.
    /// </summary>
    private void RefreshPlayerTracks(bool force = false)
    {
        // Reference comparison of targets: a target still playing from an earlier request counts
        // as not current.
        var current = IsPlayerVisible && _player?.CurrentTarget == _playbackTarget;
        var audio = current ? _player?.AudioTracks ?? Array.Empty<PlayerTrackOption>() : Array.Empty<PlayerTrackOption>();
        var subtitles = current ? _player?.SubtitleTracks ?? Array.Empty<PlayerTrackOption>() : Array.Empty<PlayerTrackOption>();
        if (!force && audio.SequenceEqual(_audioTracks) && subtitles.SequenceEqual(_subtitleTracks))
            return;
        _audioTracks = audio;
        _subtitleTracks = subtitles;
        Raise(nameof(HasAudioTracks));
        Raise(nameof(HasSubtitleTracks));
        (PlayerAudioCommand as RelayCommand)?.Refresh();
        (PlayerSubtitleCommand as RelayCommand)?.Refresh();
        if (_menuKind is PlayerMenuKind.Audio or PlayerMenuKind.Subtitles)
        {
            _menuRaw = _menuKind == PlayerMenuKind.Subtitles ? subtitles : audio;
            if (_menuRaw.Count == 0) { CloseMenu(); return; }
            _menuIndex = Math.Min(_menuIndex, _menuRaw.Count - 1);
            PublishMenu();
        }
    }

    // ---- Stream info ---------------------------------------------------

    private bool _isInfoOpen;
    private IReadOnlyList<PlayerInfoRow> _infoRows = Array.Empty<PlayerInfoRow>();
    public bool IsPlayerInfoOpen
    {
        get => _isInfoOpen;
        // Opening resets the tick counter and fills the rows at once instead of waiting up to a
        // second for TickPlayer.
        private set { if (SetProperty(ref _isInfoOpen, value) && value) { _infoTick = 0; RefreshInfo(); } }
    }
    public IReadOnlyList<PlayerInfoRow> PlayerInfoRows
    {
        get => _infoRows;
        private set => SetProperty(ref _infoRows, value);
    }

    private void ToggleInfo() => IsPlayerInfoOpen = !IsPlayerInfoOpen;

    /// <summary>
    /// Builds rows only for values the engine reports. Without stream info but with a target it
    /// shows a waiting row plus the host parsed from the URL; an unparsable URL just omits the
    /// source row. Bitrates of 1000 kbps and over use Mbps, so 8200 gives "8.2 Mbps" and 640 gives
    /// "640 kbps".
    /// </summary>
    private void RefreshInfo()
    {
        var rows = new List<PlayerInfoRow>();
        var info = _player?.ReadStreamInfo();
        var kind = PlayerKind switch
        {
            CatalogueKind.Live => "Live TV",
            CatalogueKind.Movie => "Movie",
            CatalogueKind.Series => "Episode",
            _ => ""
        };
        // The type row combines the kind with the container badge, such as "Movie · MKV".
        if (kind.Length > 0) rows.Add(new PlayerInfoRow("Type", kind + (PlayerContainerBadge.Length > 0 ? " · " + PlayerContainerBadge : "")));
        if (info is not null)
        {
            if (info.Width > 0)
                rows.Add(new PlayerInfoRow("Video", $"{info.Width} × {info.Height}" + (info.Fps > 1 ? $" · {info.Fps:0.##} fps" : "")));
            if (!string.IsNullOrEmpty(info.VideoCodec))
                rows.Add(new PlayerInfoRow("Video codec", info.VideoCodec + (info.VideoBitrateKbps > 0 ? " · " + FormatBitrate(info.VideoBitrateKbps) : "")));
            if (!string.IsNullOrEmpty(info.AudioCodec))
            {
                var bits = new List<string> { info.AudioCodec };
                if (info.AudioChannels > 0) bits.Add(ChannelLayout(info.AudioChannels));
                // Sample rate in kHz with at most one decimal: 48000 gives "48 kHz" and 44100
                // gives "44.1 kHz".
                if (info.AudioRate > 0) bits.Add($"{info.AudioRate / 1000.0:0.#} kHz");
                if (!string.IsNullOrWhiteSpace(info.AudioLanguage)) bits.Add(info.AudioLanguage);
                rows.Add(new PlayerInfoRow("Audio", string.Join(" · ", bits)));
            }
            if (info.InputKbps > 1)
                rows.Add(new PlayerInfoRow("Bitrate", FormatBitrate((int)info.InputKbps)));
            // The buffer row appears whenever stream info exists and uses the HUD's buffer value,
            // adding a lost-buffer count only when nonzero.
            rows.Add(new PlayerInfoRow("Buffer", $"{_hud.BufferPercent}%" + (info.LostBuffers > 0 ? $" · {info.LostBuffers} lost" : "")));
            if (info.DecodedFrames > 0)
                rows.Add(new PlayerInfoRow("Frames", $"{info.DecodedFrames:N0} decoded · {info.DroppedFrames:N0} dropped"));
            if (!string.IsNullOrEmpty(info.Host))
                rows.Add(new PlayerInfoRow("Source", info.Host));
        }
        else if (_playbackTarget is not null)
        {
            rows.Add(new PlayerInfoRow("Status", "Waiting for stream details…"));
            try
            {
                var host = new Uri(_playbackTarget.Url).Host;
                if (host.Length > 0) rows.Add(new PlayerInfoRow("Source", host));
            }
            catch (UriFormatException) { }
        }
        PlayerInfoRows = rows;

        static string FormatBitrate(int kbps) => kbps >= 1000 ? $"{kbps / 1000.0:0.0} Mbps" : $"{kbps} kbps";
        // Known layouts get names: 6 channels give "5.1" and 8 give "7.1". Other counts read as a
        // number, such as "3 ch".
        static string ChannelLayout(int channels) => channels switch { 1 => "Mono", 2 => "Stereo", 6 => "5.1", 8 => "7.1", _ => channels + " ch" };
    }

    private bool _isUpNextVisible;
    private SeriesEpisode? _upNextEpisode;
    private double _upNextSweep;
    private int _upNextSeconds;
    private DateTime _upNextDeadline;
    /// <summary>
    /// Length of the up-next countdown; the tick maths and the starting sweep both scale from it.
    /// </summary>
    private const double UpNextDelaySeconds = 10;
    public bool IsUpNextVisible
    {
        get => _isUpNextVisible;
        private set { if (SetProperty(ref _isUpNextVisible, value)) Raise(nameof(PlayerHoldsControls)); }
    }
    public string UpNextTitle => _upNextEpisode is { } ep ? $"S{ep.SeasonNumber:00} E{ep.EpisodeNumber:00} · {ep.Title}" : "";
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
    /// The deadline is taken from the wall clock so the countdown stays accurate however late the
    /// 100 ms ticks arrive. The sweep starts just under 360 degrees, and the controls are forced
    /// visible so the card is reachable.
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
    /// Recomputes from the deadline each tick. With 6.3 s left it shows 7 and a sweep of about
    /// 226.7 degrees. The sweep is floored at 1. At the deadline it calls PlayNext, whose
    /// HideUpNext stops this timer.
    /// </summary>
    private void UpNextTick(object? sender, EventArgs e)
    {
        var remaining = (_upNextDeadline - DateTime.UtcNow).TotalSeconds;
        if (remaining <= 0) { PlayNext(); return; }
        UpNextSeconds = (int)Math.Ceiling(remaining);
        UpNextSweep = Math.Max(1, 359.9 * remaining / UpNextDelaySeconds);
    }

    /// <summary>
    /// Used by cancel, PlayNext and session changes; stops the countdown and hides the card.
    /// </summary>
    private void HideUpNext()
    {
        _upNextTimer?.Stop();
        _upNextEpisode = null;
        IsUpNextVisible = false;
    }

    private void CancelUpNext() => HideUpNext();

    /// <summary>
    /// Needs a configured command and a current target URL to pass to it.
    /// </summary>
    public bool CanOpenExternal => !string.IsNullOrWhiteSpace(AppSettings.Current.ExternalPlayer) && _playbackTarget is not null;
    public string PlayerExternalTip => "Open in " + ExternalPlayerName;

    /// <summary>
    /// File name of the first token of the command, so a quoted full path shows just the executable
    /// name.
    /// </summary>
    private static string ExternalPlayerName
    {
        get
        {
            var parts = SplitCommand(AppSettings.Current.ExternalPlayer);
            return parts is [var executable, ..] ? Path.GetFileName(executable) : "external player";
        }
    }

    // Path handling for the player setting. Quotes group internal spaces and a
    // whole-string file fallback covers users who paste the exact path.
    internal static List<string> SplitCommand(string command)
    {
        // If the whole trimmed setting names an existing file, it is one token even with unquoted
        // spaces. Otherwise whitespace splits tokens, single or double quotes group text and are
        // dropped, there are no escapes, and an unclosed quote runs to the end. "C:\Program
        // Files\p.exe" --fs becomes two tokens. A blank setting gives an empty list.
        if (File.Exists(command.Trim())) return [command.Trim()];
        var parts = new List<string>();
        var current = new StringBuilder();
        var quote = '\0';
        foreach (var c in command.Trim())
        {
            // Inside a quote only the matching quote character ends it, so the other quote kind is
            // kept as literal text.
            if (quote != '\0') { if (c == quote) quote = '\0'; else current.Append(c); continue; }
            if (c is '"' or '\'') quote = c;
            else if (char.IsWhiteSpace(c)) { if (current.Length > 0) { parts.Add(current.ToString()); current.Clear(); } }
            else current.Append(c);
        }
        if (current.Length > 0) parts.Add(current.ToString());
        return parts;
    }

    /// <summary>
    /// Token one is the program, later tokens are arguments, and the stream URL is appended last.
    /// ArgumentList quotes each argument itself because shell execution is off. The internal player
    /// is paused if it was running so both do not play at once. Start failures become an error
    /// toast instead of an exception.
    /// </summary>
    private void OpenExternal()
    {
        if (_playbackTarget is null) return;
        var parts = SplitCommand(AppSettings.Current.ExternalPlayer);
        if (parts.Count == 0) return;
        try
        {
            var start = new System.Diagnostics.ProcessStartInfo(parts[0])
            {
                UseShellExecute = false
            };
            foreach (var argument in parts.Skip(1))
                start.ArgumentList.Add(argument);
            start.ArgumentList.Add(_playbackTarget.Url);
            // Disposing only releases the handle to the started process; the external player keeps
            // running.
            System.Diagnostics.Process.Start(start)?.Dispose();
            if (PlayerShowsPause) _player?.TogglePause();
            Notify($"Opened in {Path.GetFileName(parts[0])}");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Notify($"Could not start {Path.GetFileName(parts[0])}. Check Settings → Playback → External player.", ToastKind.Error);
        }
    }

    /// <summary>
    /// True for the listed paging, arrow, I, M, N, volume and bracket keys; the caller decides what
    /// to do with that.
    /// </summary>
    public bool PlayerKeyIsQuiet(Avalonia.Input.Key key) => key is
        Avalonia.Input.Key.PageUp or Avalonia.Input.Key.PageDown or
        Avalonia.Input.Key.Up or Avalonia.Input.Key.Down or
        Avalonia.Input.Key.I or Avalonia.Input.Key.M or Avalonia.Input.Key.N or
        Avalonia.Input.Key.Add or Avalonia.Input.Key.Subtract or
        Avalonia.Input.Key.OemPlus or Avalonia.Input.Key.OemMinus or
        Avalonia.Input.Key.OemOpenBrackets or Avalonia.Input.Key.OemCloseBrackets;

    /// <summary>
    /// Returns whether the key was consumed; false lets the window handle it. Up and Down zap when
    /// a channel queue exists and change volume otherwise. PageUp, PageDown and N return false when
    /// they have nothing to do, so they pass through. Escape and Back close the innermost layer
    /// first: picker, info panel, up-next card, then the player.
    /// </summary>
    public bool HandlePlayerKey(Avalonia.Input.Key key, Avalonia.Input.KeyModifiers modifiers)
    {
        if (!IsPlayerVisible) return false;
        // Shortcuts with modifiers belong to the window. Swallowing them here
        // would make the player trap the app.
        if (modifiers.HasFlag(Avalonia.Input.KeyModifiers.Meta) ||
            modifiers.HasFlag(Avalonia.Input.KeyModifiers.Control) ||
            modifiers.HasFlag(Avalonia.Input.KeyModifiers.Alt)) return false;
        // While the track menu is open it owns navigation.
        if (_menuKind != PlayerMenuKind.None && HandleMenuKey(key))
            return true;
        switch (key)
        {
            case Avalonia.Input.Key.Space:
            case Avalonia.Input.Key.K:
                TogglePlayback();
                return true;
            case Avalonia.Input.Key.Left:
                SeekBy(-StepSeconds);
                return true;
            case Avalonia.Input.Key.Right:
                SeekBy(StepSeconds);
                return true;
            case Avalonia.Input.Key.J:
                SeekBy(-30);
                return true;
            case Avalonia.Input.Key.L:
                SeekBy(30);
                return true;
            case Avalonia.Input.Key.Up:
                if (CanZap) Zap(-1); else AdjustVolume(5);
                return true;
            case Avalonia.Input.Key.Down:
                if (CanZap) Zap(1); else AdjustVolume(-5);
                return true;
            case Avalonia.Input.Key.Add:
            case Avalonia.Input.Key.OemPlus:
                AdjustVolume(5);
                return true;
            case Avalonia.Input.Key.Subtract:
            case Avalonia.Input.Key.OemMinus:
                AdjustVolume(-5);
                return true;
            // Live channel zapping — the same keys every set-top box uses.
            case Avalonia.Input.Key.PageUp:
                if (!CanZap) return false;
                Zap(-1);
                return true;
            case Avalonia.Input.Key.PageDown:
                if (!CanZap) return false;
                Zap(1);
                return true;
            // Skip to the next episode — a VOD concern only.
            case Avalonia.Input.Key.N:
                if (NextEpisode is null) return false;
                PlayNext();
                return true;
            case Avalonia.Input.Key.M:
                ToggleMute();
                return true;
            case Avalonia.Input.Key.A:
                OpenMenu(PlayerMenuKind.Audio);
                return true;
            case Avalonia.Input.Key.S:
                OpenMenu(PlayerMenuKind.Subtitles);
                return true;
            case Avalonia.Input.Key.V:
                CycleAspect();
                return true;
            case Avalonia.Input.Key.I:
                ToggleInfo();
                return true;
            case Avalonia.Input.Key.F:
                FullscreenToggleRequested?.Invoke(this, EventArgs.Empty);
                return true;
            case Avalonia.Input.Key.Back:
            case Avalonia.Input.Key.Escape:
                if (_menuKind != PlayerMenuKind.None) CloseMenu();
                else if (IsPlayerInfoOpen) IsPlayerInfoOpen = false;
                else if (IsUpNextVisible) CancelUpNext();
                else ClosePlayer();
                return true;
            // Step between speeds with `[`/`]`, jump to any percentage of an
            // on-demand programme with digits.
            case Avalonia.Input.Key.OemOpenBrackets:
                StepSpeed(-1);
                return true;
            case Avalonia.Input.Key.OemCloseBrackets:
                StepSpeed(1);
                return true;
        }
        // Digit keys map to tenths, so D3 jumps to 30%. The return value is IsPlayerSeekable, so
        // on live streams digits are left for the window.
        if (key is >= Avalonia.Input.Key.D0 and <= Avalonia.Input.Key.D9)
        {
            JumpPercent((int)key - (int)Avalonia.Input.Key.D0);
            return IsPlayerSeekable;
        }
        if (key is >= Avalonia.Input.Key.NumPad0 and <= Avalonia.Input.Key.NumPad9)
        {
            JumpPercent((int)key - (int)Avalonia.Input.Key.NumPad0);
            return IsPlayerSeekable;
        }
        return false;
    }

    /// <summary>
    /// Clamped, so ] at 2× (the last index) stays at 2× and [ at 0.5× stays put.
    /// </summary>
    private void StepSpeed(int delta)
    {
        if (!IsPlayerSeekable) return;
        SetSpeed(Math.Clamp(_speedIndex + delta, 0, SpeedSteps.Length - 1));
    }

    /// <summary>
    /// Resets everything tied to the previous stream before the new target is set. A pending zap is
    /// dropped so an old debounce cannot replace the new stream. Live streams with a source show
    /// their banner; otherwise any banner is hidden. Fields are written directly, so the affected
    /// properties are raised at the end.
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
        _speedIndex = NormalSpeedIndex;
        _resolutionBadge = "";
        _audioApplied = false;
        _subtitleDefaultApplied = false;
        _upNextHandled = false;
        PlayerControlsVisible = true;
        if (target.Kind is CatalogueKind.Live && source is not null)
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
    /// Clears overlays and timers on close so nothing fires against a hidden player. The pointer
    /// flag is reset because the view may not report leaving controls that are gone.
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
    /// Runs right after Play on each new media. It re-arms audio preferences and reapplies the
    /// chosen aspect; Auto has a null ratio and is skipped.
    /// </summary>
    private void OnPlaybackStarted()
    {
        _audioApplied = false;
        if (AspectModes[_aspectIndex].Ratio is { } ratio)
            _player?.SetAspect(ratio, _viewportWidth, _viewportHeight);
    }

    /// <summary>
    /// Returns Empty while the engine is still on a different target, such as one from an earlier
    /// request. Negative times clamp to 0 and position to 0..1. Seekable needs a non-live target
    /// with a known length.
    /// </summary>
    private PlayerHud ReadHud()
    {
        if (_player is null || _playbackTarget is null || _player.CurrentTarget != _playbackTarget)
            return PlayerHud.Empty;
        var media = _player.Player;
        var length = media.Length;
        return new PlayerHud(
            Math.Max(0, media.Time),
            Math.Max(0, length),
            Math.Clamp(media.Position, 0f, 1f),
            _playbackTarget.Kind is not CatalogueKind.Live && length > 0,
            media.State,
            _player.BufferPercent);
    }

    /// <summary>
    /// A pending resume seek is applied once the engine reports seekable, then cleared. Progress is
    /// saved every 10 ticks, about every 5 s, even while hidden. Everything after that runs only
    /// while the player is visible.
    /// </summary>
    private void TickPlayer()
    {
        if (_resumeSeconds > 0 && _player?.Player.IsSeekable == true)
        {
            _player.Player.Time = _resumeSeconds * 1000L;
            _resumeSeconds = 0;
        }
        if (++_saveTicks % 10 == 0) SavePlayerProgress();
        if (!IsPlayerVisible) return;

        var previous = _hud;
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
        // The speed command depends on seekability, which changes once a VOD length becomes known,
        // so it is re-queried only on that transition.
        if (previous.Seekable != _hud.Seekable)
        {
            Raise(nameof(IsVodPlayer));
            (PlayerSpeedCommand as RelayCommand)?.Refresh();
        }
        PlayerClockText = Services.TimeFormat.Short(DateTimeOffset.Now);
        RefreshPlayerTracks();

        // Work that needs a decoding stream: audio preferences once, the resolution badge once a
        // height is known, and the subtitle default.
        if (_player is not null && _hud.State is VLCState.Playing or VLCState.Paused)
        {
            if (!_audioApplied)
            {
                _audioApplied = true;
                _player.ApplyAudioPreferences();
            }
            if (_resolutionBadge.Length == 0)
            {
                var (width, height) = _player.VideoSize();
                if (height > 0) PlayerResolutionBadge = ResolutionLabel(width, height);
            }
            ApplySubtitleDefault();
        }

        if (IsPlayerInfoOpen && ++_infoTick % 2 == 0) RefreshInfo();

        // Offers the next episode once per session, only for episodes with auto-play enabled and a
        // following episode in the queue.
        if (_hud.State == VLCState.Ended && !_upNextHandled && CurrentEpisode is not null &&
            AppSettings.Current.AutoPlayNextEpisode && NextEpisode is { } next)
        {
            _upNextHandled = true;
            ShowUpNext(next);
        }
    }

    /// <summary>
    /// Runs once per session, after the first tick that has subtitle tracks. A preferred language
    /// setting leaves the choice elsewhere. With subtitles off by default it selects −1 (off).
    /// Otherwise it picks the first real track (id ≥ 0), but only if no real track is already
    /// selected.
    /// </summary>
    private void ApplySubtitleDefault()
    {
        if (_subtitleDefaultApplied || _player is null || _subtitleTracks.Count == 0) return;
        _subtitleDefaultApplied = true;
        var settings = AppSettings.Current;
        if (!string.IsNullOrWhiteSpace(settings.PreferredSubtitleLanguage)) return;
        if (!settings.SubtitlesByDefault)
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
    /// Height decides first, with width as a fallback for letterboxed video. 1920×800 gives "1080p"
    /// through the width test, 720×576 gives "576p" and 640×360 gives "SD". A zero height gives no
    /// badge.
    /// </summary>
    private static string ResolutionLabel(int width, int height)
    {
        if (height >= 2000 || width >= 3600) return "4K";
        if (height >= 1300) return "1440p";
        if (height >= 1000 || width >= 1800) return "1080p";
        if (height >= 700 || width >= 1200) return "720p";
        if (height >= 500) return "576p";
        return height > 0 ? "SD" : "";
    }

    /// <summary>
    /// Everything derived from play state and seekability, plus the toggle command's can-execute.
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
    /// Full resync after a session change. It re-reads the HUD (Empty when hidden), refreshes
    /// tracks, and raises every property whose inputs may have changed, including the queue-driven
    /// commands.
    /// </summary>
    private void RaisePlayerState()
    {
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
    /// Guide text changes when LoadPlayerEpgAsync fills the source item. The banner is included
    /// when it is showing a channel, since it reads the same programme data.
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
        if (_bannerItem is not null) RaiseBanner();
    }

    /// <summary>
    /// Puts the overlay into a named demo state without opening a stream. The position timer is
    /// stopped so TickPlayer cannot overwrite the canned HUD. A surface is created from the engine
    /// if one can be made, so the overlay draws as it would over real video.
    /// </summary>
    public void ApplyPlayerPreview(string scenario)
    {
        var settings = AppSettings.Current;
        _positionTimer.Stop();
        IsPlayerVisible = true;
        // The overlay is drawn by the player surface's video view, as for a real stream.
        if (_activePlayerSurface is null && GetPlayer() is { } player)
        {
            _activePlayerSurface = new PlayerSurfaceViewModel(player.Player, this);
            Raise(nameof(ActivePlayerSurface));
        }
        PlayerControlsVisible = true;
        _playerStartupError = null;
        CloseMenu();
        _isInfoOpen = false;
        Raise(nameof(IsPlayerInfoOpen));
        HideUpNext();
        _bannerVisible = false;
        PlayerFlashVisible = false;

        // Scenarios whose names start with "live", and the banner scenario, use a live channel
        // queue; the rest use a movie.
        var live = scenario.StartsWith("live", StringComparison.Ordinal) || scenario == "banner";
        var target = new PlaybackTarget(
            "http://example.invalid/stream",
            live ? "BBC One HD" : "Dune: Part Two",
            live ? CatalogueKind.Live : CatalogueKind.Movie,
            "1",
            live ? "ts" : "mkv",
            live ? "UK Entertainment" : "Sci-Fi · Adventure · 2024",
            null);
        _playbackTarget = target;
        _playerTitle = target.Title;
        Raise(nameof(PlayerTitle));

        if (live)
        {
            var now = DateTimeOffset.UtcNow;
            var channels = Enumerable.Range(1, 5).Select(i => new ContentItem
            {
                ProviderId = i.ToString(),
                Kind = CatalogueKind.Live,
                Title = i == 1 ? "BBC One HD" : "Channel " + i
            }).ToList();
            channels[0].Now = new Programme("a", "The One Show", null, now.AddMinutes(-17), now.AddMinutes(23));
            channels[0].Next = new Programme("a", "EastEnders", null, now.AddMinutes(23), now.AddMinutes(53));
            PlaybackQueue = channels;
            _playerSource = channels[0];
            channels[0].Subtitle = target.Subtitle;
            // Live demo: not seekable, playing, full buffer, with a guide programme 17 minutes in.
            _hud = new PlayerHud(0, 0, 0, false, VLCState.Playing, 100);
        }
        else
        {
            PlaybackQueue = Array.Empty<ContentItem>();
            _playerSource = new ContentItem
            {
                ProviderId = "m",
                Kind = CatalogueKind.Movie,
                Title = target.Title,
                Subtitle = target.Subtitle
            };
            // Movie demo halfway through: 4,980,000 of 9,960,000 ms, shown as 1:23:00 of 2:46:00.
            _hud = new PlayerHud(4980000, 9960000, 0.5, true, VLCState.Playing, 100);
        }
        _resolutionBadge = "1080p";
        _clockText = "21:42";

        if (scenario is "series" or "upnext")
        {
            var episodes = Enumerable.Range(1, 6).Select(i => new SeriesEpisode
            {
                SeriesId = "s",
                ProviderId = "e" + i,
                SeasonNumber = 1,
                EpisodeNumber = i,
                Title = i switch
                {
                    3 => "The Long Night",
                    4 => "Winter Is Coming Again",
                    _ => "Episode " + i
                }
            }).ToList();
            EpisodeQueue = episodes;
            CurrentEpisode = episodes[2];
            CurrentSeriesTitle = "Northern Lights";
            _playerTitle = "Northern Lights";
            Raise(nameof(PlayerTitle));
            // Episode demo at 2,580,000 of 2,640,000 ms, so one minute remains and the third of
            // six episodes has a next.
            _hud = new PlayerHud(2580000, 2640000, 0.977, true, VLCState.Playing, 100);
        }
        else
        {
            EpisodeQueue = Array.Empty<SeriesEpisode>();
            CurrentEpisode = null;
            CurrentSeriesTitle = null;
        }

        // RaisePlayerState re-reads the HUD, which comes back Empty because the engine is not on
        // this target, so the canned HUD is saved and restored around it.
        var hud = _hud;
        RaisePlayerState();
        _hud = hud;

        switch (scenario)
        {
            case "picker":
                _audioTracks =
                [
                    new PlayerTrackOption(1, "English · Dolby Digital 5.1", true, false),
                    new PlayerTrackOption(2, "English · Stereo", false, false),
                    new PlayerTrackOption(3, "Español · Stereo", false, false),
                    new PlayerTrackOption(4, "Deutsch · Dolby Digital 5.1", false, false)
                ];
                _subtitleTracks =
                [
                    new PlayerTrackOption(-1, "Off", false, false),
                    new PlayerTrackOption(5, "English", true, false),
                    new PlayerTrackOption(6, "English (SDH)", false, false),
                    new PlayerTrackOption(7, "Español", false, false)
                ];
                OpenMenu(PlayerMenuKind.Subtitles);
                // OpenMenu highlights the selected subtitle at row 1; the highlight is then moved
                // to row 2 to show a distinct highlighted row.
                _menuIndex = 2;
                PublishMenu();
                break;
            case "error":
                _playerStartupError = "The stream could not be opened. The provider may be offline or your subscription has expired.";
                break;
            case "upnext":
                // The up-next card is filled directly with a fixed 7 s and sweep; no countdown
                // timer is started.
                _hud = _hud with { State = VLCState.Ended, Position = 1, TimeMs = _hud.LengthMs };
                _upNextEpisode = NextEpisode;
                Raise(nameof(UpNextTitle));
                UpNextSeconds = 7;
                UpNextSweep = 252;
                IsUpNextVisible = true;
                PlayerControlsVisible = true;
                break;
            case "info":
                _infoRows =
                [
                    new PlayerInfoRow("Type", "Movie · MKV"),
                    new PlayerInfoRow("Video", "1920 × 1080 · 23.976 fps"),
                    new PlayerInfoRow("Video codec", "HEVC · 8.2 Mbps"),
                    new PlayerInfoRow("Audio", "E-AC-3 · 5.1 · 48 kHz · eng"),
                    new PlayerInfoRow("Bitrate", "9.4 Mbps"),
                    new PlayerInfoRow("Buffer", "100%"),
                    new PlayerInfoRow("Frames", "119,402 decoded · 3 dropped"),
                    new PlayerInfoRow("Source", "cdn.example-provider.tv")
                ];
                _isInfoOpen = true;
                Raise(nameof(IsPlayerInfoOpen));
                Raise(nameof(PlayerInfoRows));
                PlayerControlsVisible = false;
                break;
            case "buffering":
                _hud = new PlayerHud(0, 0, 0, false, VLCState.Opening, 100);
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
        // Writes the shared setting, so the volume slider reads 80 in every scenario.
        settings.Volume = 80;
        RaisePlayerStateForPreview();
    }

    /// <summary>
    /// Raises the properties the preview changed through fields, and re-queries the audio and
    /// subtitle commands so their buttons match the canned track lists.
    /// </summary>
    private void RaisePlayerStateForPreview()
    {
        foreach (var name in new[]
                 {
                     nameof(PlayerPosition), nameof(PlayerCurrentTimeText), nameof(PlayerDurationText),
                     nameof(PlayerRemainingText), nameof(IsPlayerSeekable), nameof(PlayerToggleIcon),
                     nameof(IsPlayerBusy), nameof(IsPlayerConnecting), nameof(IsPlayerBuffering),
                     nameof(PlayerBusyText), nameof(HasPlayerResolution), nameof(PlayerResolutionBadge),
                     nameof(PlayerClockText), nameof(PlayerError), nameof(HasPlayerError),
                     nameof(PlayerSubtitle), nameof(HasPlayerSubtitle), nameof(CanZap),
                     nameof(CanPlayNext), nameof(HasChannelQueue), nameof(HasPlayerPrevious),
                     nameof(PlayerNextTip), nameof(IsLivePlayer), nameof(IsVodPlayer),
                     nameof(PlayerPointerOverControls), nameof(PlayerVolumeLevel), nameof(PlayerVolumeFraction),
                     nameof(PlayerVolumeIcon), nameof(PlayerStreamBadge), nameof(PlayerContainerBadge),
                     nameof(HasPlayerContainer), nameof(HasAudioTracks), nameof(HasSubtitleTracks),
                     nameof(PlayerBannerShown)
                 })
        {
            Raise(name);
        }
        (PlayerAudioCommand as RelayCommand)?.Refresh();
        (PlayerSubtitleCommand as RelayCommand)?.Refresh();
    }

    /// <summary>
    /// Vector icons parsed once and shared by every instance.
    /// </summary>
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
    /// NormalSpeedIndex points at the 1.0 entry here; the menu and the [ and ] keys use these
    /// indices.
    /// </summary>
    private static readonly double[] SpeedSteps = [0.5, 0.75, 1, 1.25, 1.5, 1.75, 2];
    /// <summary>
    /// A null ratio means Auto and is skipped when applying. "fill" is the only mode that uses the
    /// viewport size.
    /// </summary>
    private static readonly (string Label, string? Ratio)[] AspectModes =
    [
        ("Auto", null), ("16:9", "16:9"), ("4:3", "4:3"), ("21:9", "21:9"), ("Fill / crop", "fill")
    ];

    private static readonly Geometry FullscreenGeometry = Geometry.Parse("M5 5H10V7H7V10H5V5M14 5H19V10H17V7H14V5M17 14H19V19H14V17H17V14M10 17V19H5V14H7V17H10Z");
    private static readonly Geometry FullscreenExitGeometry = Geometry.Parse("M14 14H19V16H16V19H14V14M5 14H10V19H8V16H5V14M8 5H10V10H5V8H8V5M19 8V10H14V5H16V8H19Z");

    /// <summary>
    /// Immutable snapshot updated with "with" expressions, so a partially updated HUD is never
    /// seen. Empty reports a full buffer, so an empty HUD is never counted as buffering.
    /// </summary>
    private sealed record PlayerHud(long TimeMs, long LengthMs, double Position, bool Seekable, VLCState State, int BufferPercent)
    {
        public static readonly PlayerHud Empty = new(0, 0, 0, false, VLCState.NothingSpecial, 100);
    }
}
