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
/// A photo moved to another folder through the transfer service leaves the search index at its
/// old place: a real library, catalogue and search index under a temp folder.
/// </summary>
public sealed class FileMoveSearchTests
{
    [Fact]
    public async Task A_moved_photo_no_longer_comes_back_from_a_search_that_found_it_before()
    {
        using var temp = new TempFolder();
        var photos = Directory.CreateDirectory(temp.Combine("photos")).FullName;
        var target = Directory.CreateDirectory(Path.Combine(photos, "Target")).FullName;
        File.WriteAllBytes(Path.Combine(photos, "beach.jpg"), Enumerable.Range(0, 4096).Select(i => (byte)(i * 7)).ToArray());
        var library = new LibraryService(temp.Combine("catalog_registry.db"), temp.Combine("config.db"), temp.Combine("user-config.db"), temp.Combine("search.db"));
        await library.InitializeAsync();
        var index = new SearchIndexService(temp.Combine("search.db"), NullLogger<SearchIndexService>.Instance);
        var catalog = new CatalogService(library, Stand<IThumbnailService>.Create(ThumbnailStand), Stand<IFileMetadataService>.Create(MetadataStand),
            Stand<IVisualFingerprintService>.Create(_ => null), index, NullLogger<CatalogService>.Instance, NullLoggerFactory.Instance);
        await catalog.OpenAsync(photos);
        await catalog.ScanAsync();
        await index.RebuildCatalogAsync(Assert.Single(await library.GetCatalogsAsync()).CatalogId, photos, catalog.Current!.DatabasePath!);
        var search = new SearchService(temp.Combine("search.db"), library, NullLogger<SearchService>.Instance);
        var query = new SearchQuery { Expression = new SearchExpressionParser().Parse("beach").Expression };
        Assert.Equal(["beach.jpg"], (await search.SearchAsync(query)).Items.Select(item => item.Filename));
        var transfer = new FileTransferService(Stand<IThumbnailService>.Create(_ => null), library, catalog, Stand<IFileMetadataService>.Create(_ => null),
            Stand<IFileTransferConflictResolutionService>.Create(_ => null), Stand<IAttributionQueueService>.Create(_ => null),
            index, NullLogger<FileTransferService>.Instance);

        await transfer.TransferAsync([Path.Combine(photos, "beach.jpg")], target, move: true);

        Assert.True(File.Exists(Path.Combine(target, "beach.jpg")));
        Assert.Empty((await search.SearchAsync(query)).Items);
        await catalog.CloseAsync();
    }
}
