/*
 * Writes a small catalogue database by hand, builds search.db from the schema scripts, indexes the
 * catalogue with SearchIndexService and runs parsed expressions through SearchService, comparing
 * the file names returned. Each instance works in its own GUID-named temp root. FakeLibrary
 * answers the three library calls with the one catalogue, and Dispose clears SQLite pools before
 * deleting the root.
 */
using System.Reflection;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Migrations;
using SytaRio.Services;
using Xunit;

namespace SytaRio.Tests.Search;

/// <summary>
/// A catalogue database written by the test is indexed into search.db by SearchIndexService and
/// queried through SearchService with expressions from SearchExpressionParser.
/// </summary>
public sealed class CatalogSearchTests : IDisposable
{
    /// <summary>
    /// A new GUID-named root for every instance, so test cases never share databases.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "sytario-search-" + Guid.NewGuid().ToString("N"));
    private readonly Guid _catalogId = Guid.NewGuid();
    private readonly string _catalogFolder;
    private readonly string _catalogDb;
    private readonly string _searchDb;

    public CatalogSearchTests()
    {
        _catalogFolder = Path.Combine(_root, "photos");
        Directory.CreateDirectory(_catalogFolder);
        _catalogDb = Path.Combine(_root, "catalog.db");
        _searchDb = Path.Combine(_root, SearchSchema.FileName);
    }

    public void Dispose()
    {
        // Pooled connections can keep the database files open; clearing them first lets the folder
        // delete succeed, and an IOException there is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Theory]
    [InlineData("beach", new[] { "beach.jpg" })]
    [InlineData("@ISO(>=800)", new[] { "forest.jpg", "night.png" })]
    [InlineData("@CAMERA(canon) !forest", new[] { "beach.jpg" })]
    [InlineData("@TYPE(png)", new[] { "night.png" })]
    [InlineData("@TITLE(harbour)", new[] { "night.png" })]
    [InlineData("sea | trees", new[] { "beach.jpg", "forest.jpg" })]
    public async Task A_search_over_the_indexed_catalogue_returns_the_matching_files(string query, string[] expected)
    {
        // Each tuple is file name, camera model, ISO, keywords and an optional title.
        await WriteCatalogAsync(
            ("beach.jpg", "Canon EOS R5", 100, "sea, sand", null),
            ("forest.jpg", "Canon EOS R6", 1600, "trees", null),
            ("night.png", "Nikon Z6", 6400, "lights", "Harbour at night"));
        await CreateSearchDatabaseAsync();
        var indexed = await new SearchIndexService(_searchDb, NullLogger<SearchIndexService>.Instance)
            .RebuildCatalogAsync(_catalogId, _catalogFolder, _catalogDb);
        // RebuildCatalogAsync returns how many files it indexed: all three rows.
        Assert.Equal(3, indexed);

        var parsed = new SearchExpressionParser().Parse(query);
        Assert.Empty(parsed.Errors);
        var search = new SearchService(_searchDb, FakeLibrary.Create(_catalogId, _catalogFolder, _catalogDb), NullLogger<SearchService>.Instance);
        var page = await search.SearchAsync(new SearchQuery { Expression = parsed.Expression });

        // Both sides are sorted, so the order the search returns is not tested.
        Assert.Equal(expected.Order(), page.Items.Select(item => item.Filename).Order());
    }

    private async Task WriteCatalogAsync(params (string Name, string Camera, int Iso, string Keywords, string? Title)[] files)
    {
        // Pooling is off so the database file is released when the connection is disposed.
        await using var connection = new SqliteConnection($"Data Source={_catalogDb};Pooling=False");
        await connection.OpenAsync();
        await connection.ExecuteAsync(CatalogSchema.CreateFilesTable);
        foreach (var file in files)
        {
            // Three bytes per file, matching the size of 3 written into the row.
            await File.WriteAllBytesAsync(Path.Combine(_catalogFolder, file.Name), [1, 2, 3]);
            var exif = JsonSerializer.Serialize(new[]
            {
                Field("Model", file.Camera),
                Field("ISO", file.Iso.ToString()),
                Field("DateTimeOriginal", "2024:05:01 10:00:00"),
            });
            // A Name field is added only for files with a title.
            var iptc = JsonSerializer.Serialize(new[] { Field("Keywords", file.Keywords) }
                .Concat(file.Title is null ? [] : [Field("Name", file.Title)]));
            await connection.ExecuteAsync(
                "INSERT INTO files (file_id, relative_path, size, modified, exif_json, iptc_json) VALUES (@Id, @Path, 3, @Modified, @Exif, @Iptc)",
                new { Id = Guid.NewGuid().ToString(), Path = file.Name, Modified = DateTime.UtcNow.ToString("O"), Exif = exif, Iptc = iptc });
        }
    }

    /// <summary>
    /// Each field is serialized as an object with TagKey, DisplayName, Value and ValueTypeName; the
    /// exif_json and iptc_json columns hold arrays of these.
    /// </summary>
    private static object Field(string key, string value) => new { TagKey = key, DisplayName = key, Value = value, ValueTypeName = "String" };

    private async Task CreateSearchDatabaseAsync()
    {
        await using var connection = new SqliteConnection($"Data Source={_searchDb};Pooling=False");
        await connection.OpenAsync();
        await connection.ExecuteAsync(SearchSchema.CreateSearchMetaTable);
        await connection.ExecuteAsync(SearchSchema.CreateSearchFtsTable);
        // The sync triggers are created after the tables they refer to.
        await connection.ExecuteAsync(SearchSchema.CreateSearchFtsSyncTriggers);
    }

    /// <summary>
    /// The library as search sees it: one registered catalogue, fully indexed.
    /// </summary>
    public class FakeLibrary : DispatchProxy
    {
        private LibraryCatalog _catalog = null!;

        public static ILibraryService Create(Guid id, string folder, string database)
        {
            // DispatchProxy.Create returns a generated type that implements ILibraryService and
            // derives from FakeLibrary; the cast through object reaches that instance to set its
            // catalogue.
            var proxy = Create<ILibraryService, FakeLibrary>();
            ((FakeLibrary)(object)proxy)._catalog = new LibraryCatalog { CatalogId = id, FolderPath = folder, DbPath = database };
            return proxy;
        }

        /// <summary>
        /// Only three methods answer: the one catalogue, and empty lists for catalogues missing
        /// from search and for unavailable volumes; any other call throws NotSupportedException
        /// naming the method.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod?.Name switch
        {
            nameof(ILibraryService.GetCatalogsAsync) => Task.FromResult<IReadOnlyList<LibraryCatalog>>([_catalog]),
            nameof(ILibraryService.GetCatalogsMissingFromSearchAsync) => Task.FromResult<IReadOnlyList<SearchIncompleteCatalogRecord>>([]),
            nameof(ILibraryService.GetUnavailableVolumeCatalogIdsAsync) => Task.FromResult<IReadOnlyList<string>>([]),
            _ => throw new NotSupportedException(targetMethod?.Name),
        };
    }
}
