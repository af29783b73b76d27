/*
 * Wraps a LibVLC media player for the app. It finds the native library folder, opens each playback
 * target with options built from AppSettings, and exposes controls for volume, rate, aspect,
 * tracks and stream details. Recovery always runs through RecoverAsync. It is started by a player
 * error, by the end of a live stream, by a failed start, or by a five-second watchdog that sees no
 * time progress for 25 seconds. A lock on _gate guards the shared state, and each Play replaces
 * the session token so retry and resume loops from an earlier target stop. The awake helper keeps
 * the system awake while media starts or resumes, and lets it sleep on pause, stop, non-live end
 * or final failure.
 */
using LibVLCSharp.Shared;
using Cyvofen.Windows.Models;
using System.Runtime.InteropServices;

namespace Cyvofen.Windows.Services;

public sealed class VlcPlayerService : IDisposable
{
    public LibVLC LibVLC { get; }
    public MediaPlayer Player { get; }
    public PlaybackTarget? CurrentTarget { get; private set; }
    public string? Failure { get; private set; }
    /// <summary>
    /// Read without the lock; _bufferPercent is volatile because player callbacks write it.
    /// </summary>
    public int BufferPercent => _bufferPercent;
    public string RecoveryStatus { get; private set; } = "";
    private readonly PlaybackAwake _awake = new();
    private readonly object _gate = new();
    private readonly Timer _watchdog;
    /// <summary>
    /// Play cancels and replaces this, and Stop cancels it, so recovery and resume tasks tied to an
    /// earlier target end.
    /// </summary>
    private CancellationTokenSource _session = new();
    /// <summary>
    /// Holds 0 or 1 and is swapped with Interlocked, so only one RecoverAsync loop runs; triggers
    /// that arrive during a run return at once.
    /// </summary>
    private int _retrying;
    /// <summary>
    /// Counts retries in the current recovery sequence, up to three; Play and a successful retry
    /// reset it.
    /// </summary>
    private int _retryCount;
    /// <summary>
    /// Refreshed by each TimeChanged event and whenever media is started or resumed; the watchdog
    /// measures stalls from it.
    /// </summary>
    private DateTime _lastProgress = DateTime.UtcNow;
    private volatile int _bufferPercent = 100;
    private bool _disposed;
    public event EventHandler? Error;
    public event EventHandler? StateChanged;

