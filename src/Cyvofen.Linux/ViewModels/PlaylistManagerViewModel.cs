/*
 * Runs the playlist manager page: a card per stored playlist, an add/edit dialog with live
 * validation, and a two-step removal confirmation. Most commands built in the constructor take a
 * PlaylistRecord parameter, call PlaylistService, report through the shell's toasts, then call
 * Reload to re-read the database into Items and Cards. Reload reuses existing cards when the id
 * order is unchanged. LoadCounts fills each card's totals from a cache keyed by last-sync time,
 * querying missing ones on a worker thread and applying the results on the UI thread. The form
 * shares _editingId and _submitted: ResetForm clears both, and field messages appear only once a
 * save attempt sets _submitted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Cyvofen.Linux.Data;
using Cyvofen.Linux.Models;
using Cyvofen.Linux.Services;

namespace Cyvofen.Linux.ViewModels;

public sealed class PlaylistManagerViewModel : ObservableObject, MainWindowViewModel.IPageViewModel
{
    private readonly CyvofenDatabase _database;
    private readonly PlaylistService _playlists;
    private readonly MainWindowViewModel _shell;
    private string _name = "";
    private string _serverUrl = "";
    private string _username = "";
    private string _password = "";
    private string _message = "";
    private bool _dialogOpen;

    public ObservableCollection<PlaylistCardViewModel> Cards { get; } = new();

    // Counts are loaded off the UI thread and cached per playlist, so refreshing
    // the page or switching playlists never opens the database on the UI thread.
    private readonly Dictionary<long, (double? Token, PlaylistCounts Counts)> _counts = new();
    /// <summary>
    /// Ids whose count query is running on a worker. LoadCounts adds the id before starting, and
    /// the posted callback removes it, so repeated Reloads never start a second query for the same
    /// playlist.
    /// </summary>
    private readonly HashSet<long> _countsInFlight = new();

    private bool _showPassword;
    /// <summary>
    /// False until the first save attempt, so empty fields show no messages while the user is still
    /// typing.
    /// </summary>
    private bool _submitted;
    private bool _saving;
    private string _dialogError = "";
    /// <summary>
    /// Id picked by RemoveCommand and held while the confirmation is open; both the confirm and
    /// cancel commands clear it.
    /// </summary>
    private long? _pendingRemoval;
    private string _removeName = "";
    /// <summary>
    /// Null means SaveAsync adds a new playlist; a value means it edits that id. It also picks
    /// SaveLabel and DialogTitle.
    /// </summary>
    private long? _editingId;

    private bool _removeOpen;

    public ObservableCollection<PlaylistRecord> Items { get; } = new();

    public PlaylistManagerViewModel(CyvofenDatabase database, PlaylistService playlists,
        MainWindowViewModel shell)
    {
        _database = database;
        _playlists = playlists;
        _shell = shell;

        OpenAddCommand = new RelayCommand(_ =>
        {
            ResetForm();
            IsDialogOpen = true;
        });

        // Credentials are read on a worker through Task.Run. Any failure is reported as a locked
        // keyring, and the dialog stays closed.
        EditCommand = new AsyncRelayCommand(async p =>
        {
            if (p is not PlaylistRecord record) return;
            try
            {
                var credentials = await Task.Run(() => _playlists.Credentials(record.Id));
                // ResetForm clears _editingId, so it must run before the id is assigned here.
                ResetForm();
                _editingId = record.Id;
                Name = record.Name;
                ServerUrl = credentials.ServerUrl;
                Username = credentials.Username;
                Password = credentials.Password;
                Raise(nameof(SaveLabel));
                Raise(nameof(DialogTitle));
                IsDialogOpen = true;
            }
            catch
            {
                _shell.Notify("Unlock your keyring to edit this playlist.", ToastKind.Error);
            }
        });

        CancelEditCommand = new RelayCommand(_ =>
        {
            IsDialogOpen = false;
            ResetForm();
        });
        AddCommand = new AsyncRelayCommand(_ => SaveAsync());

        // The outcome is read back from the database after the retry, not from the task. "ready"
        // gives success, "interrupted" a warning, and anything else gives an error, including a
        // row that no longer exists. If RetryAsync throws, the toasts and Reload are skipped and
        // AsyncRelayCommand catches the exception.
        RetryCommand = new AsyncRelayCommand(async parameter =>
        {
            if (parameter is not PlaylistRecord p) return;
            _shell.Notify($"Refreshing {p.Name}…", ToastKind.Info);
            await _playlists.RetryAsync(p.Id);

            var outcome = _database.GetPlaylist(p.Id);
            if (outcome?.SyncState == "ready")
                _shell.Notify($"{p.Name} refreshed.", ToastKind.Success);
            else if (outcome?.SyncState == "interrupted")
                _shell.Notify($"{p.Name} refresh was cancelled.", ToastKind.Warning);
            else
                _shell.Notify($"{p.Name}: {outcome?.LastError ?? "refresh failed"}", ToastKind.Error);
            Reload();
        });
        GuideCommand = new AsyncRelayCommand(p => ActionAsync(p,
            record => _playlists.RefreshGuideAsync(record.Id), "Guide refreshed."));
        TestCommand = new AsyncRelayCommand(p => ActionAsync(p,
            record => _playlists.TestAsync(record.Id), "Connection successful."));
        // Only asks the service to stop and shows a toast; nothing is reloaded here.
        CancelCommand = new RelayCommand(p =>
        {
            if (p is PlaylistRecord record)
            {
                _playlists.Cancel(record.Id);
                _shell.Notify("Cancelling refresh…", ToastKind.Info);
            }
        });
        RemoveCommand = new RelayCommand(p =>
        {
            if (p is not PlaylistRecord record) return;
            _pendingRemoval = record.Id;
            RemoveName = record.Name;
            // RemoveText has no backing field and RemoveName's setter does not raise it, so it is
            // raised by hand.
            Raise(nameof(RemoveText));
            IsRemoveConfirmOpen = true;
        });

        // The id is captured and cleared before any await, so the dialog closes at once and a
        // repeated confirm finds nothing to remove. The record is re-read, and if it is already
        // gone the command returns without a toast.
        ConfirmRemoveCommand = new AsyncRelayCommand(async _ =>
        {
            var id = _pendingRemoval;
            IsRemoveConfirmOpen = false;
            _pendingRemoval = null;
            if (id is not { } removing) return;

            var record = _database.GetPlaylist(removing);
            if (record is null) return;

            await ActionAsync(record, item => _playlists.RemoveAsync(item.Id),
                $"Removed {record.Name}.");
            _shell.RefreshFromDatabase();
        });
        CancelRemoveCommand = new RelayCommand(_ =>
        {
            IsRemoveConfirmOpen = false;
            _pendingRemoval = null;
        });
        // Queued playlists cannot be selected. The shell is refreshed before Reload because Reload
        // reads _shell.ActivePlaylistId to mark the active card.
        SelectCommand = new RelayCommand(parameter =>
        {
            if (parameter is not PlaylistRecord p || p.SyncState == "queued") return;
            _database.SelectPlaylist(p.Id);
            _shell.RefreshFromDatabase();
            Reload();
            _shell.Notify($"Switched to {p.Name}", ToastKind.Success);
        });
        TogglePasswordCommand = new RelayCommand(_ => ShowPassword = !ShowPassword);
    }

    public bool IsRemoveConfirmOpen
    {
        get => _removeOpen;
        private set => SetProperty(ref _removeOpen, value);
    }
    public string RemoveName { get => _removeName; private set => SetProperty(ref _removeName, value); }

    public string RemoveText =>
        $"“{RemoveName}”, its imported catalogue and its saved credentials will be removed from this device. Favourites and history for it are deleted too.";

    public bool HasCards => Cards.Count > 0;
    public bool IsEmpty => Cards.Count == 0;
    public string SaveLabel => _editingId is null ? "Add playlist" : "Save changes";
    public string DialogTitle => _editingId is null ? "Add playlist" : "Edit playlist";

    public bool IsDialogOpen
    {
        get => _dialogOpen;
        private set => SetProperty(ref _dialogOpen, value);
    }

    public bool ShowPassword
    {
        get => _showPassword;
        // PasswordRevealed mirrors _showPassword, so it must be raised alongside it.
        set { if (SetProperty(ref _showPassword, value)) Raise(nameof(PasswordRevealed)); }
    }

    public bool PasswordRevealed => _showPassword;

    public string DialogError
    {
        get => _dialogError;
        private set { if (SetProperty(ref _dialogError, value)) Raise(nameof(HasDialogError)); }
    }

    public bool HasDialogError => _dialogError.Length > 0;

    public bool IsSaving
    {
        get => _saving;
        private set => SetProperty(ref _saving, value);
    }
    public ICommand OpenAddCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand CancelEditCommand { get; }
    public ICommand GuideCommand { get; }
    public ICommand TestCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand ConfirmRemoveCommand { get; }
    public ICommand CancelRemoveCommand { get; }
    public ICommand TogglePasswordCommand { get; }
    public ICommand AddCommand { get; }
    public ICommand RetryCommand { get; }
    public ICommand SelectCommand { get; }

    public string Name { get => _name; set { if (SetProperty(ref _name, value)) RefreshValidation(); } }
    public string ServerUrl { get => _serverUrl; set { if (SetProperty(ref _serverUrl, value)) RefreshValidation(); } }
    public string Username { get => _username; set { if (SetProperty(ref _username, value)) RefreshValidation(); } }
    public string Password { get => _password; set { if (SetProperty(ref _password, value)) RefreshValidation(); } }

    /// <summary>
    /// Does not depend on _submitted, so it is already false for an empty form before the first
    /// save attempt.
    /// </summary>
    public bool CanAdd => NameError is null && UrlError is null && UserError is null && PasswordError is null;
    public string? NameError => string.IsNullOrWhiteSpace(Name) ? "Give the playlist a name." : null;
    public string? UrlError
    {
        get
        {
            if (string.IsNullOrWhiteSpace(ServerUrl))
                return "Enter the server address.";
            if (!Uri.TryCreate(ServerUrl.Trim(), UriKind.Absolute, out var uri)
                || uri.Scheme is not ("http" or "https"))
                return "Use a full address starting with http:// or https://.";
            return !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query)
                ? "Enter the server address only, without credentials or a query." : null;
        }
    }
    public string? UserError => string.IsNullOrWhiteSpace(Username) ? "Enter your username." : null;
    public string? PasswordError => string.IsNullOrWhiteSpace(Password) ? "Enter your password." : null;

    /// <summary>
    /// Each message stays empty until the first save attempt, then shows the matching error text or
    /// "".
    /// </summary>
    public string NameMessage => _submitted ? NameError ?? "" : "";
    public string UrlMessage => _submitted ? UrlError ?? "" : "";
    public string UserMessage => _submitted ? UserError ?? "" : "";
    public string PasswordMessage => _submitted ? PasswordError ?? "" : "";
    public bool HasNameMessage => NameMessage.Length > 0;
    public bool HasUrlMessage => UrlMessage.Length > 0;
    public bool HasUserMessage => UserMessage.Length > 0;
    public bool HasPasswordMessage => PasswordMessage.Length > 0;
    public string Message { get => _message; private set => SetProperty(ref _message, value); }
    public string ActivePlaylist => $"Active: {_shell.ActivePlaylistName}";

    public Task ActivateAsync()
    {
        Reload();
        return Task.CompletedTask;
    }
    public void OpenAdd() => OpenAddCommand.Execute(null);

    /// <summary>
    /// Items is refilled on every call; Cards is rebuilt only when the roster differs.
    /// </summary>
    public void Reload()
    {
        var playlists = _database.GetPlaylists();
        var selected = _shell.ActivePlaylistId;
        Items.Clear();
        foreach (var p in playlists) Items.Add(p);

        // Update in place when the roster is unchanged, so syncing progress tints
        // the existing cards instead of replacing them and flickering the page.
        var sameRoster = playlists.Count == Cards.Count
                         && playlists.Select(r => r.Id)
                             .SequenceEqual(Cards.Select(c => c.Id));
        if (sameRoster)
        {
            // SequenceEqual is order-sensitive. Cards [3,5] against database ids [3,5] update in
            // place, while [5,3] or an added id rebuilds every card.
            for (var i = 0; i < playlists.Count; i++)
                Cards[i].Update(playlists[i], playlists[i].Id == selected);
        }
        else
        {
            Cards.Clear();
            foreach (var p in playlists)
                Cards.Add(new PlaylistCardViewModel(p, p.Id == selected, this));
        }
        // Runs after either path, so newly created cards get their counts too.
        foreach (var card in Cards) LoadCounts(card);
        Raise(nameof(HasCards));
        Raise(nameof(IsEmpty));
        Raise(nameof(ActivePlaylist));
    }

    /// <summary>
    /// The cache token is the record's LastSyncAt, and a hit needs an exact match, including both
    /// being null. For example, a token of 100 against a record at 200 shows the old counts and
    /// then starts a new query.
    /// </summary>
    private void LoadCounts(PlaylistCardViewModel card)
    {
        var record = card.Record;

        if (_counts.TryGetValue(record.Id, out var cached)
            && cached.Token == record.LastSyncAt)
        {
            card.SetCounts(cached.Counts);
            return;
        }

        // Keep whatever was cached but out of date on screen while this runs.
        if (_counts.TryGetValue(record.Id, out cached))
            card.SetCounts(cached.Counts);

        // No query is started while the playlist is syncing, or while one is already in flight,
        // since Add returns false then.
        if (record.SyncState == "syncing" || !_countsInFlight.Add(record.Id)) return;

        // Id and sync time are captured now, so the cached token is the value from when the query
        // started, even if the record changes meanwhile.
        var id = record.Id;
        var syncAt = record.LastSyncAt;
        Task.Run(() =>
        {
            try
            {
                var counts = _database.GetPlaylistCounts(id);
                // The cache, the in-flight set and Cards are only touched in callbacks posted to
                // the UI thread. The card is looked up by id because Reload may have replaced it
                // in the meantime.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    _counts[id] = (syncAt, counts);
                    _countsInFlight.Remove(id);
                    Cards.FirstOrDefault(c => c.Id == id)?.SetCounts(counts);
                });
            }
            catch
            {
                // On failure only the in-flight mark is cleared and nothing is cached, so the next
                // Reload tries again.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => _countsInFlight.Remove(id));
            }
        });
    }

    /// <summary>
    /// A non-record parameter is a no-op with no reload. OperationCanceledException is not caught,
    /// so it propagates and skips the Reload. Success and all other failures both end in Reload.
    /// </summary>
    private async Task ActionAsync(object? parameter, Func<PlaylistRecord, Task> action, string success)
    {
        if (parameter is not PlaylistRecord record) return;
        try
        {
            await action(record);
            _shell.Notify(success, ToastKind.Success);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _shell.Notify(string.IsNullOrWhiteSpace(exception.Message)
                ? "Action failed. Check the connection and keyring."
                : $"{record.Name}: {exception.Message}", ToastKind.Error);
        }

        Reload();
    }

    /// <summary>
    /// Writes the backing fields directly, so the setters' per-field RefreshValidation does not run
    /// four times. The names are then raised by hand and validation is refreshed once.
    /// </summary>
    private void ResetForm()
    {
        _editingId = null;
        _submitted = false;
        ShowPassword = false;
        DialogError = "";
        _name = _serverUrl = _username = _password = "";
        Raise(nameof(Name)); Raise(nameof(ServerUrl)); Raise(nameof(Username)); Raise(nameof(Password));
        Raise(nameof(SaveLabel));
        Raise(nameof(DialogTitle));
        Raise("IsEditing");
        RefreshValidation();
    }

    /// <summary>
    /// Raises only the derived flags and messages, not NameError or the other error properties.
    /// </summary>
    private void RefreshValidation()
    {
        foreach (var prop in new[]
        {
            nameof(CanAdd), nameof(NameMessage), nameof(UrlMessage), nameof(UserMessage), nameof(PasswordMessage),
            nameof(HasNameMessage), nameof(HasUrlMessage), nameof(HasUserMessage), nameof(HasPasswordMessage),
        })
            Raise(prop);
    }

    /// <summary>
    /// _submitted is set first, so the field messages appear even when validation stops the save.
    /// </summary>
    private async Task SaveAsync()
    {
        _submitted = true;
        RefreshValidation();
        if (!CanAdd) return;

        DialogError = "";
        IsSaving = true;
        try
        {
            if (_editingId is { } id)
            {
                // Name, address and username are trimmed; the password is passed exactly as typed.
                await _playlists.EditAsync(id, Name.Trim(), ServerUrl.Trim(), Username.Trim(), Password);
                _shell.Notify("Playlist saved. Refresh it to update the catalogue.", ToastKind.Success);
            }
            else
            {
                await _playlists.AddPlaylistAsync(Name.Trim(), ServerUrl.Trim(), Username.Trim(), Password);
                _shell.Notify("Playlist added. Importing in the background.", ToastKind.Success);
            }

            // Runs only after a successful save: the dialog closes, the form is cleared, and both
            // this page and the shell re-read the database.
            IsDialogOpen = false;
            ResetForm();
            Reload();
            _shell.RefreshFromDatabase();
        }
        catch (Exception exception)
        {
            // Keep the dialog and its inputs open so the mistake can be fixed, and
            // say plainly what went wrong rather than failing silently.
            DialogError = string.IsNullOrWhiteSpace(exception.Message)
                ? "Could not save the playlist. Check that your keyring is unlocked." : exception.Message;
        }
        finally
        {
            // Runs on both success and failure, so the saving state never stays stuck on.
            IsSaving = false;
        }
    }
}
