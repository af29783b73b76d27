namespace Cyvofen.Windows.Data
{
    /// <summary>A stored resume point for one series episode.</summary>
    public sealed record EpisodeProgress(string ProviderId, int Position, int? Duration, double UpdatedAt);
}
