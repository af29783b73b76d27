using System;
using System.IO;

namespace Cyvofen.Windows.Data
{
    /// <summary>
    /// An empty catalogue database living NEXT TO a real one, so an M3U load can reuse
    /// the schema and the normal _id bookkeeping without scribbling over the user's
    /// library mid-parse.
    ///
    /// Dispose it after committing: it deletes the staging database and its SQLite
    /// sidecar files, so no leftovers pile up in the Data directory per M3U import.
    /// </summary>
    public sealed class CatalogueStaging : IDisposable
    {
        /// <summary>The staging database itself, fully migrated and usable.</summary>
        public CyvofenDatabase Database { get; }
        /// <summary>The import playlist the staged rows hang off.</summary>
        public long PlaylistId { get; }

        public CatalogueStaging(CyvofenDatabase owner)
        {
            // The staging file sits in the same directory as the owner's database, and the random
            // 32-hex-digit name keeps concurrent imports from sharing a file.
            var path = Path.Combine(Path.GetDirectoryName(owner.DatabasePath)!,
                                    $"import-{Guid.NewGuid():N}.sqlite");
            Database = new CyvofenDatabase(path);
            // Staged rows need a parent playlist, and this id is what they reference.
            PlaylistId = Database.AddPlaylist("staging", "", "");
        }

        public void Dispose()
        {
            // The empty suffix is the database itself; the other two are SQLite's WAL sidecars.
            foreach (var suffix in new[] { "", "-wal", "-shm" })
            {
                // Best effort: a lingering -shm is annoying, not harmful, and must never
                // turn an import that already committed into an apparent failure.
                try { File.Delete(Database.DatabasePath + suffix); }
                catch (IOException) { }
            }
        }
    }
}
