/*
 * Builds a temporary photo library on disk and wires the duplicate search, report store, deletion
 * service and thumbnails against it, so that tests can run a real search. CreateAsync is the only
 * way to get an instance: the private constructor wires the services, then CreateAsync initialises
 * the library, writes four PNGs and scans them through IndexAsync. AddArchiveAsync scans a second
 * folder into the same library. All services share the temp folder's registry and databases, and
 * Dispose removes that folder.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Data.Repositories;
using SytaRio.Services;
using SytaRio.Tests.Data;

namespace SytaRio.Tests.Duplicates;

/// <summary>
/// A real catalogue in a temp folder, scanned by CatalogService, and the duplicate search joined as
/// AddSytaRioServices joins it (catalogue reader, file hashes, visual fingerprints, report store,
/// thumbnails). Only the photo-metadata reader of the scan is a stand-in: FileMetadataService is
/// not in the build yet.
/// </summary>
internal sealed class DuplicateCatalog : IDisposable
{
    private readonly TempFolder _temp = new();

    private DuplicateCatalog()
    {
        Library = new LibraryService(_temp.Combine("catalog_registry.db"), _temp.Combine("config.db"), _temp.Combine("user-config.db"), _temp.Combine("search.db"));
        // NoVideo returns null for every file, so the thumbnail service is given no video frames.
        Thumbnails = new ThumbnailService(new LruMemoryCacheService(), new NoVideo(), NullLogger<ThumbnailService>.Instance);
        var reader = new DuplicateImageCatalogReader(Library, Thumbnails);
        Reports = new DuplicateImageReportStore(_temp.Combine("duplicate-index.db"));
        Search = new DuplicateImageSearchService(
            reader,
            new FileHashService(),
            new VisualFingerprintService(Thumbnails, NullLogger<VisualFingerprintService>.Instance),
            Reports,
            Thumbnails);
        // Deletion is given the same search.db path as the library, so both work on one search
        // database.
        Deletion = new DuplicateImageDeletionService(new FileDeletionService(NullLogger<FileDeletionService>.Instance), new FileHashService(), reader, _temp.Combine("search.db"));
    }

    public LibraryService Library { get; }
    public ThumbnailService Thumbnails { get; }
    public DuplicateImageReportStore Reports { get; }
    public DuplicateImageSearchService Search { get; }
    public DuplicateImageDeletionService Deletion { get; }

    /// <summary>
    /// Creates the catalogue folder "photos" holding harbour.png, its exact copy, a half-size copy
    /// and an unrelated picture, and indexes it.
    /// </summary>
    public static async Task<(DuplicateCatalog Catalog, string Folder)> CreateAsync()
    {
        var catalog = new DuplicateCatalog();
        await catalog.Library.InitializeAsync();
        var folder = Directory.CreateDirectory(catalog._temp.Combine("photos")).FullName;
        using (var harbour = Harbour())
        {
            harbour.SaveAsPng(Path.Combine(folder, "harbour.png"));
            // The resize changes harbour in place, so the full-size file must be saved first:
            // 640x480 becomes 320x240, half on each side.
            harbour.Mutate(x => x.Resize(320, 240));
            harbour.SaveAsPng(Path.Combine(folder, "harbour-small.png"));
        }
        // A byte-for-byte copy of harbour.png, which forms the exact match.
        File.Copy(Path.Combine(folder, "harbour.png"), Path.Combine(folder, "harbour-copy.png"));
        using (var stripes = Stripes())
            stripes.SaveAsPng(Path.Combine(folder, "stripes.png"));

        // At this point the folder holds four files: harbour, harbour-copy, harbour-small and
        // stripes.
        await catalog.IndexAsync(folder);
        return (catalog, folder);
    }

    /// <summary>Adds a second catalogue folder holding one copy of harbour.png and indexes it.</summary>
    public async Task<string> AddArchiveAsync(string photos)
    {
        var archive = Directory.CreateDirectory(_temp.Combine("archive")).FullName;
        File.Copy(Path.Combine(photos, "harbour.png"), Path.Combine(archive, "harbour-2019.png"));
        await IndexAsync(archive);
        return archive;
    }

    public async Task IndexAsync(string folder)
    {
        // Only GetStorageSnapshotAsync and ComputeStorageHash get values; any other method falls
        // to the default branch and yields null, and the fingerprint and search-index arguments
        // yield null for everything.
        var scanner = new CatalogService(
            Library,
            Thumbnails,
            CatalogServiceScanTests.Stand<IFileMetadataService>.Create(method => method.Name switch
            {
                nameof(IFileMetadataService.GetStorageSnapshotAsync) => Task.FromResult(new FileMetadataStorageSnapshot { ExifJson = "[]" }),
                nameof(IFileMetadataService.ComputeStorageHash) => "metadata-hash",
                _ => null
            }),
            CatalogServiceScanTests.Stand<IVisualFingerprintService>.Create(_ => null),
            CatalogServiceScanTests.Stand<ISearchIndexService>.Create(_ => null),
            NullLogger<CatalogService>.Instance,
            NullLoggerFactory.Instance);
        await scanner.OpenAsync(folder);
        var scan = await scanner.ScanAsync();
        // A scan that stops early would leave files unindexed and the later counts wrong, so setup
        // fails loudly here.
        if (!scan.Completed)
            throw new InvalidOperationException("The catalogue scan did not complete.");
        await scanner.CloseAsync();
        // Waits for background thumbnail writes, so a test does not start searching while they are
        // still running.
        await Thumbnails.WaitForPendingWritesAsync();
    }

    /// <summary>A diagonal gradient with a dark disc: smooth enough to survive a resize.</summary>
    private static Image<Rgb24> Harbour()
    {
        var image = new Image<Rgb24>(640, 480);
        for (var y = 0; y < 480; y++)
            for (var x = 0; x < 640; x++)
            {
                // A pixel is in the disc when it lies within radius 90 of (420, 200):
                // (x-420)²+(y-200)² < 8100. For example (420, 200) gives 0 and is inside, while
                // (0, 0) gives 216400 and is outside.
                var inDisc = (x - 420) * (x - 420) + (y - 200) * (y - 200) < 90 * 90;
                // Outside the disc, red rises with x and green with y; at x=320, red is
                // 320*255/640 = 127.
                image[x, y] = inDisc ? new Rgb24(20, 30, 60) : new Rgb24((byte)(x * 255 / 640), (byte)(y * 255 / 480), 140);
            }
        return image;
    }

    private static Image<Rgb24> Stripes()
    {
        var image = new Image<Rgb24>(640, 480);
        for (var y = 0; y < 480; y++)
            for (var x = 0; x < 640; x++)
                image[x, y] = (x / 40 + y / 60) % 2 == 0 ? new Rgb24(250, 250, 240) : new Rgb24(10, 120, 10);
        return image;
    }

    /// <summary>
    /// Gives no frame for any file.
    /// </summary>
    private sealed class NoVideo : IVideoThumbnailService
    {
        public Task<byte[]?> TryExtractMiddleFrameAsync(string filePath, CancellationToken ct = default) => Task.FromResult<byte[]?>(null);
    }

    public void Dispose() => _temp.Dispose();
}
