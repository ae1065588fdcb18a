/*
 * Tests LibraryService on four SQLite files in a temporary folder. It covers initialisation that
 * can run twice, folder registration, removal of a folder tree, and the per-catalogue search
 * state. TablesAsync opens a database directly through Dapper and lists its tables from
 * sqlite_schema, so the schema checks do not go through the service.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using SytaRio.Core.Models;
using SytaRio.Data;
using Xunit;

namespace SytaRio.Tests.Data;

public sealed class LibraryServiceTests
{
    private static LibraryService CreateLibrary(TempFolder temp)
        => new(temp.Combine("catalog_registry.db"), temp.Combine("config.db"), temp.Combine("user-config.db"), temp.Combine("search.db"));

    private static async Task<HashSet<string>> TablesAsync(string databasePath)
    {
        await using var connection = new SqliteConnection($"Data Source={databasePath}");
        await connection.OpenAsync();
        return (await connection.QueryAsync<string>("SELECT name FROM sqlite_schema WHERE type = 'table'")).ToHashSet();
    }

    [Fact]
    public async Task Initialize_from_empty_creates_the_databases_and_can_run_again()
    {
        using var temp = new TempFolder();
        var library = CreateLibrary(temp);

        await library.InitializeAsync();
        // The second call runs against databases that already exist, so it must not fail on
        // existing tables.
        await library.InitializeAsync();

        // One known table per database is checked, and the user-config database is not inspected.
        Assert.Contains("catalogs", await TablesAsync(temp.Combine("catalog_registry.db")));
        Assert.Contains("app_settings", await TablesAsync(temp.Combine("config.db")));
        Assert.Contains("search_meta", await TablesAsync(temp.Combine("search.db")));
    }

    [Fact]
    public async Task A_folder_registered_twice_keeps_one_catalogue_and_its_database_in_the_sidecar_folder()
    {
        using var temp = new TempFolder();
        var photos = Directory.CreateDirectory(temp.Combine("photos")).FullName;
        var library = CreateLibrary(temp);
        await library.InitializeAsync();

        var first = await library.RegisterCatalogAsync(photos);
        // Registering the same path again returns the existing catalogue, so the ids match and the
        // list keeps one entry.
        var second = await library.RegisterCatalogAsync(photos);

        Assert.Equal(first.CatalogId, second.CatalogId);
        // The catalogue database lives in a .sytario folder inside the photo folder itself.
        Assert.Equal(Path.Combine(photos, ".sytario", "catalog.db"), first.DbPath);
        Assert.Single(await library.GetCatalogsAsync());
    }

    [Fact]
    public async Task Removing_a_catalogue_tree_forgets_the_folder_and_below_but_not_a_sibling_with_the_same_prefix()
    {
        using var temp = new TempFolder();
        var root = Directory.CreateDirectory(temp.Combine("a")).FullName;
        var child = Directory.CreateDirectory(temp.Combine("a", "b")).FullName;
        // The sibling "ab" starts with the same characters as "a", so a plain string-prefix match
        // would remove it too. Only the folder and its subfolder may go.
        var sibling = Directory.CreateDirectory(temp.Combine("ab")).FullName;
        var library = CreateLibrary(temp);
        await library.InitializeAsync();
        foreach (var folder in new[] { root, child, sibling }) await library.RegisterCatalogAsync(folder);

        await library.RemoveCatalogTreeAsync(root);

        Assert.Equal([sibling], (await library.GetCatalogsAsync()).Select(c => c.FolderPath));
    }

    [Fact]
    public async Task Search_state_keeps_the_stored_build_time_and_version_when_none_is_given()
    {
        using var temp = new TempFolder();
        var library = CreateLibrary(temp);
        await library.InitializeAsync();
        var id = Guid.NewGuid();
        var built = new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        // A catalogue id never seen before gets the NotBuilt state from
        // EnsureCatalogSearchStateAsync.
        Assert.Equal(CatalogSearchIndexState.NotBuilt, (await library.EnsureCatalogSearchStateAsync(id)).SearchIndexState);
        await library.SetCatalogSearchStateAsync(id, CatalogSearchIndexState.Ready, built, 1);
        // No build time or version is passed here, so the earlier values must stay while only the
        // state changes to Stale.
        await library.SetCatalogSearchStateAsync(id, CatalogSearchIndexState.Stale);

        var state = await library.GetCatalogSearchStateAsync(id);
        Assert.Equal(CatalogSearchIndexState.Stale, state.SearchIndexState);
        Assert.Equal(1, state.SearchIndexVersion);
        Assert.Equal(built, state.LastBuiltUtc);
    }
}
