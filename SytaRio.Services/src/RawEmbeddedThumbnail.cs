using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace SytaRio.Services;

/// <summary>
/// Shared in-memory cache for embedded RAW preview thumbnails.
/// Folder reads can visit the same image several times; caching
/// the small encoded JPEG avoids repeatedly extracting and re-encoding it.
/// </summary>
internal static class RawEmbeddedThumbnail
{
  public const int LongSide = 320;
  public const int Quality = 60;

  private const int MaxEntries = 128;

  // FIFO queue used to bound memory. Stale duplicates are tolerated and drained.
  private static readonly ConcurrentQueue<CacheKey> Insertions = new();
  private static readonly ConcurrentDictionary<CacheKey, byte[]> Cache = new();

  private static int _extractions;

  internal static int Extractions => Volatile.Read(ref _extractions);

  /// <summary>
  /// Extract or look up the embedded thumbnail for a file. Results are cached
  /// together with path/size/timestamp, so changed or replaced files miss.
  /// Misses are cached too: formats without embedded previews cost one extraction
  /// attempt, not one attempt per folder load.
  /// </summary>
  public static byte[] Get(string filePath)
  {
    if (string.IsNullOrWhiteSpace(filePath) || !RawImageDecoder.IsRawFile(filePath))
      return null;

    var key = TryBuildKey(filePath);
    // Without a key (missing file or unreadable metadata), every call extracts again and nothing
    // is cached.
    if (key is null)
      return Extract(filePath);

    if (Cache.TryGetValue(key.Value, out var cached))
      return cached;

    var thumbnail = Extract(filePath);
    // Only the caller whose add wins enqueues the key. Concurrent misses on one file may each
    // extract, and the losing caller returns its own result.
    if (Cache.TryAdd(key.Value, thumbnail))
    {
      Insertions.Enqueue(key.Value);
      Evict();
    }
    return thumbnail;
  }

  internal static void Clear()
  {
    Cache.Clear();
    while (Insertions.TryDequeue(out _)) { }
    Interlocked.Exchange(ref _extractions, 0);
  }

  internal static void Forget(string filePath)
  {
    var path = Path.GetFullPath(filePath);
    // Windows paths compare case-insensitively, so differently cased paths forget the same entry.
    var comparison = OperatingSystem.IsWindows()
      ? StringComparison.OrdinalIgnoreCase
      : StringComparison.Ordinal;

    foreach (var entry in Cache.Keys)
    {
      if (string.Equals(entry.Path, path, comparison))
        Cache.TryRemove(entry, out _);
    }
  }

  private static byte[] Extract(string filePath)
  {
    Interlocked.Increment(ref _extractions);
    return RawImageDecoder.DecodeEmbeddedThumbnailJpeg(filePath, LongSide, Quality);
  }

  private static CacheKey? TryBuildKey(string filePath)
  {
    try
    {
      var info = new FileInfo(filePath);
      return info.Exists
        ? new CacheKey(Path.GetFullPath(filePath), info.Length, info.LastWriteTimeUtc.Ticks)
        : null;
    }
    catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
    {
      return null;
    }
  }

  private static void Evict()
  {
    // Drains the oldest keys until the cache holds at most 128 entries and the queue at most 256.
    // The queue limit also clears keys left behind by Forget even when the cache is small.
    while ((Cache.Count > MaxEntries || Insertions.Count > MaxEntries * 2)
           && Insertions.TryDequeue(out var oldest))
    {
      Cache.TryRemove(oldest, out _);
    }
  }

  private readonly record struct CacheKey(string Path, long Size, long ModifiedTicks);
}
