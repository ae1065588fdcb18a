using System;

namespace SytaRio.Services;

/// <summary>
/// Progress snapshot for a search-index rebuild.
/// </summary>
/// <param name="CatalogId">The catalog being indexed.</param>
/// <param name="ProcessedFiles">Number of files indexed so far.</param>
/// <param name="TotalFiles">Total number of files in the catalog.</param>
/// <param name="BatchNumber">Current batch number.</param>
/// <param name="BatchSize">Number of files in the current batch.</param>
/// <param name="Phase">A short label describing the current phase.</param>
internal sealed record SearchIndexRebuildProgress(
    Guid CatalogId,
    int ProcessedFiles,
    int TotalFiles,
    int BatchNumber,
    int BatchSize,
    string Phase);

/// <summary>
/// Result of a completed search-index rebuild.
/// </summary>
/// <param name="CatalogId">The catalog that was indexed.</param>
/// <param name="IndexedFiles">Number of files that were indexed.</param>
/// <param name="TotalFiles">Total number of files in the catalog at the time.</param>
/// <param name="CompletedAtUtc">Timestamp when the rebuild finished.</param>
internal sealed record SearchIndexRebuildResult(
    Guid CatalogId,
    int IndexedFiles,
    int TotalFiles,
    DateTime CompletedAtUtc);

/// <summary>
/// Summary of a search-index rebuild.
/// </summary>
/// <param name="IndexedCount">The number of files that were indexed.</param>
/// <param name="TotalFiles">Total number of files in the catalog.</param>
internal sealed record SearchIndexRebuildSummary(
    int IndexedCount,
    int TotalFiles);
