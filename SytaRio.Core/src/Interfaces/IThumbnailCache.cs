namespace SytaRio.Core.Interfaces;

/// <summary>
/// Keys are content hashes, so identical images share one cached thumbnail.
/// </summary>
public interface IThumbnailCache
{
    /// <summary>
    /// Gets the thumbnail cache file path for an image content hash.
    /// Returns null if the cached thumbnail does not exist.
    /// </summary>
    string? GetThumbnailPath(string hash);

    /// <summary>
    /// Gets the cached thumbnail path by file hash.
    /// </summary>
    Task<string?> GetThumbnailAsync(string hash);

    /// <summary>
    /// Gets the cached thumbnail path by hash.
    /// </summary>
    string? GetCachedPath(string hash);

    /// <summary>
    /// Saves thumbnail image data to cache under the specified hash.
    /// </summary>
    Task SaveThumbnailAsync(string hash, byte[] imageData);

    /// <summary>
    /// Deletes a thumbnail from cache by hash.
    /// </summary>
    Task DeleteThumbnailAsync(string hash);

    /// <summary>
    /// Clears all cached thumbnails.
    /// </summary>
    Task ClearCacheAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets the total size of thumbnail cache in bytes.
    /// </summary>
    Task<long> GetCacheSizeAsync(CancellationToken ct = default);
}
