/*
 * Exercises catalogue renames and moves against real SQLite files. OpenAsync builds a library, a
 * search index and a CatalogService over a photos folder holding a.jpg and c.jpg, then scans it.
 * One test renames through FileTransferService and checks that the row id and the custom order
 * survive. Another renames on disk, rescans and searches for the new name. A third moves a photo
 * into a subfolder through the transfer service and checks that the earlier search hit is gone.
 * Tests that search rebuild the index explicitly before searching.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Services;
using SytaRio.Tests.Data;
using Xunit;
using static SytaRio.Tests.Data.CatalogServiceScanTests;

namespace SytaRio.Tests.FileTransfer;

/// <summary>
/// A photo renamed from the program or on disk keeps its catalogue row, and the search finds it
/// under its new name; a photo moved to another folder leaves the search index at its old place:
/// a real library, catalogue and search index under a temp folder.
/// </summary>
public sealed class FileRenameTests
{
    /// <summary>
    /// The library, the index and the later SearchService all point at the temp folder's search.db,
    /// so what the index writes the search reads.
    /// </summary>
    private static async Task<(CatalogService Catalog, LibraryService Library, SearchIndexService Index, string Photos)> OpenAsync(TempFolder temp)
    {
        var photos = Directory.CreateDirectory(temp.Combine("photos")).FullName;
        var library = new LibraryService(temp.Combine("catalog_registry.db"), temp.Combine("config.db"), temp.Combine("user-config.db"), temp.Combine("search.db"));
        await library.InitializeAsync();
        var index = new SearchIndexService(temp.Combine("search.db"), NullLogger<SearchIndexService>.Instance);
        // ThumbnailStand and MetadataStand come from CatalogServiceScanTests through the static
        // using.
        var catalog = new CatalogService(library, Stand<IThumbnailService>.Create(ThumbnailStand), Stand<IFileMetadataService>.Create(MetadataStand),
            Stand<IVisualFingerprintService>.Create(_ => null), index, NullLogger<CatalogService>.Instance, NullLoggerFactory.Instance);
        foreach (var name in new[] { "a.jpg", "c.jpg" })
            File.WriteAllBytes(Path.Combine(photos, name), Enumerable.Range(0, 4096).Select(i => (byte)(i * 7 + name[0])).ToArray());
        await catalog.OpenAsync(photos);
        await catalog.ScanAsync();
        return (catalog, library, index, photos);
    }

    [Fact]
    public async Task A_rename_through_the_transfer_service_keeps_the_row_and_its_custom_rank()
    {
        using var temp = new TempFolder();
        var (catalog, library, _, photos) = await OpenAsync(temp);
        var idOfC = (await catalog.GetFilesAsync()).Single(f => f.RelativePath == "c.jpg").FileId;
        // A custom order listing only c places c before a.
        await catalog.SaveCustomOrderAsync([idOfC]);
        // The transfer service is given the real library and catalogue; its other collaborators
        // come from Stand.
        var transfer = new FileTransferService(Stand<IThumbnailService>.Create(_ => null), library, catalog, Stand<IFileMetadataService>.Create(_ => null),
            Stand<IFileTransferConflictResolutionService>.Create(_ => null), Stand<IAttributionQueueService>.Create(_ => null),
            Stand<ISearchIndexService>.Create(_ => null), NullLogger<FileTransferService>.Instance);

        await transfer.RenameAsync(Path.Combine(photos, "c.jpg"), "sunset.jpg");
        // The rename may start a catalogue scan; waiting for active scans, bounded to 30 seconds,
        // keeps the grid read from racing it.
        await catalog.WaitForActiveScansAsync().WaitAsync(TimeSpan.FromSeconds(30));

        var grid = await catalog.GetFilesForGridAsync();
        // sunset.jpg comes first because it kept c's row and therefore its custom rank.
        Assert.Equal(["sunset.jpg", "a.jpg"], grid.Select(f => f.RelativePath));
        Assert.Equal(idOfC, grid[0].FileId);
        await catalog.CloseAsync();
    }

    [Fact]
    public async Task A_rename_found_by_the_scan_reaches_the_search_index()
    {
        using var temp = new TempFolder();
        var (catalog, library, index, photos) = await OpenAsync(temp);
        // The index is built from the catalogue database once, before the file is renamed on disk.
        await index.RebuildCatalogAsync(Assert.Single(await library.GetCatalogsAsync()).CatalogId, photos, catalog.Current!.DatabasePath!);

        File.Move(Path.Combine(photos, "c.jpg"), Path.Combine(photos, "sunset.jpg"));
        // A rescan is needed to notice a rename made on disk outside the program.
        await catalog.ScanAsync();

        var search = new SearchService(temp.Combine("search.db"), library, NullLogger<SearchService>.Instance);
        var page = await search.SearchAsync(new SearchQuery { Expression = new SearchExpressionParser().Parse("sunset").Expression });
        Assert.Equal(["sunset.jpg"], page.Items.Select(item => item.Filename));
        await catalog.CloseAsync();
    }

    [Fact]
    public async Task A_moved_photo_no_longer_comes_back_from_a_search_that_found_it_before()
    {
        using var temp = new TempFolder();
        var folder = Directory.CreateDirectory(temp.Combine("photos")).FullName;
        // beach.jpg is written before OpenAsync, so the first scan catalogues it along with a.jpg
        // and c.jpg; its bytes are i*7 with no letter offset.
        File.WriteAllBytes(Path.Combine(folder, "beach.jpg"), Enumerable.Range(0, 4096).Select(i => (byte)(i * 7)).ToArray());
        var (catalog, library, index, photos) = await OpenAsync(temp);
        // Target is a subfolder of photos, so the move stays inside the open catalogue's folder.
        var target = Directory.CreateDirectory(Path.Combine(photos, "Target")).FullName;
        await index.RebuildCatalogAsync(Assert.Single(await library.GetCatalogsAsync()).CatalogId, photos, catalog.Current!.DatabasePath!);
        var search = new SearchService(temp.Combine("search.db"), library, NullLogger<SearchService>.Instance);
        var query = new SearchQuery { Expression = new SearchExpressionParser().Parse("beach").Expression };
        Assert.Equal(["beach.jpg"], (await search.SearchAsync(query)).Items.Select(item => item.Filename));
        // Unlike the rename test, this transfer service is given the real index.
        var transfer = new FileTransferService(Stand<IThumbnailService>.Create(_ => null), library, catalog, Stand<IFileMetadataService>.Create(_ => null),
            Stand<IFileTransferConflictResolutionService>.Create(_ => null), Stand<IAttributionQueueService>.Create(_ => null),
            index, NullLogger<FileTransferService>.Instance);

        await transfer.TransferAsync([Path.Combine(photos, "beach.jpg")], target, move: true);

        Assert.True(File.Exists(Path.Combine(target, "beach.jpg")));
        // The file sits at its new place, and the earlier hit no longer comes back from the
        // search.
        Assert.Empty((await search.SearchAsync(query)).Items);
        await catalog.CloseAsync();
    }
}
