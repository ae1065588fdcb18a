/*
 * Provides one browsing session over an opened archive listing, covering thumbnail loading,
 * extraction of single entries into private temporary folders, and video playback. Every public
 * entry point first checks the caller's entry against the session's own copy of the listing.
 * Thumbnail batches and file extraction share one semaphore, so within a session they never
 * overlap. Extraction goes through ArchiveMediaReader into a directory owned by an
 * ArchiveFileLease. Damage-like failures are passed to the cache's Reject under the session
 * version and rethrown as ArchiveNotSupportedException. Videos either stream straight from the
 * archive or fall back to an extracted copy, and the returned ArchiveVideoLease undoes both on
 * disposal.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Core.Video;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.Archives;

public sealed class ArchiveBrowserSession
{
    /// <summary>
    /// 256 MiB cap used both as the extraction budget for thumbnails and as the largest video that
    /// is extracted for a first-frame thumbnail.
    /// </summary>
    private const long MaxThumbnailSource = 256 * 1024 * 1024;

    private readonly string _version;
    private readonly ArchiveBrowserCache _cache;
    private readonly ThumbnailService _thumbnails;
    private readonly IMediaFileResolver _resolver;
    private readonly IMediaStreamService _streams;
    private readonly ILogger _logger;
    /// <summary>
    /// Keyed by Ordinal; ToDictionary throws if the listing holds two entries with the same
    /// ordinal, so such a listing cannot open a session.
    /// </summary>
    private readonly Dictionary<int, ArchiveMediaEntry> _entries;
    /// <summary>
    /// Single permit, held for a whole thumbnail batch or a whole file extraction.
    /// </summary>
    private readonly SemaphoreSlim _reader = new(1, 1);

    internal ArchiveBrowserSession(
        ArchiveMediaListing listing,
        string version,
        ArchiveBrowserCache cache,
        ThumbnailService thumbnails,
        IMediaFileResolver resolver,
        IMediaStreamService streams,
        ILogger logger)
    {
        Listing = listing;
        _version = version;
        _cache = cache;
        _thumbnails = thumbnails;
        _resolver = resolver;
        _streams = streams;
        _logger = logger;
        _entries = listing.Entries.ToDictionary(e => e.Ordinal);
    }

    public ArchiveMediaListing Listing { get; }

    /// <summary>
    /// Callbacks run while the semaphore is held, so onReady must not wait on another extraction
    /// from this session or it will block.
    /// </summary>
    public Task LoadThumbnailsAsync(
        IReadOnlyCollection<ArchiveMediaEntry> entries,
        Func<ArchiveMediaEntry, byte[], Task> onReady,
        CancellationToken ct = default) => Task.Run(async () =>
    {
        await _reader.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ArchiveBrowserService.EnsureCurrent(Listing);
            var missing = new List<int>();
            // DistinctBy keeps the first request per ordinal, and Resolve throws on any foreign
            // entry, which aborts the whole batch rather than skipping that entry.
            foreach (var requested in entries.DistinctBy(e => e.Ordinal))
            {
                ct.ThrowIfCancellationRequested();
                var entry = Resolve(requested);
                // Cache hits are reported at once and never extracted, so callers can get some
                // thumbnails before the batch extraction starts.
                if (_cache.Read(_version, entry.Ordinal) is { } cached)
                {
                    await onReady(entry, cached).ConfigureAwait(false);
                    continue;
                }
                // Harvesting the first frame of a video can decompress
                // arbitrarily much data through FFmpeg.
                if (MediaFileSupport.IsVideoExtension(Path.GetExtension(entry.Path)) &&
                    entry.Size is not <= MaxThumbnailSource)
                {
                    // The pattern "is not <= MaxThumbnailSource" also matches a null Size, so a
                    // 300 MiB video and a video of unknown size are both skipped.
                    continue;
                }
                missing.Add(entry.Ordinal);
            }
            // Returning here avoids creating a temporary directory when every request was cached
            // or skipped.
            if (missing.Count == 0)
            {
                return;
            }

            // Disposed when this lambda ends, which deletes every extracted source once all
            // entries have been rendered.
            using var lease = ArchiveFileLease.Create();
            await ExtractAsync(missing, lease.DirectoryPath, async (entry, path, token) =>
            {
                byte[] thumbnail;
                // A render failure only logs and skips that entry so the rest of the batch
                // continues; cancellation and out-of-memory still propagate.
                try
                {
                    thumbnail = await _thumbnails.RenderArchiveThumbnailAsync(path, token)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException &&
                    ex is not OutOfMemoryException)
                {
                    _logger.LogDebug(ex, "Could not render thumbnail for archive entry {Ordinal}.", entry.Ordinal);
                    return;
                }
                // Checked after rendering so that a cancelled batch neither caches nor reports a
                // late thumbnail.
                token.ThrowIfCancellationRequested();
                // Cached before onReady, so any thumbnail a caller has seen can be read back from
                // the cache.
                _cache.Write(_version, entry.Ordinal, thumbnail);
                await onReady(entry, thumbnail).ConfigureAwait(false);
            }, ct, AvailableSpaceLimit(MaxThumbnailSource)).ConfigureAwait(false);
        }
        finally
        {
            _reader.Release();
        }
    }, ct);

    public Task<ArchiveFileLease> OpenFileAsync(ArchiveMediaEntry requested, CancellationToken ct = default)
        => Task.Run(async () =>
        {
            // Resolved before waiting on the semaphore, so a foreign entry fails without blocking
            // behind another extraction.
            var entry = Resolve(requested);
            await _reader.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                ArchiveBrowserService.EnsureCurrent(Listing);
                var limit = AvailableSpaceLimit(long.MaxValue);
                // A null Size compares false here, so entries of unknown size go ahead and rely on
                // the limit passed to the reader.
                if (entry.Size > limit)
                {
                    throw new IOException("There is insufficient temporary disk space to extract the entry.");
                }

                var lease = ArchiveFileLease.Create();
                try
                {
                    // The consumer moves the extracted file under the lease, so it survives as the
                    // lease's single kept file.
                    await ExtractAsync(new[] { entry.Ordinal }, lease.DirectoryPath, (_, source, token) =>
                    {
                        token.ThrowIfCancellationRequested();
                        lease.KeepFile(source);
                        return Task.CompletedTask;
                    }, ct, limit).ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                    ArchiveBrowserService.EnsureCurrent(Listing);
                    // If the consumer never ran, KeepFile was never called, so no file exists at
                    // the lease path and extraction counts as failed.
                    if (!File.Exists(lease.Path))
                    {
                        throw new InvalidDataException("The selected archive entry could not be extracted.");
                    }
                    return lease;
                }
                catch
                {
                    // The caller never receives this lease, so it is disposed here to delete its
                    // directory.
                    lease.Dispose();
                    throw;
                }
            }
            finally
            {
                _reader.Release();
            }
        }, ct);

    public async Task<ArchiveVideoLease> OpenVideoAsync(
        ArchiveMediaEntry requested,
        CancellationToken ct = default)
    {
        var entry = Resolve(requested);
        // Rejected by extension before any archive access or registration takes place.
        if (!MediaFileSupport.IsVideoExtension(Path.GetExtension(entry.Path)))
        {
            throw new InvalidDataException("The selected archive entry is not a supported video.");
        }
        ct.ThrowIfCancellationRequested();
        ArchiveFileLease? file = null;
        ResolvedMediaFile? resolved = null;
        try
        {
            long? offset;
            try
            {
                // Only damage-like failures are routed through RejectArchive; other errors surface
                // unchanged.
                offset = await ArchiveMediaReader.GetDataOffsetAsync(Listing, entry, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (IsArchiveFailure(ex))
            {
                throw RejectArchive(ex);
            }
            if (offset is { } value && entry.Size is { } length)
            {
                // Entries with a known data offset and length stream straight
                // from the archive; all others fall back to a temporary
                // extraction below.
                resolved = await Task.Run(() => _resolver.RegisterArchiveVideo(
                    Listing.ArchivePath, entry.Path, value, length, Listing.ArchiveLength,
                    Listing.ModifiedUtcTicks), ct).ConfigureAwait(false);
            }
            else
            {
                // Fallback path; OpenFileAsync takes the semaphore itself, and the extracted file
                // is kept for the lifetime of the returned lease.
                file = await OpenFileAsync(entry, ct).ConfigureAwait(false);
                resolved = _resolver.RegisterTemporaryVideoFile(file.Path);
            }
            var uri = await _streams.GetStreamUriAsync(resolved.PlaybackToken, ct)
                .ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // From here the lease owns the playback token and the file, so the catch below only
            // cleans up when no lease was returned.
            return new ArchiveVideoLease(
                new MediaPlaybackSession(
                    resolved.PlaybackToken,
                    Path.GetFileName(entry.Path),
                    resolved.Extension,
                    resolved.MimeType,
                    uri,
                    VideoPlaybackSupport.GetCompatibilityWarning(resolved.Extension)),
                file,
                _resolver,
                this,
                entry);
        }
        catch
        {
            // Undoes the registration and extraction on any failure, including cancellation after
            // the video was registered.
            if (resolved is not null)
            {
                _resolver.Revoke(resolved.PlaybackToken);
            }
            file?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Stores a poster only when no thumbnail is cached yet; a null or empty capture result is
    /// dropped. It does not take the semaphore.
    /// </summary>
    internal async Task CachePosterAsync(
        ArchiveMediaEntry entry,
        Func<CancellationToken, Task<byte[]>> capture,
        CancellationToken ct)
    {
        if (await Task.Run(() => _cache.Read(_version, entry.Ordinal) is not null, ct))
        {
            return;
        }
        ct.ThrowIfCancellationRequested();
        var poster = await capture(ct);
        if (poster is { Length: > 0 })
        {
            await Task.Run(() => _cache.Write(_version, entry.Ordinal, poster), ct)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Requires record equality as well as a matching ordinal, so an entry with ordinal 3 but a
    /// different Path, Size or DataOffset from another listing is rejected.
    /// </summary>
    private ArchiveMediaEntry Resolve(ArchiveMediaEntry entry) =>
        _entries.TryGetValue(entry.Ordinal, out var current) && current == entry
            ? current
            : throw new ArgumentException("The entry does not belong to the open archive.", nameof(entry));

    /// <summary>
    /// Records any exception thrown by the consumer so that it is rethrown unchanged and is never
    /// treated as archive damage.
    /// </summary>
    private async Task ExtractAsync(
        IReadOnlyCollection<int> ordinals,
        string directory,
        Func<ArchiveMediaEntry, string, CancellationToken, Task> consume,
        CancellationToken ct,
        long limit)
    {
        Exception? consumerFailure = null;
        try
        {
            await ArchiveMediaReader.ExtractAsync(
                Listing, ordinals, directory,
                async (entry, path, token) =>
                {
                    try
                    {
                        await consume(entry, path, token).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        consumerFailure = ex;
                        throw;
                    }
                },
                ct, limit).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ReferenceEquals(ex, consumerFailure) &&
            IsArchiveFailure(ex))
        {
            // Cancellation wins over rejection, so a cancelled extraction does not record the
            // archive as damaged.
            ct.ThrowIfCancellationRequested();
            throw RejectArchive(ex);
        }
    }

    private static bool IsArchiveFailure(Exception ex) =>
        ex is ArchiveNotSupportedException { IsInvalidArchive: true } ||
        ArchiveMediaReader.IsDamagedDataException(ex);

    /// <summary>
    /// Reuses an existing ArchiveNotSupportedException, otherwise wraps the error as Damaged, and
    /// reports it to the cache under this session's version.
    /// </summary>
    private ArchiveNotSupportedException RejectArchive(Exception error)
    {
        var exception = error as ArchiveNotSupportedException ??
            new ArchiveNotSupportedException(ArchiveUnsupportedReason.Damaged, error);
        _cache.Reject(_version, exception);
        return exception;
    }

    /// <summary>
    /// Example: 100 MiB free leaves 36 MiB after the 64 MiB reserve, so a 256 MiB limit becomes 36
    /// MiB; with 50 MiB free it throws. An ArgumentException from DriveInfo falls back to the given
    /// limit.
    /// </summary>
    private static long AvailableSpaceLimit(long limit)
    {
        // Temporary extraction is bounded by both the fixed budget and a
        // conservative reserve on the drive holding the temporary folder.
        var root = OperatingSystem.IsWindows()
            ? Path.GetPathRoot(Path.GetTempPath())
            : Path.GetTempPath();
        try
        {
            var available = new DriveInfo(root!).AvailableFreeSpace - 64 * 1024 * 1024;
            if (available <= 0)
            {
                throw new IOException("There is insufficient temporary disk space to extract the entry.");
            }
            return Math.Min(limit, available);
        }
        catch (ArgumentException)
        {
            return limit;
        }
    }
}

/// <summary>
/// Owns one private temporary directory; Path stays unset until KeepFile moves a file into it.
/// </summary>
public sealed class ArchiveFileLease : IDisposable
{
    public string Path { get; private set; } = string.Empty;

    private ArchiveFileLease(string directory) => DirectoryPath = directory;

    internal string DirectoryPath { get; }

    internal static ArchiveFileLease Create()
    {
        var directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
            TempLitterSweeper.NameFor("SytaRio-archive-view-", string.Empty));
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory);
        }
        else
        {
            // On Unix the directory is created readable, writable and searchable by its owner
            // only.
            Directory.CreateDirectory(directory, UnixFileMode.UserRead |
                UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        return new ArchiveFileLease(directory);
    }

    internal void KeepFile(string source)
    {
        // Preserve the archive-provided extension for format detection while
        // isolating the long-lived file and all sibling write targets in a
        // private directory.
        Path = System.IO.Path.Combine(DirectoryPath, "media" + System.IO.Path.GetExtension(source));
        File.Move(source, Path);
    }

    public void Dispose()
    {
        // Recursive delete removes the kept file and any sibling outputs; IO and permission errors
        // are swallowed, so disposal never throws for those.
        try { Directory.Delete(DirectoryPath, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Path is null when the video streams straight from the archive, because no file was extracted.
/// </summary>
public sealed class ArchiveVideoLease : IDisposable
{
    private readonly ArchiveFileLease? _file;
    private readonly IMediaFileResolver _resolver;
    private readonly ArchiveBrowserSession _browser;
    private readonly ArchiveMediaEntry _entry;
    /// <summary>
    /// 0 while live, 1 once disposed; Interlocked.Exchange lets only the first Dispose call revoke
    /// the token and delete the file.
    /// </summary>
    private int _disposed;

    internal ArchiveVideoLease(
        MediaPlaybackSession session,
        ArchiveFileLease? file,
        IMediaFileResolver resolver,
        ArchiveBrowserSession browser,
        ArchiveMediaEntry entry)
    {
        Session = session;
        _file = file;
        _resolver = resolver;
        _browser = browser;
        _entry = entry;
    }

    public MediaPlaybackSession Session { get; }

    public string? LocalPath => _file?.Path;

    /// <summary>
    /// After disposal, poster requests complete at once without invoking capture.
    /// </summary>
    public Task CachePosterAsync(
        Func<CancellationToken, Task<byte[]>> capture,
        CancellationToken ct = default) => Volatile.Read(ref _disposed) == 0
        ? _browser.CachePosterAsync(_entry, capture, ct)
        : Task.CompletedTask;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _resolver.Revoke(Session.PlaybackToken);
        _file?.Dispose();
    }
}
