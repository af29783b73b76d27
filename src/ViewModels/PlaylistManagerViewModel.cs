/*
 * Backs the playlist management page: it lists playlists as cards, runs an add/edit dialog with
 * field validation, and handles refresh, guide, test, cancel, remove and select actions. Commands
 * built in the constructor call the playlist service or the database, show toasts through the
 * shell, and then call Reload so both Items and Cards reflect the stored state. Reload reuses
 * cards when possible and fetches channel and guide counts off the UI thread, caching them per
 * playlist. The dialog state, meaning the edited id, the fields and the submitted flag, is cleared
 * by ResetForm before each open and after each successful save.
 */
namespace Cyvofen.Windows.ViewModels;

using System.Collections.ObjectModel;
using System.Windows.Input;
using Cyvofen.Windows.Data;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.Services;
using Avalonia.Threading;

public sealed class PlaylistManagerViewModel : ObservableObject, MainWindowViewModel.IPageViewModel
{
    private readonly CyvofenDatabase _database;
    private readonly PlaylistService _playlists;
    private readonly MainWindowViewModel _shell;
    private bool _dialogOpen;
    private bool _showPassword;
    private string _name = "";
    private string _serverUrl = "";
    private string _username = "";
    private string _password = "";
    private bool _submitted;
    private bool _saving;
    private string _message = "";
    private string _dialogError = "";
    private long? _pendingRemoval;
    public ObservableCollection<PlaylistCardViewModel> Cards { get; } = [];

    public ObservableCollection<PlaylistRecord> Items { get; } = [];
    public PlaylistManagerViewModel(CyvofenDatabase database, PlaylistService playlists, MainWindowViewModel shell)
    {
        _database = database; _playlists = playlists; _shell = shell;
        // ResetForm runs before the dialog opens, so any earlier edit id and field values are gone
        // and the dialog shows in add mode.
        OpenAddCommand = new RelayCommand(_ => { ResetForm(); IsDialogOpen = true; });
        EditCommand = new AsyncRelayCommand(async p =>
        {
            if (p is not PlaylistRecord record) return;
            try
            {
                // Credentials are read on a worker thread. ResetForm must come after this read and
                // before _editingId is set, because it clears _editingId. SaveLabel and
                // DialogTitle are raised again because ResetForm raised them while _editingId was
                // still null.
                var stored = await Task.Run(() => _playlists.Credentials(record.Id));
                ResetForm();
                _editingId = record.Id;
                Name = record.Name;
                ServerUrl = stored.ServerUrl;
                Username = stored.Username;
                Password = stored.Password;
                Raise(nameof(SaveLabel));
                Raise(nameof(DialogTitle));
                IsDialogOpen = true;
            }
            catch
            {
                _shell.Notify("The saved login for this playlist could not be read.", ToastKind.Error);
            }
        });
        CancelEditCommand = new RelayCommand(_ => { IsDialogOpen = false; ResetForm(); });
        AddCommand = new AsyncRelayCommand(_ => SaveAsync());
        RetryCommand = new AsyncRelayCommand(async parameter =>
        {
            if (parameter is not PlaylistRecord p) return;
            _shell.Notify($"Refreshing {p.Name}…", ToastKind.Info);
            // After the retry the record is read back from the database, and its SyncState picks
            // the toast: "ready" gives success and "interrupted" gives a warning. Any other state,
            // or a missing record, gives an error showing LastError or a fallback text.
            await _playlists.RetryAsync(p.Id);
            var latest = _database.GetPlaylist(p.Id);
            if (latest?.SyncState == "ready")
                _shell.Notify($"{p.Name} refreshed.", ToastKind.Success);
            else if (latest?.SyncState == "interrupted")
                _shell.Notify($"{p.Name} refresh was cancelled.", ToastKind.Warning);
            else _shell.Notify(p.Name + ": " + (latest?.LastError ?? "refresh failed"), ToastKind.Error);
            Reload();
        });
        GuideCommand = new AsyncRelayCommand(p => ActionAsync(p, playlist => _playlists.RefreshGuideAsync(playlist.Id), "Guide refreshed."));
        TestCommand = new AsyncRelayCommand(p => ActionAsync(p, playlist => _playlists.TestAsync(playlist.Id), "Connection successful."));
        CancelCommand = new RelayCommand(p =>
        {
            // This only asks the service to cancel and does not reload. The card updates when the
            // running refresh finishes and its own command calls Reload.
            if (p is PlaylistRecord record) { _playlists.Cancel(record.Id); _shell.Notify("Cancelling refresh…", ToastKind.Info); }
        });
        RemoveCommand = new RelayCommand(p =>
        {
            // Removal takes two steps: this stores the id and opens the confirmation, and
            // ConfirmRemoveCommand does the work. RemoveText is raised by hand because the
            // RemoveName setter raises only RemoveName.
            if (p is not PlaylistRecord record) return;
            _pendingRemoval = record.Id;
            RemoveName = record.Name;
            Raise(nameof(RemoveText));
            IsRemoveConfirmOpen = true;
        });
        ConfirmRemoveCommand = new AsyncRelayCommand(async _ =>
        {
            // The pending id is taken and cleared before anything is awaited, so a second confirm
            // finds null and returns. The record is read again, and if it no longer exists nothing
            // is removed.
            var id = _pendingRemoval; IsRemoveConfirmOpen = false; _pendingRemoval = null;
            if (id is not { } playlistId || _database.GetPlaylist(playlistId) is not { } item) return;
            await ActionAsync(item, playlist => _playlists.RemoveAsync(playlist.Id), $"Removed {item.Name}.");
            _shell.RefreshFromDatabase();
        });
        CancelRemoveCommand = new RelayCommand(_ => { IsRemoveConfirmOpen = false; _pendingRemoval = null; });
        SelectCommand = new RelayCommand(parameter =>
        {
            // Playlists whose SyncState is "queued" cannot be selected. For the others the
            // selection is stored first, and then the shell and this page are refreshed from the
            // database.
            if (parameter is PlaylistRecord record && record.SyncState != "queued")
            {
                _database.SelectPlaylist(record.Id);
                _shell.RefreshFromDatabase();
                Reload();
                _shell.Notify($"Switched to {record.Name}", ToastKind.Success);
            }
        });
        TogglePasswordCommand = new RelayCommand(_ => ShowPassword = !ShowPassword);
    }

