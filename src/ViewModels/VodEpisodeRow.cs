/*
 * Builds a display row for one series episode from a playback position in seconds, picking a
 * thumbnail and deriving watched state, progress fraction and resume point.
 */
using Cyvofen.Windows.Models;
using Cyvofen.Windows.Services;

namespace Cyvofen.Windows.ViewModels;

public sealed class VodEpisodeRow
{
    public VodEpisodeRow(SeriesEpisode episode, string fallbackArtwork, int position = 0, int? duration = null)
    {
        Episode = episode;
        ThumbUrl = string.IsNullOrWhiteSpace(episode.ArtworkUrl) ? fallbackArtwork : episode.ArtworkUrl;
        var length = duration ?? episode.DurationSeconds;
        // An episode counts as watched within its last 30 seconds: at length 1200, position 1170
        // or later is watched.
        Watched = length is > 0 && position >= length - 30;
        // Progress appears only past 30 seconds; position 600 of 1200 gives 0.5.
        Progress = !Watched && length is > 0 && position > 30 ? Math.Clamp((double)position / length.Value, 0, 1) : 0;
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
