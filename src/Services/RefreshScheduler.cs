/*
 * Refreshes playlists in the background on a timer that first fires two minutes after construction
 * and then hourly. Each tick either re-imports a catalogue older than the configured age or
 * refreshes the guide when its interval has passed. Per-playlist attempt and guide times are kept
 * in memory only, so they reset on restart.
 */
using Cyvofen.Windows.Data;
using Cyvofen.Windows.Models;

namespace Cyvofen.Windows.Services;

public sealed class RefreshScheduler : IDisposable
{
    private readonly CyvofenDatabase _database; private readonly PlaylistService _playlists;
    private readonly System.Threading.Timer _timer; private int _running;
    private readonly Dictionary<long, DateTimeOffset> _lastGuide = []; private readonly Dictionary<long, DateTimeOffset> _lastAttempt = [];
    public RefreshScheduler(CyvofenDatabase database, PlaylistService playlists)
    { _database = database; _playlists = playlists; _timer = new(_ => _ = TickAsync(), null, TimeSpan.FromMinutes(2), TimeSpan.FromHours(1)); }
    private async Task TickAsync()
    {
        // If the previous tick is still running, this tick is skipped rather than overlapped.
        if (Interlocked.Exchange(ref _running, 1) != 0) return;
        try
        {
            var settings = AppSettings.Current;
            foreach (var playlist in _database.GetPlaylists().Where(p => p.SyncState is "ready" or "error" or "interrupted"))
            {
                // Allows at most one attempt per playlist per hour. The time is recorded before
                // the attempt, so a failure still waits out the hour.
                if (_lastAttempt.TryGetValue(playlist.Id, out var attempt) && DateTimeOffset.UtcNow - attempt < TimeSpan.FromHours(1)) continue;
                _lastAttempt[playlist.Id] = DateTimeOffset.UtcNow;
                // A catalogue refresh takes precedence over a guide refresh. The guide time is
                // recorded only after a successful refresh, and failures are ignored.
                if (settings.AutoRefreshPlaylist && IsOlderThan(playlist, TimeSpan.FromHours(settings.PlaylistRefreshHours))) await _playlists.RetryAsync(playlist.Id);
                else if (settings.AutoRefreshEpg && ( !_lastGuide.TryGetValue(playlist.Id, out var last) || DateTimeOffset.UtcNow - last > TimeSpan.FromHours(settings.EpgRefreshHours))) try { await _playlists.RefreshGuideAsync(playlist.Id); _lastGuide[playlist.Id] = DateTimeOffset.UtcNow; } catch { }
            }
        }
        catch { }
        finally { Interlocked.Exchange(ref _running, 0); }
    }
    /// <summary>
    /// A playlist never synced counts as stale; LastSyncAt is read as Unix seconds.
    /// </summary>
    private static bool IsOlderThan(PlaylistRecord playlist, TimeSpan age) => playlist.LastSyncAt is null || DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds((long)playlist.LastSyncAt.Value) > age;
    public void Dispose() => _timer.Dispose();
}
