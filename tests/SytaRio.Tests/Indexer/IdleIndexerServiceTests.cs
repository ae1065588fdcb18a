/*
 * Drives IdleIndexerService's on-demand folder reindex against a real LibraryService,
 * SearchIndexService and SearchIndexRebuildJob, with their databases in a TempFolder. A separate
 * CatalogService then reads the result back. CreateAsync wires the indexer, and the ThumbnailStand
 * and MetadataStand callbacks answer thumbnail and metadata calls by method name, so the scan can
 * record files without real image work. The first test checks that a reindex creates one catalogue
 * holding only media files and records a successful run. It also checks that a later reindex of a
 * changed folder moves a Ready search index to Stale. The second test checks that excluded and
 * missing folders are refused and leave no catalogue.
 */
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Services;
using SytaRio.Tests.Data;
using Xunit;
using static SytaRio.Tests.Data.CatalogServiceScanTests;

namespace SytaRio.Tests.Indexer;

/// <summary>
/// The folder reindex the desktop's folder tree offers, through IdleIndexerService on a real
/// library and catalogue under a temp folder. Thumbnails, metadata and fingerprints come from
/// small stand-ins.
/// </summary>
public sealed class IdleIndexerServiceTests
{
    /// <summary>
    /// The library and the search service both get search.db in the same temp folder, so the
    /// rebuild job and the indexer share one search database.
    /// </summary>
    private static async Task<(IdleIndexerService Indexer, LibraryService Library, string Photos)> CreateAsync(TempFolder temp)
    {
        var photos = Directory.CreateDirectory(temp.Combine("photos")).FullName;
        var library = new LibraryService(temp.Combine("catalog_registry.db"), temp.Combine("config.db"), temp.Combine("user-config.db"), temp.Combine("search.db"));
        await library.InitializeAsync();
        var search = new SearchIndexService(temp.Combine("search.db"), NullLogger<SearchIndexService>.Instance);
        var indexer = new IdleIndexerService(
            library,
            Stand<ICatalogService>.Create(_ => null),
            Stand<IThumbnailService>.Create(ThumbnailStand),
            Stand<IFileMetadataService>.Create(MetadataStand),
            Stand<IVisualFingerprintService>.Create(_ => null),
            new SearchIndexRebuildJob(library, search, NullLogger<SearchIndexRebuildJob>.Instance),
            search,
            Stand<IDiscoveryService>.Create(_ => null),
            Stand<IProgressReportingService>.Create(_ => null),
            NullLogger<IdleIndexerService>.Instance,
            NullLoggerFactory.Instance,
            temp.Path);
        return (indexer, library, photos);
    }

    /// <summary>
    /// Only EnsureThumbnailAsync gets a result, and a fresh Guid per call gives each thumbnail its
    /// own id. Every other method returns null.
    /// </summary>
    private static object? ThumbnailStand(MethodInfo method) => method.Name switch
    {
        nameof(IThumbnailService.EnsureThumbnailAsync) => Task.FromResult(new ThumbnailGenerationResult
        {
            ThumbnailGuid = Guid.NewGuid().ToString(),
            ThumbnailPath = "thumb.webp",
            ThumbnailHash = "thumb-hash",
            ThumbnailModifiedUtc = DateTime.UtcNow
        }),
        _ => null
    };

    /// <summary>
    /// Every file gets the same empty EXIF JSON array and the same fixed metadata hash. Other
    /// methods return null.
    /// </summary>
    private static object? MetadataStand(MethodInfo method) => method.Name switch
    {
        nameof(IFileMetadataService.GetStorageSnapshotAsync) => Task.FromResult(new FileMetadataStorageSnapshot { ExifJson = "[]" }),
        nameof(IFileMetadataService.ComputeStorageHash) => "metadata-hash",
        _ => null
    };

