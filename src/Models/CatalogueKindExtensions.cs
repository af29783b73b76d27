/*
 * Extension methods turn a catalogue kind into its API name and its display title.
 */
namespace Cyvofen.Windows.Models;

public static class CatalogueKindExtensions
{
    /// <summary>
    /// Any kind other than Live or Movie maps to series.
    /// </summary>
    public static string ApiName(this CatalogueKind kind) => kind switch
    {
        CatalogueKind.Live => "live",
        CatalogueKind.Movie => "movie",
        _ => "series"
    };

    public static string Title(this CatalogueKind kind) => kind switch
    {
        CatalogueKind.Live => "Live TV",
        CatalogueKind.Movie => "Movies",
        _ => "Series"
    };
}
