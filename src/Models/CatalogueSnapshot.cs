/*
 * Holds catalogue counts; HasCatalogue needs a positive live, movie or series count, ignoring
 * playlist counts.
 */
namespace Cyvofen.Windows.Models;

public sealed record CatalogueSnapshot(
    int PlaylistCount,
    int ReadyPlaylistCount,
    int LiveCount,
    int MovieCount,
    int SeriesCount)
{
    public bool HasCatalogue => LiveCount > 0 || MovieCount > 0 || SeriesCount > 0;
}
