/*
 * Builds a CatalogService over a freshly initialised LibraryService whose registry, config and
 * search databases sit in a temporary folder. Its thumbnail, metadata, fingerprint and
 * search-index services are supplied through the DispatchProxy-based Stand<T>. Each test writes
 * files with chosen lengths and modification times and opens the folder with OpenAsync before
 * scanning. It then runs ScanAsync or StartIncrementalScan and compares the scan result with the
 * rows that GetFilesAsync returns.
 */
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using Xunit;

namespace SytaRio.Tests.Data;

/// <summary>
/// The catalogue jobs through CatalogService as the program drives them: open a folder, scan it,
/// read the rows back. Thumbnails, metadata and fingerprints come from small stand-ins; the
/// database is a real SQLite file under a temp folder.
/// </summary>
public sealed class CatalogServiceScanTests
{
    /// <summary>
    /// Creates the photos folder and the service but opens no catalogue; callers pass the returned
    /// path to catalog.OpenAsync themselves.
    /// </summary>
    private static async Task<(CatalogService Catalog, string Photos)> OpenAsync(TempFolder temp)
    {
        var photos = Directory.CreateDirectory(temp.Combine("photos")).FullName;
        var library = new LibraryService(temp.Combine("catalog_registry.db"), temp.Combine("config.db"), temp.Combine("user-config.db"), temp.Combine("search.db"));
        await library.InitializeAsync();
        var catalog = new CatalogService(
            library,
            Stand<IThumbnailService>.Create(ThumbnailStand),
            Stand<IFileMetadataService>.Create(MetadataStand),
            Stand<IVisualFingerprintService>.Create(_ => null),
            Stand<ISearchIndexService>.Create(_ => null),
            NullLogger<CatalogService>.Instance,
            NullLoggerFactory.Instance);
        return (catalog, photos);
    }

    /// <summary>
    /// Answers only EnsureThumbnailAsync, with a new GUID on every call and a fixed path and hash.
    /// Every other method gets null, which Stand&lt;T&gt; turns into a default result.
    /// </summary>
    internal static object? ThumbnailStand(MethodInfo method) => method.Name switch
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
    /// Gives every file the same metadata hash, which the scan test reads back from each row. Other
    /// methods fall through to defaults.
    /// </summary>
    internal static object? MetadataStand(MethodInfo method) => method.Name switch
    {
        nameof(IFileMetadataService.GetStorageSnapshotAsync) => Task.FromResult(new FileMetadataStorageSnapshot { ExifJson = "[]" }),
        nameof(IFileMetadataService.ComputeStorageHash) => "metadata-hash",
        _ => null
    };

    private static void Write(string folder, string name, int length, DateTime modifiedUtc)
    {
        var path = Path.Combine(folder, name);
        // The bytes depend only on the length and the name length. The timestamp is set after
        // writing because writing the file would set it to the current time.
        File.WriteAllBytes(path, Enumerable.Range(0, length).Select(i => (byte)(i * 7 + name.Length)).ToArray());
        File.SetLastWriteTimeUtc(path, modifiedUtc);
    }

    [Fact]
    public async Task An_opened_catalogue_answers_the_release_assignments_of_a_file()
    {
        using var temp = new TempFolder();
        var (catalog, photos) = await OpenAsync(temp);
        var state = await catalog.OpenAsync(photos);

        // A random file id has no assignments, so an empty answer shows that the database
        // OpenAsync set up can serve the query.
        Assert.Empty(await new SytaRio.Data.Repositories.ReleaseAssignmentRepository().GetAssignmentsForFileAsync(state.DatabasePath!, Guid.NewGuid()));
    }

    [Fact]
    public async Task A_scan_indexes_new_files_then_updates_changed_and_removes_vanished_ones()
    {
        using var temp = new TempFolder();
        var (catalog, photos) = await OpenAsync(temp);
        var earlier = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        Write(photos, "a.jpg", 100, earlier);
        Write(photos, "b.png", 200, earlier);
        // The test expects only a.jpg and b.png back, so neither notes.txt nor sub/deep.jpg may
        // end up in the index.
        Write(photos, "notes.txt", 50, earlier);
        Directory.CreateDirectory(Path.Combine(photos, "sub"));
        Write(Path.Combine(photos, "sub"), "deep.jpg", 80, earlier);

        var state = await catalog.OpenAsync(photos);
        Assert.True(state.NeedsRescan);
        var first = await catalog.ScanAsync();

        Assert.True(first.Completed);
        Assert.Equal(["a.jpg", "b.png"], first.New.Select(f => f.RelativePath).Order());
        var rows = await catalog.GetFilesAsync();
        Assert.Equal(["a.jpg", "b.png"], rows.Select(f => f.RelativePath).Order());
        Assert.All(rows, row => Assert.Equal("metadata-hash", row.MetadataHash));
        var idOfA = rows.Single(f => f.RelativePath == "a.jpg").FileId;

        // Nothing on disk moved: a second scan finds nothing to do.
        var unchanged = await catalog.ScanAsync();
        Assert.Empty(unchanged.New.Concat(unchanged.Modified).Concat(unchanged.Deleted));

        // a.jpg changes both its size (100 to 150) and its modification time, so it must be
        // reported as modified while keeping its FileId.
        Write(photos, "a.jpg", 150, earlier.AddHours(1));
        File.Delete(Path.Combine(photos, "b.png"));
        Write(photos, "c.jpg", 300, earlier);

        var second = await catalog.ScanAsync();

        Assert.Equal(["c.jpg"], second.New.Select(f => f.RelativePath));
        Assert.Equal(["a.jpg"], second.Modified.Select(f => f.RelativePath));
        Assert.Equal(["b.png"], second.Deleted.Select(f => f.RelativePath));
        rows = await catalog.GetFilesAsync();
        Assert.Equal(["a.jpg", "c.jpg"], rows.Select(f => f.RelativePath).Order());
        var a = rows.Single(f => f.RelativePath == "a.jpg");
        Assert.Equal(150, a.Size);
        Assert.Equal(idOfA, a.FileId);
        Assert.Equal(2, catalog.Current!.FileCount);
        Assert.False(catalog.Current.NeedsRescan);
        await catalog.CloseAsync();
    }

