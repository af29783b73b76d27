/*
 * Wraps one series episode for display, working out its thumbnail, watched state, progress
 * fraction and resume point from a saved position and duration.
 */
using Cyvofen.Linux.Models;
using Cyvofen.Linux.Services;

namespace Cyvofen.Linux.ViewModels;

public sealed class VodEpisodeRow
{
    public VodEpisodeRow(SeriesEpisode episode, string fallbackArtwork, int position, int? duration)
    {
        Episode = episode;
        ThumbUrl = string.IsNullOrWhiteSpace(episode.ArtworkUrl) ? fallbackArtwork : episode.ArtworkUrl;
        int? effectiveDuration = duration ?? episode.DurationSeconds;
        // Within the last 30 seconds counts as watched: duration 1500, position 1470 gives true,
        // so there is no progress or resume point.
        Watched = effectiveDuration is > 0 && position >= effectiveDuration - 30;
        // Progress only shows past 30 seconds: position 600 of duration 1500 gives 0.4.
        Progress = !Watched && effectiveDuration is > 0 && position > 30
            ? Math.Clamp((double)position / effectiveDuration.Value, 0, 1)
            : 0;
        ResumePosition = !Watched && position > 30 ? position : 0;
    }

    public SeriesEpisode Episode { get; }
    public string ThumbUrl { get; }
    public string Title => $"E{Episode.EpisodeNumber:00} · {Episode.Title}";
    public string Plot => Episode.Plot;
    public string DurationText => Episode.DurationSeconds is > 0 ? TimeFormat.Duration(TimeSpan.FromSeconds(Episode.DurationSeconds.Value)) : "";
    public bool Watched { get; }
    public double Progress { get; }
    public bool HasProgress => Progress > 0;
    public int ResumePosition { get; }
}
