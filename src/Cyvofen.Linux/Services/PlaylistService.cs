/*
 * Keeps playlist records, whose login secrets live in a separate credential store, and runs at
 * most one background catalogue import per playlist at a time. Running imports are tracked in a
 * dictionary of cancellation sources guarded by a lock. StartImportAsync adds an entry and
 * RunImportAsync removes it when it finishes, so IsRefreshing, Cancel, EditAsync and RemoveAsync
 * all read the same state. An import verifies the provider, streams categories and content into a
 * staging database in batches of 100, commits only a non-empty catalogue, then stages and commits
 * the guide the same way. Changed is raised after each state change, often from thread-pool
 * threads.
 */
using System.IO;
using Cyvofen.Linux.Data;
using Cyvofen.Linux.Models;

namespace Cyvofen.Linux.Services;

public sealed class PlaylistService
{
    private readonly CyvofenDatabase _database;
    private readonly CredentialStore _credentials;
    /// <summary>
    /// Holds one entry per playlist whose import is in flight; the presence of a key is what
    /// IsRefreshing reports and what stops a second import from starting. Read and write it only
    /// while holding _gate.
    /// </summary>
    private readonly Dictionary<long, CancellationTokenSource> _imports = [];
    private readonly object _gate = new();
    public event EventHandler? Changed;

    public PlaylistService(CyvofenDatabase database, CredentialStore credentials)
    {
        _database = database;
        _credentials = credentials;
        // Resumes imports left queued or interrupted by an earlier run without awaiting them, so
        // construction returns at once.
        StartQueuedImports();
    }

    public void StartQueuedImports()
    {
        foreach (var playlist in _database.GetPlaylists().Where(p => p.SyncState is "queued" or "interrupted"))
            _ = StartImportAsync(playlist.Id);
    }

