/*
 * Turns an archive path into a browsing session by serving a cached JSON listing while the file's
 * path, length and modification time still match, and otherwise reading the archive's directory
 * and caching the result. The cache key is a hash of those file facts, so a changed file simply
 * misses, and rejected archives are remembered as markers that later opens rethrow. Observers
 * receive entries in batches, either as the reader produces them or from the stored listing.
 * OpenPartial builds a session from entries already known, without reading the directory.
 */
using System.Text.Json;
using System.Security.Cryptography;
using SytaRio.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.Archives;

/// <summary>
/// Opens a cheap listing, persists it under the archive's identity, and hands
/// later navigation a compact session. Every extracted value is discardable.
/// </summary>
public sealed class ArchiveBrowserService(
    string userDataPath, ThumbnailService thumbnails, IMediaFileResolver resolver,
    IMediaStreamService streams, ILogger<ArchiveBrowserService> logger)
{
    private const int ListingFormatVersion = 2;
    private readonly ArchiveBrowserCache _cache = new(userDataPath, logger);

    public Task<ArchiveBrowserSession> OpenAsync(
        string path, CancellationToken ct = default,
        Action<IReadOnlyList<ArchiveMediaEntry>>? onEntries = null)
    {
        // The whole open runs on the thread pool, because file stats, SQLite access and
        // deserialization are all synchronous work.
        return Task.Run(async () =>
        {
            var file = new FileInfo(path);
            var length = file.Length;
            var modified = file.LastWriteTimeUtc.Ticks;
            // File facts are captured once here and reused to validate both a cached listing and a
            // fresh read.
            var version = GetVersion(file.FullName, length, modified);
            ct.ThrowIfCancellationRequested();
            // A cached rejection marker throws from here, so a known bad archive fails without
            // being read again.
            var payload = _cache.ReadListing(version);
            ArchiveMediaListing? listing = null;
            if (payload is not null)
                try { listing = JsonSerializer.Deserialize<ArchiveMediaListing>(payload); }
                catch (JsonException ex)
                {
                    logger.LogDebug(ex, "Discarding an invalid cached archive listing.");
                }
            ct.ThrowIfCancellationRequested();
            // The stored facts are rechecked even though they feed the key, rejecting a listing
            // that deserialized but describes another file or has no entries.
            if (listing is null || listing.ArchiveLength != length
                || listing.ModifiedUtcTicks != modified || listing.ArchivePath != file.FullName
                || listing.Entries is null)
            {
                // Holds the exception the caller's observer threw, so that failure is rethrown
                // without being cached as the archive's own rejection.
                ArchiveNotSupportedException? observerFailure = null;
                try
                {
                    listing = await ArchiveMediaReader.ListAsync(file.FullName, ct,
                        onEntries is null ? null : entries =>
                        {
                            try { onEntries(entries); }
                            catch (ArchiveNotSupportedException ex) { observerFailure = ex; throw; }
                        }).ConfigureAwait(false);
                }
                catch (ArchiveNotSupportedException ex) when (ex.IsInvalidArchive
                    && !ReferenceEquals(ex, observerFailure))
                {
                    // A refresh may be cancelled without discarding a current
                    // archive's previously inspected negative result.
                    ct.ThrowIfCancellationRequested();
                    // Only failures from reading the archive itself reach here; the marker
                    // replaces anything stored for this version.
                    _cache.Reject(version, ex);
                    throw;
                }
                // The listing must report the length and time captured before reading; otherwise a
                // write during enumeration could mix entries from two file states.
                if (listing.ArchiveLength != length || listing.ModifiedUtcTicks != modified)
                    throw new IOException("The archive changed while its directory was being read.");
                // Also compares against the file as it is now, catching a change made after the
                // reader finished.
                EnsureCurrent(listing);
                ct.ThrowIfCancellationRequested();
                // Caching completes before the session is returned; an oversized listing is
                // skipped rather than failing the open.
                await CacheListingAsync(version, listing, ct).ConfigureAwait(false);
            }
            else
            {
                EnsureCurrent(listing);
                if (onEntries is not null)
                    // Chunked observer invocations let the UI remain
                    // responsive and cancellable while projecting a
                    // large, cached listing.
                    foreach (var chunk in listing.Entries.Chunk(128))
                    {
                        ct.ThrowIfCancellationRequested();
                        onEntries(chunk);
                    }
            }

            return new ArchiveBrowserSession(listing, version, _cache, thumbnails,
                resolver, streams, logger);
        }, ct);
    }

    /// <summary>
    /// Creates a reader-backed session from the listing items already shown by
    /// the normal file-opening path. It deliberately avoids a second,
    /// potentially unbounded directory traversal before the first item is visible.
    /// </summary>
    public ArchiveBrowserSession OpenPartial(
        string path, long archiveLength, long modifiedUtcTicks,
        IReadOnlyList<ArchiveMediaEntry> entries)
    {
        var full = Path.GetFullPath(path);
        // Any path not ending in .zip is treated as tar, so the flag is true for .tar, .tgz or
        // extensionless names alike.
        var isTar = !full.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            || full.EndsWith(".tar", StringComparison.OrdinalIgnoreCase);
        // Built from the caller's length and ticks rather than a fresh stat, so it equals
        // OpenAsync's key only when those values match the file.
        var version = GetVersion(full, archiveLength, modifiedUtcTicks);
        return new ArchiveBrowserSession(
            new(full, archiveLength, modifiedUtcTicks, isTar, entries.ToArray()),
            version, _cache, thumbnails, resolver, streams, logger);
    }

    /// <summary>
    /// Hex SHA-256 over the format version, full path, length and ticks separated by NUL
    /// characters, formatted invariantly so culture cannot change the key; raising
    /// ListingFormatVersion leaves every older key unreachable, to be evicted in time.
    /// </summary>
    private static string GetVersion(string fullPath, long length, long modified) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            FormattableString.Invariant($"{ListingFormatVersion}\0{fullPath}\0{length}\0{modified}"))));

    private async Task CacheListingAsync(
        string version, ArchiveMediaListing listing, CancellationToken ct)
    {
        // Serializing into a bounded buffer stops once the JSON would pass the per-artifact limit,
        // instead of building the whole oversized payload first.
        using var output = new BoundedListingStream();
        try { await JsonSerializer.SerializeAsync(output, listing, cancellationToken: ct).ConfigureAwait(false); }
        catch (ListingSizeExceededException) { return; }
        // A cancellation after serializing skips the write and propagates out of the open.
        ct.ThrowIfCancellationRequested();
        _cache.Write(version, ArchiveBrowserCache.ListingOrdinal, output.ToArray());
    }

    private sealed class ListingSizeExceededException() : Exception;

    private sealed class BoundedListingStream : MemoryStream
    {
        public override ValueTask WriteAsync(
            ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            // With 33554000 bytes already buffered, only 432 remain under the limit, so a
            // 1000-byte chunk throws here.
            if (buffer.Length > ArchiveBrowserCache.MaxArtifactBytes - Length)
                throw new ListingSizeExceededException();
            return base.WriteAsync(buffer, ct);
        }
    }

    /// <summary>
    /// A cached listing may preserve decompression metadata. If the archive
    /// changed, stop rather than presenting old sensitivity or clean/extract
    /// contracts for different file bytes.
    /// </summary>
    internal static void EnsureCurrent(ArchiveMediaListing listing)
    {
        var file = new FileInfo(listing.ArchivePath);
        // A deleted file counts as changed too, so a listing for a missing archive is never
        // presented.
        if (!file.Exists || file.Length != listing.ArchiveLength
            || file.LastWriteTimeUtc.Ticks != listing.ModifiedUtcTicks)
            throw new IOException("The archive has changed. Open it again to refresh its contents.");
    }
}
