using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Persists the user's most recent duplicate-image search results so they
/// survive an application restart: the latest result is written exactly at
/// the moment the final page is assembled, and restored on demand when its
/// Duplicate Image report is opened.
/// </summary>
public interface IDuplicateImageReportStore
{
    /// <summary>
    /// Replaces the persisted latest result with <paramref name="result"/>,
    /// so its final assembly timestamp and its complete page always travel
    /// together.
    /// </summary>
    Task SaveAsync(
        DuplicateImageSearchResult result,
        CancellationToken ct = default);

    /// <summary>
    /// Rebuilds the most recently saved result: its exact timestamp and its
    /// complete assembled pages (empty in the store's current logical order)
    /// are always internally consistent. Returns null when nothing has been
    /// saved yet, so the Duplicate Image view can open unsearched instead of
    /// paying for a search every time a report is mounted.
    /// </summary>
    Task<DuplicateImageSearchResult?> LoadLatestAsync(
        CancellationToken ct = default);
}
