/*
 * Hands out random playback tokens that stand for a video file on disk or for a byte range inside
 * an archive, and later turns a token back into that file's details. Both public Register methods
 * check their input and then call Register, which checks the extension, mints the token and stores
 * the entry in a shared concurrent map. TryResolve and Revoke read and remove entries in that map.
 * A timer sweeps expired entries from the same map on a thread-pool thread, so any of these can
 * run at the same time.
 */
using System.Collections.Concurrent;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Core.Video;

namespace SytaRio.Services;

public sealed class SafeMediaFileResolver : IMediaFileResolver, IDisposable
{
  /// <summary>
  /// Used when the caller passes no lifetime; RegisterArchiveVideo always passes none, so archive
  /// tokens always live two hours.
  /// </summary>
  private static readonly TimeSpan DefaultTokenLifetime = TimeSpan.FromHours(2);
  private static readonly TimeSpan CleanupInterval = TimeSpan.FromMinutes(10);

  private readonly Timer _cleanupTimer;
  /// <summary>
  /// Maps each token to its entry. Ordinal keys mean a token only matches in the exact casing it
  /// was issued in, which is uppercase hex.
  /// </summary>
  private readonly ConcurrentDictionary<string, ResolvedMediaFile>
    _approvedFiles = new(StringComparer.Ordinal);

  /// <summary>
  /// Creates the resolver and starts its periodic cleanup timer.
  ///
  /// Pending playback tokens are removed on a fixed schedule rather than after
  /// each individual token expires.
  /// This is intentionally simpler than scheduling one timer/task per token.
  ///
  /// Lifecycle expectations:
  /// - Create one resolver for the application runtime scope.
  /// - Dispose it during application shutdown.
  ///
  /// Expired tokens are also removed lazily when accessed by TryResolve(),
  /// so this timer is purely a memory-hygiene mechanism.
  /// </summary>
  public SafeMediaFileResolver()
  {
    // The instance goes in as the timer's state; the first sweep runs one interval after
    // construction, then once per interval.
    _cleanupTimer = new Timer(
      state => ((SafeMediaFileResolver)state!).CleanupExpiredEntries(),
      this,
      CleanupInterval,
      CleanupInterval);
  }

  public ResolvedMediaFile RegisterTemporaryVideoFile(string filePath, TimeSpan? lifetime = null)
  {
    if (string.IsNullOrWhiteSpace(filePath))
    {
      throw new ArgumentException("A video file path is required.", nameof(filePath));
    }

    string normalizedPath = Path.GetFullPath(filePath);

    if (!File.Exists(normalizedPath))
    {
      throw new FileNotFoundException(
          "The selected video file could not be found.",
          normalizedPath);
    }

    return Register(normalizedPath, Path.GetFileName(normalizedPath), null, lifetime);
  }

  public ResolvedMediaFile RegisterArchiveVideo(string archivePath, string entryPath, long offset, long length,
    long archiveLength, long modifiedUtcTicks)
  {
    FileInfo archive = new(archivePath);
    // Checks that the range fits inside the archive without computing offset + length, which could
    // overflow: with archiveLength 100 and length 40, offsets 0 to 60 pass and 61 fails.
    if (offset < 0 || length <= 0 || archiveLength < length || offset > archiveLength - length)
    {
      throw new InvalidDataException("Invalid archive entry range.");
    }

    // Length and last-write ticks must match what the caller recorded when it opened the archive,
    // or the stored range may point at different bytes.
    if (!archive.Exists || archive.Length != archiveLength ||
        archive.LastWriteTimeUtc.Ticks != modifiedUtcTicks)
    {
      throw new IOException("The archive changed after it was opened.");
    }

    // The extension, and so the MIME type, comes from the entry's name, while the stored path is
    // the archive's.
    return Register(archive.FullName, Path.GetFileName(entryPath),
      new ArchiveVideoRange(offset, length, archiveLength, modifiedUtcTicks), null);
  }

  private ResolvedMediaFile Register(string normalizedPath, string fileName, ArchiveVideoRange? range, TimeSpan? lifetime)
  {
    string extension = Path.GetExtension(fileName);

    if (!VideoPlaybackSupport.IsSupportedExtension(extension) || !VideoPlaybackSupport.TryGetMimeType(extension, out string? mimeType))
    {
      throw new NotSupportedException("This video extension is not supported for direct playback yet.");
    }

    DateTimeOffset createdAtUtc = DateTimeOffset.UtcNow;

    DateTimeOffset expiresAtUtc = createdAtUtc.Add(lifetime ?? DefaultTokenLifetime);

    // 24 random bytes give a 48-character uppercase hex token.
    string playbackToken = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
    ResolvedMediaFile entry =
      new(playbackToken, normalizedPath, fileName, extension.ToLowerInvariant(), mimeType!, createdAtUtc,
        expiresAtUtc) { ArchiveRange = range };
    _approvedFiles[playbackToken] = entry;
    return entry;
  }

  public bool TryResolve(string playbackToken, out ResolvedMediaFile? resolvedMediaFile)
  {
    resolvedMediaFile = null;

    if (string.IsNullOrWhiteSpace(playbackToken) || !_approvedFiles.TryGetValue(playbackToken, out ResolvedMediaFile? entry))
    {
      return false;
    }

    // An entry counts as expired from the instant ExpiresAtUtc is reached; the cleanup sweep uses
    // the same boundary.
    if (entry.ExpiresAtUtc <= DateTimeOffset.UtcNow)
    {
      _approvedFiles.TryRemove(playbackToken, out _);
      return false;
    }

    // For archive entries this checks the archive file, not the entry inside it.
    if (!File.Exists(entry.FilePath))
    {
      _approvedFiles.TryRemove(playbackToken, out _);
      return false;
    }

    resolvedMediaFile = entry;
    return true;
  }

  public void Revoke(string playbackToken)
  {
    if (string.IsNullOrWhiteSpace(playbackToken))
    {
      return;
    }

    _approvedFiles.TryRemove(playbackToken, out _);
  }

  public void Dispose()
  {
    _cleanupTimer.Dispose();
  }

  private void CleanupExpiredEntries()
  {
    DateTimeOffset now = DateTimeOffset.UtcNow;

    // Iterating a ConcurrentDictionary does not freeze it.
    // Removing expired entries while enumerating is intentional and supported.
    foreach (KeyValuePair<string, ResolvedMediaFile> approvedFile in _approvedFiles)
    {
      if (approvedFile.Value.ExpiresAtUtc <= now)
      {
        _approvedFiles.TryRemove(approvedFile.Key, out _);
      }
    }
  }
}
