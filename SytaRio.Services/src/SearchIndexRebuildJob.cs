/*
 * Rebuilds one catalog's search index and records each stage of the build through the library
 * service. It reads the current search state and marks the catalog Building, keeping the previous
 * last-built time. It then runs the core rebuild in batches of 500. On success it stores Ready
 * with the completion time, reports a final "ready" progress, logs the counts and returns a
 * result. On any exception, cancellation included, it stores Failed with the earlier timestamp and
 * rethrows.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class SearchIndexRebuildJob
{
    private readonly ILibraryService _libraryService;
    private readonly SearchIndexService _searchIndexService;
    private readonly ILogger<SearchIndexRebuildJob> _logger;

    public SearchIndexRebuildJob(
        ILibraryService libraryService,
        SearchIndexService searchIndexService,
        ILogger<SearchIndexRebuildJob> logger)
    {
        _libraryService = libraryService;
        _searchIndexService = searchIndexService;
        _logger = logger;
    }

    internal async Task<SearchIndexRebuildResult> RunAsync(
        LibraryCatalog catalog,
        IProgress<SearchIndexRebuildProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(catalog);

        // The earlier LastBuiltUtc is kept so that the Building and Failed states still show when
        // the last build finished.
        var existingState = await _libraryService.GetCatalogSearchStateAsync(catalog.CatalogId, ct);
        await _libraryService.SetCatalogSearchStateAsync(
            catalog.CatalogId,
            CatalogSearchIndexState.Building,
            existingState.LastBuiltUtc,
            ct: ct);

        try
        {
            var summary = await _searchIndexService.RebuildCatalogCoreAsync(
                catalog.CatalogId,
                catalog.FolderPath,
                catalog.DbPath,
                batchSize: 500,
                progress,
                ct);
            // The same completion timestamp goes into both the Ready state and the returned
            // result, so the two agree.
            var completedAtUtc = DateTime.UtcNow;
            await _libraryService.SetCatalogSearchStateAsync(
                catalog.CatalogId,
                CatalogSearchIndexState.Ready,
                completedAtUtc,
                1,
                ct);

            // The batch count matches the batch size of 500. For example, 1,234 files give
            // ceil(2.468) = 3 batches, and an empty catalog gives 0.
            progress?.Report(new SearchIndexRebuildProgress(
                catalog.CatalogId,
                summary.IndexedCount,
                summary.TotalFiles,
                summary.TotalFiles == 0 ? 0 : (int)Math.Ceiling(summary.TotalFiles / 500d),
                500,
                "ready"));

            _logger.LogInformation(
                "Search index rebuild completed for catalog {CatalogId}. Indexed={IndexedCount}, Total={TotalFiles}",
                catalog.CatalogId,
                summary.IndexedCount,
                summary.TotalFiles);

            return new SearchIndexRebuildResult(
                catalog.CatalogId,
                summary.IndexedCount,
                summary.TotalFiles,
                completedAtUtc);
        }
        catch (OperationCanceledException)
        {
            // CancellationToken.None is used because ct is already cancelled here, and passing it
            // could stop the Failed state from being written.
            await _libraryService.SetCatalogSearchStateAsync(
                catalog.CatalogId,
                CatalogSearchIndexState.Failed,
                existingState.LastBuiltUtc,
                ct: CancellationToken.None);
            throw;
        }
        catch
        {
            await _libraryService.SetCatalogSearchStateAsync(
                catalog.CatalogId,
                CatalogSearchIndexState.Failed,
                existingState.LastBuiltUtc,
                ct: CancellationToken.None);
            throw;
        }
    }
}
