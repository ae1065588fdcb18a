/*
 * Checks that the removable-catalogue store retires a cache folder it registered once that
 * catalogue's row is gone and the clock has moved past the retention period. The test builds a
 * real registry through LibraryService and points the store at a CatalogCache/Removable folder. It
 * drives time through a settable clock, so expiry depends only on the value the test assigns and
 * not on the wall clock.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using SytaRio.Data;
using Xunit;

namespace SytaRio.Tests.Data;

/// <summary>The cache a removable volume's catalogue keeps on this machine, aged out by the store.</summary>
public sealed class RemovableCatalogStorageStoreTests
{
    /// <summary>
    /// Every GetUtcNow call returns Now, so the test moves time forward by adding to Now instead of
    /// waiting.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public async Task The_cache_of_a_forgotten_catalogue_on_a_long_unseen_volume_is_retired()
    {
        using var temp = new TempFolder();
        var registry = temp.Combine("catalog_registry.db");
        await new LibraryService(registry, temp.Combine("config.db"), temp.Combine("user-config.db"), temp.Combine("search.db")).InitializeAsync();
        var clock = new Clock();
        var store = new RemovableCatalogStorageStore(registry, Directory.CreateDirectory(temp.Combine("CatalogCache", "Removable")).FullName, clock);
        await store.InitializeAsync();
        var catalogId = Guid.NewGuid();
        var cache = Directory.CreateDirectory(temp.Combine("CatalogCache", "Removable", new string('a', 40))).FullName;
        var database = Path.Combine(cache, "catalog.db");
        await using (var connection = new SqliteConnection("Data Source=" + registry))
        {
            await connection.ExecuteAsync("INSERT INTO catalogs (catalog_id, folder_path, db_path, volume_id) VALUES (@Id, '/media/card/photos', @Database, 'card')",
                new { Id = catalogId.ToString(), Database = database });
            // The registry row is inserted and the card observed before the cache is registered,
            // so the registration has a catalogue and a seen volume to attach to.
            await store.ObserveAsync(["card"]);
            Assert.True(await store.RegisterOwnedCacheAsync("card", catalogId, database));
            // Deleting the row after registration leaves the registered cache without a catalogue,
            // which is the case the expiry is asked to handle.
            await connection.ExecuteAsync("DELETE FROM catalogs WHERE catalog_id = @Id", new { Id = catalogId.ToString() });
        }

        // Retention plus one day puts Now strictly past the limit, so the check does not depend on
        // how an exact boundary compares.
        clock.Now += RemovableCatalogStorageStore.DefaultRetention + TimeSpan.FromDays(1);
        // An empty volume list with a complete snapshot reports the card as absent; the callback
        // here does nothing.
        var retired = await store.ExpireOrphansAsync([], snapshotComplete: true, (_, _) => Task.CompletedTask);

        Assert.Equal(1, retired);
        Assert.False(Directory.Exists(cache));
        Assert.Empty(Directory.EnumerateFileSystemEntries(temp.Combine("CatalogCache", "Removable")));
    }
}