    private bool _removeOpen;
    public bool IsRemoveConfirmOpen
    {
        get => _removeOpen;
        private set => SetProperty(ref _removeOpen, value);
    }

    private string _removeName = "";
    public string RemoveName { get => _removeName; private set => SetProperty(ref _removeName, value); }

    public string RemoveText => $"“{RemoveName}”, its imported catalogue and its saved credentials will be removed from this device. Favourites and history for it are deleted too.";

    public bool HasCards => Cards.Count > 0;

    public bool IsEmpty => Cards.Count == 0;

    private long? _editingId;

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
        // PasswordRevealed reads the same field, so it is raised only when the value really
        // changes.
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
    /// Saving is allowed only when none of the four field errors is present. The errors are always
    /// computed, but the *Message properties show them only after a save attempt.
    /// </summary>
    public bool CanAdd => NameError is null && UrlError is null && UserError is null && PasswordError is null;
    public string NameError => string.IsNullOrWhiteSpace(Name) ? "Give the playlist a name." : null;
    public string UrlError => string.IsNullOrWhiteSpace(ServerUrl) ? "Enter the server address."
        : !Uri.TryCreate(ServerUrl.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not "http" and not "https" ? "Use a full address starting with http:// or https://."
        : !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) ? "Enter the server address only, without credentials or a query." : null;
    public string UserError => string.IsNullOrWhiteSpace(Username) ? "Enter your username." : null;
    public string PasswordError => string.IsNullOrWhiteSpace(Password) ? "Enter your password." : null;
    /// <summary>
    /// _submitted is false until SaveAsync runs, so a freshly opened dialog shows no errors while
    /// the user types.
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

    public void Reload()
    {
        var playlists = _database.GetPlaylists();
        var activeId = _shell.ActivePlaylistId;
        Items.Clear();
        foreach (var playlist in playlists) Items.Add(playlist);

        // Reuse the existing cards when the playlist ids are unchanged.
        var unchanged = playlists.Count == Cards.Count
                        && playlists.Select(r => r.Id).SequenceEqual(Cards.Select(c => c.Id));
        if (unchanged)
        {
            for (var i = 0; i < playlists.Count; i++)
                Cards[i].Update(playlists[i], playlists[i].Id == activeId);
        }
        else
        {
            Cards.Clear();
            foreach (var playlist in playlists)
                Cards.Add(new PlaylistCardViewModel(playlist, playlist.Id == activeId, this));
        }

        // LoadCounts runs for every card on each reload. Cache hits are applied at once, and
        // misses start a background query.
        foreach (var card in Cards) LoadCounts(card);

        Raise(nameof(HasCards));
        Raise(nameof(IsEmpty));
        Raise(nameof(ActivePlaylist));
    }