    /// <summary>
    /// Each byte is i * 7 + name length, truncated to a byte, so files with names of different
    /// lengths differ in content. For a.jpg (length 5) the first bytes are 5, 12, 19.
    /// </summary>
    private static void Write(string folder, string name, int length)
        => File.WriteAllBytes(Path.Combine(folder, name), Enumerable.Range(0, length).Select(i => (byte)(i * 7 + name.Length)).ToArray());

    /// <summary>
    /// Opens the folder's catalogue through a second CatalogService, independent of the indexer. It
    /// sorts the relative paths so the assertions don't depend on scan order, and closes the reader
    /// before returning.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ReadCatalogueAsync(LibraryService library, string photos)
    {
        var reader = new CatalogService(
            library,
            Stand<IThumbnailService>.Create(ThumbnailStand),
            Stand<IFileMetadataService>.Create(MetadataStand),
            Stand<IVisualFingerprintService>.Create(_ => null),
            Stand<ISearchIndexService>.Create(_ => null),
            NullLogger<CatalogService>.Instance,
            NullLoggerFactory.Instance);
        await reader.OpenAsync(photos);
        var files = (await reader.GetFilesAsync()).Select(f => f.RelativePath).Order().ToList();
        await reader.CloseAsync();
        return files;
    }

    [Fact]
    public async Task Reindexing_a_folder_indexes_its_files_and_a_later_change_marks_the_built_search_index_stale()
    {
        using var temp = new TempFolder();
        var (indexer, library, photos) = await CreateAsync(temp);
        Write(photos, "a.jpg", 100);
        Write(photos, "b.png", 200);
        // notes.txt is the non-media file that must be left out of the catalogue.
        Write(photos, "notes.txt", 50);

        await indexer.ReindexFolderNowAsync(photos);

        // Exactly one catalogue may exist, and it must be rooted at the reindexed folder.
        var catalog = Assert.Single(await library.GetCatalogsAsync());
        Assert.Equal(photos, catalog.FolderPath);
        Assert.Equal(["a.jpg", "b.png"], await ReadCatalogueAsync(library, photos));
        Assert.True(await indexer.HasCompletedBootstrapScanAsync(photos));
        var snapshot = await indexer.GetSnapshotAsync();
        Assert.False(snapshot.IsBusy);
        var resource = Assert.Single(snapshot.Resources);
        // A finished reindex records a success time and leaves no priority queue time behind.
        Assert.Equal((photos, true), (resource.FolderPath, resource.LastSuccessUtc.HasValue));
        Assert.Null(resource.PriorityQueuedAtUtc);

        // With the search index built, a new file on the next reindex leaves it stale for the idle
        // rebuild to pick up.
        await library.SetCatalogSearchStateAsync(catalog.CatalogId, CatalogSearchIndexState.Ready, DateTime.UtcNow, searchIndexVersion: 1);
        Write(photos, "c.jpg", 300);

        await indexer.ReindexFolderNowAsync(photos);

        Assert.Equal(["a.jpg", "b.png", "c.jpg"], await ReadCatalogueAsync(library, photos));
        // Stale rather than Ready shows that the second reindex noticed c.jpg and invalidated the
        // index built before it.
        Assert.Equal(CatalogSearchIndexState.Stale, (await library.GetCatalogSearchStateAsync(catalog.CatalogId)).SearchIndexState);
        indexer.Dispose();
    }

    [Fact]
    public async Task An_excluded_folder_is_refused_and_gets_no_catalogue()
    {
        using var temp = new TempFolder();
        var (indexer, library, photos) = await CreateAsync(temp);
        Write(photos, "a.jpg", 100);
        // The folder is excluded before any catalogue exists, so there is nothing to remove.
        await indexer.AddExcludedFolderAsync(photos, removeIndexedCatalog: false);

        // An excluded folder throws InvalidOperationException, while a folder that does not exist
        // throws DirectoryNotFoundException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => indexer.ReindexFolderNowAsync(photos));
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => indexer.ReindexFolderNowAsync(temp.Combine("gone")));

        // Neither refused call may leave a catalogue behind.
        Assert.Empty(await library.GetCatalogsAsync());
        indexer.Dispose();
    }
}
