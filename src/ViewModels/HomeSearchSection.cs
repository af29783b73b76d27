/*
 * Holds one content kind's search results for the home search page, growing in pages of up to 48
 * items while also keeping a short preview row. Append adds items to the full list, fills the
 * preview up to its limit, and uses the page size to decide whether more can be fetched. The owner
 * supplies LoadMoreCommand and ShowAllCommand. Expanded switches the bound list from the preview
 * to the full list, and the two button flags follow from Expanded, HasMore and the item count.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Cyvofen.Windows.Models;

namespace Cyvofen.Windows.ViewModels;

public sealed class HomeSearchSection : ObservableObject
{
    private readonly CatalogueKind _kind;
    private bool _hasMore;
    private bool _expanded;

    // Home search collapses each content type into a single row, so long
    // result sets stay scannable instead of stretching the page.
    private int PreviewLimit => _kind == CatalogueKind.Live ? 14 : 7;

    // One backing collection feeds two renderings: one for live TV and one
    // for posters. The rendering that does not apply gets this empty list.
    private static readonly ObservableCollection<ContentItem> None = [];

    public HomeSearchSection(CatalogueKind kind)
    {
        _kind = kind;
        Items = [];
        Preview = [];
    }

    public CatalogueKind Kind => _kind;
    public string Title => _kind == CatalogueKind.Series ? "TV Series" : _kind.Title();
    public bool IsLive => _kind == CatalogueKind.Live;
    public bool IsPoster => _kind != CatalogueKind.Live;
    public ObservableCollection<ContentItem> Items { get; }
    public ObservableCollection<ContentItem> Preview { get; }

    /// <summary>
    /// Only one of LiveItems and PosterItems is non-empty, chosen by kind, and that one switches
    /// between Preview and Items as Expanded changes.
    /// </summary>
    public ObservableCollection<ContentItem> LiveItems => IsLive ? (Expanded ? Items : Preview) : None;
    public ObservableCollection<ContentItem> PosterItems => IsLive ? None : (Expanded ? Items : Preview);

    public ICommand? LoadMoreCommand { get; set; }
    public ICommand? ShowAllCommand { get; set; }

    public bool HasMore
    {
        get => _hasMore;
        private set
        {
            if (!SetProperty(ref _hasMore, value)) return;
            Raise(nameof(CountText));
            RaiseButtons();
        }
    }

    public bool Expanded
    {
        get => _expanded;
        set
        {
            if (!SetProperty(ref _expanded, value)) return;
            Raise(nameof(LiveItems), nameof(PosterItems));
            RaiseButtons();
        }
    }

    /// <summary>
    /// For a movie section with 10 items and no further page, 10 exceeds the limit of 7, so Show
    /// all appears; with 5 items it stays hidden unless HasMore is set.
    /// </summary>
    public bool ShowAllVisible => !Expanded && (Items.Count > PreviewLimit || HasMore);
    public bool ShowMoreVisible => Expanded && HasMore;
    /// <summary>
    /// After a full page with more to come, this reads 48+.
    /// </summary>
    public string CountText => HasMore ? $"{Items.Count}+" : Items.Count.ToString();

    public void Append(IReadOnlyList<ContentItem> page)
    {
        // Callers request 49 rows but only 48 are kept. The 49th only signals that another page
        // exists, so a page of 49 sets HasMore and a page of 30 clears it.
        foreach (var item in page.Take(48))
        {
            Items.Add(item);
            if (Preview.Count < PreviewLimit) Preview.Add(item);
        }
        HasMore = page.Count > 48;
        // Raised again even when HasMore did not change, because the count and the button flags
        // depend on Items.Count, which just grew.
        Raise(nameof(CountText));
        RaiseButtons();
    }

    private void RaiseButtons() => Raise(nameof(ShowAllVisible), nameof(ShowMoreVisible));
}
