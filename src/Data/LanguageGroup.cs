/*
 * Records for a language group's category counts by kind, with their total, and for a playlist's
 * live, movie and series counts.
 */
namespace Cyvofen.Windows.Data;

public sealed record LanguageGroup(string Key, string Name, IReadOnlyList<string> Prefixes, int LiveCategories, int MovieCategories,
    int SeriesCategories, int Items, bool Hidden, int Position)
{
    public int Categories => LiveCategories + MovieCategories + SeriesCategories;
}

public sealed record PlaylistCounts(int Live, int Movies, int Series);
