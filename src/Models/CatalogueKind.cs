namespace Cyvofen.Windows.Models
{
    // Live channel, movie or series.
    public enum CatalogueKind { Live, Movie, Series }
}
