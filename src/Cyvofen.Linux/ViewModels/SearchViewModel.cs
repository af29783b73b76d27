/*
 * Searches the catalogue for every content kind and groups the hits into one section per kind,
 * which filter chips can narrow down. Setting Query starts SearchAsync. It fetches a first page
 * per kind off the UI thread and drops the results if a newer search or a playlist change has
 * happened in the meantime. Otherwise it rebuilds SearchSections, and each rebuild refreshes
 * VisibleSections through the CollectionChanged handler. The chosen filter decides whether
 * sections show their short preview or their full list, and opening a result hands it to the
 * matching shell page.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Threading;
using Cyvofen.Linux.Data;
using Cyvofen.Linux.Models;

namespace Cyvofen.Linux.ViewModels;

public sealed class SearchViewModel : ObservableObject, MainWindowViewModel.IPageViewModel
{
    private readonly CyvofenDatabase _database;
    private readonly MainWindowViewModel _shell;
    /// <summary>
    /// Each search increments this number; a search or load-more whose captured number no longer
    /// matches has been superseded and discards its results.
    /// </summary>
    private int _searchVersion;
    private string _query = "";
    private bool _isSearching;
    private CatalogueKind? _filter;

    public ObservableCollection<HomeSearchSection> SearchSections { get; } = [];
    public ObservableCollection<HomeSearchSection> VisibleSections { get; } = [];
    public ICommand OpenResultCommand { get; }
    public ICommand ClearCommand { get; }

    public SearchViewModel(CyvofenDatabase database, MainWindowViewModel shell)
    {
        _database = database;
        _shell = shell;
        OpenResultCommand = new RelayCommand(parameter =>
        {
            if (parameter is not ContentItem item)
            {
                return;
            }

            // Live results open on the Live page without navigating there first; movie and series
            // results switch the shell to their page before the item is opened.
            if (item.Kind is not CatalogueKind.Live)
            {
                _shell.Navigate(item.Kind is CatalogueKind.Live ? "live" : item.Kind is CatalogueKind.Movie ? "movies" : "series");
            }
            (item.Kind switch { CatalogueKind.Live => _shell.Live, CatalogueKind.Movie => _shell.Movies, _ => _shell.Series }).OpenItem(item);
        });
        ClearCommand = new RelayCommand(_ => Query = "");
        // Every change to the result sections, including the Clear and Add calls in SearchAsync,
        // filters VisibleSections again and refreshes the empty-state flags and chip counts.
        SearchSections.CollectionChanged += (_, _) => RefreshVisible();
    }

    public event EventHandler? FocusRequested;

    public string Query
    {
        get => _query;
        set
        {
            // SetProperty returns false for an unchanged value, so setting the same text again
            // starts no new search.
            if (!SetProperty(ref _query, value))
            {
                return;
            }

            Raise(nameof(HasQuery));
            Raise(nameof(ShowPrompt));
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
            if (!SetProperty(ref _isSearching, value))
            {
                return;
            }

            Raise(nameof(NoResults));
            Raise(nameof(ShowSkeleton));
            Raise(nameof(NoFilteredResults));
        }
    }

    /// <summary>
    /// These three flags separate the states: the skeleton while the first results load, no results
    /// at all, and results that exist but are all hidden by the current filter.
    /// </summary>
    public bool NoResults => HasQuery && !IsSearching && SearchSections.Count == 0;
    public bool ShowSkeleton => IsSearching && SearchSections.Count == 0;
    public bool NoFilteredResults => HasQuery && !IsSearching && SearchSections.Count > 0 && VisibleSections.Count == 0;
    public string FilteredEmptyText => $"No {_filter?.Title().ToLowerInvariant() ?? ""} results for “{Query.Trim()}”";

    public bool FilterAll { get => _filter is null; set => SetFilter(null, value); }
    public bool FilterLive { get => _filter == CatalogueKind.Live; set => SetFilter(CatalogueKind.Live, value); }
    public bool FilterMovies { get => _filter == CatalogueKind.Movie; set => SetFilter(CatalogueKind.Movie, value); }
    public bool FilterSeries { get => _filter == CatalogueKind.Series; set => SetFilter(CatalogueKind.Series, value); }

    public string AllLabel => "All";
    public string LiveLabel => ChipLabel("Live TV", CatalogueKind.Live);
    public string MoviesLabel => ChipLabel("Movies", CatalogueKind.Movie);
    public string SeriesLabel => ChipLabel("Series", CatalogueKind.Series);

    private void SetFilter(CatalogueKind? kind, bool selected)
    {
        // A chip being unchecked only re-raises the filter flags, once the
        // binding callback that unchecked it has finished.
        if (!selected)
        {
            Dispatcher.UIThread.Post(RaiseFilters);
            return;
        }

        if (_filter == kind)
        {
            return;
        }

        // Picking one kind expands every section to its full list, while going back to All
        // collapses them to their previews.
        _filter = kind;
        foreach (var section in SearchSections)
        {
            section.Expanded = kind is not null;
        }
        RaiseFilters();
        RefreshVisible();
    }

    private void SelectFilter(CatalogueKind? kind)
    {
        SetFilter(kind, selected: true);
    }

    private void RaiseFilters()
    {
        Raise(nameof(FilterAll));
        Raise(nameof(FilterLive));
        Raise(nameof(FilterMovies));
        Raise(nameof(FilterSeries));
    }

    private string ChipLabel(string name, CatalogueKind kind)
    {
        // Gives for example "Movies  48+" when the movie section holds 48 items with more to load,
        // and the plain name when the search found no movies.
        var count = SearchSections.FirstOrDefault(s => s.Kind == kind)?.CountText;
        return count is null ? name : $"{name}  {count}";
    }

    private void RefreshVisible()
    {
        VisibleSections.Clear();
        // With no filter every section passes; with a filter only the section of that kind passes,
        // and there is one section per kind at most.
        foreach (var section in SearchSections.Where(s => _filter is not { } kind || s.Kind == kind))
        {
            VisibleSections.Add(section);
        }
        Raise(nameof(NoResults));
        Raise(nameof(ShowSkeleton));
        Raise(nameof(NoFilteredResults));
        Raise(nameof(FilteredEmptyText));
        Raise(nameof(LiveLabel));
        Raise(nameof(MoviesLabel));
        Raise(nameof(SeriesLabel));
    }

    public void OpenFirstResult()
    {
        // Takes the first item of the first visible section, so with a filter active it opens the
        // top hit of that kind.
        var item = VisibleSections.SelectMany(section => section.Items).FirstOrDefault();
        if (item is not null)
        {
            OpenResultCommand.Execute(item);
        }
    }

    public Task ActivateAsync()
    {
        FocusRequested?.Invoke(this, EventArgs.Empty);
        return SearchAsync();
    }

    public void RequestFocus()
    {
        FocusRequested?.Invoke(this, EventArgs.Empty);
    }

    private async Task SearchAsync()
    {
        // Interlocked keeps the increment atomic; the number and the playlist are captured before
        // the await so the later check can tell whether this search is still current.
        var version = Interlocked.Increment(ref _searchVersion);
        var playlist = _shell.ActivePlaylistId;
        var query = Query;
        IsSearching = true;

        // One page per kind, so a busy kind cannot crowd the others out.
        var pages = await Task.Run(() => Enum.GetValues<CatalogueKind>()
            .Select(kind => (kind, items: _database.Page(playlist, kind, null, query, 0, 49)))
            .ToList());
        // A stale search returns without touching the sections or IsSearching.
        if (version != _searchVersion || playlist != _shell.ActivePlaylistId)
        {
            return;
        }

        SearchSections.Clear();
        foreach (var result in pages.Where(result => result.items.Count > 0))
        {
            var section = new HomeSearchSection(result.kind);
            section.LoadMoreCommand = new AsyncRelayCommand(async _ =>
            {
                // The offset is the number of items already held, so after a first page of 48 the
                // next request starts at 48, with the query and playlist of the original search.
                var more = await Task.Run(() => _database.Page(playlist, result.kind, null, query, section.Items.Count, 49));
                if (version != _searchVersion || playlist != _shell.ActivePlaylistId)
                {
                    return;
                }
                section.Append(more);
                Raise(nameof(LiveLabel));
                Raise(nameof(MoviesLabel));
                Raise(nameof(SeriesLabel));
            });
            section.ShowAllCommand = new RelayCommand(_ => SelectFilter(result.kind));
            section.Append(result.items);
            SearchSections.Add(section);
        }
        IsSearching = false;
    }
}

/// <summary>
/// Holds one kind's search results: Items holds everything loaded, Preview holds the first
/// PreviewLimit of them (14 for live, 7 otherwise), and Expanded picks which of the two the view
/// shows.
/// </summary>
public sealed class HomeSearchSection : ObservableObject
{
    private static readonly ObservableCollection<ContentItem> None = [];
    private readonly CatalogueKind _kind;
    private bool _hasMore;
    private bool _expanded;

    public HomeSearchSection(CatalogueKind kind)
    {
        _kind = kind;
        Items = [];
        Preview = [];
    }

    private int PreviewLimit => _kind is CatalogueKind.Live ? 14 : 7;

    public CatalogueKind Kind => _kind;
    public string Title => _kind is CatalogueKind.Series ? "TV Series" : _kind.Title();
    public bool IsLive => _kind is CatalogueKind.Live;
    public bool IsPoster => _kind is not CatalogueKind.Live;

    public ObservableCollection<ContentItem> Items { get; }
    public ObservableCollection<ContentItem> Preview { get; }
    /// <summary>
    /// Each section returns the shared empty collection for the layout that does not match its
    /// kind, so a template can bind both lists and only one of them fills.
    /// </summary>
    public ObservableCollection<ContentItem> LiveItems => !IsLive ? None : Expanded ? Items : Preview;
    public ObservableCollection<ContentItem> PosterItems => IsLive ? None : Expanded ? Items : Preview;

    public ICommand? LoadMoreCommand { get; set; }
    public ICommand? ShowAllCommand { get; set; }

    public bool HasMore
    {
        get => _hasMore;
        private set
        {
            if (SetProperty(ref _hasMore, value))
            {
                Raise(nameof(CountText));
                RaiseButtons();
            }
        }
    }

    public bool Expanded
    {
        get => _expanded;
        set
        {
            if (SetProperty(ref _expanded, value))
            {
                Raise(nameof(LiveItems));
                Raise(nameof(PosterItems));
                RaiseButtons();
            }
        }
    }

    public bool ShowAllVisible => !Expanded && (Items.Count > PreviewLimit || HasMore);
    public bool ShowMoreVisible => Expanded && HasMore;
    public string CountText => HasMore ? $"{Items.Count}+" : Items.Count.ToString();

    public void Append(IReadOnlyList<ContentItem> page)
    {
        foreach (var item in page.Take(48))
        {
            Items.Add(item);
            if (Preview.Count < PreviewLimit)
            {
                Preview.Add(item);
            }
        }
        // Pages are requested with 49 rows but only 48 are kept, and the 49th only signals that
        // more exist. A page of 49 gives 48 items and CountText "48+", while a page of 30 gives
        // "30" and no more button.
        HasMore = page.Count > 48;
        Raise(nameof(CountText));
        RaiseButtons();
    }

    private void RaiseButtons()
    {
        Raise(nameof(ShowAllVisible));
        Raise(nameof(ShowMoreVisible));
    }
}
