/*
 * Runs the text search across every content kind for the active playlist and turns each non-empty
 * result into a HomeSearchSection. Setting Query starts a search without awaiting it. A version
 * counter and the playlist captured at the start let a finished search or load-more drop its
 * results if a newer search began or the playlist changed. VisibleSections is rebuilt from
 * SearchSections by the current filter after each collection change and filter switch. The filter
 * chips are four boolean views over one nullable kind, and picking a single kind expands every
 * section while All collapses them.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using Cyvofen.Windows.Data;
using Cyvofen.Windows.Models;

namespace Cyvofen.Windows.ViewModels;

public sealed class SearchViewModel : ObservableObject, MainWindowViewModel.IPageViewModel
{
    private readonly CyvofenDatabase _database;
    private readonly MainWindowViewModel _shell;
    private int _searchVersion;
    private bool _isSearching;
    private CatalogueKind? _filter;

    public SearchViewModel(CyvofenDatabase database, MainWindowViewModel shell)
    {
        _database = database;
        _shell = shell;
        // Non-live items navigate to their catalogue page first, while live items open in the live
        // catalogue with no navigation. Any kind other than Live or Movie is routed to series.
        OpenResultCommand = new RelayCommand(parameter =>
        {
            if (parameter is not ContentItem item) return;
            var page = item.Kind switch
            {
                CatalogueKind.Live => "live",
                CatalogueKind.Movie => "movies",
                _ => "series"
            };
            if (item.Kind != CatalogueKind.Live) _shell.Navigate(page);
            var catalogue = item.Kind switch
            {
                CatalogueKind.Live => _shell.Live,
                CatalogueKind.Movie => _shell.Movies,
                _ => _shell.Series
            };
            catalogue.OpenItem(item);
        });
        ClearCommand = new RelayCommand(_ => Query = "");
        // Each Clear and Add made during a search refreshes the visible list and the chip labels
        // through this handler.
        SearchSections.CollectionChanged += (_, _) => RefreshVisible();
    }

    public event EventHandler? FocusRequested;

    public ObservableCollection<HomeSearchSection> SearchSections { get; } = [];
    public ObservableCollection<HomeSearchSection> VisibleSections { get; } = [];
    public ICommand OpenResultCommand { get; }
    public ICommand ClearCommand { get; }

    private string _query = "";
    public string Query
    {
        get => _query;
        set
        {
            if (!SetProperty(ref _query, value)) return;
            Raise(nameof(HasQuery), nameof(ShowPrompt));
            // Not awaited; overlapping searches are settled by the version check in SearchAsync.
            _ = SearchAsync();
        }
    }

    public bool HasQuery => !string.IsNullOrWhiteSpace(Query);
    public bool ShowPrompt => !HasQuery;

    public bool IsSearching
    {
        get => _isSearching;
        private set
        {
            if (!SetProperty(ref _isSearching, value)) return;
            Raise(nameof(NoResults), nameof(ShowSkeleton), nameof(NoFilteredResults));
        }
    }

    public bool NoResults => HasQuery && !IsSearching && SearchSections.Count == 0;
    /// <summary>
    /// Old sections stay in place until new results arrive, so the skeleton shows only when there
    /// were none to display.
    /// </summary>
    public bool ShowSkeleton => IsSearching && SearchSections.Count == 0;
    public bool NoFilteredResults => HasQuery && !IsSearching && SearchSections.Count > 0 && VisibleSections.Count == 0;
    public string FilteredEmptyText => $"No {_filter?.Title().ToLowerInvariant() ?? ""} results for “{Query.Trim()}”";

    public bool FilterAll
    {
        get => _filter is null;
        set => SetFilter(null, value);
    }

    public bool FilterLive
    {
        get => _filter == CatalogueKind.Live;
        set => SetFilter(CatalogueKind.Live, value);
    }

    public bool FilterMovies
    {
        get => _filter == CatalogueKind.Movie;
        set => SetFilter(CatalogueKind.Movie, value);
    }

    public bool FilterSeries
    {
        get => _filter == CatalogueKind.Series;
        set => SetFilter(CatalogueKind.Series, value);
    }

    public string AllLabel => "All";
    public string LiveLabel => ChipLabel("Live TV", CatalogueKind.Live);
    public string MoviesLabel => ChipLabel("Movies", CatalogueKind.Movie);
    public string SeriesLabel => ChipLabel("Series", CatalogueKind.Series);

    // A chip being deselected only re-raises the filter flags, posted so it
    // happens outside the change notification that triggered it.
    private void SetFilter(CatalogueKind? kind, bool selected)
    {
        if (!selected)
        {
            Dispatcher.UIThread.Post(RaiseFilters);
            return;
        }
        if (_filter == kind) return;
        _filter = kind;
        // A single kind shows its full list, and returning to All shows the previews again.
        foreach (var section in SearchSections) section.Expanded = kind is not null;
        RaiseFilters();
        RefreshVisible();
    }

    private void SelectFilter(CatalogueKind? kind) => SetFilter(kind, true);

    private void RaiseFilters()
    {
        Raise(nameof(FilterAll), nameof(FilterLive), nameof(FilterMovies), nameof(FilterSeries));
    }

    private string ChipLabel(string name, CatalogueKind kind)
    {
        var section = SearchSections.FirstOrDefault(s => s.Kind == kind);
        // Produces labels such as "Live TV  48+", with the count taken from the section's
        // CountText.
        return section is null ? name : $"{name}  {section.CountText}";
    }

    private void RefreshVisible()
    {
        VisibleSections.Clear();
        foreach (var section in SearchSections.Where(s => _filter is null || s.Kind == _filter))
            VisibleSections.Add(section);
        Raise(nameof(NoResults), nameof(ShowSkeleton), nameof(NoFilteredResults), nameof(FilteredEmptyText));
        Raise(nameof(LiveLabel), nameof(MoviesLabel), nameof(SeriesLabel));
    }

    public void OpenFirstResult()
    {
        // Sections are added in CatalogueKind enum order, so this opens the first item of the
        // first visible kind that has results.
        var first = VisibleSections.SelectMany(section => section.Items).FirstOrDefault();
        if (first is not null) OpenResultCommand.Execute(first);
    }

    public Task ActivateAsync()
    {
        FocusRequested?.Invoke(this, EventArgs.Empty);
        return SearchAsync();
    }

    public void RequestFocus() => FocusRequested?.Invoke(this, EventArgs.Empty);

    private async Task SearchAsync()
    {
        // Captured before the await so that the results can be matched to this request afterwards.
        var version = ++_searchVersion;
        var playlist = _shell.ActivePlaylistId;
        var query = Query;
        IsSearching = true;

        // Each kind is queried for 49 rows from offset 0, one more than a section keeps, so Append
        // can tell whether another page exists. A blank query yields empty lists, which leaves no
        // sections.
        var results = await Task.Run(() => Enum.GetValues<CatalogueKind>()
            .Select(kind => (kind, items: !string.IsNullOrWhiteSpace(query) ? _database.Page(playlist, kind, null, query, 0, 49) : []))
            .ToList());
        // A newer search or a playlist switch has replaced this request, so its results are
        // discarded and the current sections are left untouched.
        if (version != _searchVersion || playlist != _shell.ActivePlaylistId) return;

        SearchSections.Clear();
        foreach (var result in results.Where(result => result.items.Count > 0))
        {
            var section = new HomeSearchSection(result.kind);
            section.LoadMoreCommand = new AsyncRelayCommand(async _ =>
            {
                // The offset is the number of items already held, which counts only the 48 kept
                // per page. After the first page the offset is 48, so the extra 49th row comes
                // back as the first row of this page.
                var page = await Task.Run(() => _database.Page(playlist, result.kind, null, query, section.Items.Count, 49));
                if (version != _searchVersion || playlist != _shell.ActivePlaylistId) return;
                section.Append(page);
                Raise(nameof(LiveLabel), nameof(MoviesLabel), nameof(SeriesLabel));
            });
            // Show all works by selecting this section's kind as the filter, and that selection
            // also expands the section.
            section.ShowAllCommand = new RelayCommand(_ => SelectFilter(result.kind));
            section.Append(result.items);
            SearchSections.Add(section);
        }

        IsSearching = false;
    }
}