    [Fact]
    public async Task A_catalogued_photo_without_exif_or_iptc_opens_from_its_stored_row()
    {
        using var temp = new TempFolder();
        using var images = new SytaRio.Tests.Metadata.TestFolder();
        var library = new LibraryService(temp.Combine("catalog_registry.db"), temp.Combine("config.db"), temp.Combine("user-config.db"), temp.Combine("search.db"));
        await library.InitializeAsync();
        // Uses the real FileMetadataService instead of MetadataStand, so what the scan stores
        // comes from the actual image file.
        var metadata = new SytaRio.Services.FileMetadataService(SytaRio.Tests.Ai.Stub<IVideoMetadataProbeService>.Create(new()));
        var catalog = new CatalogService(library, Stand<IThumbnailService>.Create(ThumbnailStand), metadata,
            Stand<IVisualFingerprintService>.Create(_ => null), Stand<ISearchIndexService>.Create(_ => null),
            NullLogger<CatalogService>.Instance, NullLoggerFactory.Instance);
        var photo = images.Image("plain.jpg", 32, 24);

        await catalog.OpenAsync(images.Path);
        await catalog.ScanAsync();
        var document = await catalog.GetFileMetadataAsync(photo);

        Assert.Equal(photo, document.FilePath);
        // The 32 by 24 image carries no EXIF or IPTC, so a file field containing 32 is the
        // evidence that its stored row was read.
        Assert.Contains(document.FileFields, field => field.Value.Contains("32"));
        await catalog.CloseAsync();
    }

    [Fact]
    public async Task The_incremental_scan_the_desktop_starts_indexes_the_folder_in_the_background()
    {
        using var temp = new TempFolder();
        var (catalog, photos) = await OpenAsync(temp);
        Write(photos, "a.jpg", 100, DateTime.UtcNow);
        Write(photos, "b.mp4", 100, DateTime.UtcNow);
        await catalog.OpenAsync(photos);
        var updated = new List<string>();
        // Subscribed after OpenAsync, so only events from the background scan are counted, and
        // exactly one entry, the folder path, is expected.
        catalog.CatalogUpdated += (_, folder) => updated.Add(folder);

        // Only b.mp4 is listed, yet a.jpg must be indexed as well, so the scan has to cover the
        // whole folder.
        catalog.StartIncrementalScan(photos, ["b.mp4"]);
        // The timeout turns a scan that never finishes into a failure and not a hung test.
        await catalog.WaitForActiveScansAsync().WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(["a.jpg", "b.mp4"], (await catalog.GetFilesAsync()).Select(f => f.RelativePath).Order());
        Assert.Equal(2, catalog.Current!.FileCount);
        Assert.False(catalog.Current.NeedsRescan);
        Assert.Equal([photos], updated);
        await catalog.CloseAsync();
    }

    [Fact]
    public async Task A_file_renamed_outside_the_program_keeps_its_row()
    {
        using var temp = new TempFolder();
        var (catalog, photos) = await OpenAsync(temp);
        Write(photos, "old.jpg", 4096, DateTime.UtcNow.AddDays(-1));
        await catalog.OpenAsync(photos);
        await catalog.ScanAsync();
        var id = Assert.Single(await catalog.GetFilesAsync()).FileId;

        // File.Move keeps the bytes and the old timestamp, so the scan must report one rename, no
        // new or deleted file, and the same FileId.
        File.Move(Path.Combine(photos, "old.jpg"), Path.Combine(photos, "new.jpg"));
        var result = await catalog.ScanAsync();

        var renamed = Assert.Single(result.Renamed);
        Assert.Equal(("old.jpg", "new.jpg"), (renamed.OldRelativePath, renamed.NewRelativePath));
        Assert.Empty(result.New.Concat(result.Deleted));
        var row = Assert.Single(await catalog.GetFilesAsync());
        Assert.Equal(("new.jpg", id), (row.RelativePath, row.FileId));
        await catalog.CloseAsync();
    }

