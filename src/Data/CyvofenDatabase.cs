/*
 * Keeps a local SQLite catalogue of playlists, categories, content items, series episodes, guide
 * programmes, favourites and watch progress, and runs the paged, filtered queries used to browse
 * it. Each call opens a fresh connection through Open, which sets a busy timeout and turns on
 * foreign keys so deletes cascade from playlists. The constructor runs EnsureSchema first, which
 * creates tables, adds columns, resets language detection when its version changes and marks
 * interrupted syncs. Sync code writes through the Insert, Replace and CommitStaged methods, and
 * RecountCategories then refreshes counts. Category languages and language positions are filled in
 * lazily before categories or language groups are read.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.Services;

namespace Cyvofen.Windows.Data;

/// <summary>
/// Keeps only the path and connection string. Each method opens and disposes its own connection, so
/// no transaction spans two public calls.
/// </summary>
public sealed class CyvofenDatabase
{
    /// <summary>
    /// Set once the title index statement has succeeded. It is static, so every instance in the
    /// process shares it, whatever database path that instance uses.
    /// </summary>
    private static bool _catalogueIndexReady;
    /// <summary>
    /// Lock for the double-checked build in EnsureCatalogueIndex, so only one caller at a time runs
    /// the CREATE INDEX statement.
    /// </summary>
    private static readonly object CatalogueIndexGate = new();

    /// <summary>
    /// Built once in the constructor and reused by Open for every connection.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// SQL fragment that drops items whose category belongs to a language marked hidden in
    /// language_preferences. It expects the outer query to alias content_items as i. Items with no
    /// matching category row are kept, because NOT EXISTS is then true.
    /// </summary>
    internal const string VisibleLanguageCondition = "NOT EXISTS(SELECT 1 FROM categories lc\n           JOIN language_preferences lp ON lp.playlist_id = lc.playlist_id AND lp.language = lc.language AND lp.hidden = 1\n           WHERE lc.playlist_id = i.playlist_id AND lc.kind = i.kind AND lc.provider_id = i.category_id)";
    /// <summary>
    /// Fragment that keeps only items whose category's detected language equals $language. The
    /// caller must bind $language, and items with no matching category row are dropped.
    /// </summary>
    internal const string LanguageFilterCondition = "EXISTS(SELECT 1 FROM categories lf\n       WHERE lf.playlist_id = i.playlist_id AND lf.kind = i.kind AND lf.provider_id = i.category_id AND lf.language = $language)";

    public string DatabasePath { get; }

    /// <summary>
    /// With no path, the database is cyvofen_catalogue.sqlite under the local application data
    /// folder, and that folder is created even when a custom path is given. Pooling is on only for
    /// the default path, so connections to a custom path close fully when disposed. EnsureSchema
    /// runs on every construction, so creating an instance also migrates and repairs an existing
    /// file.
    /// </summary>
    public CyvofenDatabase(string? databasePath = null)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyvofen");
        Directory.CreateDirectory(directory);
        DatabasePath = databasePath ?? Path.Combine(directory, "cyvofen_catalogue.sqlite");
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Default,
            Pooling = databasePath is null
        }.ToString();
        EnsureSchema();
    }

    /// <summary>
    /// Returns one page of a playlist's items of one kind, building the WHERE clause, ORDER BY and
    /// selected columns from the arguments. A null playlist gives an empty list. Live items carry
    /// their current and next guide programmes as of now. Other kinds get NULL placeholders, so the
    /// column positions read below stay the same.
    /// </summary>
    public List<ContentItem> PageCatalogue(long? playlistId, CatalogueKind kind, string? categoryId, string? query, int offset, int limit, CatalogueSort sort = CatalogueSort.Default, bool favouritesOnly = false, string? language = null)
    {
        if (playlistId is not {} pid) return [];
        // Page size is clamped to 1..60, so a limit of 0 asks for one row and a limit of 200 for
        // sixty.
        limit = Math.Clamp(limit, 1, 60);
        // The title index has to exist before the title ORDER BY runs. Building it is skipped
        // after the first success.
        EnsureCatalogueIndex();
        // A null or blank query becomes empty, which turns the title filter off.
        query = query?.Trim() ?? "";
        var live = kind == CatalogueKind.Live;
        using var db = Open();
        using var cmd = db.CreateCommand();
        // With favouritesOnly, rows start from favourites and join to items. Favourites whose item
        // is no longer in content_items are therefore skipped.
        var source = favouritesOnly ? "FROM favourites fv JOIN content_items i ON i.playlist_id = fv.playlist_id AND i.kind = fv.kind AND i.provider_id = fv.content_provider_id" : "FROM content_items i";
        // Both variants bind the same $playlist and $kind names, so the parameter code below does
        // not depend on which source was chosen.
        var filter = favouritesOnly ? "WHERE fv.playlist_id = $playlist AND fv.kind = $kind" : "WHERE i.playlist_id = $playlist AND i.kind = $kind";
        // Hidden live categories apply only to live items.
        if (live) filter += " AND NOT EXISTS(SELECT 1 FROM hidden_live_categories h WHERE h.playlist_id = i.playlist_id AND h.provider_id = i.category_id)";
        // Hidden languages are not applied to favourites, so a favourite stays listed after its
        // language is hidden.
        if (!favouritesOnly) filter += " AND " + VisibleLanguageCondition;
        if (!string.IsNullOrEmpty(language)) filter += " AND " + LanguageFilterCondition;
        if (!string.IsNullOrEmpty(categoryId)) filter += " AND i.category_id = $category";
        // The backslash escape matches the pattern built by LikePattern. SQLite's LIKE ignores
        // case only for ASCII letters.
        if (query.Length > 0) filter += " AND i.title LIKE $like ESCAPE '\\'";
        // Live channels always sort by title, with provider_id breaking ties so paging stays
        // stable. Other kinds follow sort. The default orders by provider_id descending, which
        // compares text in a TEXT column, so '9' comes before '10'.
        var order = live ? "i.title COLLATE NOCASE, i.provider_id" : sort switch
        {
            CatalogueSort.NameAsc => "i.title COLLATE NOCASE, i.provider_id",
            CatalogueSort.NameDesc => "i.title COLLATE NOCASE DESC, i.provider_id DESC",
            _ => "i.provider_id DESC"
        };
        // Column layout read below: 0–6 are item fields; 7–10 are the current programme's title,
        // description, start and end; 11–13 are the next programme's title, start and end; 14 is
        // the favourite flag; 15 is the synopsis. The current programme is the latest one with
        // starts_at <= now < ends_at. The next one is the earliest that starts after now.
        cmd.CommandText =
            $"""
            SELECT i.provider_id, i.title, i.subtitle, i.category_id, i.epg_channel_id, i.artwork_url, i.container_extension,
                   {(live ? "(SELECT e.title FROM epg_programmes e WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key\n   AND e.starts_at <= $now AND e.ends_at > $now ORDER BY e.starts_at DESC LIMIT 1),\n(SELECT e.description FROM epg_programmes e WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key\n   AND e.starts_at <= $now AND e.ends_at > $now ORDER BY e.starts_at DESC LIMIT 1),\n(SELECT e.starts_at FROM epg_programmes e WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key\n   AND e.starts_at <= $now AND e.ends_at > $now ORDER BY e.starts_at DESC LIMIT 1),\n(SELECT e.ends_at FROM epg_programmes e WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key\n   AND e.starts_at <= $now AND e.ends_at > $now ORDER BY e.starts_at DESC LIMIT 1),\n(SELECT e.title FROM epg_programmes e WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key\n   AND e.starts_at > $now ORDER BY e.starts_at LIMIT 1),\n(SELECT e.starts_at FROM epg_programmes e WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key\n   AND e.starts_at > $now ORDER BY e.starts_at LIMIT 1),\n(SELECT e.ends_at FROM epg_programmes e WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key\n   AND e.starts_at > $now ORDER BY e.starts_at LIMIT 1)," : "NULL, NULL, NULL, NULL, NULL, NULL, NULL,")}
                   {(favouritesOnly ? "1" : "EXISTS(SELECT 1 FROM favourites f WHERE f.playlist_id = i.playlist_id AND f.content_provider_id = i.provider_id AND f.kind = i.kind)")},
                   i.synopsis
            {source}
            {filter}
            ORDER BY {order}
            LIMIT $limit OFFSET $offset;
            """;
        // Parameters are added only when their matching fragment was appended, so every bound name
        // appears in the SQL.
        cmd.Parameters.AddWithValue("$playlist", playlistId.Value);
        cmd.Parameters.AddWithValue("$kind", kind.ApiName());
        if (!string.IsNullOrEmpty(categoryId)) cmd.Parameters.AddWithValue("$category", categoryId);
        if (!string.IsNullOrEmpty(language)) cmd.Parameters.AddWithValue("$language", language);
        if (query.Length > 0) cmd.Parameters.AddWithValue("$like", LikePattern(query));
        // $now is in Unix seconds, the same unit epg_programmes stores.
        if (live) cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        cmd.Parameters.AddWithValue("$limit", limit);
        // Negative offsets are treated as zero.
        cmd.Parameters.AddWithValue("$offset", Math.Max(0, offset));
        using var reader = cmd.ExecuteReader();
        var result = new List<ContentItem>();
        while (reader.Read())
        {
            // The programme channel key falls back to provider_id when no EPG channel id is
            // stored, the same fallback InsertContent used to build epg_channel_key.
            var epgId = reader.IsDBNull(4) ? reader.GetString(0) : reader.GetString(4);
            // A non-null column 7 means a current programme exists. Its times are stored as REAL
            // seconds and converted by FromUnix.
            var now = reader.IsDBNull(7) ? null : new Programme(ChannelKey(epgId), reader.GetString(7), reader.IsDBNull(8) ? null : reader.GetString(8), FromUnix(reader.GetDouble(9)), FromUnix(reader.GetDouble(10)));
            var next = reader.IsDBNull(11) ? null : new Programme(ChannelKey(epgId), reader.GetString(11), null, FromUnix(reader.GetDouble(12)), FromUnix(reader.GetDouble(13)));
            // Synopsis is kept only for movies. For other kinds it is dropped even when a value is
            // stored.
            result.Add(new ContentItem
            {
                ProviderId = reader.GetString(0), Kind = kind, Title = reader.GetString(1),
                Subtitle = reader.IsDBNull(2) ? null : reader.GetString(2),
                CategoryId = reader.IsDBNull(3) ? null : reader.GetString(3),
                EpgChannelId = reader.IsDBNull(4) ? null : reader.GetString(4),
                ArtworkUrl = reader.IsDBNull(5) ? null : reader.GetString(5),
                ContainerExtension = reader.IsDBNull(6) ? null : reader.GetString(6),
                Synopsis = kind == CatalogueKind.Movie && !reader.IsDBNull(15) ? reader.GetString(15) : null,
                Now = now, Next = next, IsFavourite = reader.GetBoolean(14)
            });
        }
        return result;
    }

    /// <summary>
    /// Counts favourites of one kind for the playlist, including those whose item is no longer in
    /// content_items. A null playlist gives 0.
    /// </summary>
    public int CountFavourites(long? playlistId, CatalogueKind kind)
    {
        if (playlistId is not {} pid) return 0;
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM favourites WHERE playlist_id = $playlist AND kind = $kind";
        cmd.Parameters.AddWithValue("$playlist", playlistId.Value);
        cmd.Parameters.AddWithValue("$kind", kind.ApiName());
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Returns saved progress for the episodes of one series. Episode ids come from
    /// series_episodes, and their progress rows are stored under kind 'series' with the episode's
    /// own id. Episodes never played do not appear in the result.
    /// </summary>
    public List<EpisodeProgress> GetSeriesProgress(long playlistId, string seriesId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            """
            SELECT w.content_provider_id, w.position_seconds, w.duration_seconds, w.updated_at
            FROM watch_progress w
            WHERE w.playlist_id = $playlist AND w.content_kind = 'series'
              AND w.content_provider_id IN (SELECT provider_id FROM series_episodes WHERE playlist_id = $playlist AND series_id = $series);
            """;
        cmd.Parameters.AddWithValue("$playlist", playlistId);
        cmd.Parameters.AddWithValue("$series", seriesId);
        using var reader = cmd.ExecuteReader();
        var result = new List<EpisodeProgress>();
        while (reader.Read())
            result.Add(new EpisodeProgress(
                reader.GetString(0),
                reader.GetInt32(1),
                reader.IsDBNull(2) ? null : reader.GetInt32(2),
                reader.GetDouble(3)));
        return result;
    }

    // One-time build of the title index used by the catalogue page.
    private void EnsureCatalogueIndex()
    {
        // Fast path without the lock once the index is known to exist. The flag is checked again
        // inside the lock because another caller may have built the index in the meantime.
        if (_catalogueIndexReady) return;
        lock (CatalogueIndexGate)
        {
            if (_catalogueIndexReady) return;
            try
            {
                using var connection = Open();
                using var cmd = connection.CreateCommand();
                // Column order matches the name ordering used by PageCatalogue: playlist, kind,
                // title ignoring case, then provider_id.
                cmd.CommandText = "CREATE INDEX IF NOT EXISTS idx_content_kind_title ON content_items(playlist_id, kind, title COLLATE NOCASE, provider_id);";
                cmd.ExecuteNonQuery();
                // The flag is set only after the statement succeeds. A SqliteException leaves it
                // false, so the next page tries again.
                _catalogueIndexReady = true;
            }
            catch (SqliteException) { }
        }
    }

    /// <summary>
    /// Counts all playlists and those in 'ready' state, then counts the selected playlist's live,
    /// movie and series items, all on one connection. With no playlists, the three content counts
    /// are 0.
    /// </summary>
    public CatalogueSnapshot Snapshot()
    {
        using var db = Open();
        var playlists = ScalarInt(db, "SELECT COUNT(*) FROM playlists");
        var ready = ScalarInt(db, "SELECT COUNT(*) FROM playlists WHERE sync_state = 'ready'");
        // Uses the same rule as GetSelectedPlaylistId.
        var selected = SelectedPlaylistId(db);
        return new CatalogueSnapshot(playlists, ready,
            CountContent(db, selected, CatalogueKind.Live),
            CountContent(db, selected, CatalogueKind.Movie),
            CountContent(db, selected, CatalogueKind.Series));
    }

    /// <summary>
    /// Lists the most recently selected playlists first. Playlists never selected come last,
    /// ordered by name ignoring case.
    /// </summary>
    public List<PlaylistRecord> GetPlaylists()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            """
            SELECT id, name, server_url, credential_ref, sync_state, sync_progress, last_sync_at, last_error
            FROM playlists
            ORDER BY CASE WHEN last_selected_at IS NULL THEN 1 ELSE 0 END,
                     last_selected_at DESC, name COLLATE NOCASE;
            """;
        using var reader = cmd.ExecuteReader();
        var result = new List<PlaylistRecord>();
        while (reader.Read())
            result.Add(new(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.GetString(4), reader.GetInt32(5), reader.IsDBNull(6) ? null : reader.GetDouble(6),
                reader.IsDBNull(7) ? null : reader.GetString(7)));
        return result;
    }

    /// <summary>
    /// Returns the playlist with the latest last_selected_at, or the lowest id when none was ever
    /// selected, or null when no playlists exist.
    /// </summary>
    public long? GetSelectedPlaylistId()
    {
        using var db = Open();
        return SelectedPlaylistId(db);
    }

    /// <summary>
    /// Selection is a timestamp, not a flag: the newest last_selected_at wins in SelectedPlaylistId
    /// and GetPlaylists. Sub-second precision keeps two selections made within the same second in
    /// order.
    /// </summary>
    public void SelectPlaylist(long playlistId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "UPDATE playlists SET last_selected_at = unixepoch('subsec') WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", playlistId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts a playlist in 'queued' state with progress 0 and returns its new id. Both statements
    /// run in one command, and the scalar returned is the value of the trailing SELECT
    /// last_insert_rowid().
    /// </summary>
    public long AddPlaylist(string name, string serverUrl, string credentialReference)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "INSERT INTO playlists(name, server_url, credential_ref, sync_state, sync_progress)\nVALUES($name, $url, $credential, 'queued', 0);\nSELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$url", serverUrl);
        cmd.Parameters.AddWithValue("$credential", credentialReference);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Loads the whole ordered list and picks the matching id, returning null when the id is
    /// unknown.
    /// </summary>
    public PlaylistRecord? GetPlaylist(long id) => GetPlaylists().FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Records sync state. Progress is clamped to 0..100, and last_sync_at moves only when the
    /// state is 'ready'. last_error is overwritten on every call, so omitting error clears an
    /// earlier message.
    /// </summary>
    public void UpdateSync(long playlistId, string state, int progress, string? error = null)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            """
            UPDATE playlists
            SET sync_state = $state, sync_progress = $progress,
                last_sync_at = CASE WHEN $state = 'ready' THEN unixepoch() ELSE last_sync_at END,
                last_error = $error
            WHERE id = $id;
            """;
        cmd.Parameters.AddWithValue("$state", state);
        cmd.Parameters.AddWithValue("$progress", Math.Clamp(progress, 0, 100));
        cmd.Parameters.AddWithValue("$error", (object?)error ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", playlistId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes a playlist's categories, items and episodes in one transaction, so either all three
    /// are cleared or none are. Favourites, progress, guide rows and preferences are kept.
    /// </summary>
    public void ClearPlaylistCatalogue(long playlistId)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        foreach (var table in new[] { "categories", "content_items", "series_episodes" })
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = $"DELETE FROM {table} WHERE playlist_id = $id";
            cmd.Parameters.AddWithValue("$id", playlistId);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Upserts categories by (playlist, kind, provider_id) in one transaction. An empty list
    /// returns without opening a connection.
    /// </summary>
    public void InsertCategories(long playlistId, IReadOnlyList<CategoryRecord> categories)
    {
        if (categories.Count == 0) return;
        using var db = Open();
        using var tx = db.BeginTransaction();
        foreach (var category in categories)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            // INSERT OR REPLACE means importing the same category again overwrites its name,
            // count, order and language.
            cmd.CommandText = "INSERT OR REPLACE INTO categories(playlist_id, kind, provider_id, name, item_count, sort_order, language)\nVALUES($playlist, $kind, $provider, $name, $count, $sort, $language);";
            // The language is detected from the name at insert time, so freshly imported
            // categories never need the lazy backfill in EnsureCategoryLanguages.
            cmd.Parameters.AddWithValue("$language", CategoryLanguage.Detect(category.Name).Language);
            cmd.Parameters.AddWithValue("$playlist", playlistId);
            cmd.Parameters.AddWithValue("$kind", category.Kind.ApiName());
            cmd.Parameters.AddWithValue("$provider", category.ProviderId);
            cmd.Parameters.AddWithValue("$name", category.Name);
            cmd.Parameters.AddWithValue("$count", category.ItemCount);
            cmd.Parameters.AddWithValue("$sort", category.Position);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Upserts items by (playlist, kind, provider_id) in one transaction. An empty list does
    /// nothing.
    /// </summary>
    public void InsertContent(long playlistId, IReadOnlyList<ContentItem> items)
    {
        if (items.Count == 0) return;
        using var db = Open();
        using var tx = db.BeginTransaction();
        foreach (var item in items)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                """
                INSERT OR REPLACE INTO content_items(
                    playlist_id, kind, provider_id, category_id, title, subtitle, synopsis,
                    epg_channel_id, epg_channel_key, artwork_url, container_extension)
                VALUES($playlist, $kind, $provider, $category, $title, $subtitle, $synopsis,
                       $epg, $epgkey, $artwork, $extension);
                """;
            cmd.Parameters.AddWithValue("$playlist", playlistId);
            cmd.Parameters.AddWithValue("$kind", item.Kind.ApiName());
            cmd.Parameters.AddWithValue("$provider", item.ProviderId);
            cmd.Parameters.AddWithValue("$category", item.CategoryId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$title", item.Title);
            cmd.Parameters.AddWithValue("$subtitle", item.Subtitle ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$synopsis", item.Synopsis ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$epg", item.EpgChannelId ?? (object)DBNull.Value);
            // epg_channel_key holds the normalised EPG id, or the provider id when there is none,
            // and guide lookups join on it. For example, ' News.UK ' is stored as 'news.uk'.
            cmd.Parameters.AddWithValue("$epgkey", ChannelKey(item.EpgChannelId ?? item.ProviderId));
            cmd.Parameters.AddWithValue("$artwork", item.ArtworkUrl ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$extension", item.ContainerExtension ?? (object)DBNull.Value);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Sets each of the playlist's category counts to the number of items of the same kind in that
    /// category, and to 0 when there are none. InsertContent does not update counts, so this must
    /// run after content changes.
    /// </summary>
    public void RecountCategories(long playlistId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            """
            UPDATE categories
            SET item_count = COALESCE((SELECT COUNT(*) FROM content_items i
                                       WHERE i.playlist_id = categories.playlist_id
                                         AND i.kind = categories.kind
                                         AND i.category_id = categories.provider_id), 0)
            WHERE playlist_id = $playlist;
            """;
        cmd.Parameters.AddWithValue("$playlist", playlistId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns one kind's categories in the user's saved order, grouped by language first when that
    /// setting is on. Before querying, it makes sure languages are filled, and also language
    /// positions when grouping. The GetLanguageGroups call is made only for those side effects, and
    /// its result is discarded.
    /// </summary>
    public List<CategoryRecord> GetCategories(long? playlistId, CatalogueKind kind, bool includeHidden = false)
    {
        if (playlistId is not {} pid) return [];
        var byLanguage = AppSettings.Current.SortCategoriesByLanguage;
        if (byLanguage)
            GetLanguageGroups(playlistId);
        else
            EnsureCategoryLanguages(playlistId);
        using var db = Open();
        using var cmd = db.CreateCommand();
        // A saved position wins over import order, which is offset by 100000. For example, saved
        // position 3 sorts as 3, while an unsaved category with sort_order 5 sorts as 100005. With
        // language grouping, the language's position and then its code are compared first.
        cmd.CommandText =
            """
            SELECT c.provider_id, c.name, c.item_count,
                   COALESCE(p.position, 100000 + c.sort_order), c.language
            FROM categories c
            LEFT JOIN category_preferences p
              ON p.playlist_id = c.playlist_id AND p.kind = c.kind AND p.provider_id = c.provider_id
            LEFT JOIN language_preferences lp ON lp.playlist_id = c.playlist_id AND lp.language = c.language
            WHERE c.playlist_id = $playlist AND c.kind = $kind
              AND ($includeHidden = 1 OR c.kind != 'live' OR NOT EXISTS(
                  SELECT 1 FROM hidden_live_categories h WHERE h.playlist_id = c.playlist_id AND h.provider_id = c.provider_id))
              AND ($includeHidden = 1 OR COALESCE(lp.hidden, 0) = 0)
            ORDER BY CASE WHEN $byLanguage = 1 THEN COALESCE(lp.position, 100000) ELSE 0 END,
                     CASE WHEN $byLanguage = 1 THEN c.language ELSE '' END,
                     COALESCE(p.position, 100000 + c.sort_order), c.name COLLATE NOCASE;
            """;
        cmd.Parameters.AddWithValue("$playlist", pid);
        cmd.Parameters.AddWithValue("$kind", kind.ApiName());
        // The provider binds the bool as integer 1 or 0 for the '= 1' tests. True also returns
        // hidden live categories and hidden languages.
        cmd.Parameters.AddWithValue("$includeHidden", includeHidden);
        cmd.Parameters.AddWithValue("$byLanguage", byLanguage ? 1 : 0);
        using var reader = cmd.ExecuteReader();
        var result = new List<CategoryRecord>();
        while (reader.Read())
            result.Add(new CategoryRecord(kind, reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetInt32(3),
                reader.IsDBNull(4) ? "en" : reader.GetString(4)));
        return result;
    }

    /// <summary>
    /// Returns the provider ids of hidden live categories, or an empty set for a null playlist.
    /// </summary>
    public HashSet<string> GetHiddenLiveCategories(long? playlistId)
    {
        if (playlistId is not {} pid) return [];
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT provider_id FROM hidden_live_categories WHERE playlist_id = $playlist";
        cmd.Parameters.AddWithValue("$playlist", pid);
        using var reader = cmd.ExecuteReader();
        var result = new HashSet<string>();
        while (reader.Read()) result.Add(reader.GetString(0));
        return result;
    }

    /// <summary>
    /// Hides or shows several live categories in one transaction. INSERT OR IGNORE makes hiding an
    /// already hidden id harmless, and showing an id that is not hidden deletes nothing.
    /// </summary>
    public void SetLiveCategoriesHidden(long playlistId, IEnumerable<string> providerIds, bool hidden)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        foreach (var id in providerIds)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = hidden
                ? "INSERT OR IGNORE INTO hidden_live_categories(playlist_id, provider_id) VALUES($playlist, $provider)"
                : "DELETE FROM hidden_live_categories WHERE playlist_id = $playlist AND provider_id = $provider";
            cmd.Parameters.AddWithValue("$playlist", playlistId);
            cmd.Parameters.AddWithValue("$provider", id);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Replaces the saved order for one kind with the list's order, as positions 0..n-1. Categories
    /// left out lose their saved position and fall back to import order after all listed ones. A
    /// repeated id violates the primary key, and the exception leaves the transaction uncommitted,
    /// so the old order stays.
    /// </summary>
    public void SaveCategoryOrder(long playlistId, CatalogueKind kind, IReadOnlyList<string> providerIds)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        using (var clear = db.CreateCommand())
        {
            clear.Transaction = tx;
            clear.CommandText = "DELETE FROM category_preferences WHERE playlist_id = $playlist AND kind = $kind";
            clear.Parameters.AddWithValue("$playlist", playlistId);
            clear.Parameters.AddWithValue("$kind", kind.ApiName());
            clear.ExecuteNonQuery();
        }
        for (var i = 0; i < providerIds.Count; i++)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO category_preferences(playlist_id, kind, provider_id, position) VALUES($playlist, $kind, $provider, $position)";
            cmd.Parameters.AddWithValue("$playlist", playlistId);
            cmd.Parameters.AddWithValue("$kind", kind.ApiName());
            cmd.Parameters.AddWithValue("$provider", providerIds[i]);
            cmd.Parameters.AddWithValue("$position", i);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Pages items ordered by title then provider_id, always computing the guide columns, and
    /// treating an empty $category or $query as no filter. Hidden live categories and hidden
    /// languages are excluded. The column layout and row mapping match PageCatalogue.
    /// </summary>
    public List<ContentItem> Page(long? playlistId, CatalogueKind kind, string? categoryId, string query, int offset, int limit)
    {
        if (playlistId is not {} pid) return [];
        limit = Math.Clamp(limit, 1, 60);
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Read once, so every row's current and next programme refer to the same instant.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        cmd.CommandText =
            """
            SELECT i.provider_id, i.title, i.subtitle, i.category_id, i.epg_channel_id,
                   i.artwork_url, i.container_extension,
                   (SELECT e.title FROM epg_programmes e
                    WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key
                      AND e.starts_at <= $now AND e.ends_at > $now
                    ORDER BY e.starts_at DESC LIMIT 1) AS now_title,
                   (SELECT e.description FROM epg_programmes e
                    WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key
                      AND e.starts_at <= $now AND e.ends_at > $now
                    ORDER BY e.starts_at DESC LIMIT 1) AS now_description,
                   (SELECT e.starts_at FROM epg_programmes e
                    WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key
                      AND e.starts_at <= $now AND e.ends_at > $now
                    ORDER BY e.starts_at DESC LIMIT 1) AS now_start,
                   (SELECT e.ends_at FROM epg_programmes e
                    WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key
                      AND e.starts_at <= $now AND e.ends_at > $now
                    ORDER BY e.starts_at DESC LIMIT 1) AS now_end,
                   (SELECT e.title FROM epg_programmes e
                    WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key
                      AND e.starts_at > $now ORDER BY e.starts_at LIMIT 1) AS next_title,
                   (SELECT e.starts_at FROM epg_programmes e
                    WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key
                      AND e.starts_at > $now ORDER BY e.starts_at LIMIT 1) AS next_start,
                   (SELECT e.ends_at FROM epg_programmes e
                    WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key
                      AND e.starts_at > $now ORDER BY e.starts_at LIMIT 1) AS next_end,
                   EXISTS(SELECT 1 FROM favourites f WHERE f.playlist_id = i.playlist_id
                          AND f.content_provider_id = i.provider_id AND f.kind = i.kind) AS favourite,
                   i.synopsis
            FROM content_items i
            WHERE i.playlist_id = $playlist AND i.kind = $kind
              AND (i.kind != 'live' OR NOT EXISTS(SELECT 1 FROM hidden_live_categories h
                   WHERE h.playlist_id = i.playlist_id AND h.provider_id = i.category_id))
              AND NOT EXISTS(SELECT 1 FROM categories lc
                       JOIN language_preferences lp ON lp.playlist_id = lc.playlist_id AND lp.language = lc.language AND lp.hidden = 1
                       WHERE lc.playlist_id = i.playlist_id AND lc.kind = i.kind AND lc.provider_id = i.category_id)
              AND ($category = '' OR i.category_id = $category)
              AND ($query = '' OR i.title LIKE $like COLLATE NOCASE ESCAPE '\')
            ORDER BY i.title COLLATE NOCASE, i.provider_id
            LIMIT $limit OFFSET $offset;
            """;
        cmd.Parameters.AddWithValue("$playlist", pid);
        cmd.Parameters.AddWithValue("$kind", kind.ApiName());
        cmd.Parameters.AddWithValue("$category", categoryId ?? string.Empty);
        // The trimmed query is bound twice: $query only switches the filter on or off, and $like
        // carries the escaped pattern. query must not be null, because it is trimmed directly.
        cmd.Parameters.AddWithValue("$query", query.Trim());
        cmd.Parameters.AddWithValue("$like", LikePattern(query.Trim()));
        cmd.Parameters.AddWithValue("$now", now);
        cmd.Parameters.AddWithValue("$limit", limit);
        cmd.Parameters.AddWithValue("$offset", Math.Max(0, offset));
        using var reader = cmd.ExecuteReader();
        var result = new List<ContentItem>();
        while (reader.Read())
        {
            // The channel key is rebuilt from the EPG id, or from the provider id when that is
            // NULL.
            var currentProgramme = reader.IsDBNull(7) ? null : new Programme(ChannelKey(reader.IsDBNull(4) ? reader.GetString(0) : reader.GetString(4)), reader.GetString(7), reader.IsDBNull(8) ? null : reader.GetString(8), FromUnix(reader.GetDouble(9)), FromUnix(reader.GetDouble(10)));
            var next = reader.IsDBNull(11) ? null : new Programme(ChannelKey(reader.IsDBNull(4) ? reader.GetString(0) : reader.GetString(4)), reader.GetString(11), null, FromUnix(reader.GetDouble(12)), FromUnix(reader.GetDouble(13)));
            result.Add(new ContentItem
            {
                ProviderId = reader.GetString(0),
                Kind = kind,
                Title = reader.GetString(1),
                Subtitle = reader.IsDBNull(2) ? null : reader.GetString(2),
                CategoryId = reader.IsDBNull(3) ? null : reader.GetString(3),
                EpgChannelId = reader.IsDBNull(4) ? null : reader.GetString(4),
                ArtworkUrl = reader.IsDBNull(5) ? null : reader.GetString(5),
                ContainerExtension = reader.IsDBNull(6) ? null : reader.GetString(6),
                Synopsis = kind == CatalogueKind.Movie && !reader.IsDBNull(15) ? reader.GetString(15) : null,
                Now = currentProgramme, Next = next, IsFavourite = reader.GetBoolean(14)
            });
        }
        return result;
    }

    /// <summary>
    /// Builds one home-screen row for the playlist. Mode 'favourites' lists favourites, 'continue'
    /// lists partly watched items, and any other value lists recently watched items. Rows come
    /// newest first, up to a limit clamped to 1..50.
    /// </summary>
    public List<HomeRow> HomeRows(long? playlistId, string mode, int limit = 12)
    {
        if (playlistId is not {} pid) return [];
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Continue keeps items past the first 30 seconds that are more than 30 seconds from the
        // end, plus any item with no duration that is past 30 seconds. With duration 3600,
        // position 3569 qualifies and 3571 does not. Recent keeps progress updated after the time
        // stored by ClearRecentlyWatched, or all progress when no time is stored.
        var filter = mode == "favourites"
            ? "f.playlist_id IS NOT NULL"
            : mode == "continue"
                ? "w.position_seconds > 30 AND (w.duration_seconds IS NULL OR w.position_seconds < w.duration_seconds - 30)"
                : "w.updated_at > COALESCE((SELECT CAST(value AS REAL) FROM app_metadata WHERE key = 'recent_cleared_at:' || $playlist), 0)";
        var join = mode == "favourites"
            ? "JOIN favourites f ON f.playlist_id = w.playlist_id AND f.content_provider_id = w.content_provider_id AND f.kind = w.content_kind"
            : "";
        // Details come from content_items or, for series progress, from series_episodes, because
        // series progress is saved under episode ids. Rows that match neither are skipped.
        cmd.CommandText =
            $"""
            SELECT w.content_provider_id, w.content_kind, COALESCE(i.title, e.title),
                   COALESCE(i.subtitle, e.plot), COALESCE(i.artwork_url, e.artwork_url),
                   w.position_seconds, w.duration_seconds,
                   COALESCE(i.container_extension, e.container_extension)
            FROM watch_progress w {join}
            LEFT JOIN content_items i ON i.playlist_id = w.playlist_id AND i.provider_id = w.content_provider_id AND i.kind = w.content_kind
            LEFT JOIN series_episodes e ON e.playlist_id = w.playlist_id AND e.provider_id = w.content_provider_id AND w.content_kind = 'series'
            WHERE w.playlist_id = $playlist AND {filter}
              AND (i.provider_id IS NOT NULL OR e.provider_id IS NOT NULL)
            ORDER BY w.updated_at DESC LIMIT $limit;
            """;
        // In favourites mode the query starts from favourites, so items never played also appear
        // with position 0, ordered by when they were favourited.
        if (mode == "favourites")
            cmd.CommandText =
            """
            SELECT f.content_provider_id,f.kind,i.title,i.subtitle,i.artwork_url,
                   COALESCE(w.position_seconds,0),w.duration_seconds,i.container_extension
            FROM favourites f
            JOIN content_items i ON i.playlist_id=f.playlist_id AND i.kind=f.kind AND i.provider_id=f.content_provider_id
            LEFT JOIN watch_progress w ON w.playlist_id=f.playlist_id AND w.content_kind=f.kind AND w.content_provider_id=f.content_provider_id
            WHERE f.playlist_id=$playlist ORDER BY f.created_at DESC LIMIT $limit;
            """;
        cmd.Parameters.AddWithValue("$playlist", pid);
        cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 50));
        using var reader = cmd.ExecuteReader();
        var result = new List<HomeRow>();
        while (reader.Read()) result.Add(new(reader.GetString(0), ParseKind(reader.GetString(1)), reader.GetString(2), reader.IsDBNull(3)?null:reader.GetString(3), reader.IsDBNull(4)?null:reader.GetString(4), reader.GetInt32(5), reader.IsDBNull(6)?null:reader.GetInt32(6), reader.IsDBNull(7)?null:reader.GetString(7)));
        return result;
    }

    /// <summary>
    /// Adding uses INSERT OR REPLACE, so favouriting an item again resets created_at to now and
    /// moves it to the front of favourite lists. Removing a favourite that does not exist does
    /// nothing.
    /// </summary>
    public void SetFavourite(long playlistId, CatalogueKind kind, string providerId, bool value)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = value
            ? "INSERT OR REPLACE INTO favourites(playlist_id, content_provider_id, kind, created_at) VALUES($playlist, $provider, $kind, unixepoch())"
            : "DELETE FROM favourites WHERE playlist_id = $playlist AND content_provider_id = $provider AND kind = $kind";
        cmd.Parameters.AddWithValue("$playlist", playlistId);
        cmd.Parameters.AddWithValue("$provider", providerId);
        cmd.Parameters.AddWithValue("$kind", kind.ApiName());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Upserts progress for one item and stamps updated_at with the current time, which moves it to
    /// the top of the recent and continue rows. Negative positions are stored as 0, and a null
    /// duration as NULL.
    /// </summary>
    public void SaveProgress(long playlistId, CatalogueKind kind, string providerId, int position, int? duration)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            """
            INSERT OR REPLACE INTO watch_progress(playlist_id, content_provider_id, content_kind, position_seconds, duration_seconds, updated_at)
            VALUES($playlist, $provider, $kind, $position, $duration, unixepoch());
            """;
        cmd.Parameters.AddWithValue("$playlist", playlistId);
        cmd.Parameters.AddWithValue("$provider", providerId);
        cmd.Parameters.AddWithValue("$kind", kind.ApiName());
        cmd.Parameters.AddWithValue("$position", Math.Max(0, position));
        cmd.Parameters.AddWithValue("$duration", duration ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores guide programmes in one transaction. channel_id keeps the text as given, while
    /// channel_key holds its trimmed lower-case form for lookups. Inserting a programme again with
    /// the same channel id, times and title replaces the earlier row.
    /// </summary>
    public void InsertProgrammes(long playlistId, IReadOnlyList<Programme> programmes)
    {
        if (programmes.Count == 0) return;
        using var db = Open();
        using var tx = db.BeginTransaction();
        foreach (var programme in programmes)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                """
                INSERT OR REPLACE INTO epg_programmes(playlist_id, channel_id, channel_key, title, description, starts_at, ends_at)
                VALUES($playlist, $channel, $key, $title, $description, $start, $end);
                """;
            cmd.Parameters.AddWithValue("$playlist", playlistId);
            cmd.Parameters.AddWithValue("$channel", programme.ChannelKey);
            cmd.Parameters.AddWithValue("$key", ChannelKey(programme.ChannelKey));
            cmd.Parameters.AddWithValue("$title", programme.Title);
            cmd.Parameters.AddWithValue("$description", programme.Description ?? (object)DBNull.Value);
            // Times are stored as whole Unix seconds.
            cmd.Parameters.AddWithValue("$start", programme.Start.ToUnixTimeSeconds());
            cmd.Parameters.AddWithValue("$end", programme.End.ToUnixTimeSeconds());
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Counts the playlist's programmes that have not ended yet. A null playlist gives 0.
    /// </summary>
    public int GuideProgrammeCount(long? playlistId)
    {
        if (playlistId is not {} pid) return 0;
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM epg_programmes WHERE playlist_id = $playlist AND ends_at > $now";
        cmd.Parameters.AddWithValue("$playlist", playlistId.Value);
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Returns true until MarkCompleteGuideImported has written this playlist's app_metadata key. A
    /// null playlist gives false.
    /// </summary>
    public bool RequiresCompleteGuideRefresh(long? playlistId)
    {
        if (playlistId is not {} pid) return false;
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM app_metadata WHERE key = $key";
        cmd.Parameters.AddWithValue("$key", $"complete_xmltv_v2:{playlistId.Value}");
        return Convert.ToInt32(cmd.ExecuteScalar()) == 0;
    }

    /// <summary>
    /// Writes the marker that RequiresCompleteGuideRefresh checks for, with the current Unix time
    /// as its value.
    /// </summary>
    public void MarkCompleteGuideImported(long playlistId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "INSERT OR REPLACE INTO app_metadata(key, value) VALUES($key, unixepoch())";
        cmd.Parameters.AddWithValue("$key", $"complete_xmltv_v2:{playlistId}");
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes programmes that overlap the half-open window [floor, cutoff). With floor 100 and
    /// cutoff 200, a programme running 50–120 is deleted, while 90–100 and 200–300 are kept.
    /// </summary>
    public void DeleteProgrammeWindow(long playlistId, DateTimeOffset floor, DateTimeOffset cutoff)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            """
            DELETE FROM epg_programmes
            WHERE playlist_id = $playlist AND ends_at > $floor AND starts_at < $cutoff
            """;
        cmd.Parameters.AddWithValue("$playlist", playlistId);
        cmd.Parameters.AddWithValue("$floor", floor.ToUnixTimeSeconds());
        cmd.Parameters.AddWithValue("$cutoff", cutoff.ToUnixTimeSeconds());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Fills in movie details. NULLIF turns null or empty arguments into NULL, and COALESCE then
    /// keeps the stored value, so a blank argument never erases existing text.
    /// </summary>
    public void UpdateMovieDetails(long playlistId, string providerId, string? synopsis, string? subtitle)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            """
            UPDATE content_items
            SET synopsis = COALESCE(NULLIF($synopsis, ''), synopsis),
                subtitle = COALESCE(NULLIF($subtitle, ''), subtitle)
            WHERE playlist_id = $playlist AND kind = 'movie' AND provider_id = $provider;
            """;
        cmd.Parameters.AddWithValue("$playlist", playlistId);
        cmd.Parameters.AddWithValue("$provider", providerId);
        cmd.Parameters.AddWithValue("$synopsis", synopsis ?? string.Empty);
        cmd.Parameters.AddWithValue("$subtitle", subtitle ?? string.Empty);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Attaches an EPG channel id to a live item, storing the trimmed id and its lower-case key.
    /// Blank ids return early, so an existing mapping is not cleared.
    /// </summary>
    public void RememberEpgChannel(long playlistId, string providerId, string channelId)
    {
        if (string.IsNullOrWhiteSpace(channelId)) return;
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            """
            UPDATE content_items SET epg_channel_id = $channel, epg_channel_key = $key
            WHERE playlist_id = $playlist AND kind = 'live' AND provider_id = $provider;
            """;
        cmd.Parameters.AddWithValue("$playlist", playlistId);
        cmd.Parameters.AddWithValue("$provider", providerId);
        cmd.Parameters.AddWithValue("$channel", channelId.Trim());
        cmd.Parameters.AddWithValue("$key", ChannelKey(channelId));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Lists one page of live channels, each with the programmes that overlap a time window.
    /// Channels that have programmes in the window come first, then channels are ordered by title.
    /// Hidden live categories and hidden languages are excluded, as in the catalogue pages.
    /// </summary>
    public List<GuideChannel> GetGuide(long? playlistId, CatalogueKind? categoryKind, string? categoryId, DateTimeOffset day, int channelLimit = 80, int offset = 0, string query = "", DateTimeOffset? windowStart = null, DateTimeOffset? windowEnd = null)
    {
        if (playlistId is not {} pid) return [];
        using var db = Open();
        var local = day.ToLocalTime().Date;
        // By default the window is the local calendar day containing day, from local midnight to
        // the next, each with its own UTC offset, so a daylight-saving change gives a 23- or
        // 25-hour window. With both window arguments null in a zone at UTC+1, the window runs from
        // 23:00 UTC the previous day to 23:00 UTC that day. Passing windowStart or windowEnd
        // overrides the matching end.
        var start = (windowStart ?? new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local))).ToUnixTimeSeconds();
        var end = (windowEnd ?? new DateTimeOffset(local.AddDays(1), TimeZoneInfo.Local.GetUtcOffset(local.AddDays(1)))).ToUnixTimeSeconds();
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            """
            SELECT i.provider_id, i.title, i.artwork_url, i.epg_channel_key, i.epg_channel_id, i.container_extension
            FROM content_items i
            WHERE i.playlist_id = $playlist AND i.kind = 'live'
              AND NOT EXISTS(SELECT 1 FROM hidden_live_categories h
                  WHERE h.playlist_id = i.playlist_id AND h.provider_id = i.category_id)
              AND NOT EXISTS(SELECT 1 FROM categories lc
                       JOIN language_preferences lp ON lp.playlist_id = lc.playlist_id AND lp.language = lc.language AND lp.hidden = 1
                       WHERE lc.playlist_id = i.playlist_id AND lc.kind = i.kind AND lc.provider_id = i.category_id)
              AND ($category = '' OR i.category_id = $category) AND ($query = '' OR i.title LIKE $query COLLATE NOCASE ESCAPE '\')
            ORDER BY EXISTS(
                       SELECT 1 FROM epg_programmes e
                       WHERE e.playlist_id = i.playlist_id
                         AND e.channel_key = i.epg_channel_key
                         AND e.ends_at > $start AND e.starts_at < $end
                     ) DESC,
                     i.title COLLATE NOCASE, i.provider_id
            LIMIT $limit OFFSET $offset;
            """;
        cmd.Parameters.AddWithValue("$playlist", playlistId.Value);
        cmd.Parameters.AddWithValue("$category", categoryId ?? string.Empty);
        cmd.Parameters.AddWithValue("$start", start);
        cmd.Parameters.AddWithValue("$end", end);
        // At most 200 channels are returned per call.
        cmd.Parameters.AddWithValue("$limit", Math.Clamp(channelLimit, 1, 200));
        cmd.Parameters.AddWithValue("$offset", Math.Max(0, offset));
        // A blank query binds '' to switch the title filter off. Otherwise the escaped LIKE
        // pattern is bound.
        cmd.Parameters.AddWithValue("$query", string.IsNullOrWhiteSpace(query) ? "" : LikePattern(query.Trim()));
        using var reader = cmd.ExecuteReader();
        var channels = new List<(string id, string name, string? art, string key, string? epg, string? ext)>();
        while (reader.Read()) channels.Add((reader.GetString(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2), reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4), reader.IsDBNull(5) ? null : reader.GetString(5)));
        // Rows are buffered and the reader is closed first. Programmes are then fetched with one
        // query per channel on the same connection.
        reader.Close();
        return channels.Select(channel => new GuideChannel { ProviderId = channel.id, Name = channel.name, ArtworkUrl = channel.art, EpgChannelId = channel.epg, ContainerExtension = channel.ext, Programmes = GetProgrammes(db, playlistId.Value, channel.key, start, end) }).ToList();
    }

    /// <summary>
    /// Returns episodes of one series, optionally limited to one season. A null season binds NULL,
    /// so the season test passes for every row. Results are ordered by season, episode, then
    /// provider id.
    /// </summary>
    public List<SeriesEpisode> GetEpisodes(long? playlistId, string seriesId, int? season = null)
    {
        if (playlistId is not {} pid) return [];
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            """
            SELECT provider_id, season_number, episode_number, title, plot, artwork_url, container_extension, duration_seconds
            FROM series_episodes WHERE playlist_id = $playlist AND series_id = $series
              AND ($season IS NULL OR season_number = $season)
            ORDER BY season_number, episode_number, provider_id;
            """;
        cmd.Parameters.AddWithValue("$playlist", playlistId.Value);
        cmd.Parameters.AddWithValue("$series", seriesId);
        cmd.Parameters.AddWithValue("$season", season ?? (object)DBNull.Value);
        using var reader = cmd.ExecuteReader();
        var result = new List<SeriesEpisode>();
        while (reader.Read())
            result.Add(new()
            {
                SeriesId = seriesId, ProviderId = reader.GetString(0), SeasonNumber = reader.GetInt32(1),
                EpisodeNumber = reader.GetInt32(2), Title = reader.GetString(3),
                Plot = reader.IsDBNull(4) ? null : reader.GetString(4),
                ArtworkUrl = reader.IsDBNull(5) ? null : reader.GetString(5),
                ContainerExtension = reader.IsDBNull(6) ? null : reader.GetString(6),
                DurationSeconds = reader.IsDBNull(7) ? null : reader.GetInt32(7)
            });
        return result;
    }

    /// <summary>
    /// Replaces a series' episodes in one transaction. The delete and the inserts commit together,
    /// so readers see either the old list or the new one, and an empty list simply clears it.
    /// </summary>
    public void ReplaceEpisodes(long playlistId, string seriesId, IReadOnlyList<SeriesEpisode> episodes)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        using (var delete = db.CreateCommand())
        {
            delete.Transaction = tx;
            delete.CommandText = "DELETE FROM series_episodes WHERE playlist_id = $playlist AND series_id = $series";
            delete.Parameters.AddWithValue("$playlist", playlistId);
            delete.Parameters.AddWithValue("$series", seriesId);
            delete.ExecuteNonQuery();
        }
        foreach (var episode in episodes)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                """
                INSERT OR REPLACE INTO series_episodes(playlist_id, series_id, provider_id, season_number, episode_number, title, plot, artwork_url, container_extension, duration_seconds)
                VALUES($playlist, $series, $provider, $season, $number, $title, $plot, $artwork, $extension, $duration)
                """;
            cmd.Parameters.AddWithValue("$playlist", playlistId);
            cmd.Parameters.AddWithValue("$series", seriesId);
            cmd.Parameters.AddWithValue("$provider", episode.ProviderId);
            cmd.Parameters.AddWithValue("$season", episode.SeasonNumber);
            cmd.Parameters.AddWithValue("$number", episode.EpisodeNumber);
            cmd.Parameters.AddWithValue("$title", episode.Title);
            cmd.Parameters.AddWithValue("$plot", episode.Plot ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$artwork", episode.ArtworkUrl ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$extension", episode.ContainerExtension ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$duration", episode.DurationSeconds ?? (object)DBNull.Value);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Opens a new connection on every call, and the caller owns and disposes it. busy_timeout
    /// makes a locked database wait up to 10 seconds before failing. foreign_keys must be enabled
    /// on each connection for the ON DELETE CASCADE links from playlists to take effect.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var busy = connection.CreateCommand();
        busy.CommandText = "PRAGMA busy_timeout=10000; PRAGMA foreign_keys=ON;";
        busy.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// Creates any missing tables and indexes, then runs column additions, language setup, key
    /// repairs and sync recovery in that order. journal_mode WAL is stored in the database file, so
    /// later connections keep it.
    /// </summary>
    private void EnsureSchema()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            """
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS playlists(
                id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, server_url TEXT NOT NULL,
                credential_ref TEXT NOT NULL, sync_state TEXT NOT NULL DEFAULT 'queued', sync_progress INTEGER NOT NULL DEFAULT 0,
                last_selected_at REAL, last_sync_at REAL, last_error TEXT);
            CREATE TABLE IF NOT EXISTS categories(
                playlist_id INTEGER NOT NULL REFERENCES playlists(id) ON DELETE CASCADE, kind TEXT NOT NULL,
                provider_id TEXT NOT NULL, name TEXT NOT NULL, item_count INTEGER NOT NULL DEFAULT 0, sort_order INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY(playlist_id, kind, provider_id));
            CREATE TABLE IF NOT EXISTS category_preferences(
                playlist_id INTEGER NOT NULL REFERENCES playlists(id) ON DELETE CASCADE, kind TEXT NOT NULL, provider_id TEXT NOT NULL,
                position INTEGER NOT NULL, PRIMARY KEY(playlist_id, kind, provider_id));
            CREATE TABLE IF NOT EXISTS hidden_live_categories(
                playlist_id INTEGER NOT NULL REFERENCES playlists(id) ON DELETE CASCADE,
                provider_id TEXT NOT NULL, PRIMARY KEY(playlist_id, provider_id));
            CREATE TABLE IF NOT EXISTS content_items(
                playlist_id INTEGER NOT NULL REFERENCES playlists(id) ON DELETE CASCADE, kind TEXT NOT NULL, provider_id TEXT NOT NULL,
                category_id TEXT, title TEXT NOT NULL, subtitle TEXT, synopsis TEXT, epg_channel_id TEXT, epg_channel_key TEXT,
                artwork_url TEXT, container_extension TEXT, PRIMARY KEY(playlist_id, kind, provider_id));
            CREATE TABLE IF NOT EXISTS epg_programmes(
                playlist_id INTEGER NOT NULL REFERENCES playlists(id) ON DELETE CASCADE, channel_id TEXT NOT NULL, channel_key TEXT NOT NULL,
                title TEXT NOT NULL, description TEXT, starts_at REAL NOT NULL, ends_at REAL NOT NULL,
                PRIMARY KEY(playlist_id, channel_id, starts_at, ends_at, title));
            CREATE TABLE IF NOT EXISTS series_episodes(
                playlist_id INTEGER NOT NULL REFERENCES playlists(id) ON DELETE CASCADE, series_id TEXT NOT NULL, provider_id TEXT NOT NULL,
                season_number INTEGER NOT NULL DEFAULT 0, episode_number INTEGER NOT NULL DEFAULT 0, title TEXT NOT NULL, plot TEXT,
                artwork_url TEXT, container_extension TEXT, duration_seconds INTEGER, PRIMARY KEY(playlist_id, series_id, provider_id));
            CREATE TABLE IF NOT EXISTS watch_progress(
                playlist_id INTEGER NOT NULL REFERENCES playlists(id) ON DELETE CASCADE, content_provider_id TEXT NOT NULL, content_kind TEXT NOT NULL,
                position_seconds INTEGER NOT NULL DEFAULT 0, duration_seconds INTEGER, updated_at REAL NOT NULL DEFAULT(unixepoch()),
                PRIMARY KEY(playlist_id, content_provider_id, content_kind));
            CREATE TABLE IF NOT EXISTS favourites(
                playlist_id INTEGER NOT NULL REFERENCES playlists(id) ON DELETE CASCADE, content_provider_id TEXT NOT NULL, kind TEXT NOT NULL,
                created_at REAL NOT NULL DEFAULT(unixepoch()), PRIMARY KEY(playlist_id, content_provider_id, kind));
            CREATE TABLE IF NOT EXISTS app_metadata(
                key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS idx_content_kind_category_title ON content_items(playlist_id, kind, category_id, title COLLATE NOCASE);
            CREATE INDEX IF NOT EXISTS idx_content_epg_key ON content_items(playlist_id, kind, epg_channel_key);
            CREATE INDEX IF NOT EXISTS idx_epg_channel_start ON epg_programmes(playlist_id, channel_key, starts_at, ends_at);
            CREATE INDEX IF NOT EXISTS idx_episodes_series_order ON series_episodes(playlist_id, series_id, season_number, episode_number);
            """;
        cmd.ExecuteNonQuery();
        // Additive migrations for existing databases.
        TryAlter(db, "ALTER TABLE playlists ADD COLUMN last_error TEXT");
        // On a new database these columns already exist from CREATE TABLE, so the ALTER fails and
        // TryAlter ignores the error.
        TryAlter(db, "ALTER TABLE content_items ADD COLUMN epg_channel_key TEXT");
        TryAlter(db, "ALTER TABLE content_items ADD COLUMN synopsis TEXT");
        // Adds the language column and the preference table, and clears stored languages when the
        // detector version has changed.
        EnsureLanguageSchema(db);
        // Programme rows that existed before this column get an empty key, which the repair below
        // fills in.
        TryAlter(db, "ALTER TABLE epg_programmes ADD COLUMN channel_key TEXT NOT NULL DEFAULT ''");
        using var repair = db.CreateCommand();
        // Fills blank keys with the same normalisation as ChannelKey: trimmed, lower case, and
        // using provider_id when the EPG id is blank. Only blank keys are changed.
        repair.CommandText =
            """
            UPDATE content_items SET epg_channel_key = lower(trim(COALESCE(NULLIF(trim(epg_channel_id), ''), provider_id))) WHERE epg_channel_key IS NULL OR trim(epg_channel_key) = '';
            UPDATE epg_programmes SET channel_key = lower(trim(channel_id)) WHERE trim(channel_key) = '';
            """;
        repair.ExecuteNonQuery();
        using var recover = db.CreateCommand();
        // Whenever an instance is constructed, any playlist still in 'syncing' is set to
        // 'interrupted' with a message. Rows already stored are left in place.
        recover.CommandText =
            "UPDATE playlists SET sync_state = 'interrupted', last_error = 'Refresh interrupted; saved catalogue retained.' WHERE sync_state = 'syncing'";
        recover.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs one statement and ignores any SqliteException, so repeating an ALTER that was already
    /// applied is harmless. Other SQLite errors from the statement are ignored too.
    /// </summary>
    private static void TryAlter(SqliteConnection db, string sql)
    {
        try { using var cmd = db.CreateCommand(); cmd.CommandText = sql; cmd.ExecuteNonQuery(); }
        catch (SqliteException) { /* column already exists */ }
    }

    /// <summary>
    /// Returns the first column of the first row as an int.
    /// </summary>
    private static int ScalarInt(SqliteConnection db, string sql)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Returns the most recently selected playlist, or the one with the lowest id when none was
    /// ever selected. Returns null when the table is empty.
    /// </summary>
    private static long? SelectedPlaylistId(SqliteConnection db)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT id FROM playlists ORDER BY CASE WHEN last_selected_at IS NULL THEN 1 ELSE 0 END, last_selected_at DESC, id LIMIT 1";
        var value = cmd.ExecuteScalar();
        return value is null or DBNull ? null : Convert.ToInt64(value);
    }

    /// <summary>
    /// Counts items of one kind. A null playlist gives 0.
    /// </summary>
    private static int CountContent(SqliteConnection db, long? playlistId, CatalogueKind kind)
    {
        if (playlistId is not {} pid) return 0;
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM content_items WHERE playlist_id = $playlist AND kind = $kind";
        cmd.Parameters.AddWithValue("$playlist", playlistId.Value);
        cmd.Parameters.AddWithValue("$kind", kind.ApiName());
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Returns programmes on one channel key that overlap [start, end), in start order. A programme
    /// that began before start but is still running is included.
    /// </summary>
    private static List<Programme> GetProgrammes(SqliteConnection db, long playlistId, string channelKey, long start, long end)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT title, description, starts_at, ends_at FROM epg_programmes WHERE playlist_id = $playlist AND channel_key = $channel AND ends_at > $start AND starts_at < $end ORDER BY starts_at";
        cmd.Parameters.AddWithValue("$playlist", playlistId);
        cmd.Parameters.AddWithValue("$channel", channelKey);
        cmd.Parameters.AddWithValue("$start", start);
        cmd.Parameters.AddWithValue("$end", end);
        using var reader = cmd.ExecuteReader();
        var result = new List<Programme>();
        while (reader.Read()) result.Add(new(channelKey, reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1), FromUnix(reader.GetDouble(2)), FromUnix(reader.GetDouble(3))));
        return result;
    }

    /// <summary>
    /// Drops fractional seconds, so 1700000000.9 becomes 1700000000.
    /// </summary>
    private static DateTimeOffset FromUnix(double seconds) => DateTimeOffset.FromUnixTimeSeconds((long)seconds);
    /// <summary>
    /// Item inserts, programme inserts, channel mapping and the readers all build keys with this
    /// helper, so keys written by any of them compare equal.
    /// </summary>
    private static string ChannelKey(string value) => value.Trim().ToLowerInvariant();
    // A LIKE pattern that finds the text itself: its %, _ and \ are escaped (ESCAPE '\').
    private static string LikePattern(string text) => "%" + text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
    /// <summary>
    /// Any value other than 'live' or 'movie' maps to Series.
    /// </summary>
    private static CatalogueKind ParseKind(string value) => value == "live" ? CatalogueKind.Live : value == "movie" ? CatalogueKind.Movie : CatalogueKind.Series;

    // ── Favourites and watch-history hygiene ──────────────────────────────

    public List<ContentItem> FavouriteItems(long? playlistId, CatalogueKind kind, int limit = 30)
    {
        // Returns favourites of one kind, newest first, with the limit clamped to 1..30. The join
        // skips favourites whose item is no longer in content_items, and guide programmes are not
        // loaded.
        if (playlistId is not {} pid) return [];
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            """
            SELECT i.provider_id, i.title, i.subtitle, i.category_id, i.epg_channel_id, i.artwork_url, i.container_extension, i.synopsis
            FROM favourites f
            JOIN content_items i ON i.playlist_id = f.playlist_id AND i.kind = f.kind AND i.provider_id = f.content_provider_id
            WHERE f.playlist_id = $playlist AND f.kind = $kind
            ORDER BY f.created_at DESC LIMIT $limit;
            """;
        cmd.Parameters.AddWithValue("$playlist", playlistId.Value);
        cmd.Parameters.AddWithValue("$kind", kind.ApiName());
        cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 30));
        using var reader = cmd.ExecuteReader();
        var result = new List<ContentItem>();
        while (reader.Read())
            result.Add(new ContentItem
            {
                ProviderId = reader.GetString(0), Kind = kind, Title = reader.GetString(1),
                Subtitle = reader.IsDBNull(2) ? null : reader.GetString(2),
                CategoryId = reader.IsDBNull(3) ? null : reader.GetString(3),
                EpgChannelId = reader.IsDBNull(4) ? null : reader.GetString(4),
                ArtworkUrl = reader.IsDBNull(5) ? null : reader.GetString(5),
                ContainerExtension = reader.IsDBNull(6) ? null : reader.GetString(6),
                Synopsis = kind == CatalogueKind.Movie && !reader.IsDBNull(7) ? reader.GetString(7) : null,
                IsFavourite = true
            });
        return result;
    }

    // Clears only the Recently Watched row (hides in-progress entries before this moment).
    public void ClearRecentlyWatched(long playlistId)
    {
        // The cutoff is stored as Unix seconds in text form. HomeRows casts it to REAL and shows
        // only progress updated after it. The watch_progress rows themselves are kept.
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "INSERT OR REPLACE INTO app_metadata(key, value) VALUES('recent_cleared_at:' || $playlist, $now)";
        cmd.Parameters.AddWithValue("$playlist", playlistId);
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds the language column, creates language_preferences and uses the version stamp to decide
    /// whether stored languages must be detected again. Called only from EnsureSchema.
    /// </summary>
    private static void EnsureLanguageSchema(SqliteConnection db)
    {
        TryAlter(db, "ALTER TABLE categories ADD COLUMN language TEXT");
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            """
            CREATE TABLE IF NOT EXISTS language_preferences(
                playlist_id INTEGER NOT NULL REFERENCES playlists(id) ON DELETE CASCADE, language TEXT NOT NULL,
                position INTEGER NOT NULL DEFAULT 100000, hidden INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY(playlist_id, language));
            """;
        cmd.ExecuteNonQuery();
        // Invalidate versioned rows when the detector changes. Preferences are
        // keyed by language, so existing ordering and visibility are preserved.
        using var metadata = db.CreateCommand();
        // Both statements run together. Rows are cleared only when the stored version differs or
        // is missing, and the stamp is then set to the current version, so the next start leaves
        // languages alone. EnsureCategoryLanguages refills the NULL values lazily.
        metadata.CommandText =
            """
            UPDATE categories SET language = NULL
            WHERE NOT EXISTS(SELECT 1 FROM app_metadata WHERE key = 'category_language_version' AND value = $version);
            INSERT OR REPLACE INTO app_metadata(key, value) VALUES('category_language_version', $version);
            """;
        metadata.Parameters.AddWithValue("$version", CategoryLanguage.Version.ToString());
        metadata.ExecuteNonQuery();
    }

    // Backfills language for categories that have none yet; only NULL rows are touched.
    public void EnsureCategoryLanguages(long? playlistId)
    {
        if (playlistId is not {} pid) return;
        using var db = Open();
        // All pending rows are read and the reader is disposed before the transaction starts.
        var pending = new List<(string kind, string id, string name)>();
        using (var scan = db.CreateCommand())
        {
            scan.CommandText = "SELECT kind, provider_id, name FROM categories WHERE playlist_id = $playlist AND language IS NULL";
            scan.Parameters.AddWithValue("$playlist", playlistId.Value);
            using var reader = scan.ExecuteReader();
            while (reader.Read()) pending.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        }
        // With nothing to detect, it returns without opening a transaction.
        if (pending.Count == 0) return;
        using var tx = db.BeginTransaction();
        using var update = db.CreateCommand();
        update.Transaction = tx;
        update.CommandText = "UPDATE categories SET language = $language WHERE playlist_id = $playlist AND kind = $kind AND provider_id = $provider";
        // One command is reused for every row. Only the language, kind and provider values change.
        var languageParam = update.Parameters.Add("$language", SqliteType.Text);
        update.Parameters.AddWithValue("$playlist", playlistId.Value);
        var kindParam = update.Parameters.Add("$kind", SqliteType.Text);
        var idParam = update.Parameters.Add("$provider", SqliteType.Text);
        foreach (var item in pending)
        {
            // Only the language part of the detector's result is stored. The prefix is worked out
            // again when groups are built.
            languageParam.Value = CategoryLanguage.Detect(item.name).Language;
            kindParam.Value = item.kind;
            idParam.Value = item.id;
            update.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Groups the playlist's categories by language. For each group it counts live, movie and
    /// series categories, sums their item counts, and carries the group's hidden flag and position.
    /// It first fills missing languages and positions, so every language present has a stored
    /// position.
    /// </summary>
    public List<LanguageGroup> GetLanguageGroups(long? playlistId)
    {
        if (playlistId is not {} pid) return [];
        EnsureCategoryLanguages(playlistId);
        EnsureLanguagePositions(playlistId.Value);
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            """
            SELECT c.language, c.kind, c.name, c.item_count, COALESCE(lp.hidden, 0), COALESCE(lp.position, 100000)
            FROM categories c
            LEFT JOIN language_preferences lp ON lp.playlist_id = c.playlist_id AND lp.language = c.language
            WHERE c.playlist_id = $playlist
            """;
        cmd.Parameters.AddWithValue("$playlist", playlistId.Value);
        // Per-language accumulator: category counts per kind, summed items, hidden flag, position
        // and sample prefixes.
        var groups = new Dictionary<string, (int live, int movie, int series, int total, bool hidden, int position, SortedSet<string> prefixes)>();
        using (var reader = cmd.ExecuteReader())
            while (reader.Read())
            {
                // Categories with no language count as 'en'.
                var language = reader.IsDBNull(0) ? "en" : reader.GetString(0);
                if (!groups.TryGetValue(language, out var g))
                    g = (0, 0, 0, 0, reader.GetInt64(4) == 1, reader.GetInt32(5), new(StringComparer.OrdinalIgnoreCase));
                switch (ParseKind(reader.GetString(1)))
                {
                    case CatalogueKind.Live: g.live++; break;
                    case CatalogueKind.Movie: g.movie++; break;
                    default: g.series++; break;
                }
                g.total += reader.GetInt32(3);
                // Keeps at most eight distinct prefixes per group, compared ignoring case. Null
                // prefixes from the detector are skipped.
                if (g.prefixes.Count < 8)
                {
                    var (_, prefix) = CategoryLanguage.Detect(reader.GetString(2));
                    if (prefix is not null) g.prefixes.Add(prefix);
                }
                // The tuple is a value type, so the changed copy must be written back after each
                // row.
                groups[language] = g;
            }
        // Groups are ordered by stored position, with ties ordered by Items, highest first.
        return groups.Select(pair =>
        {
            var key = pair.Key;
            var label = CategoryLanguage.DisplayName(pair.Key);
            // English with no detected prefixes shows the label 'no prefix'. Other languages
            // without prefixes get an empty list.
            var prefixes = pair.Value.prefixes.Count > 0 ? [.. pair.Value.prefixes]
                : pair.Key == "en" ? ["no prefix"] : new List<string>();
            return new LanguageGroup(key, label, prefixes, pair.Value.live, pair.Value.movie, pair.Value.series, pair.Value.total, pair.Value.hidden, pair.Value.position);
        }).OrderBy(group => group.Position).ThenByDescending(group => group.Items).ToList();
    }

    /// <summary>
    /// Upserts the hidden flag. A language with no preference row yet gets one with the default
    /// position 100000, which EnsureLanguagePositions later ranks.
    /// </summary>
    public void SetLanguageHidden(long playlistId, string language, bool hidden)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            """
            INSERT INTO language_preferences(playlist_id, language, hidden) VALUES($playlist, $language, $hidden)
            ON CONFLICT(playlist_id, language) DO UPDATE SET hidden = excluded.hidden;
            """;
        cmd.Parameters.AddWithValue("$playlist", playlistId);
        cmd.Parameters.AddWithValue("$language", language);
        cmd.Parameters.AddWithValue("$hidden", hidden ? 1 : 0);
        cmd.ExecuteNonQuery();
    }

    // Hides every language that is not in the given set.
    public void SetVisibleLanguages(long playlistId, IReadOnlyCollection<string> visible)
    {
        // Only languages currently found in categories are changed. Preference rows for languages
        // no longer present keep their flag. GetLanguageGroups also fills languages and positions
        // first.
        foreach (var group in GetLanguageGroups(playlistId))
            SetLanguageHidden(playlistId, group.Key, !visible.Contains(group.Key));
    }

    /// <summary>
    /// Writes positions 0..n-1 in list order in one transaction. Languages missing from the list
    /// keep their stored position, and newly created rows start visible.
    /// </summary>
    public void SaveLanguageOrder(long playlistId, IReadOnlyList<string> languages)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var update = db.CreateCommand();
        update.Transaction = tx;
        update.CommandText =
            """
            INSERT INTO language_preferences(playlist_id, language, position) VALUES($playlist, $language, $position)
            ON CONFLICT(playlist_id, language) DO UPDATE SET position = excluded.position;
            """;
        update.Parameters.AddWithValue("$playlist", playlistId);
        var language = update.Parameters.Add("$language", SqliteType.Text);
        var position = update.Parameters.Add("$position", SqliteType.Integer);
        for (var i = 0; i < languages.Count; i++)
        {
            language.Value = languages[i];
            position.Value = i;
            update.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // Languages without a saved position are appended after the positioned ones:
    // English first, then International, then the rest by item count.
    private void EnsureLanguagePositions(long playlistId)
    {
        Dictionary<string, int> known;
        using (var db = Open())
        {
            known = new();
            using var scan = db.CreateCommand();
            scan.CommandText = "SELECT language, position FROM language_preferences WHERE playlist_id = $playlist";
            scan.Parameters.AddWithValue("$playlist", playlistId);
            using (var reader = scan.ExecuteReader())
                while (reader.Read()) known[reader.GetString(0)] = reader.GetInt32(1);
            var keys = new List<(string key, int items)>();
            using var cmd = db.CreateCommand();
            // Sums item counts per language, counting NULL languages as 'en'.
            cmd.CommandText = "SELECT COALESCE(language, 'en'), SUM(item_count) FROM categories WHERE playlist_id = $playlist GROUP BY 1";
            cmd.Parameters.AddWithValue("$playlist", playlistId);
            using (var reader = cmd.ExecuteReader())
                while (reader.Read()) keys.Add((reader.GetString(0), reader.GetInt32(1)));
            // Only languages without a saved position are ranked.
            var rank = keys.Where(p => !known.TryGetValue(p.key, out var position) || position >= 100000)
                .OrderBy(p => p.key == "en" ? 0 : p.key == "intl" ? 1 : 2)
                .ThenByDescending(p => p.items).Select(p => p.key).ToList();
            // When every language already has a position, nothing is written.
            if (rank.Count == 0) return;
            // Full order = everything already positioned (keeping its order) + the new ones above.
            var order = known.Where(k => k.Value < 100000).OrderBy(k => k.Value).Select(k => k.Key).ToList();
            order.AddRange(rank);
            // Example: de is saved at 0 and fr at 100000, and the categories hold es with 900
            // items, en 500, fr 300 and intl 50. The ranked list is en, intl, es, fr, so the saved
            // order becomes de 0, en 1, intl 2, es 3, fr 4.
            SaveLanguageOrder(playlistId, order);
        }
    }

    /// <summary>
    /// Replaces the playlist's categories and items from a staging file. Series episodes and other
    /// tables are untouched.
    /// </summary>
    public void CommitStagedCatalogue(string path, long playlistId)
        => CommitStaged(path, playlistId, "categories", "content_items");

    /// <summary>
    /// Replaces the playlist's guide programmes from a staging file.
    /// </summary>
    public void CommitStagedGuide(string path, long playlistId) => CommitStaged(path, playlistId, "epg_programmes");

    // Replaces a playlist's rows in the given tables with those of a staging database file.
    private void CommitStaged(string path, long playlistId, params string[] tables)
    {
        using var db = Open();
        // ATTACH runs before the transaction begins, which SQLite requires. The finally block
        // detaches only after the transaction has been disposed, and it runs even when the copy
        // fails.
        using (var attach = db.CreateCommand())
        {
            attach.CommandText = "ATTACH DATABASE $path AS imported";
            attach.Parameters.AddWithValue("$path", path);
            attach.ExecuteNonQuery();
        }
        try
        {
            using var tx = db.BeginTransaction();
            foreach (var table in tables)
            {
                // Column names come from the main table, minus playlist_id, so the staging table
                // must contain all of them. Any playlist_id in the staged rows is ignored, and $id
                // is written instead.
                var columns = new List<string>();
                using (var info = db.CreateCommand())
                {
                    info.Transaction = tx;
                    info.CommandText = "PRAGMA main.table_info(" + table + ")";
                    using var reader = info.ExecuteReader();
                    while (reader.Read())
                        if (reader.GetString(1) != "playlist_id")
                            columns.Add(reader.GetString(1));
                }
                using var cmd = db.CreateCommand();
                cmd.Transaction = tx;
                var column = string.Join(",", columns);
                // The delete and insert run in the same transaction. If the copy fails, the
                // transaction is disposed without a commit, so the old rows stay.
                cmd.CommandText =
                    $"DELETE FROM main.{table} WHERE playlist_id=$id; " +
                    $"INSERT INTO main.{table}(playlist_id,{column}) " +
                    $"SELECT $id,{column} FROM imported.{table};";
                cmd.Parameters.AddWithValue("$id", playlistId);
                cmd.ExecuteNonQuery();
            }
            // All listed tables commit together.
            tx.Commit();
        }
        finally
        {
            using var detach = db.CreateCommand();
            detach.CommandText = "DETACH DATABASE imported";
            detach.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns the saved position and duration, or (0, null) when the item has no progress row.
    /// </summary>
    public (int position, int? duration) GetProgress(long playlistId, CatalogueKind kind, string providerId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT position_seconds,duration_seconds FROM watch_progress WHERE playlist_id=$id AND content_kind=$kind AND content_provider_id=$provider";
        cmd.Parameters.AddWithValue("$id", playlistId); cmd.Parameters.AddWithValue("$kind", kind.ApiName()); cmd.Parameters.AddWithValue("$provider", providerId);
        using var reader = cmd.ExecuteReader(); return reader.Read()?(reader.GetInt32(0),reader.IsDBNull(1)?null:reader.GetInt32(1)):(0,null);
    }
    /// <summary>
    /// Overwrites the name, URL and credential reference. Sync state and selection are not changed.
    /// </summary>
    public void EditPlaylist(long playlistId,string name,string url,string reference)
    { using var db=Open(); using var c=db.CreateCommand(); c.CommandText="UPDATE playlists SET name=$name,server_url=$url,credential_ref=$reference WHERE id=$id"; c.Parameters.AddWithValue("$id",playlistId); c.Parameters.AddWithValue("$name",name); c.Parameters.AddWithValue("$url",url); c.Parameters.AddWithValue("$reference",reference); c.ExecuteNonQuery(); }
    /// <summary>
    /// Deletes the playlist. Its categories, items, episodes, programmes, preferences, favourites
    /// and progress are removed with it through ON DELETE CASCADE, which Open enables. app_metadata
    /// rows keyed by its id are not removed.
    /// </summary>
    public void RemovePlaylist(long playlistId){using var db=Open(); using var c=db.CreateCommand(); c.CommandText="DELETE FROM playlists WHERE id=$id"; c.Parameters.AddWithValue("$id",playlistId); c.ExecuteNonQuery();}
    /// <summary>
    /// Counts items per kind in one grouped query. A kind with no rows stays 0.
    /// </summary>
    public PlaylistCounts GetPlaylistCounts(long playlistId){using var db=Open(); using var c=db.CreateCommand(); c.CommandText="SELECT kind, COUNT(*) FROM content_items WHERE playlist_id = $id GROUP BY kind"; c.Parameters.AddWithValue("$id",playlistId); var live=0; var movie=0; var series=0; using var r=c.ExecuteReader(); while(r.Read()){var count=r.GetInt32(1); switch(ParseKind(r.GetString(0))){case CatalogueKind.Live:live=count;break;case CatalogueKind.Movie:movie=count;break;default:series=count;break;}} return new PlaylistCounts(live,movie,series);}
    /// <summary>
    /// Deletes progress for every playlist and returns the number of rows removed.
    /// </summary>
    public int ClearWatchHistory(){using var db=Open(); using var c=db.CreateCommand(); c.CommandText="DELETE FROM watch_progress"; return c.ExecuteNonQuery();}
    /// <summary>
    /// Deletes favourites for every playlist and returns the number of rows removed.
    /// </summary>
    public int ClearFavourites(){using var db=Open(); using var c=db.CreateCommand(); c.CommandText="DELETE FROM favourites"; return c.ExecuteNonQuery();}
}
