/*
 * Lists the language groups detected in the active playlist and lets the user show, hide and
 * reorder them, saving each change to the database straight away. ReloadAsync reads the groups off
 * the UI thread and rebuilds the rows, giving each row a callback that saves its own visibility
 * toggle. The bulk commands change rows silently and then save every row themselves. Each
 * visibility change refreshes the summary and invalidates the home page. Moving a row saves the
 * whole key order and turns on sorting categories by language.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Cyvofen.Windows.Data;
using Cyvofen.Windows.Services;

namespace Cyvofen.Windows.ViewModels;

public sealed class SettingsLanguagesViewModel : ObservableObject
{
    private readonly CyvofenDatabase _database;
    private readonly MainWindowViewModel _shell;
    private int _version;
    private bool _loading;

    public SettingsLanguagesViewModel(CyvofenDatabase database, MainWindowViewModel shell)
    {
        _database = database;
        _shell = shell;

        // int.MinValue is a marker meaning "move to the top", not a step count.
        MoveTopCommand = new RelayCommand(p => Move(p, int.MinValue));
        MoveUpCommand = new RelayCommand(p => Move(p, -1));
        MoveDownCommand = new RelayCommand(p => Move(p, 1));
        ShowAllCommand = new RelayCommand(_ => SetAll(true));
        OnlyThisCommand = new RelayCommand(p => { if (p is LanguageRow row) OnlyThis(row); });
    }

    public AppSettings Prefs => AppSettings.Current;
    public ObservableCollection<LanguageRow> Rows { get; } = [];

    public bool IsLoading
    {
        get => _loading;
        private set => SetProperty(ref _loading, value);
    }

    public bool HasRows => Rows.Count > 0;

    /// <summary>
    /// With 5 rows, 3 of them visible, and hidden rows holding 40 and 1200 categories, this reads
    /// "5 languages detected · 3 shown · 1,240 categories hidden". Digit grouping follows the
    /// current culture.
    /// </summary>
    public string Summary => Rows.Count == 0
        ? ""
        : $"{Rows.Count} languages detected · {Rows.Count(r => r.IsVisible)} shown · {Rows.Where(r => !r.IsVisible).Sum(r => r.Group.Categories):N0} categories hidden";

    public ICommand MoveTopCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }
    public ICommand ShowAllCommand { get; }
    public ICommand OnlyThisCommand { get; }

    public async Task ReloadAsync()
    {
        var version = ++_version;
        var playlist = _shell.ActivePlaylistId;
        // The loading flag is set only when no rows exist yet, so a reload keeps the existing rows
        // on screen.
        IsLoading = Rows.Count == 0;
        try
        {
            var groups = await Task.Run(() => _database.GetLanguageGroups(playlist));
            // A newer reload started meanwhile, and its results replace these.
            if (version != _version) return;

            Rows.Clear();
            foreach (var group in groups)
            {
                Rows.Add(new LanguageRow(group, visible => SetVisible(group.Key, visible)));
            }
            Raise(nameof(HasRows), nameof(Summary));
        }
        finally
        {
            // Only the latest reload clears the flag, so an older one that finishes first does not
            // end the loading state early.
            if (version == _version) IsLoading = false;
        }
    }

    private void SetVisible(string key, bool visible)
    {
        // Without an active playlist, the toggle changes on screen only and nothing is saved.
        if (_shell.ActivePlaylistId is not { } playlist) return;
        _database.SetLanguageHidden(playlist, key, !visible);
        Raise(nameof(Summary));
        _shell.Home.Invalidate();
    }

    private void SetAll(bool visible)
    {
        foreach (var row in Rows) row.SetVisibleSilently(visible);
        // Rows update on screen even without a playlist, but saving happens only when one is
        // active.
        if (_shell.ActivePlaylistId is { } playlist)
        {
            foreach (var row in Rows) _database.SetLanguageHidden(playlist, row.Group.Key, !visible);
        }
        Raise(nameof(Summary));
        _shell.Home.Invalidate();
        _shell.Notify(visible ? "All languages are shown." : "All languages hidden.", ToastKind.Success);
    }

    private void OnlyThis(LanguageRow only)
    {
        if (_shell.ActivePlaylistId is not { } playlist) return;
        foreach (var row in Rows)
        {
            // The chosen row is picked by reference identity, so rows are matched as objects
            // rather than by name.
            row.SetVisibleSilently(ReferenceEquals(row, only));
            _database.SetLanguageHidden(playlist, row.Group.Key, !ReferenceEquals(row, only));
        }
        Raise(nameof(Summary));
        _shell.Home.Invalidate();
        _shell.Notify($"Only {only.Name} categories are shown now. Turn others back on any time.", ToastKind.Success);
    }

    private void Move(object? parameter, int direction)
    {
        if (parameter is not LanguageRow row) return;
        if (_shell.ActivePlaylistId is not { } playlist) return;
        var index = Rows.IndexOf(row);
        var target = direction == int.MinValue ? 0 : index + direction;
        // Moving the row at index 3 up targets index 2. Moving the first row up gives -1 and
        // moving it to the top gives 0, so both do nothing, as does any row not found in Rows.
        if (index < 0 || target < 0 || target >= Rows.Count || target == index) return;

        Rows.Move(index, target);
        // Saves the full key order after every move, not just the two rows that swapped.
        _database.SaveLanguageOrder(playlist, Rows.Select(r => r.Group.Key).ToList());
        // Ordering by language is only meaningful while that sort is on.
        if (!Prefs.SortCategoriesByLanguage) Prefs.SortCategoriesByLanguage = true;
    }
}

// One language band. The toggle saves on every change like any other
// preference, so there is no separate apply step to forget.
public sealed class LanguageRow : ObservableObject
{
    /// <summary>
    /// A row starts visible unless the group is stored as hidden. The callback receives the new
    /// visibility, not the hidden flag.
    /// </summary>
    public LanguageRow(LanguageGroup group, Action<bool> save)
    {
        Group = group;
        _save = save;
        _visible = !group.Hidden;
    }

    private readonly Action<bool> _save;
    public LanguageGroup Group { get; }
    public string Name => Group.Name;
    public string Codes => Group.Prefixes.Count == 0 ? "" : string.Join("  ·  ", Group.Prefixes);

    public string Counts
    {
        get
        {
            var kinds = new List<string>();
            if (Group.LiveCategories > 0) kinds.Add($"{Group.LiveCategories} live");
            if (Group.MovieCategories > 0) kinds.Add($"{Group.MovieCategories} film");
            if (Group.SeriesCategories > 0) kinds.Add($"{Group.SeriesCategories} series");
            // A group with 3 live and 2 movie categories and 1500 items reads "3 live · 2 film
            // categories · 1,500 titles".
            return $"{string.Join(" · ", kinds)} categories · {Group.Items:N0} titles";
        }
    }

    private bool _visible;
    public bool IsVisible
    {
        get => _visible;
        set
        {
            if (!SetProperty(ref _visible, value)) return;
            // Saves only on a real change, so setting the same value again writes nothing.
            _save(value);
        }
    }

    // Used by Show all / Only this, which save every row themselves.
    public void SetVisibleSilently(bool value)
    {
        if (_visible == value) return;
        _visible = value;
        // Notifies the binding without calling the save callback.
        Raise(nameof(IsVisible));
    }
}
