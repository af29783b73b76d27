/*
 * Supplies the view-model plumbing for a playlist screen: a base class that raises property-change
 * notifications, a synchronous command, an awaitable command, and a card for each playlist. Each
 * card forwards its button commands to the owning manager view model and passes along the record
 * it currently holds, so every playlist action runs in one place. The manager pushes fresh records
 * in through Update and content totals through SetCounts. The card then raises notifications for
 * the properties derived from that data, and the UI rebinds to them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Cyvofen.Windows.Data;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.Services;

namespace Cyvofen.Windows.ViewModels;

public sealed record PlayerInfoRow(string Label, string Value);

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false without notifying when the new value is equal under the type's default
        // comparer. Callers can then raise dependent notifications only on a real change, as
        // IsActive and Counts do.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    protected void Raise([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Raises one notification per name, in the order given; an empty array raises nothing.
    /// </summary>
    protected void Raise(params string[] propertyNames)
    {
        foreach (var name in propertyNames) Raise(name);
    }
}

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// When no predicate is supplied, the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
    /// <summary>
    /// Callers use this to make bound controls re-query CanExecute after the predicate's inputs
    /// change, since this class never raises the event on its own.
    /// </summary>
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

// An awaitable command: CanExecute is false while running, so the button
// reverts the moment the work finishes and an error cannot leave it stuck.
// Work failures are logged, never thrown into the dispatcher.
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private bool _running;

    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke(parameter) ?? true);

    public async void Execute(object? parameter)
    {
        // This check is repeated here because Execute can be called directly, not only through a
        // bound control. A second call made while the first is still awaited returns at once.
        if (!CanExecute(parameter)) return;

        try
        {
            // The flag is set and announced before the await so the control disables during the
            // work. The finally block clears it whether the work completes or throws.
            _running = true;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            await _execute(parameter);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, never its message.
            StartupDiagnostics.Write("background action", new InvalidOperationException("Action failed (" + ex.GetType().Name + ")."));
        }
        finally
        {
            _running = false;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// A playlist row plus its sync status. Updated wholesale from the latest
/// record; the record-bound properties are raised only when the record changed.
/// </summary>
public sealed class PlaylistCardViewModel : ObservableObject
{
    private PlaylistRecord _record;
    private bool _isActive;
    private string _counts = "";

    public PlaylistCardViewModel(PlaylistRecord record, bool isActive, PlaylistManagerViewModel owner)
    {
        _record = record;
        _isActive = isActive;

        // Each lambda reads Record when it is invoked rather than capturing the constructor
        // argument, so after Update the owner receives the latest record.
        SelectCommand = new RelayCommand(_ => owner.SelectCommand.Execute(Record));
        RefreshCommand = new RelayCommand(_ => owner.RetryCommand.Execute(Record));
        GuideCommand = new RelayCommand(_ => owner.GuideCommand.Execute(Record));
        TestCommand = new RelayCommand(_ => owner.TestCommand.Execute(Record));
        EditCommand = new RelayCommand(_ => owner.EditCommand.Execute(Record));
        CancelCommand = new RelayCommand(_ => owner.CancelCommand.Execute(Record));
        RemoveCommand = new RelayCommand(_ => owner.RemoveCommand.Execute(Record));
    }

    public PlaylistRecord Record => _record;
    public long Id => _record.Id;
    public string Name => _record.Name;

    /// <summary>
    /// For example, "  news " trims to "news" and gives "N"; a null, empty or whitespace name gives
    /// "?".
    /// </summary>
    public string Initial => string.IsNullOrWhiteSpace(_record.Name) ? "?" : _record.Name.Trim()[..1].ToUpperInvariant();
    /// <summary>
    /// A relative or unparseable server URL yields an empty host.
    /// </summary>
    public string Host => Uri.TryCreate(_record.ServerUrl, UriKind.Absolute, out var uri) ? uri.Host : "";

    public bool IsActive
    {
        get => _isActive;
        // IsNotActive is derived from IsActive, so it is notified only when IsActive actually
        // changed.
        set { if (SetProperty(ref _isActive, value)) Raise(nameof(IsNotActive)); }
    }

    public bool IsNotActive => !_isActive;

    public bool IsReady => _record.SyncState == "ready";
    public bool IsSyncing => _record.SyncState == "syncing";
    public bool IsQueued => _record.SyncState == "queued";
    public bool IsInterrupted => _record.SyncState == "interrupted";
    public bool IsError => _record.SyncState == "error";
    public bool IsBusy => IsSyncing || IsQueued;
    public int Progress => _record.SyncProgress;

    /// <summary>
    /// A sync state outside the known five is shown as its raw text.
    /// </summary>
    public string StatusText => _record.SyncState switch
    {
        "ready" => "Ready",
        "syncing" => $"Importing {_record.SyncProgress}%",
        "queued" => "Queued",
        "interrupted" => "Interrupted",
        "error" => "Error",
        _ => _record.SyncState
    };

    /// <summary>
    /// An error shows only in the error or interrupted states, and only if the record itself
    /// reports one.
    /// </summary>
    public bool HasError => (IsError || IsInterrupted) && _record.HasError;
    public string ErrorText => _record.LastError ?? "";

    /// <summary>
    /// LastSyncAt is read as Unix seconds; for example, 0 maps to 1970-01-01 UTC before relative
    /// formatting.
    /// </summary>
    public string UpdatedText => _record.LastSyncAt is { } at
        ? "Updated " + TimeFormat.Relative(DateTimeOffset.FromUnixTimeSeconds((long)at))
        : "Never updated";

    public string Counts
    {
        get => _counts;
        private set { if (SetProperty(ref _counts, value)) Raise(nameof(HasCounts)); }
    }

    /// <summary>
    /// Stays false until SetCounts is first called, because every SetCounts result is non-empty.
    /// </summary>
    public bool HasCounts => _counts.Length > 0;

    public ICommand SelectCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand GuideCommand { get; }
    public ICommand TestCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand RemoveCommand { get; }

    public void Update(PlaylistRecord record, bool isActive)
    {
        // A different instance that compares equal under != counts as unchanged and skips the full
        // batch of notifications.
        var recordChanged = !ReferenceEquals(record, _record) && record != _record;
        _record = record;
        // The property setter is used so that the active-state notifications fire even when the
        // record is unchanged.
        IsActive = isActive;

        if (recordChanged)
            foreach (var name in new[] { "Record", "Name", "Initial", "Host", "IsReady", "IsSyncing", "IsQueued", "IsInterrupted", "IsError", "IsBusy", "Progress", "StatusText", "HasError", "ErrorText", "UpdatedText" })
                Raise(name);
        else
            Raise(nameof(UpdatedText));
    }

    public void SetCounts(PlaylistCounts counts)
    {
        var parts = new List<string>();
        if (counts.Live > 0) parts.Add($"{counts.Live:N0} channels");
        if (counts.Movies > 0) parts.Add($"{counts.Movies:N0} movies");
        if (counts.Series > 0) parts.Add($"{counts.Series:N0} series");
        // For example, Live 1200, Movies 0 and Series 3 give "1,200 channels  ·  3 series", with
        // the group separator taken from the current culture. All zeros give the placeholder text.
        Counts = parts.Count == 0 ? "No content imported yet" : string.Join("  ·  ", parts);
    }
}