    public async Task<long> AddPlaylistAsync(string name, string serverUrl, string username, string password)
    {
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var parsed) || parsed.Scheme is not ("http" or "https") || !string.IsNullOrEmpty(parsed.UserInfo) || !string.IsNullOrEmpty(parsed.Query) || !string.IsNullOrEmpty(parsed.Fragment))
            throw new InvalidOperationException("Enter an HTTP or HTTPS server address without embedded credentials, query or fragment.");
        // The secret is saved before the row is inserted, so the new row always points at a stored
        // reference.
        var reference = await Task.Run(() => _credentials.Save(serverUrl, username, password));
        var id = _database.AddPlaylist(name.Trim(), serverUrl.Trim(), reference);
        Changed?.Invoke(this, EventArgs.Empty);
        // Provider verification occurs during background import.
        _ = StartImportAsync(id);
        await Task.CompletedTask;
        return id;
    }
    public bool IsRefreshing(long id) { lock (_gate) return _imports.ContainsKey(id); }

    public async Task EditAsync(long id, string name, string serverUrl, string username, string password)
    {
        // Edits are refused while an import holds the entry, because the import has already read
        // the old credentials and would keep writing for this id.
        if (IsRefreshing(id)) throw new InvalidOperationException("Cancel the refresh and wait before editing.");
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var parsed) || parsed.Scheme is not ("http" or "https") || !string.IsNullOrEmpty(parsed.UserInfo) || !string.IsNullOrEmpty(parsed.Query) || !string.IsNullOrEmpty(parsed.Fragment))
            throw new InvalidOperationException("Enter an HTTP or HTTPS server address without embedded credentials, query or fragment.");
        var old = _database.GetPlaylist(id) ?? throw new InvalidOperationException("Playlist no longer exists.");
        // The new secret is saved and the row repointed before the old secret is deleted. A failed
        // delete is ignored, which leaves an orphaned entry but keeps the playlist usable.
        var reference = await Task.Run(() => _credentials.Save(serverUrl, username, password));
        _database.EditPlaylist(id, name, serverUrl, reference);
        try { await Task.Run(() => _credentials.Delete(old.CredentialReference)); } catch { }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task TestAsync(long id)
    {
        // Verifies with the credentials already stored for the id, not with values still being
        // edited; a verification exception reaches the caller.
        await Task.Run(async () => { using var client = new XtreamClient(Credentials(id)); await client.VerifyAsync(CancellationToken.None); });
    }

    public async Task RemoveAsync(long id)
    {
        if (IsRefreshing(id)) throw new InvalidOperationException("Cancel the refresh and wait for it to finish before removing this playlist.");
        var playlist = _database.GetPlaylist(id);
        if (playlist is null) return;
        // The secret is deleted before the row, so if deletion throws the playlist row stays in
        // place.
        await Task.Run(() => _credentials.Delete(playlist.CredentialReference));
        _database.RemovePlaylist(id);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns an already completed task when an import is registered for this id, so a retry never
    /// runs a second import beside one in flight.
    /// </summary>
    public Task RetryAsync(long playlistId) => StartImportAsync(playlistId, true);

    public void Cancel(long playlistId)
    {
        // Only signals cancellation; the entry is removed in RunImportAsync's finally block, so
        // IsRefreshing stays true until the import has actually stopped.
        lock (_gate) if (_imports.TryGetValue(playlistId, out var cts)) cts.Cancel();
    }

    public PlaylistCredentials Credentials(long playlistId)
    {
        var playlist = _database.GetPlaylist(playlistId) ?? throw new InvalidOperationException("Playlist not found.");
        // The server URL used for connections comes from the stored secret, not from the database
        // row.
        var secret = _credentials.Read(playlist.CredentialReference);
        return new PlaylistCredentials(secret.ServerUrl, secret.Username, secret.Password);
    }

    public async Task RefreshGuideAsync(long playlistId, CancellationToken cancellationToken = default)
    {
        // Not registered in _imports, so a guide refresh can run alongside a catalogue import for
        // the same playlist.
        using var client = new XtreamClient(Credentials(playlistId));
        await ImportGuideAsync(playlistId, client, cancellationToken);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task<List<Programme>> RefreshShortEpgAsync(long playlistId, string streamId, CancellationToken cancellationToken = default)
    {
        var result = await FetchShortEpgAsync(playlistId, streamId, cancellationToken: cancellationToken);
        Changed?.Invoke(this, EventArgs.Empty);
        return result;
    }

    public async Task<List<Programme>> FetchShortEpgAsync(long playlistId, string streamId, string? alternateStreamId = null, CancellationToken cancellationToken = default)
    {
        using var client = new XtreamClient(Credentials(playlistId));
        var result = await TryShortEpgAsync(client, streamId, cancellationToken);
        // The alternate id is tried only when the first call returns nothing and the ids differ
        // ignoring case; "ABC" with alternate "abc" makes a single call.
        if (result.Count == 0 && !string.IsNullOrWhiteSpace(alternateStreamId) && !alternateStreamId.Equals(streamId, StringComparison.OrdinalIgnoreCase))
            result = await TryShortEpgAsync(client, alternateStreamId, cancellationToken);
        if (result.Count > 0)
        {
            // Picks the first non-blank channel key in the results, else the alternate id, else
            // the requested id. For keys "", "news.uk", "news.uk" the result is "news.uk". Every
            // programme is then rewritten with that key, so the batch is stored under one channel.
            var channelId = result.Select(programme => programme.ChannelKey).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? alternateStreamId ?? streamId;
            _database.RememberEpgChannel(playlistId, streamId, channelId);
            result = result.Select(programme => programme with { ChannelKey = channelId }).ToList();
            _database.InsertProgrammes(playlistId, result);
        }
        return result;
    }

    // Xtream providers commonly implement short EPG for only one of the live
    // action variants. The selected variant is tried first, then the alternate.
    private static async Task<List<Programme>> TryShortEpgAsync(XtreamClient client, string streamId, CancellationToken cancellationToken)
    {
        // Any failure other than cancellation becomes an empty list, which lets the caller fall
        // through to the alternate id instead of failing.
        try { return await client.GetShortEpgAsync(streamId, 24, cancellationToken); }
        catch (OperationCanceledException) { throw; }
        catch { return []; }
    }

    public async Task<List<SeriesEpisode>> FetchEpisodesAsync(long playlistId, string seriesId, CancellationToken cancellationToken = default)
    {
        using var client = new XtreamClient(Credentials(playlistId));
        return await client.GetSeriesEpisodesAsync(seriesId, cancellationToken);
    }

    public async Task<(string Description, string? Director)?> FetchMovieDetailsAsync(long playlistId, string vodId, CancellationToken cancellationToken = default)
    {
        using var client = new XtreamClient(Credentials(playlistId));
        return await client.GetVodInfoAsync(vodId, cancellationToken);
    }

    public PlaybackTarget Target(long playlistId, ContentItem item)
    {
        using var client = new XtreamClient(Credentials(playlistId));
        // Only live items carry the provider id in the final argument; the client is disposed once
        // the URI has been turned into a string.
        return new(client.StreamUri(item.Kind, item.ProviderId, item.ContainerExtension).ToString(), item.Title, item.Kind, item.ProviderId, item.ContainerExtension, item.Subtitle, item.Kind == CatalogueKind.Live ? item.ProviderId : null);
    }
    public PlaybackTarget EpisodeTarget(long playlistId, SeriesEpisode episode)
    {
        using var client = new XtreamClient(Credentials(playlistId));
        return new(client.StreamUri(CatalogueKind.Series, episode.ProviderId, episode.ContainerExtension).ToString(), episode.DisplayTitle, CatalogueKind.Series, episode.ProviderId, episode.ContainerExtension, episode.Plot);
    }
    private Task StartImportAsync(long playlistId, bool force = false)
    {
        CancellationTokenSource cancellation;
        lock (_gate)
        {
            // The check and the insert sit under one lock, so two concurrent callers cannot both
            // start an import. Task.Run only queues the work, so the lock is not held while it
            // runs.
            if (_imports.ContainsKey(playlistId)) return Task.CompletedTask;
            cancellation = new CancellationTokenSource();
            _imports[playlistId] = cancellation;
            return Task.Run(() => RunImportAsync(playlistId, cancellation.Token, force));
        }
    }

    private async Task RunImportAsync(long playlistId, CancellationToken cancellationToken, bool force)
    {
        try
        {
            var playlist = _database.GetPlaylist(playlistId);
            if (playlist is null) return;
            // Progress bands: each catalogue kind gets 27 points starting from 5. While a kind
            // streams, progress is min(84, 5 + kindIndex*27 + min(26, imported/100)); at kindIndex
            // 1 with 1500 items that is 5+27+15 = 47. Each finished kind sets 5 +
            // (kindIndex+1)*27, the commit sets 90 and ready sets 100.
            _database.UpdateSync(playlistId, "syncing", 1);
            Changed?.Invoke(this, EventArgs.Empty);
            var secret = _credentials.Read(playlist.CredentialReference);
            using var client = new XtreamClient(new PlaylistCredentials(secret.ServerUrl, secret.Username, secret.Password));
            await client.VerifyAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // Everything is written to a staging database first, so a cancelled or failed import
            // leaves the saved library untouched until CommitStagedCatalogue.
            using var staging = new CatalogueStaging(_database);
            var staged = staging.Database; var stagedId = staging.PlaylistId;
            var total = 0;
            var kindIndex = 0;
            foreach (var kind in Enum.GetValues<CatalogueKind>())
            {
                var categories = new List<CategoryRecord>(100); var position = 0;
                await foreach (var category in client.StreamCategoriesAsync(kind, cancellationToken))
                {
                    // Positions follow arrival order and restart at 0 for each kind.
                    categories.Add(category with { Position = position++ });
                    if (categories.Count >= 100) { staged.InsertCategories(stagedId, categories); categories.Clear(); }
                }
                // Flushes the remainder, which may be an empty list.
                staged.InsertCategories(stagedId, categories);
                var batch = new List<ContentItem>(100); int importedForKind = 0;
                await foreach (var item in client.StreamContentAsync(kind, cancellationToken))
                {
                    batch.Add(item);
                    if (batch.Count >= 100) { staged.InsertContent(stagedId, batch); importedForKind += batch.Count; total += batch.Count; batch.Clear(); _database.UpdateSync(playlistId, "syncing", Math.Min(84, 5 + (kindIndex * 27) + Math.Min(26, importedForKind / 100))); Changed?.Invoke(this, EventArgs.Empty); }
                }
                // Categories are recounted only after all of this kind's content is staged.
                total += batch.Count; staged.InsertContent(stagedId, batch); staged.RecountCategories(stagedId);
                _database.UpdateSync(playlistId, "syncing", 5 + ((kindIndex + 1) * 27)); Changed?.Invoke(this, EventArgs.Empty);
                kindIndex++;
            }
            // This final check comes before the commit, so a cancellation at this point never
            // replaces the saved catalogue.
            cancellationToken.ThrowIfCancellationRequested();
            // An empty provider catalogue is treated as a failure, and the playlist moves to the
            // error state.
            if (total == 0) throw new InvalidDataException("Provider returned an empty catalogue. Saved library retained.");
            _database.CommitStagedCatalogue(staging.Database.DatabasePath, playlistId);
            _database.UpdateSync(playlistId, "syncing", 90);
            // A guide failure still leaves the playlist ready. A cancellation during the guide
            // step marks it interrupted, even though the catalogue has already been committed.
            try { await ImportGuideAsync(playlistId, client, cancellationToken); }
            catch (OperationCanceledException) { throw; }
            catch { /* The catalogue is usable; guide failure is retryable independently. */ }
            _database.UpdateSync(playlistId, "ready", 100);
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            _database.UpdateSync(playlistId, "interrupted", 0, "Import cancelled.");
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            _database.UpdateSync(playlistId, "error", 0, "Refresh failed. Check the server, credentials and connection; saved data was retained.");
            Changed?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            // Removing and disposing the entry under the lock is what lets the next
            // StartImportAsync for this id register again.
            lock (_gate) if (_imports.Remove(playlistId, out var cts)) cts.Dispose();
        }
    }

    private async Task ImportGuideAsync(long playlistId, XtreamClient client, CancellationToken cancellationToken)
    {
        using var staging = new CatalogueStaging(_database);
        // Keeps programmes that end after six hours ago and start before seven days ahead; a
        // programme that ended seven hours ago, or one starting in eight days, is skipped.
        var cutoff = DateTimeOffset.UtcNow.AddDays(7);
        var floor = DateTimeOffset.UtcNow.AddHours(-6);
        var batch = new List<Programme>(250);
        var importedCount = 0;
        await foreach (var programme in client.StreamXmlTvAsync(cancellationToken))
        {
            if (programme.End <= floor || programme.Start >= cutoff) continue;
            batch.Add(programme); importedCount++;
            if (batch.Count >= 250) { staging.Database.InsertProgrammes(staging.PlaylistId, batch); batch.Clear(); }
        }
        staging.Database.InsertProgrammes(staging.PlaylistId, batch);
        cancellationToken.ThrowIfCancellationRequested();
        // An empty window counts as failure, so the committed guide is kept rather than cleared.
        if (importedCount == 0) throw new InvalidDataException("Provider returned no current guide entries. Saved guide retained.");
        _database.CommitStagedGuide(staging.Database.DatabasePath, playlistId);
        _database.MarkCompleteGuideImported(playlistId);
    }
}
