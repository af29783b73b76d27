/*
 * Lists the language groups of the active playlist as rows that can be shown, hidden or reordered,
 * and writes each change straight to the database. ReloadAsync loads the groups off the UI thread
 * and discards the results of a superseded load. Each LanguageRow reports its own switch changes
 * through a callback, while bulk actions set rows silently and write all keys themselves. Every
 * visibility change invalidates the home page, and a move also saves the full order and turns on
 * sorting by language.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Cyvofen.Linux.Data;
using Cyvofen.Linux.Services;

namespace Cyvofen.Linux.ViewModels;

/// <summary>
/// The Category Languages page: one row per language group the playlist's
/// categories map to, with a visibility switch, reordering, and the counts
/// behind the name. Edits are saved at once and refresh the shell, so there
/// is no save button. <see cref="IsLoading"/> is set only while the list is
/// still empty.
/// </summary>
public sealed class SettingsLanguagesViewModel : ObservableObject
{
    private readonly CyvofenDatabase _database;
    private readonly MainWindowViewModel _shell;
    /// <summary>
    /// Each reload bumps this number; only the latest load may fill Rows or clear IsLoading.
    /// </summary>
    private int _version;
    private bool _loading;

    public SettingsLanguagesViewModel(CyvofenDatabase database, MainWindowViewModel shell)
    {
        _database = database;
        _shell = shell;
        MoveTopCommand = new RelayCommand(p => Move(p, int.MinValue));
        MoveUpCommand = new RelayCommand(p => Move(p, -1));
        MoveDownCommand = new RelayCommand(p => Move(p, 1));
        ShowAllCommand = new RelayCommand(_ => SetAll(visible: true));
        OnlyThisCommand = new RelayCommand(p => { if (p is LanguageRow row) OnlyThis(row); });
    }

    public ObservableCollection<LanguageRow> Rows { get; } = [];

    public AppSettings Prefs => AppSettings.Current;

    public bool IsLoading
    {
        get => _loading;
        private set => SetProperty(ref _loading, value);
    }

    public bool HasRows => Rows.Count > 0;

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
        IsLoading = Rows.Count == 0;
        try
        {
            var groups = await Task.Run(() => _database.GetLanguageGroups(playlist));
            if (version != _version)
            {
                return;
            }
            Rows.Clear();
            foreach (var group in groups)
            {
                // The callback captures the group key, so a switch flipped by the user saves just
                // that row.
                Rows.Add(new LanguageRow(group, visible => SetVisible(group.Key, visible)));
            }
            Raise(nameof(HasRows));
            Raise(nameof(Summary));
        }
        finally
        {
            // A superseded load leaves IsLoading to the newer load, so the flag does not drop
            // while that load is still running.
            if (version == _version)
            {
                IsLoading = false;
            }
        }
    }

    private void SetVisible(string key, bool visible)
    {
        // Without an active playlist nothing is written, although the row's switch has already
        // changed.
        if (_shell.ActivePlaylistId is not { } playlist)
        {
            return;
        }
        _database.SetLanguageHidden(playlist, key, !visible);
        Raise(nameof(Summary));
        _shell.Home.Invalidate();
    }

    private void SetAll(bool visible)
    {
        foreach (var row in Rows)
        {
            // Rows are updated silently so the per-row callback does not save and invalidate once
            // per row; the writes follow in one pass, and the home page is invalidated once.
            row.SetVisibleSilently(visible);
        }
        if (_shell.ActivePlaylistId is { } playlist)
        {
            foreach (var row in Rows)
            {
                _database.SetLanguageHidden(playlist, row.Group.Key, !visible);
            }
        }
        Raise(nameof(Summary));
        _shell.Home.Invalidate();
        _shell.Notify(visible ? "All languages are shown." : "All languages hidden.", ToastKind.Success);
    }

    private void OnlyThis(LanguageRow only)
    {
        if (_shell.ActivePlaylistId is not { } playlist)
        {
            return;
        }
        foreach (var row in Rows)
        {
            // Only the chosen row, matched by reference, stays visible, and every other group is
            // written as hidden.
            row.SetVisibleSilently(ReferenceEquals(row, only));
            _database.SetLanguageHidden(playlist, row.Group.Key, !ReferenceEquals(row, only));
        }
        Raise(nameof(Summary));
        _shell.Home.Invalidate();
        _shell.Notify($"Only {only.Name} categories are shown now. Turn others back on any time.", ToastKind.Success);
    }

    private void Move(object? parameter, int direction)
    {
        if (parameter is not LanguageRow row || _shell.ActivePlaylistId is not { } playlist)
        {
            return;
        }
        var index = Rows.IndexOf(row);
        // int.MinValue marks a move to the top. A row at index 3 gets target 2 for up, 4 for down
        // and 0 for top, and moves off either end or onto the row itself are ignored.
        var target = direction == int.MinValue ? 0 : index + direction;
        if (index < 0 || target < 0 || target >= Rows.Count || target == index)
        {
            return;
        }
        Rows.Move(index, target);
        // The complete list of keys in the new order is saved, not just the moved row.
        _database.SaveLanguageOrder(playlist, Rows.Select(r => r.Group.Key).ToList());
        // The saved order only shows when categories are sorted by language,
        // so that sorting is turned on.
        if (!Prefs.SortCategoriesByLanguage)
        {
            Prefs.SortCategoriesByLanguage = true;
        }
    }
}

/// <summary>
/// Holds one language group row; user edits of IsVisible go through the save callback, while
/// SetVisibleSilently only updates the switch.
/// </summary>
public sealed class LanguageRow : ObservableObject
{
    private readonly LanguageGroup _group;
    private readonly Action<bool> _save;
    private bool _visible;

    public LanguageRow(LanguageGroup group, Action<bool> save)
    {
        _group = group;
        _save = save;
        _visible = !_group.Hidden;
    }

    public LanguageGroup Group => _group;
    public string Name => _group.Name;
    public string Codes => _group.Prefixes.Count == 0 ? "" : string.Join("  ·  ", _group.Prefixes);

    public string Counts
    {
        get
        {
            var parts = new List<string>();
            if (_group.LiveCategories > 0) parts.Add($"{_group.LiveCategories} live");
            if (_group.MovieCategories > 0) parts.Add($"{_group.MovieCategories} film");
            if (_group.SeriesCategories > 0) parts.Add($"{_group.SeriesCategories} series");
            // Kinds with no categories are left out, giving for example "3 live · 5 series
            // categories · 1,200 titles".
            return $"{string.Join(" · ", parts)} categories · {_group.Items:N0} titles";
        }
    }

    public bool IsVisible
    {
        get => _visible;
        set
        {
            if (SetProperty(ref _visible, value))
            {
                _save(value);
            }
        }
    }

    public void SetVisibleSilently(bool value)
    {
        if (_visible == value)
        {
            return;
        }
        _visible = value;
        Raise(nameof(IsVisible));
    }
}