    public VlcPlayerService()
    {
        // Resolves to libvlc\win-arm64 for Arm64 processes and to libvlc\win-x64 otherwise, under
        // the app base directory.
        var vlcDir = Path.Combine(AppContext.BaseDirectory, "libvlc",
            RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64");
        // The folder is checked only on Windows; on other systems Core.Initialize receives null.
        if (OperatingSystem.IsWindows() && !Directory.Exists(vlcDir))
            throw new DirectoryNotFoundException(
                $"The video player files are missing. Run Cyvofen.exe from its full folder (expected {vlcDir}).");
        Core.Initialize(OperatingSystem.IsWindows() ? vlcDir : null);
        LibVLC = new LibVLC("--network-caching=1500", "--file-caching=1000", "--http-reconnect",
            "--no-video-title-show");
        Player = new MediaPlayer(LibVLC);
        Player.EnableKeyInput = false;
        Player.EnableMouseInput = false;
        Player.TimeChanged += (_, _) => _lastProgress = DateTime.UtcNow;
        // The cache fill is clamped to 0..100 and truncated; Playing sets it back to 100.
        Player.Buffering += (_, e) => _bufferPercent = (int)Math.Clamp(e.Cache, 0, 100);
        Player.Playing += (_, _) => _bufferPercent = 100;
        // Listeners hear of the error first. Recovery then moves to the thread pool, so the player
        // callback does not wait on the lock or the retry delays.
        Player.EncounteredError += (_, _) =>
        {
            Error?.Invoke(this, EventArgs.Empty);
            _ = Task.Run(RecoverAsync);
        };
        // The end of a live stream is treated as a dropped connection and retried. For other media
        // the sleep release runs off the callback, under the lock, and is skipped after Dispose.
        Player.EndReached += (_, _) =>
        {
            if (CurrentTarget?.Kind == CatalogueKind.Live)
            {
                _ = Task.Run(RecoverAsync);
                return;
            }

            _ = Task.Run(() =>
            {
                lock (_gate) if (!_disposed) _awake.AllowSleep();
            });
        };
        // Runs every 5 s, starting 5 s after construction. It skips ticks when disposed, idle,
        // failed, paused, stopped or ended. Example: a stream playing with no time change for 26 s
        // starts recovery; extra ticks during a retry are discarded by _retrying.
        _watchdog = new Timer(_ =>
        {
            lock (_gate)
            {
                if (_disposed || CurrentTarget is null || Failure is not null ||
                    Player.State is VLCState.Paused or VLCState.Stopped
                    or VLCState.Ended) return;
                if (DateTime.UtcNow - _lastProgress > TimeSpan.FromSeconds(25))
                    _ = Task.Run(RecoverAsync);
            }
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Under the lock, Play cancels the old session and resets retries, failure, status, buffer and
    /// video adjustments before opening the URL. Audio preferences and StateChanged come after the
    /// lock is released. Throws ObjectDisposedException after Dispose.
    /// </summary>
    public void Play(PlaybackTarget target)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _session.Cancel();
            _session.Dispose();
            _session = new CancellationTokenSource();
            CurrentTarget = target;
            _retryCount = 0;
            Failure = null;
            RecoveryStatus = "";
            _bufferPercent = 100;
            ResetVideoAdjustments();
            PlayMedia(target.Url);
        }
        ApplyAudioPreferences();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Callers hold _gate. new Uri throws on a URL that is not absolute; in RecoverAsync that ends
    /// in the generic Failure message. If Play returns false, recovery is queued.
    /// </summary>
    private void PlayMedia(string url)
    {
        _lastProgress = DateTime.UtcNow;
        _awake.KeepAwake();
        using var media = new Media(LibVLC, new Uri(url));
        foreach (var option in MediaOptions(AppSettings.Current))
            media.AddOption(option);
        if (!Player.Play(media)) _ = Task.Run(RecoverAsync);
    }

    // Network caching and hardware output applied at open time.
    internal static IReadOnlyList<string> MediaOptions(AppSettings settings)
    {
        // Caching is clamped to 300..10000 ms, so 50 becomes 300 and 20000 becomes 10000.
        var options = new List<string>
        {
            $":network-caching={Math.Clamp(settings.NetworkCachingMs, 300, 10000)}",
            settings.HardwareDecoding ? ":avcodec-hw=any" : ":avcodec-hw=none"
        };
        // In auto mode the decoder decides whether the signal is interlaced.
        var deinterlace = (settings.Deinterlace ?? "auto").ToLowerInvariant();
        // Any value other than "on" or "off", including "auto" and null, maps to -1.
        options.Add(deinterlace switch
        {
            "on" => ":deinterlace=1",
            "off" => ":deinterlace=0",
            _ => ":deinterlace=-1"
        });
        // The yadif2x mode is added for both "on" and "auto".
        if (deinterlace != "off") options.Add(":deinterlace-mode=yadif2x");
        var audio = CleanLanguages(settings.PreferredAudioLanguage);
        // An empty cleaned list adds no language option.
        if (audio is { Length: > 0 }) options.Add($":audio-language={audio}");
        var subtitles = CleanLanguages(settings.PreferredSubtitleLanguage);
        if (subtitles is { Length: > 0 }) options.Add($":sub-language={subtitles}");
        return options;
    }

    /// <summary>
    /// Splits on commas, semicolons and spaces, trims entries, drops any entry holding a
    /// non-letter, and joins the rest with commas. Example: "en; fr-CA, de" gives "en,de".
    /// </summary>
    private static string CleanLanguages(string value) =>
        string.Join(',', (value ?? "").Split([',', ';', ' '],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(code => code.All(char.IsLetter)));

    public void ApplyAudioPreferences()
    {
        try
        {
            // Volume is clamped to 0..200. Any exception from the player is ignored, so callers
            // never see one.
            Player.Volume = Math.Clamp(AppSettings.Current.Volume, 0, 200);
            Player.Mute = AppSettings.Current.Muted;
        }
        catch (Exception)
        {
        }
    }

    public void SetVolume(int volume, bool muted)
    {
        try
        {
            Player.Volume = Math.Clamp(volume, 0, 200);
            Player.Mute = muted;
        }
        catch (Exception)
        {
        }
    }

    public bool SetRate(float rate)
    {
        try
        {
            // True only when the player returns 0; a nonzero result or an exception gives false.
            return Player.SetRate(rate) == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Play calls this so crop, aspect and speed from the previous target do not carry over.
    /// </summary>
    private void ResetVideoAdjustments()
    {
        try
        {
            Player.AspectRatio = null;
            Player.CropGeometry = null;
            Player.SetRate(1f);
        }
        catch (Exception)
        {
        }
    }

    // "fill" crops edge to edge using the current viewport proportions;
    // any other value sets the aspect ratio.
    public void SetAspect(string ratio, int viewportWidth, int viewportHeight)
    {
        try
        {
            // A 1920x800 viewport gives crop "1920:800". "fill" with a zero dimension falls to the
            // else branch and clears both settings.
            if (ratio == "fill" && viewportWidth > 0 && viewportHeight > 0)
            {
                Player.AspectRatio = null;
                Player.CropGeometry = $"{viewportWidth}:{viewportHeight}";
            }
            else
            {
                Player.CropGeometry = null;
                Player.AspectRatio = ratio == "fill" ? null : ratio; // null = natural
            }
        }
        catch (Exception)
        {
        }
    }

    public (int Width, int Height) VideoSize()
    {
        try
        {
            uint width = 0, height = 0;
            // Queries video output 0; (0, 0) when the player reports no size or throws.
            return Player.Size(0, ref width, ref height) ? ((int)width, (int)height) : (0, 0);
        }
        catch (Exception)
        {
            return (0, 0);
        }
    }

    public PlayerStreamInfo? ReadStreamInfo()
    {
        try
        {
            // Returns null with no target, in any state other than playing, buffering or paused,
            // without media, or on any exception.
            if (CurrentTarget is null || Player.State is not (VLCState.Playing or VLCState.Buffering
                or VLCState.Paused)) return null;
            using var media = Player.Media;
            if (media is null) return null;
            string? videoCodec = null, audioCodec = null, language = null;
            double rate = 0;
            int channels = 0, sampleRate = 0;
            uint videoBitrate = 0, audioBitrate = 0;
            foreach (var track in media.Tracks)
            {
                // Only the first video track and the first audio track are used.
                if (track.TrackType == TrackType.Video && videoCodec is null)
                {
                    videoCodec = CodecName(track.TrackType, track.Codec);
                    videoBitrate = track.Bitrate;
                    // The frame rate is set only when the denominator is positive; 30000/1001
                    // gives about 29.97.
                    if (track.Data.Video.FrameRateDen > 0)
                        rate = (double)track.Data.Video.FrameRateNum / track.Data.Video.FrameRateDen;
                }
                else if (track.TrackType == TrackType.Audio && audioCodec is null)
                {
                    audioCodec = CodecName(track.TrackType, track.Codec);
                    audioBitrate = track.Bitrate;
                    channels = (int)track.Data.Audio.Channels;
                    sampleRate = (int)track.Data.Audio.Rate;
                    language = track.Language;
                }
            }

            var stats = media.Statistics;
            double inputKbps = stats.InputBitrate * 8000.0; // to kb/s
            int lostAudio = stats.LostAudioBuffers;
            int decodedFrames = stats.DecodedVideo;
            int lostPictures = stats.LostPictures;

            var (width, height) = VideoSize();
            string? server = null;
            try
            {
                server = new Uri(CurrentTarget.Url).Host;
            }
            catch (UriFormatException)
            {
                // Some sources are not absolute URIs; the panel simply
                // omits the server line then.
            }

            // Track bitrates are divided by 1000 with integer truncation. A length of zero or less
            // marks the stream as live.
            return new PlayerStreamInfo(width, height, videoCodec, rate, (int)(videoBitrate / 1000),
                audioCodec, channels, sampleRate, (int)(audioBitrate / 1000), language,
                inputKbps, lostAudio, decodedFrames, lostPictures, server,
                Player.Length <= 0 ? "live" : null);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? CodecName(TrackType type, uint fourcc)
    {
        if (fourcc == 0) return null;
        // Reads the four bytes of the value in machine byte order as ASCII, trims trailing NULs
        // and spaces, and lower-cases the result. Known codes map to display names; the rest are
        // upper-cased.
        var code = System.Text.Encoding.ASCII.GetString(BitConverter.GetBytes(fourcc)).TrimEnd('\0', ' ').ToLowerInvariant();
        return code switch
        {
            "h264" or "x264" or "avc1" => "H.264",
            "hevc" or "hev1" or "hvc1" or "h265" => "HEVC",
            "mp4v" => "MPEG-4",
            "mpgv" or "mp2v" => "MPEG-2",
            "av01" => "AV1",
            "vp90" or "vp09" => "VP9",
            "mp4a" or "aac " or "aac" => "AAC",
            "a52 " or "ac-3" or "a52" or "ac3" => "AC-3",
            "eac3" or "ec-3" => "E-AC-3",
            "mpga" or "mp3 " or "mp3" => "MP3",
            "dts " or "dts" or "dtsh" => "DTS",
            "opus" => "Opus",
            _ => code.ToUpperInvariant()
        };
    }

    /// <summary>
    /// Runs without the lock. Resuming refreshes _lastProgress so the watchdog does not count time
    /// spent paused as a stall.
    /// </summary>
    public void TogglePause()
    {
        if (Player.IsPlaying)
        {
            Player.Pause();
            _awake.AllowSleep();
        }
        else
        {
            _lastProgress = DateTime.UtcNow;
            _awake.KeepAwake();
            Player.Play();
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        // Cancels the session without replacing it. A null CurrentTarget makes the watchdog and
        // RecoverAsync stand idle until the next Play.
        lock (_gate)
        {
            _session.Cancel();
            CurrentTarget = null;
            Player.Stop();
            _awake.AllowSleep();
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SeekRelative(long seconds)
    {
        // Seconds become milliseconds and the target is floored at 0, so -10 s from 5000 ms seeks
        // to 0. Does nothing when the player is not seekable.
        if (Player.IsSeekable) Player.Time = Math.Max(0, Player.Time + seconds * 1000);
    }

    public void SetSubtitleTrack(int id) => Player.SetSpu(id);
    public void SetAudioTrack(int id) => Player.SetAudioTrack(id);

    /// <summary>
    /// Rebuilt from the player's track list and current track id on every read.
    /// </summary>
    public IReadOnlyList<PlayerTrackOption> AudioTracks =>
        PlayerTrackOption.FromDescriptions(
            Player.AudioTrackDescription?.Select(track => (track.Id, track.Name)),
            Player.AudioTrack, false);

    public IReadOnlyList<PlayerTrackOption> SubtitleTracks =>
        PlayerTrackOption.FromDescriptions(
            Player.SpuDescription?.Select(track => (track.Id, track.Name)), Player.Spu, true);

    /// <summary>
    /// Safe to call twice. The watchdog goes first so no new tick starts recovery. Stop re-enters
    /// the same lock and raises StateChanged while it is still held.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _watchdog.Dispose();
            Stop();
            _session.Dispose();
            _awake.Dispose();
            Player.Dispose();
            LibVLC.Dispose();
        }
    }

    /// <summary>
    /// Retries up to three times with delays of 1, 2 and 4 s. The first pass sets "Retry 1/3 in 1s"
    /// and reopens the URL after the delay, then checks playback 5 s later. A fourth pass sets
    /// Failure and allows sleep.
    /// </summary>
    private async Task RecoverAsync()
    {
        // A second caller that finds the flag set returns at once and leaves the running loop in
        // charge.
        if (Interlocked.Exchange(ref _retrying, 1) != 0) return;
        CancellationToken token;
        lock (_gate)
        {
            if (_disposed || CurrentTarget is null)
            {
                // The flag is released here because this early exit happens before the try block.
                _retrying = 0;
                return;
            }

            token = _session.Token;
        }

        try
        {
            while (!token.IsCancellationRequested)
            {
                int delaySeconds;
                lock (_gate)
                {
                    if (token.IsCancellationRequested || _disposed || CurrentTarget is null) return;
                    if (_retryCount >= 3)
                    {
                        Failure = "Playback failed after three retries. Check your connection, then choose Retry or Back.";
                        RecoveryStatus = "";
                        _awake.AllowSleep();
                        return;
                    }

                    delaySeconds = 1 << _retryCount++;
                    RecoveryStatus = $"Retry {_retryCount}/3 in {delaySeconds}s";
                }

                // Cancellation by Play or Stop ends the wait with OperationCanceledException,
                // which is swallowed below.
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), token);
                lock (_gate)
                {
                    if (token.IsCancellationRequested || _disposed || CurrentTarget is null) return;
                    // The position is read before Stop so it can be restored after reopening.
                    var position = Player.Time;
                    Player.Stop();
                    PlayMedia(CurrentTarget.Url);
                    // Not awaited, so the lock is released; ResumeAsync polls for seekability by
                    // itself.
                    if (CurrentTarget.Kind != CatalogueKind.Live && position > 0)
                        _ = ResumeAsync(position, token);
                }

                await Task.Delay(TimeSpan.FromSeconds(5), token);
                lock (_gate)
                {
                    if (token.IsCancellationRequested || _disposed) return;
                    // If the player is still not playing after 5 s, the loop makes the next retry
                    // with double the delay.
                    if (Player.IsPlaying)
                    {
                        RecoveryStatus = "";
                        _retryCount = 0;
                        return;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Any other exception, such as Uri parsing failing in PlayMedia, ends recovery with
            // this message; it is written without the lock.
            Failure = "Playback could not recover. Choose Retry or Back.";
        }
        finally
        {
            // Runs on every exit from the try block, so a later trigger can start a new loop.
            Interlocked.Exchange(ref _retrying, 0);
        }
    }

    private async Task ResumeAsync(long position, CancellationToken token)
    {
        try
        {
            // Polls every 250 ms, up to 40 times (about 10 s). It seeks once when the player
            // becomes seekable and gives up silently otherwise.
            for (var attempt = 0; attempt < 40; attempt++)
            {
                await Task.Delay(250, token);
                lock (_gate)
                {
                    if (_disposed || token.IsCancellationRequested) return;
                    if (!Player.IsSeekable) continue;
                    Player.Time = position;
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
