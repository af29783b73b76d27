/*
 * Observable rows for the category rail and season chips; both notify bindings through the base
 * class's SetProperty and Raise, and the rail entry re-raises its formatted count text whenever
 * Count changes.
 */
namespace Cyvofen.Windows.ViewModels;

/// <summary>One row of the category rail. <see cref="Category"/> is null for the pseudo
/// rows (All / Favourites).</summary>
public sealed class CatalogueRailEntry(
    CatalogueRailKind kind,
    string name,
    int? count,
    Models.CategoryRecord? category = null) : ObservableObject
{
    private int? _count = count;

    public CatalogueRailKind Kind { get; } = kind;
    public Models.CategoryRecord? Category { get; } = category;
    public string Name { get; } = name;
    public bool IsAll => Kind == CatalogueRailKind.All;
    public bool IsFavourites => Kind == CatalogueRailKind.Favourites;
    public bool IsPseudo => Kind != CatalogueRailKind.Category;

    public int? Count
    {
        get => _count;
        set
        {
            // CountText is derived from _count, so it is re-raised only when SetProperty reports a
            // change.
            if (SetProperty(ref _count, value))
            {
                Raise(nameof(CountText));
            }
        }
    }

    /// <summary>
    /// N0 groups digits by the current culture, e.g. 12345 becomes "12,345" in en-US; a null count
    /// shows as empty.
    /// </summary>
    public string CountText => _count is int n ? n.ToString("N0") : "";
}

/// <summary>One selectable season chip. <see cref="Number"/> 0 is the specials bucket.</summary>
public sealed class VodSeasonChip(int number) : ObservableObject
{
    private bool _selected;

    public int Number { get; } = number;
    public string Label => Number == 0 ? "Specials" : $"Season {Number}";

    public bool IsSelected
    {
        get => _selected;
        set => SetProperty(ref _selected, value);
    }

    public void Refresh() => Raise(nameof(IsSelected));
}