    [Fact]
    public async Task A_stop_request_leaves_the_scan_incomplete_and_the_catalogue_marked_for_a_rescan()
    {
        using var temp = new TempFolder();
        var (catalog, photos) = await OpenAsync(temp);
        Write(photos, "a.jpg", 100, DateTime.UtcNow);
        await catalog.OpenAsync(photos);
        // Answering true from the start stops the scan before any file is indexed, so the
        // catalogue stays flagged for a rescan.
        catalog.ScanStopRequested = () => true;

        var result = await catalog.ScanAsync();

        Assert.False(result.Completed);
        Assert.Empty(await catalog.GetFilesAsync());
        Assert.True(catalog.Current!.NeedsRescan);
        await catalog.CloseAsync();
    }

    [Fact]
    public async Task The_grid_query_follows_the_saved_custom_order_and_a_path_filter_returns_only_those_rows()
    {
        using var temp = new TempFolder();
        var (catalog, photos) = await OpenAsync(temp);
        foreach (var name in new[] { "a.jpg", "b.jpg", "c.jpg" })
            Write(photos, name, 100 + name[0], DateTime.UtcNow);
        await catalog.OpenAsync(photos);
        await catalog.ScanAsync();
        var byPath = (await catalog.GetFilesAsync()).ToDictionary(f => f.RelativePath, f => f.FileId);

        // Unranked rows come by path; a saved order puts its files first, in that order.
        Assert.Equal(["a.jpg", "b.jpg", "c.jpg"], (await catalog.GetFilesForGridAsync()).Select(f => f.RelativePath));
        await catalog.SaveCustomOrderAsync([byPath["c.jpg"], byPath["a.jpg"]]);
        Assert.Equal(["c.jpg", "a.jpg", "b.jpg"], (await catalog.GetFilesForGridAsync()).Select(f => f.RelativePath));
        // Paging applies after the custom order: skipping c.jpg and taking one row gives a.jpg.
        Assert.Equal(["a.jpg"], (await catalog.GetFilesForGridAsync(offset: 1, limit: 1)).Select(f => f.RelativePath));

        // A path with no row, such as missing.jpg, is simply absent from the result.
        var filtered = await catalog.GetFilesForGridByRelativePathsAsync(["b.jpg", "c.jpg", "missing.jpg"]);
        Assert.Equal(["b.jpg", "c.jpg"], filtered.Select(f => f.RelativePath).Order());
        await catalog.CloseAsync();
    }

    [Fact]
    public async Task A_saved_metadata_draft_shows_on_the_file_row()
    {
        using var temp = new TempFolder();
        var (catalog, photos) = await OpenAsync(temp);
        Write(photos, "a.jpg", 100, DateTime.UtcNow);
        var state = await catalog.OpenAsync(photos);
        await catalog.ScanAsync();

        // The draft is addressed by database path and relative path, and the row's MetadataDraft
        // flag must afterwards be true.
        await catalog.SaveMetadataEditDraftAsync(state.DatabasePath!, "a.jpg",
            new StoredMetadataEditDraft { Fields = [new StoredMetadataEditField { TagKey = "Title", Value = "Boat" }] });

        Assert.True(Assert.Single(await catalog.GetFilesAsync()).MetadataDraft);
        await catalog.CloseAsync();
    }

    /// <summary>An interface stand-in: each call asks the handler, which answers null for "nothing".</summary>
    public class Stand<T> : DispatchProxy where T : class
    {
        /// <summary>
        /// Defaults to answering null, so a proxy whose handler was never set still returns default
        /// results; Create replaces it.
        /// </summary>
        private Func<MethodInfo, object?> _handler = _ => null;

        public static T Create(Func<MethodInfo, object?> handler)
        {
            // DispatchProxy builds a type that derives from Stand<T> and implements T, so the cast
            // through object reaches the handler field.
            var proxy = DispatchProxy.Create<T, Stand<T>>();
            ((Stand<T>)(object)proxy)._handler = handler;
            return proxy;
        }

        /// <summary>
        /// Resolves each call in this order: the handler's non-null answer, a completed Task, or a
        /// Task&lt;TResult&gt; holding default(TResult). That task is built by reflection because
        /// TResult is known only at run time. After those come the default for other value types,
        /// then null for reference types and void.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            var method = targetMethod!;
            var answer = _handler(method);
            if (answer is not null) return answer;
            var type = method.ReturnType;
            if (type == typeof(Task)) return Task.CompletedTask;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var resultType = type.GetGenericArguments()[0];
                // Activator.CreateInstance gives the zero value of a value type, such as false for
                // bool or 0 for int, which matches default.
                var value = resultType.IsValueType ? Activator.CreateInstance(resultType) : null;
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(resultType).Invoke(null, [value]);
            }

            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }
}
