/*
 * Exercises CyvofenDatabase directly on fresh files from TestData.NewDatabasePath, with no view
 * model involved. The tests cover schema creation on open, playlist order by selection, and paged
 * catalogue queries whose search text is matched literally. Each test builds its own data with
 * AddPlaylist, InsertCategories and InsertContent, then reads it back through the query methods.
 */
using Cyvofen.Windows.Data;
using Cyvofen.Windows.Models;
using Xunit;

namespace Cyvofen.Tests;

public sealed class DatabaseTests
{
    [Fact]
    public void NewFileGetsTheSchemaAndStartsEmpty()
    {
        var path = TestData.NewDatabasePath();
        var database = new CyvofenDatabase(path);
        Assert.True(File.Exists(path));
        Assert.Empty(database.GetPlaylists());
        Assert.Null(database.GetSelectedPlaylistId());
        Assert.Equal(new CatalogueSnapshot(0, 0, 0, 0, 0), database.Snapshot());
        // Opening the same path a second time must work on the existing schema and still find no
        // playlists.
        Assert.Empty(new CyvofenDatabase(path).GetPlaylists());
    }

    [Fact]
    public void AddedPlaylistIsQueuedAndTheSelectedOneComesFirst()
    {
        var database = new CyvofenDatabase(TestData.NewDatabasePath());
        var first = database.AddPlaylist("First", "http://127.0.0.1:1", Guid.NewGuid().ToString("N"));
        var second = database.AddPlaylist("Second", "http://127.0.0.1:2", Guid.NewGuid().ToString("N"));
        // Every new playlist starts in the "queued" sync state.
        Assert.All(database.GetPlaylists(), p => Assert.Equal("queued", p.SyncState));

        database.SelectPlaylist(second);

        Assert.Equal(second, database.GetSelectedPlaylistId());
        // The selected playlist is listed first even though it was added second.
        Assert.Equal([second, first], database.GetPlaylists().Select(p => p.Id));
    }

    [Fact]
    public void CataloguePagesFilterBySearchAndEscapeWildcards()
    {
        var database = new CyvofenDatabase(TestData.NewDatabasePath());
        var id = database.AddPlaylist("P", "http://127.0.0.1:1", Guid.NewGuid().ToString("N"));
        database.InsertCategories(id, [new CategoryRecord(CatalogueKind.Movie, "1", "Films", 0, 0)]);
        database.InsertContent(id, Enumerable.Range(1, 30).Select(n => new ContentItem
        {
            ProviderId = n.ToString(), Kind = CatalogueKind.Movie, Title = n == 7 ? "100% Pure" : $"Movie {n:00}", CategoryId = "1"
        }).ToList());

        // Pages are taken by offset and size: 30 movies give 20 then 10, with no id in both pages.
        var first = database.PageCatalogue(id, CatalogueKind.Movie, null, "", 0, 20, CatalogueSort.NameAsc);
        var rest = database.PageCatalogue(id, CatalogueKind.Movie, null, "", 20, 20, CatalogueSort.NameAsc);
        Assert.Equal(20, first.Count);
        Assert.Equal(10, rest.Count);
        Assert.Empty(first.Select(i => i.ProviderId).Intersect(rest.Select(i => i.ProviderId)));

        // Search ignores surrounding spaces and case. "%" is matched as a character rather than a
        // wildcard, and a null query filters nothing.
        Assert.Equal(["Movie 12"], database.PageCatalogue(id, CatalogueKind.Movie, null, " movie 12 ", 0, 20).Select(i => i.Title));
        Assert.Equal(["100% Pure"], database.PageCatalogue(id, CatalogueKind.Movie, null, "%", 0, 20).Select(i => i.Title));
        Assert.Equal(20, database.PageCatalogue(id, CatalogueKind.Movie, null, null, 0, 20).Count);
        Assert.Empty(database.PageCatalogue(id, CatalogueKind.Live, null, "", 0, 20));

        // Search and the Guide's channel search take the text as it is too.
        Assert.Equal(["100% Pure"], database.Page(id, CatalogueKind.Movie, null, " % ", 0, 20).Select(i => i.Title));
        database.InsertContent(id, [new ContentItem { ProviderId = "n1", Kind = CatalogueKind.Live, Title = "News_24" }, new ContentItem { ProviderId = "n2", Kind = CatalogueKind.Live, Title = "News 24" }]);
        // "s_2" matches only "News_24": the underscore is literal, so "News 24" with a space is
        // not found.
        Assert.Equal(["News_24"], database.GetGuide(id, CatalogueKind.Live, null, DateTimeOffset.Now, query: "s_2").Select(c => c.Name));
    }
}
