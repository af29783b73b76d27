using System.Windows.Input;

using Cyvofen.Linux.Data;
using Cyvofen.Linux.Models;
using Cyvofen.Linux.Services;

namespace Cyvofen.Linux.ViewModels;

/// <summary>
/// One row in a player controls "info" table (model name, firmware, …).
/// </summary>
public sealed record PlayerInfoRow
{
    public PlayerInfoRow(string Label, string Value)
    {
        this.Label = Label;
        this.Value = Value;
    }

    public string Label { get; init; }
    public string Value { get; init; }

    public void Deconstruct(out string Label, out string Value)
    {
        Label = this.Label;
        Value = this.Value;
    }
}

/// <summary>
/// Minimal MVVM plumbing.
/// </summary>
public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Sets a field and raises PropertyChanged only on real change.</summary>
    protected bool SetProperty<T>(ref T field, T value,
        [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Uses the type's default equality, so records compare by value. When nothing changes, no
        // event is raised and false is returned.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        PropertyChanged?.Invoke(this,
            new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        return true;
    }

    /// <summary>Raises PropertyChanged for a computed property (no backing field).</summary>
    protected void Raise(
        [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this,
            new System.ComponentModel.PropertyChangedEventArgs(propertyName));
}

/// <summary>Synchronous ICommand backed by delegates.</summary>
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
    /// With no predicate the command is always executable. CanExecuteChanged fires only through
    /// Refresh.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// Asynchronous ICommand. Exceptions are caught here so a failed click
/// can never crash the dispatcher. While an execution is awaiting, the
/// command cannot execute again; CanExecuteChanged is raised when it starts
/// and when it settles.
/// </summary>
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
        // Checked here too, so a caller that ignores CanExecute still cannot start overlapping
        // runs.
        if (!CanExecute(parameter))
        {
            return;
        }
        // Only the exception type name reaches the log, not its message.
        try
        {
            // Set before the first await, so a second Execute arriving before completion returns
            // early. The flag has no locking, so this holds only for calls on one thread.
            _running = true;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            await _execute(parameter);
        }
        catch (Exception exception)
        {
            // Never let an ICommand handler crash the dispatcher.
            StartupDiagnostics.Write("background action", new InvalidOperationException($"Action failed ({exception.GetType().Name})."));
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
/// One playlist as a card in the manager list. Wraps a PlaylistRecord
/// and exposes everything the card binds to; its commands forward the
/// record to PlaylistManagerViewModel.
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

        // Each command forwards the card's current Record, read when it executes, so it follows
        // Update. The owner's async commands drop the call while a previous run is still going.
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

    /// <summary>Monogram (first letter of the name).</summary>
    public string Initial => string.IsNullOrWhiteSpace(_record.Name)
        ? "?"
        : _record.Name.Trim()[..1].ToUpperInvariant();

    /// <summary>Host part of the server URL.</summary>
    public string Host => Uri.TryCreate(_record.ServerUrl, UriKind.Absolute, out var uri)
        ? uri.Host
        : "";

    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (SetProperty(ref _isActive, value))
                Raise(nameof(IsNotActive));
        }
    }

    public bool IsNotActive => !_isActive;

    // sync_state one-hot flags.
    public bool IsReady => _record.SyncState == "ready";
    public bool IsSyncing => _record.SyncState == "syncing";
    public bool IsQueued => _record.SyncState == "queued";
    public bool IsInterrupted => _record.SyncState == "interrupted";
    public bool IsError => _record.SyncState == "error";

    /// <summary>True while work is actively running or waiting its turn.</summary>
    public bool IsBusy => IsSyncing || IsQueued;

    public int Progress => _record.SyncProgress;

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
    /// Only error and interrupted states show the error, even if another state carries one.
    /// </summary>
    public bool HasError => (IsError || IsInterrupted) && _record.HasError;
    public string ErrorText => _record.LastError ?? "";

    public string UpdatedText =>
        _record.LastSyncAt is { } syncedAt
            ? "Updated " + TimeFormat.Relative(DateTimeOffset.FromUnixTimeSeconds((long)syncedAt))
            : "Never updated";

    /// <summary>Live/movies/series totals ("" until set).</summary>
    public string Counts
    {
        get => _counts;
        private set
        {
            if (SetProperty(ref _counts, value))
                Raise(nameof(HasCounts));
        }
    }

    public bool HasCounts => _counts.Length > 0;

    public ICommand SelectCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand GuideCommand { get; }
    public ICommand TestCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand RemoveCommand { get; }

    /// <summary>
    /// Applies a fresh snapshot of the same row. When the record changed,
    /// every dependent property is raised; otherwise only the "updated" text.
    /// </summary>
    public void Update(PlaylistRecord record, bool isActive)
    {
        // The same instance counts as unchanged without calling equality.
        var recordChanged = !ReferenceEquals(record, _record) && record != _record;
        _record = record;
        IsActive = isActive;

        if (!recordChanged)
        {
            // Raised even when nothing changed, since the relative time moves on with the clock.
            Raise(nameof(UpdatedText));
            return;
        }

        foreach (var property in new[]
        {
            nameof(Record), nameof(Name), nameof(Initial), nameof(Host),
            nameof(IsReady), nameof(IsSyncing), nameof(IsQueued), nameof(IsInterrupted),
            nameof(IsError), nameof(IsBusy), nameof(Progress), nameof(StatusText),
            nameof(HasError), nameof(ErrorText), nameof(UpdatedText)
        })
            Raise(property);
    }

    public void SetCounts(PlaylistCounts counts)
    {
        var parts = new List<string>();
        // Zero totals are left out. For example, Live 1234, Movies 0, Series 5 gives "1,234
        // channels  ·  5 series" in a culture using comma grouping.
        if (counts.Live > 0) parts.Add($"{counts.Live:N0} channels");
        if (counts.Movies > 0) parts.Add($"{counts.Movies:N0} movies");
        if (counts.Series > 0) parts.Add($"{counts.Series:N0} series");
        Counts = parts.Count == 0 ? "No content imported yet" : string.Join("  ·  ", parts);
    }
}
