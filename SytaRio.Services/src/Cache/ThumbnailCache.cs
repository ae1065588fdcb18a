/*
 * Stores JPEG thumbnails on disk, one file per hash, in two-character shard folders under a
 * "thumbs" folder. Once the total size passes 2 GB it deletes the least recently accessed files.
 * Saving writes a file only when it is absent, then runs the size check under a lock so only one
 * cleanup runs at a time. Lookups only test whether the file exists, and clearing deletes every
 * .jpg best-effort.
 */
#nullable enable
using SytaRio.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.Cache;

public sealed class ThumbnailCache : IThumbnailCache
{
    private const long MaxCacheSizeBytes = 2L * 1024 * 1024 * 1024; // 2GB

    private readonly string _cacheDirectory;
    private readonly ILogger<ThumbnailCache> _logger;
    private readonly object _cleanupLock = new();

    public ThumbnailCache(string cacheDirectory, ILogger<ThumbnailCache> logger)
    {
        // The "thumbs" subfolder is created up front so that size scans and clears always have a
        // folder to walk.
        _cacheDirectory = Path.Combine(cacheDirectory, "thumbs");
        _logger = logger;
        Directory.CreateDirectory(_cacheDirectory);
    }

    /// <summary>
    /// The hash needs at least two characters: a hash of "ab12" maps to thumbs/ab/ab12.jpg. The
    /// shard folder is created even when the caller only checks whether the file exists.
    /// </summary>
    public string GetThumbnailPath(string hash)
    {
        // Use hash prefix for sharding to avoid too many files in one directory
        // Format: thumbs/xx/<hash>.jpg
        string prefix = hash[..2];
        string dir = Path.Combine(_cacheDirectory, prefix);
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, $"{hash}.jpg");
    }

    /// <summary>
    /// Returns the cached thumbnail path when present, otherwise null.
    /// </summary>
    public string? GetCachedPath(string hash)
    {
        string path = GetThumbnailPath(hash);
        return File.Exists(path) ? path : null;
    }

    public Task<string?> GetThumbnailAsync(string hash)
    {
        string path = GetThumbnailPath(hash);
        return Task.FromResult(File.Exists(path) ? path : null);
    }

    public async Task SaveThumbnailAsync(string hash, byte[] imageData)
    {
        string path = GetThumbnailPath(hash);

        // A save for a hash that already has a file is ignored, even when the new bytes differ.
        if (File.Exists(path))
            return; // Already cached

        await File.WriteAllBytesAsync(path, imageData);
        _logger.LogDebug("Saved thumbnail to {Path}", path);

        // Eviction runs only after a write, so the cache can go over the limit until the next
        // save.
        EnsureCacheSize();
    }

    private void EnsureCacheSize()
    {
        lock (_cleanupLock)
        {
            try
            {
                long currentSize = GetCacheSizeInternal();
                if (currentSize <= MaxCacheSizeBytes) return;

                // Get all files sorted by last access time (LRU)
                var files = Directory.EnumerateFiles(_cacheDirectory, "*.jpg", SearchOption.AllDirectories)
                    .Select(f => new FileInfo(f))
                    .OrderBy(f => f.LastAccessTimeUtc)
                    .ToList();

                // Target 80% of max size
                long targetSize = (long)(MaxCacheSizeBytes * 0.8);
                // The cache is cut to 80% of the limit, which leaves headroom: 2 GB × 0.8 is about
                // 1.6 GB, so a 2.1 GB cache frees about 0.5 GB.
                long bytesToFree = currentSize - targetSize;
                long freedBytes = 0;

                foreach (var file in files)
                {
                    // Files are deleted oldest-access first until enough space is freed. A file
                    // that fails to delete is not counted toward the freed space.
                    if (freedBytes >= bytesToFree) break;

                    try
                    {
                        long size = file.Length;
                        File.Delete(file.FullName);
                        freedBytes += size;
                        _logger.LogDebug("Removed old thumbnail: {Path}", file.FullName);
                    }
                    catch
                    {
                        // Ignore deletion errors, file might be in use
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from enumerating or sizing files are logged and swallowed, so a cleanup
                // failure never fails the save that triggered it.
                _logger.LogWarning(ex, "Cache cleanup failed");
            }
        }
    }

    private long GetCacheSizeInternal()
    {
        if (!Directory.Exists(_cacheDirectory)) return 0;
        
        return Directory.EnumerateFiles(_cacheDirectory, "*.jpg", SearchOption.AllDirectories)
            .Sum(f => new FileInfo(f).Length);
    }

    public Task DeleteThumbnailAsync(string hash)
    {
        string path = GetThumbnailPath(hash);
        if (File.Exists(path))
        {
            File.Delete(path);
            _logger.LogDebug("Deleted thumbnail at {Path}", path);
        }
        return Task.CompletedTask;
    }

    public Task ClearCacheAsync(CancellationToken ct = default)
    {
        if (Directory.Exists(_cacheDirectory))
        {
            foreach (var file in Directory.EnumerateFiles(_cacheDirectory, "*.jpg", SearchOption.AllDirectories))
            {
                // Each delete is best-effort. Empty shard folders are left in place, and the
                // cancellation token is not checked.
                try { File.Delete(file); } catch { }
            }
        }
        return Task.CompletedTask;
    }

    public Task<long> GetCacheSizeAsync(CancellationToken ct = default)
    {
        return Task.FromResult(GetCacheSizeInternal());
    }
}