    // Channel and guide counts are queried off the UI thread and cached per playlist
    // version, so repeated reloads are cheap and never block rendering.
    private readonly Dictionary<long, (double? Version, PlaylistCounts Counts)> _counts = new();
    private readonly HashSet<long> _countsInFlight = [];

    private void LoadCounts(PlaylistCardViewModel card)
    {
        var record = card.Record;
        // The cached counts are current only when their stored LastSyncAt equals the record's. On
        // a mismatch the stale counts are still shown until the new query returns.
        if (_counts.TryGetValue(record.Id, out var cached) && cached.Version == record.LastSyncAt)
        {
            card.SetCounts(cached.Counts);
            return;
        }
        if (_counts.TryGetValue(record.Id, out cached)) card.SetCounts(cached.Counts);

        // No query starts while the playlist is syncing, or when one is already in flight for this
        // id. HashSet.Add returns false for an id that is already present.
        if (record.SyncState == "syncing" || !_countsInFlight.Add(record.Id)) return;
        var id = record.Id;
        // The version is captured before the query, so the cached counts are tagged with the
        // LastSyncAt they were read under.
        var syncAt = record.LastSyncAt;
        _ = Task.Run(() =>
        {
            try
            {
                var counts = _database.GetPlaylistCounts(id);
                Dispatcher.UIThread.Post(() =>
                {
                    _counts[id] = (syncAt, counts);
                    _countsInFlight.Remove(id);
                    // The card is looked up by id when the result arrives, because Reload may have
                    // replaced or removed cards in the meantime.
                    Cards.FirstOrDefault(c => c.Id == id)?.SetCounts(counts);
                });
            }
            catch { Dispatcher.UIThread.Post(() => _countsInFlight.Remove(id)); }
        });
    }

    private async Task ActionAsync(object? parameter, Func<PlaylistRecord, Task> action, string success)
    {
        if (parameter is not PlaylistRecord record) return;
        // OperationCanceledException is not caught here, so it goes to the caller and Reload is
        // skipped. Any other error is shown as a toast with the playlist name, or as a connection
        // hint when the message is blank.
        try { await action(record); _shell.Notify(success, ToastKind.Success); }
        catch (Exception ex) when (ex is not OperationCanceledException) { _shell.Notify(string.IsNullOrWhiteSpace(ex.Message) ? "Action failed. Check your internet connection." : record.Name + ": " + ex.Message, ToastKind.Error); }
        Reload();
    }

    private void ResetForm()
    {
        _editingId = null;
        _submitted = false;
        ShowPassword = false;
        DialogError = "";
        // The fields are written directly instead of through their setters, so validation is
        // refreshed once at the end rather than once for each field.
        _name = _serverUrl = _username = _password = "";
        Raise(nameof(Name));
        Raise(nameof(ServerUrl));
        Raise(nameof(Username));
        Raise(nameof(Password));
        Raise(nameof(SaveLabel));
        Raise(nameof(DialogTitle));
        Raise("IsEditing");
        RefreshValidation();
    }

    private void RefreshValidation()
    {
        foreach (var name in new[] { nameof(CanAdd), nameof(NameMessage), nameof(UrlMessage), nameof(UserMessage), nameof(PasswordMessage),
            nameof(HasNameMessage), nameof(HasUrlMessage), nameof(HasUserMessage), nameof(HasPasswordMessage) })
            Raise(name);
    }

    private async Task SaveAsync()
    {
        // Setting _submitted before validating makes the field messages visible, so a blocked save
        // shows why it was blocked.
        _submitted = true;
        RefreshValidation();
        if (!CanAdd) return;
        DialogError = "";
        IsSaving = true;
        try
        {
            if (_editingId is { } editId)
            {
                // Name, address and username are trimmed, but the password is passed exactly as
                // typed.
                await _playlists.EditAsync(editId, Name.Trim(), ServerUrl.Trim(), Username.Trim(), Password);
                _shell.Notify("Playlist saved. Refresh it to update the catalogue.", ToastKind.Success);
            }
            else
            {
                await _playlists.AddPlaylistAsync(Name.Trim(), ServerUrl.Trim(), Username.Trim(), Password);
                _shell.Notify("Playlist added. Importing in the background.", ToastKind.Success);
            }
            // The dialog closes and resets only after the service call succeeds. On an exception
            // it stays open with the fields intact and DialogError set, and IsSaving is cleared
            // either way.
            IsDialogOpen = false;
            ResetForm();
            Reload();
            _shell.RefreshFromDatabase();
        }
        catch (Exception error) { DialogError = string.IsNullOrWhiteSpace(error.Message) ? "Could not save the playlist." : error.Message; }
        finally { IsSaving = false; }
    }

}
