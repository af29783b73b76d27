/*
 * Stores the app's catalogue in a single SQLite file: playlists, their categories and content
 * items, series episodes, guide programmes, favourites, watch progress, language and category
 * preferences, and small key/value markers in app_metadata. The constructor builds a connection
 * string and runs EnsureSchema, which creates tables, adds newer columns, fills blank channel keys
 * and marks unfinished syncs as interrupted. Each public method opens its own connection through
 * Open and disposes it before returning, so no connection or transaction is shared between calls.
 * Bulk writes run in one transaction per call. The read queries drop items in hidden live
 * categories or hidden languages, and the language for each category is filled in lazily by
 * EnsureCategoryLanguages before it is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Cyvofen.Linux.Models;

namespace Cyvofen.Linux.Data;

/// <summary>
/// Each instance holds only its path and connection string, so several instances can point at the
/// same file. The one-time catalogue index flag is static and shared by all of them.
/// </summary>
public sealed class CyvofenDatabase
{
    /// <summary>
    /// Lock object for the one-time index creation in EnsureCatalogueIndex. It is static, so it
    /// serialises that work across every instance in the process.
    /// </summary>
    private static readonly object CatalogueIndexGate = new();
    /// <summary>
    /// Becomes true only after the CREATE INDEX statement succeeds. It is read once before taking
    /// the lock and again inside it, so the statement runs once per process when it succeeds and is
    /// retried after a failure.
    /// </summary>
    private static bool _catalogueIndexReady;
    /// <summary>
    /// Built once in the constructor. Open creates a new SqliteConnection from this string on every
    /// call.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// SQL fragment that expects the content table to be aliased as i. It rejects an item when the
    /// item's category carries a language whose language_preferences row has hidden = 1. An item
    /// with a null category_id, or with no matching category row, passes because the NOT EXISTS
    /// subquery finds nothing.
    /// </summary>
    internal const string VisibleLanguageCondition = """
NOT EXISTS(SELECT 1 FROM categories lc
           JOIN language_preferences lp ON lp.playlist_id = lc.playlist_id AND lp.language = lc.language AND lp.hidden = 1
           WHERE lc.playlist_id = i.playlist_id AND lc.kind = i.kind AND lc.provider_id = i.category_id)
""";
    /// <summary>
    /// SQL fragment that also expects alias i, and the caller must bind $language. It keeps only
    /// items whose category row has exactly that language, so an item with no category row is
    /// dropped.
    /// </summary>
    internal const string LanguageFilterCondition = """
EXISTS(SELECT 1 FROM categories lf
       WHERE lf.playlist_id = i.playlist_id AND lf.kind = i.kind AND lf.provider_id = i.category_id AND lf.language = $language)
""";

    /// <summary>
    /// Either the path passed to the constructor or the default file inside the Cyvofen folder
    /// under local application data.
    /// </summary>
    public string DatabasePath { get; }

    /// <summary>
    /// When databasePath is null, the default file is used and connection pooling is on. When a
    /// path is given, pooling is turned off. In both cases the schema is created or upgraded before
    /// the constructor returns.
    /// </summary>
    public CyvofenDatabase(string? databasePath = null)
    {
        // On Linux, .NET maps LocalApplicationData to the user's local share directory, usually
        // ~/.local/share.
        var appDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Cyvofen");
        // This creates only the app folder; it does nothing if the folder already exists. A custom
        // databasePath in another folder needs that folder to exist already.
        Directory.CreateDirectory(appDirectory);
        DatabasePath = databasePath ?? Path.Combine(appDirectory, "cyvofen_catalogue.sqlite");

        // ReadWriteCreate creates the file on the first open. Pooling depends on whether a path
        // was supplied, so connections to a caller-chosen file are really closed when disposed.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Default,
            Pooling = databasePath is null
        }.ToString();
        // Runs on every construction. The statements are idempotent, but the step at the end also
        // turns any playlist in the 'syncing' state into 'interrupted', including one that another
        // instance is still syncing.
        EnsureSchema();
    }

    /// <summary>
    /// Returns one page of items for a playlist and kind. The SQL is assembled from fragments, so
    /// only the filters that are needed appear and only their parameters are bound. For example,
    /// offset 120 with limit 100 clamps limit to 60 and returns the 121st to 180th matching rows.
    /// Live items also get current and next guide programmes. The query argument must not be null
    /// because it is trimmed straight away.
    /// </summary>
    public List<ContentItem> PageCatalogue(long? playlistId, CatalogueKind kind, string? categoryId, string query, int offset, int limit,
        CatalogueSort sort = CatalogueSort.Default, bool favouritesOnly = false, string? language = null)
    {
        // With no playlist the method returns an empty list without opening the database.
        if (playlistId is null) return [];
        // The page size stays between 1 and 60: a requested 0 becomes 1 and a requested 500
        // becomes 60.
        limit = Math.Clamp(limit, 1, 60);
        // Makes sure the title index exists before running the title-ordered queries below.
        EnsureCatalogueIndex();
        // Trimming means "  news " searches for "news", and a query of only spaces adds no LIKE
        // filter at all.
        query = query.Trim();
        // Live pages differ in three ways: they apply the hidden live category filter, they are
        // always sorted by title, and they fill the guide columns.
        var isLive = kind == CatalogueKind.Live;
        using var db = Open();
        using var command = db.CreateCommand();
        // In favourites mode the rows start from favourites and inner-join content_items. A
        // favourite whose item is no longer in the catalogue therefore does not appear.
        var from = favouritesOnly
            ? "FROM favourites fv JOIN content_items i ON i.playlist_id = fv.playlist_id AND i.kind = fv.kind AND i.provider_id = fv.content_provider_id"
            : "FROM content_items i";
        // The playlist and kind filter is placed on the driving table: fv in favourites mode, i
        // otherwise.
        var where = favouritesOnly
            ? "WHERE fv.playlist_id = $playlist AND fv.kind = $kind"
            : "WHERE i.playlist_id = $playlist AND i.kind = $kind";
        // Only live items are checked against hidden_live_categories, keyed by the item's
        // category_id.
        if (isLive)
            where += " AND NOT EXISTS(SELECT 1 FROM hidden_live_categories h WHERE h.playlist_id = i.playlist_id AND h.provider_id = i.category_id)";
        // In favourites mode the hidden-language filter is skipped, so a favourite stays listed
        // even when its category's language is hidden.
        if (!favouritesOnly) where += " AND " + VisibleLanguageCondition;
        // The explicit language filter applies in both modes and needs the $language parameter
        // bound further down.
        if (!string.IsNullOrEmpty(language)) where += " AND " + LanguageFilterCondition;
        // An empty string for categoryId is treated the same as null: no category filter.
        if (!string.IsNullOrEmpty(categoryId)) where += " AND i.category_id = $category";
        // The C# literal '\\' becomes a single backslash in SQL, which matches the escaping done
        // by LikePattern. SQLite's LIKE ignores case for ASCII letters by default.
        if (query.Length > 0) where += " AND i.title LIKE $like ESCAPE '\\'";
        // Live items always sort by title with provider_id as tie-breaker. For other kinds,
        // Default sorts by provider_id descending. Because provider_id is TEXT, that order is by
        // text: "9", "100" and "10" sort in that order.
        var order = isLive
            ? "i.title COLLATE NOCASE, i.provider_id"
            : sort switch
            {
                CatalogueSort.NameAsc => "i.title COLLATE NOCASE, i.provider_id",
                CatalogueSort.NameDesc => "i.title COLLATE NOCASE DESC, i.provider_id DESC",
                _ => "i.provider_id DESC"
            };
        // Seven columns, indexes 7 to 13. The current programme is the one that started at or
        // before $now and ends after it; if several qualify, the latest start wins. The next
        // programme is the earliest one starting after $now. For other kinds, seven NULLs keep the
        // column positions the same so the reader loop works for every kind. Both branches end
        // with a comma because the favourite column follows.
        var guideColumns = isLive ? """
(SELECT e.title FROM epg_programmes e WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key
   AND e.starts_at <= $now AND e.ends_at > $now ORDER BY e.starts_at DESC LIMIT 1),
(SELECT e.description FROM epg_programmes e WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key
   AND e.starts_at <= $now AND e.ends_at > $now ORDER BY e.starts_at DESC LIMIT 1),
(SELECT e.starts_at FROM epg_programmes e WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key
   AND e.starts_at <= $now AND e.ends_at > $now ORDER BY e.starts_at DESC LIMIT 1),
(SELECT e.ends_at FROM epg_programmes e WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key
   AND e.starts_at <= $now AND e.ends_at > $now ORDER BY e.starts_at DESC LIMIT 1),
(SELECT e.title FROM epg_programmes e WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key
   AND e.starts_at > $now ORDER BY e.starts_at LIMIT 1),
(SELECT e.starts_at FROM epg_programmes e WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key
   AND e.starts_at > $now ORDER BY e.starts_at LIMIT 1),
(SELECT e.ends_at FROM epg_programmes e WHERE e.playlist_id = i.playlist_id AND e.channel_key = i.epg_channel_key
   AND e.starts_at > $now ORDER BY e.starts_at LIMIT 1),
""" : "NULL, NULL, NULL, NULL, NULL, NULL, NULL,";
        // Column 14. In favourites mode every row is already a favourite, so the constant 1
        // replaces the EXISTS subquery.
        var favouriteColumn = favouritesOnly
            ? "1"
            : "EXISTS(SELECT 1 FROM favourites f WHERE f.playlist_id = i.playlist_id AND f.content_provider_id = i.provider_id AND f.kind = i.kind)";
        // Result layout: 0 to 6 are item fields, 7 to 13 are guide fields, 14 is the favourite
        // flag and 15 is the synopsis. The reader below depends on these positions.
        command.CommandText = $"""
SELECT i.provider_id, i.title, i.subtitle, i.category_id, i.epg_channel_id, i.artwork_url, i.container_extension,
       {guideColumns}
       {favouriteColumn},
       i.synopsis
{from}
{where}
ORDER BY {order}
LIMIT $limit OFFSET $offset;
""";
        // ApiName gives the kind text stored in the kind columns. Every kind comparison in this
        // class goes through it, except ParseKind, which reads it back.
        command.Parameters.AddWithValue("$playlist", playlistId.Value);
        command.Parameters.AddWithValue("$kind", kind.ApiName());
        if (!string.IsNullOrEmpty(categoryId))
            command.Parameters.AddWithValue("$category", categoryId);
        if (!string.IsNullOrEmpty(language))
            command.Parameters.AddWithValue("$language", language);
        if (query.Length > 0)
            command.Parameters.AddWithValue("$like", LikePattern(query));
        // Guide times are stored as Unix seconds by InsertProgrammes, so $now uses the same unit
        // in UTC.
        if (isLive)
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        command.Parameters.AddWithValue("$limit", limit);
        // A negative offset is raised to 0.
        command.Parameters.AddWithValue("$offset", Math.Max(0, offset));
        using var reader = command.ExecuteReader();
        var items = new List<ContentItem>();
        while (reader.Read())
        {
            // The channel key for the Programme records is built from the EPG channel id when
            // present, otherwise from the provider id, and normalised by ChannelKey.
            var channel = reader.IsDBNull(4) ? reader.GetString(0) : reader.GetString(4);
            // A null programme title in column 7 means nothing is airing now. The start and end
            // columns are REAL and are read as doubles; FromUnix then drops any fractional
            // seconds.
            Programme? currentProgramme = reader.IsDBNull(7) ? null
                : new Programme(ChannelKey(channel), reader.GetString(7), reader.IsDBNull(8) ? null : reader.GetString(8),
                    FromUnix(reader.GetDouble(9)), FromUnix(reader.GetDouble(10)));
            // The next programme carries no description, because the query does not select one for
            // it.
            Programme? nextProgramme = reader.IsDBNull(11) ? null
                : new Programme(ChannelKey(channel), reader.GetString(11), null, FromUnix(reader.GetDouble(12)), FromUnix(reader.GetDouble(13)));
            // The synopsis column is read for every row, but it is kept only for movies. The
            // favourite flag comes from column 14, which is either the EXISTS result or the
            // constant 1.
            items.Add(new ContentItem
            {
                ProviderId = reader.GetString(0), Kind = kind,
                Title = reader.GetString(1), Subtitle = reader.IsDBNull(2) ? null : reader.GetString(2),
                CategoryId = reader.IsDBNull(3) ? null : reader.GetString(3), EpgChannelId = reader.IsDBNull(4) ? null : reader.GetString(4),
                ArtworkUrl = reader.IsDBNull(5) ? null : reader.GetString(5),
                ContainerExtension = reader.IsDBNull(6) ? null : reader.GetString(6),
                Synopsis = kind == CatalogueKind.Movie && !reader.IsDBNull(15) ? reader.GetString(15) : null,
                Now = currentProgramme, Next = nextProgramme, IsFavourite = reader.GetBoolean(14)
            });
        }
        return items;
    }

    /// <summary>
    /// Gathers all counts on one connection, so they reflect a single moment as closely as one
    /// connection allows.
    /// </summary>
    public CatalogueSnapshot Snapshot()
    {
        using var db = Open();
        // This value counts every playlist row whatever its state. The next query counts only
        // playlists whose sync_state is 'ready'.
        var readyPlaylists = ScalarInt(db, "SELECT COUNT(*) FROM playlists");
        var syncedPlaylists = ScalarInt(db, "SELECT COUNT(*) FROM playlists WHERE sync_state = 'ready'");
        // The content counts are for the playlist SelectedPlaylistId picks. When there are no
        // playlists it returns null, and CountContent then gives 0 for each kind.
        var selectedPlaylistId = SelectedPlaylistId(db);
        return new CatalogueSnapshot(
            readyPlaylists,
            syncedPlaylists,
            CountContent(db, selectedPlaylistId, CatalogueKind.Live),
            CountContent(db, selectedPlaylistId, CatalogueKind.Movie),
            CountContent(db, selectedPlaylistId, CatalogueKind.Series));
    }

    /// <summary>
    /// Lists all playlists. Ones that have been selected come first, most recent first; ones never
    /// selected come after, by name ignoring case. For example, A selected at time 200, B at time
    /// 100 and C never selected are listed as A, B, C.
    /// </summary>
    public List<PlaylistRecord> GetPlaylists()
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
SELECT id, name, server_url, credential_ref, sync_state, sync_progress, last_sync_at, last_error
FROM playlists
ORDER BY CASE WHEN last_selected_at IS NULL THEN 1 ELSE 0 END,
         last_selected_at DESC, name COLLATE NOCASE;
""";
        using var reader = command.ExecuteReader();
        var playlists = new List<PlaylistRecord>();
        while (reader.Read())
        {
            // sync_progress is read as an int. last_sync_at is a REAL column and is read as a
            // double, or null if the playlist has never reached the 'ready' state.
            playlists.Add(new PlaylistRecord(
                reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.GetString(4), reader.GetInt32(5), reader.IsDBNull(6) ? null : reader.GetDouble(6),
                reader.IsDBNull(7) ? null : reader.GetString(7)));
        }
        return playlists;
    }

    /// <summary>
    /// Returns the same pick Snapshot uses: the most recently selected playlist, or the lowest id
    /// if none has been selected, or null when the table is empty.
    /// </summary>
    public long? GetSelectedPlaylistId()
    {
        using var db = Open();
        return SelectedPlaylistId(db);
    }

    /// <summary>
    /// Marks a playlist as current by stamping the time. An unknown id updates no rows and raises
    /// no error.
    /// </summary>
    public void SelectPlaylist(long playlistId)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        // unixepoch() has one-second resolution. Two selections within the same second tie, and
        // the secondary sort keys (name in GetPlaylists, id in SelectedPlaylistId) decide the
        // order.
        command.CommandText = "UPDATE playlists SET last_selected_at = unixepoch() WHERE id = $id";
        command.Parameters.AddWithValue("$id", playlistId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// New playlists start in the 'queued' state with progress 0. The return value is the new row's
    /// id.
    /// </summary>
    public long AddPlaylist(string name, string serverUrl, string credentialReference)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
INSERT INTO playlists(name, server_url, credential_ref, sync_state, sync_progress)
VALUES($name, $url, $credential, 'queued', 0);
SELECT last_insert_rowid();
""";
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$url", serverUrl);
        command.Parameters.AddWithValue("$credential", credentialReference);
        // The SELECT runs in the same batch and on the same connection as the INSERT, so
        // last_insert_rowid() is this insert's id. The INSERT returns no rows, so the scalar comes
        // from the SELECT.
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Loads every playlist and filters in memory. Returns null when the id is not found.
    /// </summary>
    public PlaylistRecord? GetPlaylist(long id) => GetPlaylists().FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Updates the sync state and progress. last_sync_at changes only when the new state is
    /// 'ready'. last_error is overwritten on every call, so calling without an error clears any
    /// earlier message.
    /// </summary>
    public void UpdateSync(long playlistId, string state, int progress, string? error = null)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
UPDATE playlists
SET sync_state = $state, sync_progress = $progress,
    last_sync_at = CASE WHEN $state = 'ready' THEN unixepoch() ELSE last_sync_at END,
    last_error = $error
WHERE id = $id;
""";
        command.Parameters.AddWithValue("$state", state);
        // Progress is kept within 0 to 100: 150 is stored as 100 and -5 as 0.
        command.Parameters.AddWithValue("$progress", Math.Clamp(progress, 0, 100));
        // A null error must be passed as DBNull so the column is set to NULL.
        command.Parameters.AddWithValue("$error", (object?)error ?? DBNull.Value);
        command.Parameters.AddWithValue("$id", playlistId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes the playlist's categories, content items and episodes in one transaction.
    /// Favourites, watch progress, guide programmes, hidden categories and ordering preferences
    /// stay, so they apply again to any rows that come back with the same provider ids.
    /// </summary>
    public void ClearPlaylistCatalogue(long playlistId)
    {
        using var db = Open();
        using var t = db.BeginTransaction();
        foreach (var table in new[] { "categories", "content_items", "series_episodes" })
        {
            using var command = db.CreateCommand();
            command.Transaction = t;
            // The table name is put into the SQL text only from the fixed array above. The
            // playlist id is bound as a parameter.
            command.CommandText = $"DELETE FROM {table} WHERE playlist_id = $id";
            command.Parameters.AddWithValue("$id", playlistId);
            command.ExecuteNonQuery();
        }
        t.Commit();
    }

    /// <summary>
    /// Upserts categories in a single transaction, and returns without opening the database when
    /// the list is empty. Because the primary key is (playlist_id, kind, provider_id), a re-sync
    /// replaces an existing row instead of failing.
    /// </summary>
    public void InsertCategories(long playlistId, IReadOnlyList<CategoryRecord> categories)
    {
        if (categories.Count == 0) return;
        using var db = Open();
        using var t = db.BeginTransaction();
        foreach (var category in categories)
        {
            using var command = db.CreateCommand();
            command.Transaction = t;
            command.CommandText = """
INSERT OR REPLACE INTO categories(playlist_id, kind, provider_id, name, item_count, sort_order, language)
VALUES($playlist, $kind, $provider, $name, $count, $sort, $language);
""";
            // The language is detected from the category name when the row is written, and Item1
            // of Detect's result is stored. EnsureCategoryLanguages fills in rows whose language
            // is still null.
            command.Parameters.AddWithValue("$language", Cyvofen.Linux.Services.CategoryLanguage.Detect(category.Name).Item1);
            command.Parameters.AddWithValue("$playlist", playlistId);
            command.Parameters.AddWithValue("$kind", category.Kind.ApiName());
            command.Parameters.AddWithValue("$provider", category.ProviderId);
            command.Parameters.AddWithValue("$name", category.Name);
            command.Parameters.AddWithValue("$count", category.ItemCount);
            // Position is stored as sort_order. GetCategories uses 100000 + sort_order as the
            // fallback position when the user has not placed the category.
            command.Parameters.AddWithValue("$sort", category.Position);
            command.ExecuteNonQuery();
        }
        t.Commit();
    }

    /// <summary>
    /// Upserts content items in one transaction. INSERT OR REPLACE writes the whole row, so a
    /// column the new item leaves null becomes NULL even if it held a value before.
    /// </summary>
    public void InsertContent(long playlistId, IReadOnlyList<ContentItem> items)
    {
        if (items.Count == 0) return;
        using var db = Open();
        using var t = db.BeginTransaction();
        foreach (var item in items)
        {
            using var command = db.CreateCommand();
            command.Transaction = t;
            command.CommandText = """
INSERT OR REPLACE INTO content_items(
    playlist_id, kind, provider_id, category_id, title, subtitle, synopsis,
    epg_channel_id, epg_channel_key, artwork_url, container_extension)
VALUES($playlist, $kind, $provider, $category, $title, $subtitle, $synopsis,
       $epg, $epgkey, $artwork, $extension);
""";
            command.Parameters.AddWithValue("$playlist", playlistId);
            command.Parameters.AddWithValue("$kind", item.Kind.ApiName());
            command.Parameters.AddWithValue("$provider", item.ProviderId);
            command.Parameters.AddWithValue("$category", (object?)item.CategoryId ?? DBNull.Value);
            command.Parameters.AddWithValue("$title", item.Title);
            command.Parameters.AddWithValue("$subtitle", (object?)item.Subtitle ?? DBNull.Value);
            command.Parameters.AddWithValue("$synopsis", (object?)item.Synopsis ?? DBNull.Value);
            command.Parameters.AddWithValue("$epg", (object?)item.EpgChannelId ?? DBNull.Value);
            // The channel key is the EPG channel id, or the provider id when the EPG id is blank,
            // trimmed and lowercased. For example, " BBC.One " becomes "bbc.one". InsertProgrammes
            // normalises channel keys the same way, so the guide subqueries can join on plain
            // equality.
            command.Parameters.AddWithValue("$epgkey", ChannelKey(string.IsNullOrWhiteSpace(item.EpgChannelId) ? item.ProviderId : item.EpgChannelId));
            command.Parameters.AddWithValue("$artwork", (object?)item.ArtworkUrl ?? DBNull.Value);
            command.Parameters.AddWithValue("$extension", (object?)item.ContainerExtension ?? DBNull.Value);
            command.ExecuteNonQuery();
        }
        t.Commit();
    }

    /// <summary>
    /// Sets each category's item_count to the number of content items for the same playlist, kind
    /// and category. A category with no items gets 0. Run it after the content has been inserted.
    /// </summary>
    public void RecountCategories(long playlistId)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
UPDATE categories
SET item_count = COALESCE((SELECT COUNT(*) FROM content_items i
                           WHERE i.playlist_id = categories.playlist_id
                             AND i.kind = categories.kind
                             AND i.category_id = categories.provider_id), 0)
WHERE playlist_id = $playlist;
""";
        command.Parameters.AddWithValue("$playlist", playlistId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the categories for one kind, in display order. Hidden live categories and categories
    /// in hidden languages are left out unless includeHidden is true. When sorting by language,
    /// GetLanguageGroups is called only for its side effects of filling in languages and positions;
    /// its result is discarded. Otherwise only the languages are filled in.
    /// </summary>
    public List<CategoryRecord> GetCategories(long? playlistId, CatalogueKind kind, bool includeHidden = false)
    {
        if (playlistId is null) return [];
        var byLanguage = Cyvofen.Linux.Services.AppSettings.Current.SortCategoriesByLanguage;
        if (byLanguage)
        {
            GetLanguageGroups(playlistId);
        }
        else
        {
            EnsureCategoryLanguages(playlistId);
        }
        using var db = Open();
        using var command = db.CreateCommand();
        // The effective position is the user's saved position when there is one, otherwise 100000
        // + the provider's sort_order. So every category the user has placed (0, 1, 2, ...) comes
        // before unplaced ones (for example 100005 for sort_order 5). With byLanguage, categories
        // are first grouped by language position and then by language code.
        command.CommandText = """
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
        command.Parameters.AddWithValue("$playlist", playlistId.Value);
        command.Parameters.AddWithValue("$kind", kind.ApiName());
        // Microsoft.Data.Sqlite binds a bool as the integer 1 or 0, which is why the SQL compares
        // $includeHidden = 1.
        command.Parameters.AddWithValue("$includeHidden", includeHidden);
        // With 0, both language ORDER BY terms become constants, and the order depends only on the
        // category position and then the name.
        command.Parameters.AddWithValue("$byLanguage", byLanguage ? 1 : 0);
        using var reader = command.ExecuteReader();
        var categories = new List<CategoryRecord>();
        // A null language is read as "en", the same default used by GetLanguageGroups and
        // EnsureLanguagePositions. The position returned is the effective one computed in column
        // 3, not the raw sort_order.
        while (reader.Read()) categories.Add(new CategoryRecord(kind, reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetInt32(3),
            reader.IsDBNull(4) ? "en" : reader.GetString(4)));
        return categories;
    }

    /// <summary>
    /// Returns the provider ids of hidden live categories for one playlist, or an empty set when no
    /// playlist is given.
    /// </summary>
    public HashSet<string> GetHiddenLiveCategories(long? playlistId)
    {
        if (playlistId is null) return [];
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "SELECT provider_id FROM hidden_live_categories WHERE playlist_id = $playlist";
        command.Parameters.AddWithValue("$playlist", playlistId.Value);
        using var reader = command.ExecuteReader();
        var ids = new HashSet<string>();
        while (reader.Read()) ids.Add(reader.GetString(0));
        return ids;
    }

    /// <summary>
    /// Hides or shows a set of live categories in one transaction. Hiding uses INSERT OR IGNORE, so
    /// ids that are already hidden or repeated cause no error. Showing deletes the rows, and an id
    /// that was not hidden is simply skipped.
    /// </summary>
    public void SetLiveCategoriesHidden(long playlistId, IEnumerable<string> providerIds, bool hidden)
    {
        using var db = Open();
        using var transaction = db.BeginTransaction();
        foreach (var id in providerIds)
        {
            using var command = db.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = hidden
                ? "INSERT OR IGNORE INTO hidden_live_categories(playlist_id, provider_id) VALUES($playlist, $provider)"
                : "DELETE FROM hidden_live_categories WHERE playlist_id = $playlist AND provider_id = $provider";
            command.Parameters.AddWithValue("$playlist", playlistId);
            command.Parameters.AddWithValue("$provider", id);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Replaces the whole saved category order for one playlist and kind, using the list index as
    /// the position. An empty list clears the order, so every category falls back to 100000 +
    /// sort_order. A repeated provider id breaks the primary key; the exception leaves the
    /// transaction uncommitted, so it is rolled back and the previous order is kept.
    /// </summary>
    public void SaveCategoryOrder(long playlistId, CatalogueKind kind, IReadOnlyList<string> providerIds)
    {
        using var db = Open();
        using var transaction = db.BeginTransaction();
        using (var clear = db.CreateCommand())
        {
            clear.Transaction = transaction;
            clear.CommandText = "DELETE FROM category_preferences WHERE playlist_id = $playlist AND kind = $kind";
            clear.Parameters.AddWithValue("$playlist", playlistId);
            clear.Parameters.AddWithValue("$kind", kind.ApiName());
            clear.ExecuteNonQuery();
        }
        for (var position = 0; position < providerIds.Count; position++)
        {
            using var command = db.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO category_preferences(playlist_id, kind, provider_id, position) VALUES($playlist, $kind, $provider, $position)";
            command.Parameters.AddWithValue("$playlist", playlistId);
            command.Parameters.AddWithValue("$kind", kind.ApiName());
            command.Parameters.AddWithValue("$provider", providerIds[position]);
            command.Parameters.AddWithValue("$position", position);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Single-query version of the catalogue page. It always computes the guide columns, always
    /// sorts by title, and has no favourites, sort or language options. Empty strings switch off
    /// the category and search filters. It does not call EnsureCatalogueIndex, and query must not
    /// be null.
    /// </summary>
    public List<ContentItem> Page(long? playlistId, CatalogueKind kind, string? categoryId, string query, int offset, int limit)
    {
        if (playlistId is null) return [];
        limit = Math.Clamp(limit, 1, 60);
        using var db = Open();
        using var command = db.CreateCommand();
        // Read once, so the current and next subqueries all compare against the same instant.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The column layout matches PageCatalogue, so the reader below uses the same indexes. The
        // hidden live check applies only when the kind is 'live'. Inside this raw string the
        // ESCAPE clause is a single backslash, which matches LikePattern.
        command.CommandText = """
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
        command.Parameters.AddWithValue("$playlist", playlistId.Value);
        command.Parameters.AddWithValue("$kind", kind.ApiName());
        // A null category is bound as an empty string, which the ($category = '' OR ...) test
        // treats as no filter.
        command.Parameters.AddWithValue("$category", categoryId ?? "");
        // $query is used only to test whether a search was given, while $like holds the escaped
        // pattern. For an empty query the pattern is "%%", but the OR short-circuits the test
        // anyway.
        command.Parameters.AddWithValue("$query", query.Trim());
        command.Parameters.AddWithValue("$like", LikePattern(query.Trim()));
        command.Parameters.AddWithValue("$now", now);
        command.Parameters.AddWithValue("$limit", limit);
        command.Parameters.AddWithValue("$offset", Math.Max(0, offset));
        using var reader = command.ExecuteReader();
        var items = new List<ContentItem>();
        while (reader.Read())
        {
            // Builds the Programme records the same way PageCatalogue does, keyed by the EPG id or
            // provider id.
            var channel = reader.IsDBNull(4) ? reader.GetString(0) : reader.GetString(4);
            Programme? currentProgramme = reader.IsDBNull(7) ? null
                : new Programme(ChannelKey(channel), reader.GetString(7), reader.IsDBNull(8) ? null : reader.GetString(8),
                    FromUnix(reader.GetDouble(9)), FromUnix(reader.GetDouble(10)));
            Programme? nextProgramme = reader.IsDBNull(11) ? null
                : new Programme(ChannelKey(channel), reader.GetString(11), null, FromUnix(reader.GetDouble(12)), FromUnix(reader.GetDouble(13)));
            items.Add(new ContentItem
            {
                ProviderId = reader.GetString(0), Kind = kind,
                Title = reader.GetString(1), Subtitle = reader.IsDBNull(2) ? null : reader.GetString(2),
                CategoryId = reader.IsDBNull(3) ? null : reader.GetString(3), EpgChannelId = reader.IsDBNull(4) ? null : reader.GetString(4),
                ArtworkUrl = reader.IsDBNull(5) ? null : reader.GetString(5),
                ContainerExtension = reader.IsDBNull(6) ? null : reader.GetString(6),
                Synopsis = kind == CatalogueKind.Movie && !reader.IsDBNull(15) ? reader.GetString(15) : null,
                Now = currentProgramme, Next = nextProgramme, IsFavourite = reader.GetBoolean(14)
            });
        }
        return items;
    }

    /// <summary>
    /// Counts favourite rows directly, without joining content_items. Favourites whose item has
    /// left the catalogue are still counted.
    /// </summary>
    public int CountFavourites(long? playlistId, CatalogueKind kind)
    {
        if (playlistId is null) return 0;
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM favourites WHERE playlist_id = $playlist AND kind = $kind";
        command.Parameters.AddWithValue("$playlist", playlistId.Value);
        command.Parameters.AddWithValue("$kind", kind.ApiName());
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Returns the saved progress for the episodes of one series. Episode progress is stored with
    /// content_kind 'series' under the episode's provider id, so the series_episodes subquery
    /// limits rows to this series. Episodes with no saved progress are not returned.
    /// </summary>
    public List<EpisodeProgress> GetSeriesProgress(long playlistId, string seriesId)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
SELECT w.content_provider_id, w.position_seconds, w.duration_seconds, w.updated_at
FROM watch_progress w
WHERE w.playlist_id = $playlist AND w.content_kind = 'series'
  AND w.content_provider_id IN (SELECT provider_id FROM series_episodes WHERE playlist_id = $playlist AND series_id = $series);
""";
        command.Parameters.AddWithValue("$playlist", playlistId);
        command.Parameters.AddWithValue("$series", seriesId);
        using var reader = command.ExecuteReader();
        var rows = new List<EpisodeProgress>();
        while (reader.Read())
            rows.Add(new EpisodeProgress(reader.GetString(0), reader.GetInt32(1), reader.IsDBNull(2) ? null : reader.GetInt32(2), reader.GetDouble(3)));
        return rows;
    }

    /// <summary>
    /// Creates the title index at most once per process. A SqliteException, for example while the
    /// database is busy beyond the timeout, is swallowed so the page query still runs without the
    /// index, and the flag stays false so the next call tries again.
    /// </summary>
    private void EnsureCatalogueIndex()
    {
        if (_catalogueIndexReady) return;
        lock (CatalogueIndexGate)
        {
            if (_catalogueIndexReady) return;
            try
            {
                using var db = Open();
                using var command = db.CreateCommand();
                // The columns match PageCatalogue's title order (playlist_id, kind, then title
                // COLLATE NOCASE and provider_id), so SQLite can read rows in index order instead
                // of sorting them.
                command.CommandText = "CREATE INDEX IF NOT EXISTS idx_content_kind_title ON content_items(playlist_id, kind, title COLLATE NOCASE, provider_id);";
                command.ExecuteNonQuery();
                _catalogueIndexReady = true;
            }
            catch (SqliteException)
            {
            }
        }
    }

    /// <summary>
    /// The caller owns the returned connection and must dispose it. busy_timeout makes SQLite wait
    /// up to 10,000 ms for a lock before failing. foreign_keys is a per-connection setting in
    /// SQLite, so it must be set on every open for the ON DELETE CASCADE clauses to work.
    /// </summary>
    private SqliteConnection Open()
    {
        var db = new SqliteConnection(_connectionString);
        db.Open();
        using var settings = db.CreateCommand();
        settings.CommandText = "PRAGMA busy_timeout=10000; PRAGMA foreign_keys=ON;";
        settings.ExecuteNonQuery();
        return db;
    }

    /// <summary>
    /// The order of steps matters: create the tables, add columns that older files lack, set up
    /// language support, fill in blank channel keys, then flag unfinished syncs. The later UPDATEs
    /// depend on the columns added by the earlier steps.
    /// </summary>
    private void EnsureSchema()
    {
        using var db = Open();
        using var command = db.CreateCommand();
        // WAL journal mode is stored in the database file and lets readers keep reading while one
        // writer is active. Every CREATE uses IF NOT EXISTS, so running this on an existing file
        // changes nothing.
        command.CommandText = """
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
        command.ExecuteNonQuery();
        // Adds columns that older files may lack. On a current file the ALTER fails because the
        // column already exists, and TryAlter ignores that error.
        TryAlter(db, "ALTER TABLE playlists ADD COLUMN last_error TEXT");
        TryAlter(db, "ALTER TABLE content_items ADD COLUMN epg_channel_key TEXT");
        TryAlter(db, "ALTER TABLE content_items ADD COLUMN synopsis TEXT");
        // Must run before anything reads categories.language, because it adds that column and may
        // reset it to NULL.
        EnsureLanguageSchema(db);
        // The default of '' lets NOT NULL hold on existing rows. The UPDATE below then fills those
        // empty keys.
        TryAlter(db, "ALTER TABLE epg_programmes ADD COLUMN channel_key TEXT NOT NULL DEFAULT ''");
        using var normalise = db.CreateCommand();
        // Fills blank keys using the same rule as ChannelKey: trim, lowercase, and fall back to
        // provider_id when the EPG id is empty. Guide keys are taken from channel_id. Rows that
        // already have a key are not touched.
        normalise.CommandText = "UPDATE content_items SET epg_channel_key = lower(trim(COALESCE(NULLIF(trim(epg_channel_id), ''), provider_id))) WHERE epg_channel_key IS NULL OR trim(epg_channel_key) = ''; UPDATE epg_programmes SET channel_key = lower(trim(channel_id)) WHERE trim(channel_key) = '';";
        normalise.ExecuteNonQuery();
        using var recovery = db.CreateCommand();
        // A playlist still in the 'syncing' state when the database opens did not finish. It is
        // marked 'interrupted' with a message, and its existing catalogue rows are kept.
        recovery.CommandText = "UPDATE playlists SET sync_state = 'interrupted', last_error = 'Refresh interrupted; saved catalogue retained.' WHERE sync_state = 'syncing'";
        recovery.ExecuteNonQuery();
    }

    /// <summary>
    /// Swallows every SqliteException, not only the duplicate-column error, so any failing ALTER
    /// passed here is skipped silently.
    /// </summary>
    private static void TryAlter(SqliteConnection db, string sql)
    {
        try { using var command = db.CreateCommand(); command.CommandText = sql; command.ExecuteNonQuery(); }
        catch (SqliteException) { }
    }

    /// <summary>
    /// Used for COUNT(*) queries. SQLite returns a long, which Convert.ToInt32 narrows.
    /// </summary>
    private static int ScalarInt(SqliteConnection db, string sql)
    {
        using var command = db.CreateCommand();
        command.CommandText = sql;
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Picks the current playlist. Playlists that have been selected come first, newest selection
    /// first, and id breaks ties. For example, A selected at 100, B at 200 and C never selected
    /// gives B. If no playlist has ever been selected, the lowest id wins.
    /// </summary>
    private static long? SelectedPlaylistId(SqliteConnection db)
    {
        using var command = db.CreateCommand();
        command.CommandText = "SELECT id FROM playlists ORDER BY CASE WHEN last_selected_at IS NULL THEN 1 ELSE 0 END, last_selected_at DESC, id LIMIT 1";
        var value = command.ExecuteScalar();
        // An empty table gives a null scalar, which is returned as null.
        return value is null || value is DBNull ? null : Convert.ToInt64(value);
    }

    /// <summary>
    /// Returns 0 without querying when there is no playlist.
    /// </summary>
    private static int CountContent(SqliteConnection db, long? playlistId, CatalogueKind kind)
    {
        if (playlistId is null) return 0;
        using var command = db.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM content_items WHERE playlist_id = $playlist AND kind = $kind";
        command.Parameters.AddWithValue("$playlist", playlistId.Value);
        command.Parameters.AddWithValue("$kind", kind.ApiName());
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Returns the programmes on one channel that overlap the time range. The test ends_at &gt;
    /// start AND starts_at &lt; end includes shows that cross either edge, so a 23:30 to 00:30 show
    /// appears in both days' guides. Each Programme carries the normalised lookup key, not the
    /// stored channel_id.
    /// </summary>
    private static List<Programme> GetProgrammes(SqliteConnection db, long playlistId, string channelKey, long start, long end)
    {
        using var command = db.CreateCommand();
        command.CommandText = "SELECT title, description, starts_at, ends_at FROM epg_programmes WHERE playlist_id = $playlist AND channel_key = $channel AND ends_at > $start AND starts_at < $end ORDER BY starts_at";
        command.Parameters.AddWithValue("$playlist", playlistId);
        command.Parameters.AddWithValue("$channel", channelKey);
        command.Parameters.AddWithValue("$start", start);
        command.Parameters.AddWithValue("$end", end);
        using var reader = command.ExecuteReader();
        var programmes = new List<Programme>();
        while (reader.Read())
            programmes.Add(new Programme(channelKey, reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1), FromUnix(reader.GetDouble(2)), FromUnix(reader.GetDouble(3))));
        return programmes;
    }

    /// <summary>
    /// Drops the fractional part: 1700000000.9 becomes 1700000000. The result has a UTC offset.
    /// </summary>
    private static DateTimeOffset FromUnix(double seconds) => DateTimeOffset.FromUnixTimeSeconds((long)seconds);
    /// <summary>
    /// Normalises channel ids for matching: " BBC.One " becomes "bbc.one". A null value throws.
    /// </summary>
    private static string ChannelKey(string value) => value.Trim().ToLowerInvariant();
    // A LIKE pattern that finds the text itself: its %, _ and \ are escaped (ESCAPE '\').
    private static string LikePattern(string text) => "%" + text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";

    /// <summary>
    /// Text other than "live" or "movie" maps to Series, so an unexpected kind value is counted and
    /// shown as a series.
    /// </summary>
    private static CatalogueKind ParseKind(string value) => value switch
    {
        "live" => CatalogueKind.Live,
        "movie" => CatalogueKind.Movie,
        _ => CatalogueKind.Series
    };

    /// <summary>
    /// Returns the newest favourites first, with the limit kept between 1 and 30. The inner join
    /// drops favourites whose item is no longer in the catalogue. No guide data is loaded, and
    /// every item is marked as a favourite.
    /// </summary>
    public List<ContentItem> FavouriteItems(long? playlistId, CatalogueKind kind, int limit = 30)
    {
        if (playlistId is null) return [];
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
SELECT i.provider_id, i.title, i.subtitle, i.category_id, i.epg_channel_id, i.artwork_url, i.container_extension, i.synopsis
FROM favourites f
JOIN content_items i ON i.playlist_id = f.playlist_id AND i.kind = f.kind AND i.provider_id = f.content_provider_id
WHERE f.playlist_id = $playlist AND f.kind = $kind
ORDER BY f.created_at DESC LIMIT $limit;
""";
        command.Parameters.AddWithValue("$playlist", playlistId.Value);
        command.Parameters.AddWithValue("$kind", kind.ApiName());
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 30));
        using var reader = command.ExecuteReader();
        var items = new List<ContentItem>();
        while (reader.Read()) items.Add(new ContentItem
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
        return items;
    }

    /// <summary>
    /// Builds rows for the home screen from watch progress. The mode "favourites" and "continue"
    /// are special; any other value means recently watched. Continue keeps items watched for more
    /// than 30 seconds that are not within 30 seconds of the end. For example, with a duration of
    /// 3600, position 3580 is dropped (3580 is not below 3570) and position 20 is dropped too.
    /// Recent keeps progress updated after the stored clear time, or everything if nothing has been
    /// cleared.
    /// </summary>
    public List<HomeRow> HomeRows(long? playlistId, string mode, int limit = 12)
    {
        if (playlistId is null) return [];
        using var db = Open();
        using var command = db.CreateCommand();
        // This WHERE fragment is placed after the playlist filter in the shared query below.
        var sql = mode == "favourites"
            ? "f.playlist_id IS NOT NULL"
            : mode == "continue"
                ? "w.position_seconds > 30 AND (w.duration_seconds IS NULL OR w.position_seconds < w.duration_seconds - 30)"
                : "w.updated_at > COALESCE((SELECT CAST(value AS REAL) FROM app_metadata WHERE key = 'recent_cleared_at:' || $playlist), 0)";
        var extra = mode == "favourites" ? "JOIN favourites f ON f.playlist_id = w.playlist_id AND f.content_provider_id = w.content_provider_id AND f.kind = w.content_kind" : "";
        // Progress rows are matched to a catalogue item, or, for series, to an episode in
        // series_episodes. The title, subtitle (an episode's plot), artwork and container come
        // from whichever one matched. A row matching neither is dropped, so the title column is
        // never null.
        command.CommandText = $"""
SELECT w.content_provider_id, w.content_kind, COALESCE(i.title, e.title),
       COALESCE(i.subtitle, e.plot), COALESCE(i.artwork_url, e.artwork_url),
       w.position_seconds, w.duration_seconds,
       COALESCE(i.container_extension, e.container_extension)
FROM watch_progress w {extra}
LEFT JOIN content_items i ON i.playlist_id = w.playlist_id AND i.provider_id = w.content_provider_id AND i.kind = w.content_kind
LEFT JOIN series_episodes e ON e.playlist_id = w.playlist_id AND e.provider_id = w.content_provider_id AND w.content_kind = 'series'
WHERE w.playlist_id = $playlist AND {sql}
  AND (i.provider_id IS NOT NULL OR e.provider_id IS NOT NULL)
ORDER BY w.updated_at DESC LIMIT $limit;
""";
        // In favourites mode the whole command text is replaced. Rows come from favourites joined
        // to content_items, progress is optional and defaults to 0, and ordering is by when the
        // item was favourited.
        if (mode == "favourites")
            command.CommandText = """
SELECT f.content_provider_id,f.kind,i.title,i.subtitle,i.artwork_url,
       COALESCE(w.position_seconds,0),w.duration_seconds,i.container_extension
FROM favourites f
JOIN content_items i ON i.playlist_id=f.playlist_id AND i.kind=f.kind AND i.provider_id=f.content_provider_id
LEFT JOIN watch_progress w ON w.playlist_id=f.playlist_id AND w.content_kind=f.kind AND w.content_provider_id=f.content_provider_id
WHERE f.playlist_id=$playlist ORDER BY f.created_at DESC LIMIT $limit;
""";
        command.Parameters.AddWithValue("$playlist", playlistId.Value);
        // The limit is kept between 1 and 50.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 50));
        using var reader = command.ExecuteReader();
        var rows = new List<HomeRow>();
        // Kinds are read from the stored text through ParseKind. The position column is never null
        // in any mode: it is NOT NULL in watch_progress and COALESCE'd in favourites mode.
        while (reader.Read()) rows.Add(new HomeRow(reader.GetString(0), ParseKind(reader.GetString(1)), reader.GetString(2),
            reader.IsDBNull(3) ? null : reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4),
            reader.GetInt32(5), reader.IsDBNull(6) ? null : reader.GetInt32(6), reader.IsDBNull(7) ? null : reader.GetString(7)));
        return rows;
    }

    /// <summary>
    /// INSERT OR REPLACE rewrites created_at, so favouriting an item again moves it to the top of
    /// the newest-first lists. Removing an item that is not a favourite deletes nothing.
    /// </summary>
    public void SetFavourite(long playlistId, CatalogueKind kind, string providerId, bool value)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = value
            ? "INSERT OR REPLACE INTO favourites(playlist_id, content_provider_id, kind, created_at) VALUES($playlist, $provider, $kind, unixepoch())"
            : "DELETE FROM favourites WHERE playlist_id = $playlist AND content_provider_id = $provider AND kind = $kind";
        command.Parameters.AddWithValue("$playlist", playlistId);
        command.Parameters.AddWithValue("$provider", providerId);
        command.Parameters.AddWithValue("$kind", kind.ApiName());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Upserts the full progress row and stamps updated_at with the current time, so the item moves
    /// to the front of the continue and recent rows. A negative position is stored as 0. A null
    /// duration is stored as NULL, which the continue filter treats as unknown length.
    /// </summary>
    public void SaveProgress(long playlistId, CatalogueKind kind, string providerId, int position, int? duration)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
INSERT OR REPLACE INTO watch_progress(playlist_id, content_provider_id, content_kind, position_seconds, duration_seconds, updated_at)
VALUES($playlist, $provider, $kind, $position, $duration, unixepoch());
""";
        command.Parameters.AddWithValue("$playlist", playlistId);
        command.Parameters.AddWithValue("$provider", providerId);
        command.Parameters.AddWithValue("$kind", kind.ApiName());
        command.Parameters.AddWithValue("$position", Math.Max(0, position));
        command.Parameters.AddWithValue("$duration", (object?)duration ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Upserts guide programmes in one transaction. channel_id keeps the incoming ChannelKey text
    /// as given, while channel_key stores its normalised form for joins. The primary key includes
    /// channel, start, end and title, so re-importing the same programme replaces the row.
    /// </summary>
    public void InsertProgrammes(long playlistId, IReadOnlyList<Programme> programmes)
    {
        if (programmes.Count == 0) return;
        using var db = Open();
        using var t = db.BeginTransaction();
        foreach (var programme in programmes)
        {
            using var command = db.CreateCommand();
            command.Transaction = t;
            command.CommandText = """
INSERT OR REPLACE INTO epg_programmes(playlist_id, channel_id, channel_key, title, description, starts_at, ends_at)
VALUES($playlist, $channel, $key, $title, $description, $start, $end);
""";
            command.Parameters.AddWithValue("$playlist", playlistId);
            command.Parameters.AddWithValue("$channel", programme.ChannelKey);
            command.Parameters.AddWithValue("$key", ChannelKey(programme.ChannelKey));
            command.Parameters.AddWithValue("$title", programme.Title);
            command.Parameters.AddWithValue("$description", (object?)programme.Description ?? DBNull.Value);
            // Stored as whole Unix seconds in REAL columns. The readers read them as doubles and
            // FromUnix turns them back into times.
            command.Parameters.AddWithValue("$start", programme.Start.ToUnixTimeSeconds());
            command.Parameters.AddWithValue("$end", programme.End.ToUnixTimeSeconds());
            command.ExecuteNonQuery();
        }
        t.Commit();
    }

    /// <summary>
    /// Counts only programmes that have not ended yet, so a guide that is entirely in the past
    /// counts as 0.
    /// </summary>
    public int GuideProgrammeCount(long? playlistId)
    {
        if (playlistId is null) return 0;
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM epg_programmes WHERE playlist_id = $playlist AND ends_at > $now";
        command.Parameters.AddWithValue("$playlist", playlistId.Value);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Returns true until MarkCompleteGuideImported has written the marker for this playlist. With
    /// no playlist it returns false.
    /// </summary>
    public bool RequiresCompleteGuideRefresh(long? playlistId)
    {
        if (playlistId is null) return false;
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM app_metadata WHERE key = $key";
        command.Parameters.AddWithValue("$key", $"complete_xmltv_v2:{playlistId.Value}");
        return Convert.ToInt32(command.ExecuteScalar()) == 0;
    }

    /// <summary>
    /// Only the key's presence matters to RequiresCompleteGuideRefresh. The stored value is the
    /// time of the import.
    /// </summary>
    public void MarkCompleteGuideImported(long playlistId)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "INSERT OR REPLACE INTO app_metadata(key, value) VALUES($key, unixepoch())";
        command.Parameters.AddWithValue("$key", $"complete_xmltv_v2:{playlistId}");
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes programmes that overlap the window, including those that only partly fall inside it.
    /// For example, a window from 1000 to 2000 removes a show running from 900 to 1100 but keeps
    /// one from 800 to 1000.
    /// </summary>
    public void DeleteProgrammeWindow(long playlistId, DateTimeOffset floor, DateTimeOffset cutoff)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "DELETE FROM epg_programmes WHERE playlist_id = $playlist AND ends_at > $floor AND starts_at < $cutoff";
        command.Parameters.AddWithValue("$playlist", playlistId);
        command.Parameters.AddWithValue("$floor", floor.ToUnixTimeSeconds());
        command.Parameters.AddWithValue("$cutoff", cutoff.ToUnixTimeSeconds());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Updates a movie's details. A null or empty argument keeps the stored value, because NULLIF
    /// turns '' into NULL and COALESCE then falls back to the column. Only rows of kind 'movie' are
    /// affected.
    /// </summary>
    public void UpdateMovieDetails(long playlistId, string providerId, string? synopsis, string? subtitle)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
UPDATE content_items
SET synopsis = COALESCE(NULLIF($synopsis, ''), synopsis),
    subtitle = COALESCE(NULLIF($subtitle, ''), subtitle)
WHERE playlist_id = $playlist AND kind = 'movie' AND provider_id = $provider;
""";
        command.Parameters.AddWithValue("$playlist", playlistId);
        command.Parameters.AddWithValue("$provider", providerId);
        command.Parameters.AddWithValue("$synopsis", synopsis ?? "");
        command.Parameters.AddWithValue("$subtitle", subtitle ?? "");
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Links a live item to an EPG channel. A blank channel id changes nothing. The stored id is
    /// trimmed and the key is normalised, so guide joins find the new channel right away.
    /// </summary>
    public void RememberEpgChannel(long playlistId, string providerId, string channelId)
    {
        if (string.IsNullOrWhiteSpace(channelId)) return;
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
UPDATE content_items SET epg_channel_id = $channel, epg_channel_key = $key
WHERE playlist_id = $playlist AND kind = 'live' AND provider_id = $provider;
""";
        command.Parameters.AddWithValue("$playlist", playlistId);
        command.Parameters.AddWithValue("$provider", providerId);
        command.Parameters.AddWithValue("$channel", channelId.Trim());
        command.Parameters.AddWithValue("$key", ChannelKey(channelId));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds the guide grid. It first pages through visible live channels, then loads each
    /// channel's programmes for the time window on the same connection. Without an explicit window,
    /// the window runs from local midnight of the given day to the next local midnight. Channels
    /// with at least one programme in the window are listed first, then all channels by title.
    /// </summary>
    public List<GuideChannel> GetGuide(long? playlistId, CatalogueKind? categoryKind, string? categoryId, DateTimeOffset day,
        int channelLimit = 80, int offset = 0, string query = "", DateTimeOffset? windowStart = null, DateTimeOffset? windowEnd = null)
    {
        if (playlistId is null) return [];
        using var db = Open();
        // Each boundary uses the local UTC offset for its own date, so on a daylight-saving change
        // day the window is 23 or 25 hours long instead of 24.
        var localDate = day.ToLocalTime().Date;
        var start = (windowStart ?? new DateTimeOffset(localDate, TimeZoneInfo.Local.GetUtcOffset(localDate))).ToUnixTimeSeconds();
        var nextDay = localDate.AddDays(1);
        var end = (windowEnd ?? new DateTimeOffset(nextDay, TimeZoneInfo.Local.GetUtcOffset(nextDay))).ToUnixTimeSeconds();
        using var channelsCommand = db.CreateCommand();
        // The kind is always 'live' here, so hidden live categories are always applied, and hidden
        // languages are filtered the same way as in VisibleLanguageCondition. The window is bound
        // to $start and $end for the ORDER BY EXISTS test.
        channelsCommand.CommandText = """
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
        channelsCommand.Parameters.AddWithValue("$playlist", playlistId.Value);
        channelsCommand.Parameters.AddWithValue("$category", categoryId ?? "");
        channelsCommand.Parameters.AddWithValue("$start", start);
        channelsCommand.Parameters.AddWithValue("$end", end);
        // Channel pages are kept between 1 and 200 channels.
        channelsCommand.Parameters.AddWithValue("$limit", Math.Clamp(channelLimit, 1, 200));
        channelsCommand.Parameters.AddWithValue("$offset", Math.Max(0, offset));
        // A blank search becomes '', which disables the title filter. Otherwise the text is
        // escaped by LikePattern and matched ignoring case.
        channelsCommand.Parameters.AddWithValue("$query", string.IsNullOrWhiteSpace(query) ? "" : LikePattern(query.Trim()));
        using var reader = channelsCommand.ExecuteReader();
        var channels = new List<(string ProviderId, string Name, string? Artwork, string? Key, string? ChannelId, string? Extension)>();
        while (reader.Read()) channels.Add((reader.GetString(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2),
            reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4), reader.IsDBNull(5) ? null : reader.GetString(5)));
        // The reader is closed first so the same connection can run the per-channel programme
        // queries below.
        reader.Close();
        // Runs one GetProgrammes query per channel, so a page of 80 channels takes 81 queries.
        // ToList forces the lazy Select to run here, before the using declaration disposes db at
        // the end of the method.
        return channels.Select(channel => new GuideChannel
        {
            ProviderId = channel.ProviderId, Name = channel.Name, ArtworkUrl = channel.Artwork, EpgChannelId = channel.ChannelId,
            ContainerExtension = channel.Extension,
            Programmes = GetProgrammes(db, playlistId.Value, channel.Key!, start, end)
        }).ToList();
    }

    /// <summary>
    /// Returns episodes in season, episode and then provider order. A null season returns every
    /// season.
    /// </summary>
    public List<SeriesEpisode> GetEpisodes(long? playlistId, string seriesId, int? season = null)
    {
        if (playlistId is null) return [];
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
SELECT provider_id, season_number, episode_number, title, plot, artwork_url, container_extension, duration_seconds
FROM series_episodes WHERE playlist_id = $playlist AND series_id = $series
  AND ($season IS NULL OR season_number = $season)
ORDER BY season_number, episode_number, provider_id;
""";
        command.Parameters.AddWithValue("$playlist", playlistId.Value);
        command.Parameters.AddWithValue("$series", seriesId);
        // A null season is bound as DBNull, which makes ($season IS NULL) true and switches off
        // the season filter.
        command.Parameters.AddWithValue("$season", season ?? (object)DBNull.Value);
        using var reader = command.ExecuteReader();
        var episodes = new List<SeriesEpisode>();
        while (reader.Read()) episodes.Add(new SeriesEpisode
        {
            SeriesId = seriesId, ProviderId = reader.GetString(0), SeasonNumber = reader.GetInt32(1), EpisodeNumber = reader.GetInt32(2),
            Title = reader.GetString(3), Plot = reader.IsDBNull(4) ? null : reader.GetString(4),
            ArtworkUrl = reader.IsDBNull(5) ? null : reader.GetString(5), ContainerExtension = reader.IsDBNull(6) ? null : reader.GetString(6),
            DurationSeconds = reader.IsDBNull(7) ? null : reader.GetInt32(7)
        });
        return episodes;
    }

    /// <summary>
    /// Replaces a series' episodes in one transaction: it deletes them all, then inserts the new
    /// list. An empty list just removes them. If the input repeats a provider id, INSERT OR REPLACE
    /// keeps the later one.
    /// </summary>
    public void ReplaceEpisodes(long playlistId, string seriesId, IReadOnlyList<SeriesEpisode> episodes)
    {
        using var db = Open();
        using var t = db.BeginTransaction();
        using (var clear = db.CreateCommand())
        {
            clear.Transaction = t;
            clear.CommandText = "DELETE FROM series_episodes WHERE playlist_id = $playlist AND series_id = $series";
            clear.Parameters.AddWithValue("$playlist", playlistId);
            clear.Parameters.AddWithValue("$series", seriesId);
            clear.ExecuteNonQuery();
        }
        foreach (var episode in episodes)
        {
            using var command = db.CreateCommand();
            command.Transaction = t;
            command.CommandText = """
INSERT OR REPLACE INTO series_episodes(playlist_id, series_id, provider_id, season_number, episode_number, title, plot, artwork_url, container_extension, duration_seconds)
VALUES($playlist, $series, $provider, $season, $number, $title, $plot, $artwork, $extension, $duration)
""";
            command.Parameters.AddWithValue("$playlist", playlistId);
            command.Parameters.AddWithValue("$series", seriesId);
            command.Parameters.AddWithValue("$provider", episode.ProviderId);
            command.Parameters.AddWithValue("$season", episode.SeasonNumber);
            command.Parameters.AddWithValue("$number", episode.EpisodeNumber);
            command.Parameters.AddWithValue("$title", episode.Title);
            command.Parameters.AddWithValue("$plot", (object?)episode.Plot ?? DBNull.Value);
            command.Parameters.AddWithValue("$artwork", (object?)episode.ArtworkUrl ?? DBNull.Value);
            command.Parameters.AddWithValue("$extension", (object?)episode.ContainerExtension ?? DBNull.Value);
            command.Parameters.AddWithValue("$duration", (object?)episode.DurationSeconds ?? DBNull.Value);
            command.ExecuteNonQuery();
        }
        t.Commit();
    }

    /// <summary>
    /// Records the current time under a per-playlist key instead of deleting progress. HomeRows'
    /// recent mode then shows only progress updated strictly after this time, while continue mode
    /// and saved positions stay as they are.
    /// </summary>
    public void ClearRecentlyWatched(long playlistId)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText =
            "INSERT OR REPLACE INTO app_metadata(key, value) VALUES('recent_cleared_at:' || $playlist, $now)";
        command.Parameters.AddWithValue("$playlist", playlistId);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds the language column and the language_preferences table when needed. If the stored
    /// category_language_version differs from the value bound below, every category's language is
    /// reset to NULL, and the new version is recorded. On a fresh file there is no marker, so the
    /// reset runs once against empty tables.
    /// </summary>
    private static void EnsureLanguageSchema(SqliteConnection db)
    {
        TryAlter(db, "ALTER TABLE categories ADD COLUMN language TEXT");
        using var create = db.CreateCommand();
        create.CommandText = """
CREATE TABLE IF NOT EXISTS language_preferences(
    playlist_id INTEGER NOT NULL REFERENCES playlists(id) ON DELETE CASCADE, language TEXT NOT NULL,
    position INTEGER NOT NULL DEFAULT 100000, hidden INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY(playlist_id, language));
""";
        create.ExecuteNonQuery();

        using var reset = db.CreateCommand();
        reset.CommandText = """
UPDATE categories SET language = NULL
WHERE NOT EXISTS(SELECT 1 FROM app_metadata WHERE key = 'category_language_version' AND value = $version);
INSERT OR REPLACE INTO app_metadata(key, value) VALUES('category_language_version', $version);
""";
        // Changing this value forces every language to be detected again the next time
        // EnsureCategoryLanguages runs after startup.
        reset.Parameters.AddWithValue("$version", "2");
        reset.ExecuteNonQuery();
    }

    /// <summary>
    /// Fills in the language for categories that have none. The rows are read first and the reader
    /// is closed; then one prepared UPDATE is reused for every row in a single transaction,
    /// changing only the parameter values.
    /// </summary>
    public void EnsureCategoryLanguages(long? playlistId)
    {
        if (playlistId is null) return;
        using var db = Open();
        var rows = new List<(string Kind, string ProviderId, string Name)>();
        using (var select = db.CreateCommand())
        {
            select.CommandText = "SELECT kind, provider_id, name FROM categories WHERE playlist_id = $playlist AND language IS NULL";
            select.Parameters.AddWithValue("$playlist", playlistId.Value);
            using var reader = select.ExecuteReader();
            while (reader.Read()) rows.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        }
        // When every category already has a language, no transaction is started.
        if (rows.Count == 0) return;
        using var t = db.BeginTransaction();
        using var update = db.CreateCommand();
        update.Transaction = t;
        update.CommandText = "UPDATE categories SET language = $language WHERE playlist_id = $playlist AND kind = $kind AND provider_id = $provider";
        var lang = update.Parameters.Add("$language", SqliteType.Text);
        update.Parameters.AddWithValue("$playlist", playlistId.Value);
        var kind = update.Parameters.Add("$kind", SqliteType.Text);
        var provider = update.Parameters.Add("$provider", SqliteType.Text);
        foreach (var row in rows)
        {
            lang.Value = Cyvofen.Linux.Services.CategoryLanguage.Detect(row.Name).Item1;
            kind.Value = row.Kind;
            provider.Value = row.ProviderId;
            update.ExecuteNonQuery();
        }
        t.Commit();
    }

    /// <summary>
    /// Groups the playlist's categories by language. For each language it counts categories by
    /// kind, adds up item_count, and collects up to 8 marker examples, using the hidden flag and
    /// position from language_preferences. It fills in languages and positions first. The groups
    /// are sorted by position, then by total items descending.
    /// </summary>
    public List<LanguageGroup> GetLanguageGroups(long? playlistId)
    {
        if (playlistId is null) return [];
        EnsureCategoryLanguages(playlistId);
        EnsureLanguagePositions(playlistId.Value);
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
SELECT c.language, c.kind, c.name, c.item_count, COALESCE(lp.hidden, 0), COALESCE(lp.position, 100000)
FROM categories c
LEFT JOIN language_preferences lp ON lp.playlist_id = c.playlist_id AND lp.language = c.language
WHERE c.playlist_id = $playlist
""";
        command.Parameters.AddWithValue("$playlist", playlistId.Value);
        var aggregate = new Dictionary<string, (int Live, int Movie, int Series, int Items, bool Hidden, int Position, SortedSet<string> Examples)>();
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                // A category with no language is counted under "en".
                var language = reader.IsDBNull(0) ? "en" : reader.GetString(0);
                if (!aggregate.TryGetValue(language, out var group))
                    group = (0, 0, 0, 0, reader.GetInt64(4) == 1, reader.GetInt32(5), new SortedSet<string>(StringComparer.OrdinalIgnoreCase));
                switch (ParseKind(reader.GetString(1)))
                {
                    case CatalogueKind.Live: group.Live++; break;
                    case CatalogueKind.Movie: group.Movie++; break;
                    default: group.Series++; break;
                }
                group.Items += reader.GetInt32(3);
                // Examples stop growing at 8 distinct markers. The SortedSet ignores duplicates
                // regardless of case and keeps them in alphabetical order.
                if (group.Examples.Count < 8)
                {
                    var marker = Cyvofen.Linux.Services.CategoryLanguage.Detect(reader.GetString(2)).Marker;
                    if (marker is not null) group.Examples.Add(marker);
                }
                // The tuple is a value type, so the updated copy must be written back into the
                // dictionary.
                aggregate[language] = group;
            }
        }
        // A language with no detected markers shows an empty example list, except "en", which
        // shows "no prefix".
        return aggregate.Select(pair => new LanguageGroup(pair.Key, Cyvofen.Linux.Services.CategoryLanguage.DisplayName(pair.Key),
            pair.Value.Examples.Count > 0 ? [.. pair.Value.Examples] : pair.Key == "en" ? ["no prefix"] : [],
            pair.Value.Live, pair.Value.Movie, pair.Value.Series, pair.Value.Items, pair.Value.Hidden, pair.Value.Position))
            .OrderBy(group => group.Position).ThenByDescending(group => group.Items).ToList();
    }

    /// <summary>
    /// Upserts only the hidden flag. A new row gets the default position of 100000, which
    /// EnsureLanguagePositions treats as not yet placed and appends to the order next time.
    /// </summary>
    public void SetLanguageHidden(long playlistId, string language, bool hidden)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
INSERT INTO language_preferences(playlist_id, language, hidden) VALUES($playlist, $language, $hidden)
ON CONFLICT(playlist_id, language) DO UPDATE SET hidden = excluded.hidden;
""";
        command.Parameters.AddWithValue("$playlist", playlistId);
        command.Parameters.AddWithValue("$language", language);
        command.Parameters.AddWithValue("$hidden", hidden ? 1 : 0);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Hides every known language not in the visible list and shows the ones in it. Each language
    /// is written by its own SetLanguageHidden call on its own connection, not in one transaction.
    /// </summary>
    public void SetVisibleLanguages(long playlistId, IReadOnlyCollection<string> visible)
    {
        foreach (var group in GetLanguageGroups(playlistId))
            SetLanguageHidden(playlistId, group.Key, !visible.Contains(group.Key));
    }

    /// <summary>
    /// Stores positions from the list index in one transaction, reusing one command with changing
    /// parameter values. The upsert changes only the position, so hidden flags are kept, and
    /// languages left out of the list keep whatever position they had.
    /// </summary>
    public void SaveLanguageOrder(long playlistId, IReadOnlyList<string> languages)
    {
        using var db = Open();
        using var transaction = db.BeginTransaction();
        using var command = db.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO language_preferences(playlist_id, language, position) VALUES($playlist, $language, $position)
ON CONFLICT(playlist_id, language) DO UPDATE SET position = excluded.position;
""";
        command.Parameters.AddWithValue("$playlist", playlistId);
        var language = command.Parameters.Add("$language", SqliteType.Text);
        var position = command.Parameters.Add("$position", SqliteType.Integer);
        for (var index = 0; index < languages.Count; index++)
        {
            language.Value = languages[index];
            position.Value = index;
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Appends unplaced languages to the saved order. A language counts as unplaced when it has no
    /// row or its position is 100000 or more. New languages go after the placed ones: "en" first,
    /// then "intl", then the rest by item total descending. For example, known fr=0 and de=1, with
    /// new es (900 items), en (500) and it (200), gives fr, de, en, es, it, saved as positions 0 to
    /// 4.
    /// </summary>
    private void EnsureLanguagePositions(long playlistId)
    {
        using var db = Open();
        var known = new Dictionary<string, int>();
        using (var query = db.CreateCommand())
        {
            query.CommandText = "SELECT language, position FROM language_preferences WHERE playlist_id = $playlist";
            query.Parameters.AddWithValue("$playlist", playlistId);
            using var reader = query.ExecuteReader();
            while (reader.Read()) known[reader.GetString(0)] = reader.GetInt32(1);
        }
        var found = new List<(string Language, int Items)>();
        using (var query = db.CreateCommand())
        {
            // Each group has at least one category row, so SUM is never null here. It is read as
            // an int.
            query.CommandText = "SELECT COALESCE(language, 'en'), SUM(item_count) FROM categories WHERE playlist_id = $playlist GROUP BY 1";
            query.Parameters.AddWithValue("$playlist", playlistId);
            using var reader = query.ExecuteReader();
            while (reader.Read()) found.Add((reader.GetString(0), reader.GetInt32(1)));
        }

        var newLanguages = found
            .Where(pair => !known.TryGetValue(pair.Language, out var position) || position >= 100000)
            .OrderBy(pair => pair.Language is "en" ? 0 : pair.Language == "intl" ? 1 : 2)
            .ThenByDescending(pair => pair.Items)
            .Select(pair => pair.Language).ToList();
        // When every language already has a position, nothing is written.
        if (newLanguages.Count == 0) return;
        var ordered = known.Where(kvp => kvp.Value < 100000).OrderBy(kvp => kvp.Value).Select(kvp => kvp.Key).ToList();
        ordered.AddRange(newLanguages);
        SaveLanguageOrder(playlistId, ordered);
    }

    /// <summary>
    /// Replaces this playlist's categories and content items with the rows from a separately built
    /// database file.
    /// </summary>
    public void CommitStagedCatalogue(string path, long playlistId) =>
        CommitStaged(path, playlistId, new[] { "categories", "content_items" });

    /// <summary>
    /// Replaces this playlist's guide programmes with the rows from a separately built database
    /// file.
    /// </summary>
    public void CommitStagedGuide(string path, long playlistId) =>
        CommitStaged(path, playlistId, new[] { "epg_programmes" });

    /// <summary>
    /// Attaches the staged file as "imported". For each table, it deletes the playlist's rows in
    /// main and copies every row from the imported table, stamped with this playlist's id, all
    /// inside one transaction. The staged tables must have every main column except playlist_id.
    /// Any playlist_id values in the staged rows are ignored.
    /// </summary>
    private void CommitStaged(string path, long playlistId, string[] tables)
    {
        using var db = Open();
        using (var attach = db.CreateCommand())
        {
            // The path is bound as a parameter, so quotes or spaces in it need no escaping.
            attach.CommandText = "ATTACH DATABASE $path AS imported";
            attach.Parameters.AddWithValue("$path", path);
            attach.ExecuteNonQuery();
        }
        try
        {
            // All listed tables are replaced together or not at all. The transaction is declared
            // inside the try block, so it is committed or rolled back before the finally block
            // runs. This matters because SQLite does not allow DETACH while a transaction is open.
            using var t = db.BeginTransaction();
            foreach (var table in tables)
            {
                // Copy explicit columns. SELECT * would break after the next migration.
                var columns = new List<string>();
                using (var pragma = db.CreateCommand())
                {
                    pragma.Transaction = t;
                    // The table name comes only from the fixed arrays in the two public wrappers.
                    // Column 1 of table_info is the column name, and playlist_id is skipped
                    // because the copy supplies $id for it instead.
                    pragma.CommandText = $"PRAGMA main.table_info({table})";
                    using var reader = pragma.ExecuteReader();
                    while (reader.Read()) if (reader.GetString(1) != "playlist_id") columns.Add(reader.GetString(1));
                }
                using var command = db.CreateCommand();
                command.Transaction = t;
                var list = string.Join(",", columns);
                // Builds the column list from main, so new columns are copied as well, provided
                // the staged file has them too.
                command.CommandText = $"DELETE FROM main.{table} WHERE playlist_id=$id; INSERT INTO main.{table}(playlist_id,{list}) SELECT $id,{list} FROM imported.{table};";
                command.Parameters.AddWithValue("$id", playlistId);
                command.ExecuteNonQuery();
            }
            t.Commit();
        }
        finally
        {
            // Detaches even when the copy failed, so the staged file is released before the
            // connection is disposed.
            using var detach = db.CreateCommand();
            detach.CommandText = "DETACH DATABASE imported";
            detach.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns (0, null) when no progress has been saved for the item.
    /// </summary>
    public (int Position, int? Duration) GetProgress(long playlistId, CatalogueKind kind, string providerId)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "SELECT position_seconds,duration_seconds FROM watch_progress WHERE playlist_id=$id AND content_kind=$kind AND content_provider_id=$provider";
        command.Parameters.AddWithValue("$id", playlistId);
        command.Parameters.AddWithValue("$kind", kind.ApiName());
        command.Parameters.AddWithValue("$provider", providerId);
        using var reader = command.ExecuteReader();
        return reader.Read() ? (reader.GetInt32(0), reader.IsDBNull(1) ? null : reader.GetInt32(1)) : (0, null);
    }

    /// <summary>
    /// Changes only the name, URL and credential reference. The sync state and catalogue rows are
    /// left as they are.
    /// </summary>
    public void EditPlaylist(long playlistId, string name, string url, string reference)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "UPDATE playlists SET name=$name,server_url=$url,credential_ref=$reference WHERE id=$id";
        command.Parameters.AddWithValue("$id", playlistId);
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$url", url);
        command.Parameters.AddWithValue("$reference", reference);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Because Open turns on foreign_keys, ON DELETE CASCADE also removes the playlist's rows in
    /// every table that references playlists. app_metadata entries that include the playlist id in
    /// their key are not linked, so they stay.
    /// </summary>
    public void RemovePlaylist(long playlistId)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "DELETE FROM playlists WHERE id=$id";
        command.Parameters.AddWithValue("$id", playlistId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Counts items by kind in one grouped query. A kind with no rows keeps its count of 0.
    /// </summary>
    public PlaylistCounts GetPlaylistCounts(long playlistId)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "SELECT kind, COUNT(*) FROM content_items WHERE playlist_id = $id GROUP BY kind";
        command.Parameters.AddWithValue("$id", playlistId);
        var live = 0; var movie = 0; var series = 0;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var count = reader.GetInt32(1);
            switch (ParseKind(reader.GetString(0)))
            {
                case CatalogueKind.Live: live = count; break;
                case CatalogueKind.Movie: movie = count; break;
                default: series = count; break;
            }
        }
        return new PlaylistCounts(live, movie, series);
    }

    /// <summary>
    /// Deletes progress for every playlist and returns the number of rows removed.
    /// </summary>
    public int ClearWatchHistory()
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "DELETE FROM watch_progress";
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes favourites for every playlist and returns the number of rows removed.
    /// </summary>
    public int ClearFavourites()
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "DELETE FROM favourites";
        return command.ExecuteNonQuery();
    }
}
