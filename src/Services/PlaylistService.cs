/*
 * Keeps playlist rows in the database, with their logins held in a separate credential store by
 * reference, and runs at most one background catalogue import per playlist id, tracked in a
 * dictionary guarded by a lock. An import checks the server, then streams categories and content
 * for each catalogue kind into a staging database in batches of 100, reporting progress. It then
 * commits the staged catalogue and tries a guide import before marking the playlist ready. Editing
 * and removing are refused while an import is registered, so callers must cancel and wait first.
 * Changed may be raised from thread-pool threads.
 */
using Cyvofen.Windows.Data;
using Cyvofen.Windows.Models;

namespace Cyvofen.Windows.Services;

public sealed class PlaylistService
{
    private readonly CyvofenDatabase _database; private readonly CredentialStore _credentials;
    public event EventHandler? Changed;
    /// <summary>
    /// One cancellation source per playlist whose import is running. Reads and writes happen only
    /// under _gate. The entry is added in StartImportAsync and removed and disposed in
    /// RunImportAsync's finally.
    /// </summary>
    private readonly Dictionary<long, CancellationTokenSource> _imports = [];
    private readonly object _gate = new();
    /// <summary>
    /// Resumes queued or interrupted imports as soon as the service is built, so the database must
    /// be usable before construction.
    /// </summary>
    public PlaylistService(CyvofenDatabase database, CredentialStore credentials) { _database = database; _credentials = credentials; StartQueuedImports(); }
    /// <summary>
    /// Each import is started without awaiting. Ids that already have a running import are skipped
    /// inside StartImportAsync.
    /// </summary>
    public void StartQueuedImports() { foreach (var playlist in _database.GetPlaylists().Where(p => p.SyncState is "queued" or "interrupted")) _ = StartImportAsync(playlist.Id); }
    public async Task<long> AddPlaylistAsync(string name, string serverUrl, string username, string password)
    {
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http") || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) throw new InvalidOperationException("Enter an HTTP or HTTPS server address without embedded credentials, query or fragment.");
        // Credentials are stored first, and the row keeps only the returned reference.
        var reference = await Task.Run(() => _credentials.Save(serverUrl, username, password));
        var id = _database.AddPlaylist(name.Trim(), serverUrl.Trim(), reference);
        Changed?.Invoke(this, EventArgs.Empty);
        // The import is not awaited, so the id is returned while the catalogue is still loading.
        _ = StartImportAsync(id); await Task.CompletedTask;
        return id;
    }
    /// <summary>
    /// Stays true after Cancel until the import's finally block removes the entry.
    /// </summary>
    public bool IsRefreshing(long id) { lock (_gate) return _imports.ContainsKey(id); }
    public async Task EditAsync(long id, string name, string serverUrl, string username, string password)
    {
        if (IsRefreshing(id)) throw new InvalidOperationException("Cancel the refresh and wait before editing.");
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) throw new InvalidOperationException("Enter an HTTP or HTTPS server address without embedded credentials, query or fragment.");
        // New credentials are saved before the row is switched to them, and the old ones are
        // deleted only afterwards. The row therefore always points at stored credentials.
        var old = _database.GetPlaylist(id) ?? throw new InvalidOperationException("Playlist no longer exists.");
        var replacement = await Task.Run(() => _credentials.Save(serverUrl, username, password));
        _database.EditPlaylist(id, name, serverUrl, replacement);
        // A failed delete of the old credentials is ignored, so the edit still counts as done.
        try { await Task.Run(() => _credentials.Delete(old.CredentialReference)); } catch { }
        Changed?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Checks the server with the credentials already stored for the playlist, not with values
    /// being typed in an edit form.
    /// </summary>
    public Task TestAsync(long id) => Task.Run(async () => { using var client = new XtreamClient(Credentials(id)); await client.VerifyAsync(); });
    public async Task RemoveAsync(long id)
    {
        if (IsRefreshing(id)) throw new InvalidOperationException("Cancel the refresh and wait for it to finish before removing this playlist.");
        var playlist = _database.GetPlaylist(id); if (playlist is null) return;
        // Credentials are removed before the row. If that delete throws, the row stays and can be
        // removed again later.
        await Task.Run(() => _credentials.Delete(playlist.CredentialReference));
        _database.RemovePlaylist(id);
        Changed?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// If an import is already registered, this returns a completed task rather than waiting for
    /// that import.
    /// </summary>
    public Task RetryAsync(long playlistId) => StartImportAsync(playlistId, force: true);
    /// <summary>
    /// Only signals cancellation. The entry stays registered until the running import unwinds.
    /// </summary>
    public void Cancel(long playlistId) { lock (_gate) if (_imports.TryGetValue(playlistId, out var cancellation)) cancellation.Cancel(); }
    public PlaylistCredentials Credentials(long playlistId)
    {
        var playlist = _database.GetPlaylist(playlistId) ?? throw new InvalidOperationException("Playlist not found.");
        var (server, username, password) = _credentials.Read(playlist.CredentialReference);
        return new PlaylistCredentials(server, username, password);
    }

    /// <summary>
    /// Guide refreshes started here are not put in _imports, so IsRefreshing and Cancel do not see
    /// them.
    /// </summary>
    public async Task RefreshGuideAsync(long playlistId, CancellationToken cancellationToken = default)
    {
        using var client = new XtreamClient(Credentials(playlistId));
        await ImportGuideAsync(playlistId, client, cancellationToken);
        Changed?.Invoke(this, EventArgs.Empty);
    }
    public async Task<List<Programme>> RefreshShortEpgAsync(long playlistId, string streamId, CancellationToken cancellationToken = default)
    {
        var programmes = await FetchShortEpgAsync(playlistId, streamId, cancellationToken: cancellationToken);
        Changed?.Invoke(this, EventArgs.Empty); return programmes;
    }
    /// <summary>
    /// The alternate id is tried only when the first lookup returns nothing and the ids differ
    /// ignoring case. With "101" and "101", only one request is made.
    /// </summary>
    public async Task<List<Programme>> FetchShortEpgAsync(
        long playlistId,
        string streamId,
        string? alternateStreamId = null,
        CancellationToken cancellationToken = default)
    {
        using var client = new XtreamClient(Credentials(playlistId));
        var programmes = await TryShortEpgAsync(client, streamId, cancellationToken);
        if (programmes.Count == 0 && !string.IsNullOrWhiteSpace(alternateStreamId) &&
            !alternateStreamId.Equals(streamId, StringComparison.OrdinalIgnoreCase))
            programmes = await TryShortEpgAsync(client, alternateStreamId, cancellationToken);
        if (programmes.Count > 0)
        {
            // The channel key is the first non-blank key the provider sent, otherwise the
            // alternate id, otherwise the stream id.
            var channelId = programmes.Select(programme => programme.ChannelKey)
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? alternateStreamId ?? streamId;
            // Every programme is rewritten to that one key so the stored rows match the remembered
            // stream-to-channel mapping.
            _database.RememberEpgChannel(playlistId, streamId, channelId);
            programmes = programmes.Select(programme => programme with { ChannelKey = channelId }).ToList();
            _database.InsertProgrammes(playlistId, programmes);
        }
        return programmes;
    }
    /// <summary>
    /// Cancellation still propagates, but any other failure counts as an empty result so the caller
    /// can try the alternate id.
    /// </summary>
    private static async Task<List<Programme>> TryShortEpgAsync(
        XtreamClient client,
        string streamId,
        CancellationToken cancellationToken)
    {
        try { return await client.GetShortEpgAsync(streamId, 24, cancellationToken); }
        catch (OperationCanceledException) { throw; }
        catch { return []; }
    }
    public async Task<List<SeriesEpisode>> FetchEpisodesAsync(long playlistId, string seriesId, CancellationToken cancellationToken = default) { using var client = new XtreamClient(Credentials(playlistId)); return await client.GetSeriesEpisodesAsync(seriesId, cancellationToken); }
    public async Task<(string? Plot, string? Duration)?> FetchMovieDetailsAsync(long playlistId, string vodId, CancellationToken cancellationToken = default)
    { using var client = new XtreamClient(Credentials(playlistId)); return await client.GetVodInfoAsync(vodId, cancellationToken); }
    /// <summary>
    /// Only live items pass their provider id as the final argument; other kinds pass null. The
    /// client is disposed once the URI string is built.
    /// </summary>
    public PlaybackTarget Target(long playlistId, ContentItem item) { using var client = new XtreamClient(Credentials(playlistId)); return new(client.StreamUri(item.Kind, item.ProviderId, item.ContainerExtension).ToString(), item.Title, item.Kind, item.ProviderId, item.ContainerExtension, item.Subtitle, item.Kind == CatalogueKind.Live ? item.ProviderId : null); }
    public PlaybackTarget EpisodeTarget(long playlistId, SeriesEpisode episode) { using var client = new XtreamClient(Credentials(playlistId)); return new(client.StreamUri(CatalogueKind.Series, episode.ProviderId, episode.ContainerExtension).ToString(), episode.DisplayTitle, CatalogueKind.Series, episode.ProviderId, episode.ContainerExtension, episode.Plot, null); }
    /// <summary>
    /// The check and the registration happen under one lock, so two callers cannot both start an
    /// import for the same id.
    /// </summary>
    private Task StartImportAsync(long playlistId, bool force = false)
    { CancellationTokenSource cancellation; lock (_gate) { if (_imports.ContainsKey(playlistId)) return Task.CompletedTask; cancellation = new(); _imports[playlistId] = cancellation; return Task.Run(() => RunImportAsync(playlistId, cancellation.Token, force)); } }
    /// <summary>
    /// Moves the sync state to "syncing" from 1 up to 90, then "ready" at 100. Cancellation ends as
    /// "interrupted" and any other failure as "error", both at 0, and StartQueuedImports retries
    /// interrupted ones.
    /// </summary>
    private async Task RunImportAsync(long playlistId, CancellationToken cancellationToken, bool force)
    {
        try
        {
            // A playlist deleted in the meantime ends the run quietly. The finally block still
            // unregisters it.
            var playlist = _database.GetPlaylist(playlistId); if (playlist is null) return;
            _database.UpdateSync(playlistId, "syncing", 1); Changed?.Invoke(this, EventArgs.Empty);
            var (server, username, password) = _credentials.Read(playlist.CredentialReference);
            using var client = new XtreamClient(new(server, username, password));
            await client.VerifyAsync(cancellationToken); cancellationToken.ThrowIfCancellationRequested();
            // Everything is written to staging first, so a failure before the commit leaves the
            // saved library untouched.
            using var staging = new CatalogueStaging(_database);
            var staged = staging.Database; var stagedId = staging.PlaylistId; var imported = 0;
            var kinds = Enum.GetValues<CatalogueKind>();
            for (var kindIndex = 0; kindIndex < kinds.Length; kindIndex++)
            {
                var kind = kinds[kindIndex];
                var categories = new List<CategoryRecord>(100);
                var categoryPosition = 0;
                await foreach (var category in client.StreamCategoriesAsync(kind, cancellationToken))
                {
                    // The position counter keeps running across flushed batches, so categories
                    // keep their provider order within the kind.
                    categories.Add(category with { Position = categoryPosition++ });
                    if (categories.Count >= 100) { staged.InsertCategories(stagedId, categories); categories.Clear(); }
                }
                // Flushes the last partial batch, which may be empty.
                staged.InsertCategories(stagedId, categories);
                var content = new List<ContentItem>(100);
                var importedForKind = 0;
                await foreach (var item in client.StreamContentAsync(kind, cancellationToken))
                {
                    content.Add(item);
                    if (content.Count >= 100)
                    {
                        staged.InsertContent(stagedId, content);
                        importedForKind += content.Count;
                        imported += content.Count;
                        content.Clear();
                        // Each kind gets a band of 27 points starting at 5, with one point per 100
                        // items up to 26. For example, kindIndex 1 with 2,300 items gives 5+27+23
                        // = 55, and kindIndex 2 with 2,600 or more would give 85 but is capped at
                        // 84.
                        _database.UpdateSync(playlistId, "syncing", Math.Min(84, 5 + kindIndex * 27 + Math.Min(26, importedForKind / 100)));
                        Changed?.Invoke(this, EventArgs.Empty);
                    }
                }
                imported += content.Count;
                staged.InsertContent(stagedId, content);
                staged.RecountCategories(stagedId);
                // Marks the end of the kind's band, for example 32 after kindIndex 0.
                _database.UpdateSync(playlistId, "syncing", 5 + (kindIndex + 1) * 27);
                Changed?.Invoke(this, EventArgs.Empty);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // An empty catalogue goes down the error path, so the saved library is not replaced
            // with nothing.
            if (imported == 0) throw new InvalidDataException("Provider returned an empty catalogue. Saved library retained.");
            // Commit the staged database only after the complete catalogue has
            // been assembled successfully.
            _database.CommitStagedCatalogue(staging.Database.DatabasePath, playlistId);
            _database.UpdateSync(playlistId, "syncing", 90);
            // Guide failures other than cancellation are ignored, because the catalogue is already
            // committed. Cancellation here still marks the playlist interrupted.
            try { await ImportGuideAsync(playlistId, client, cancellationToken); } catch (OperationCanceledException) { throw; } catch { }
            _database.UpdateSync(playlistId, "ready", 100); Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException) { _database.UpdateSync(playlistId, "interrupted", 0, "Import cancelled."); Changed?.Invoke(this, EventArgs.Empty); }
        catch (Exception) { _database.UpdateSync(playlistId, "error", 0, "Refresh failed. Check the server, credentials and connection; saved data was retained."); Changed?.Invoke(this, EventArgs.Empty); }
        finally { lock (_gate) if (_imports.Remove(playlistId, out var cancellation)) cancellation.Dispose(); }
    }
    /// <summary>
    /// Uses its own staging database. It keeps programmes that end after six hours ago and start
    /// before seven days from now. A show that ran from eight to seven hours ago is dropped, while
    /// one that ended five hours ago is kept.
    /// </summary>
    private async Task ImportGuideAsync(long playlistId, XtreamClient client, CancellationToken cancellationToken)
    {
        using var staging = new CatalogueStaging(_database);
        var cutoff = DateTimeOffset.UtcNow.AddDays(7); var floor = DateTimeOffset.UtcNow.AddHours(-6);
        // Stream XMLTV directly into the hidden staging database.
        var batch = new List<Programme>(250); var importedCount = 0;
        await foreach (var programme in client.StreamXmlTvAsync(cancellationToken))
        {
            if (programme.End <= floor || programme.Start >= cutoff) continue;
            batch.Add(programme); importedCount++;
            if (batch.Count >= 250)
            {
                staging.Database.InsertProgrammes(staging.PlaylistId, batch);
                batch.Clear();
            }
        }
        staging.Database.InsertProgrammes(staging.PlaylistId, batch);
        // Checked before committing, so a cancelled stream never replaces the saved guide.
        cancellationToken.ThrowIfCancellationRequested();
        // A window with no entries throws rather than committing, so the existing guide stays.
        if (importedCount == 0)
            throw new InvalidDataException("Provider returned no current guide entries. Saved guide retained.");
        _database.CommitStagedGuide(staging.Database.DatabasePath, playlistId);
        _database.MarkCompleteGuideImported(playlistId);
    }
}
