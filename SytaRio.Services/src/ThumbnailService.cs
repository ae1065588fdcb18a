/*
 * Produces, finds and checks small WebP thumbnails for catalog media files, and records them in
 * the catalog's SQLite files table. A thumbnail id comes from an in-memory map, then from the
 * file's database row, and finally from a hash of the normalized path. CatalogStoragePathResolver
 * turns that id into the file's folder layout. Lookups walk the candidate locations and reject
 * artifacts whose source has changed. Generation takes a catalog folder lock, then one of 64
 * striped per-path gates, renders bytes by media type, writes them through a temp file, removes
 * older copies and caches the bytes in memory. Database bookkeeping and folder rebalancing run
 * afterwards as background work, which WaitForPendingWritesAsync lets callers await.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using SytaRio.Services.Astro;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Data.Connection;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.Imaging.Formats.Webp;
using SytaRio.Services.Imaging.Processing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class ThumbnailService : IThumbnailService
{
    /// <summary>
    /// Holds one generation gate until disposed, so callers can release it with a using block.
    /// </summary>
    private sealed class GenerationLease : IDisposable
    {
        private SemaphoreSlim? held;

        public GenerationLease(SemaphoreSlim gate)
        {
            held = gate;
        }

        public void Dispose()
        {
            // Interlocked.Exchange clears the field before releasing, so a second Dispose finds
            // null and cannot release the semaphore twice.
            Interlocked.Exchange(ref held, null)?.Release();
        }
    }

    /// <summary>
    /// Upper bound in pixels for both width and height of a thumbnail. It also serves as the decode
    /// size hint and the RAW preview size.
    /// </summary>
    private const int ThumbnailMaxSize = 320;
    /// <summary>
    /// Used both as the lossy WebP quality and as the JPEG quality passed to the RAW preview
    /// decoder.
    /// </summary>
    private const int ThumbnailQuality = 60;
    private const int SourceFingerprintChunkSize = 4096;
    private const string PreferredThumbnailExtension = ".webp";
    private const string LegacyThumbnailExtension = ".jpg";
    /// <summary>
    /// Striped locks shared by every instance: a path hashes to one of 64 single-slot semaphores,
    /// so different paths may share a gate and wait on each other, but the same path always maps to
    /// the same gate.
    /// </summary>
    private static readonly SemaphoreSlim[] GenerationGates = Enumerable.Range(0, 64).Select(_ => new SemaphoreSlim(1, 1)).ToArray();
    /// <summary>
    /// Built once: a clone of the default configuration with parallelism capped at 4 per image
    /// operation.
    /// </summary>
    private static readonly RasterConfiguration ThumbnailProcessingConfiguration = CreateThumbnailProcessingConfiguration();
    /// <summary>
    /// FrameLimit 1 decodes only the first frame of multi-frame images. SkipMetadata false keeps
    /// metadata at decode time, while the WebP encoder below drops it on output.
    /// </summary>
    private static readonly ImageDecodeOptions ThumbnailDecoderOptions = new()
    {
        RasterConfiguration = ThumbnailProcessingConfiguration,
        DecodeSize = new Size(ThumbnailMaxSize, ThumbnailMaxSize),
        Sampler = KnownResamplers.Lanczos3,
        SkipMetadata = false,
        FrameLimit = 1
    };

    private readonly IMemoryCacheService _memoryCache;
    /// <summary>
    /// Once the id map holds this many entries, the next insert clears the whole map instead of
    /// evicting single entries.
    /// </summary>
    internal const int MaxCachedThumbnailIds = 20_000;
    private readonly IThumbnailCache? _thumbnailCache;
    private readonly IVideoThumbnailService _videoThumbnailService;
    private readonly ILogger<ThumbnailService> _logger;
    private readonly BackgroundWrites _backgroundWrites = new();
    /// <summary>
    /// Maps "normalizedRoot\nnormalizedPath" to a thumbnail id. Keys are already lowercased by
    /// NormalizePath, and the comparer is case-insensitive as well.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _thumbnailIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One single-slot semaphore per normalized catalog root, so at most one background rebalance
    /// runs per root at a time.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _thumbnailRebalanceGates = new(StringComparer.OrdinalIgnoreCase);

    public ThumbnailService(IMemoryCacheService memoryCache, IVideoThumbnailService videoThumbnailService, ILogger<ThumbnailService> logger)
    {
        _memoryCache = memoryCache;
        _thumbnailCache = null;
        _ = _thumbnailCache;
        _videoThumbnailService = videoThumbnailService;
        _logger = logger;
    }

    /// <summary>
    /// Only makes sure the thumbs directory exists under the given root. The root itself is not
    /// stored; every other method derives it again from the file path.
    /// </summary>
    public void SetCatalogRoot(string catalogRoot)
    {
        _ = CatalogStoragePathResolver.ResolveThumbsDirectory(catalogRoot, createIfMissing: true);
    }

    /// <summary>
    /// Returns a path even when no thumbnail exists yet; in that case it is the preferred WebP
    /// location, so callers must not assume the file is present.
    /// </summary>
    public string GetThumbnailPath(string filePath, string catalogRoot)
    {
        var thumbnailGuid = GetOrCreateThumbnailGuid(filePath, catalogRoot);
        return GetThumbnailPathByGuid(thumbnailGuid, catalogRoot);
    }

    /// <summary>
    /// An existing artifact in any known layout wins; otherwise the path where a new WebP would be
    /// written is returned.
    /// </summary>
    public string GetThumbnailPathByGuid(string thumbnailGuid, string catalogRoot)
    {
        return TryGetExistingThumbnailPathByGuid(thumbnailGuid, catalogRoot)
            ?? GetPreferredThumbnailPathByGuid(thumbnailGuid, catalogRoot);
    }

    public string GetPreferredThumbnailPathByGuid(string thumbnailGuid, string catalogRoot)
    {
        return CatalogStoragePathResolver.ResolveAdaptiveThumbnailPath(catalogRoot, thumbnailGuid, PreferredThumbnailExtension);
    }

    /// <summary>
    /// Candidates are checked in the iterator's order and the loop stops at the first file that
    /// exists, so a WebP in the adaptive layout is found before a JPEG or an older layout.
    /// </summary>
    public string? TryGetExistingThumbnailPathByGuid(string thumbnailGuid, string catalogRoot)
    {
        foreach (var candidatePath in EnumerateThumbnailPathCandidates(thumbnailGuid, catalogRoot))
        {
            if (File.Exists(candidatePath))
            {
                return candidatePath;
            }
        }

        return null;
    }

    /// <summary>
    /// Resolves the id in three tiers: the in-memory map, then the database row's thumbnail_guid,
    /// then a SHA-256 of the normalized path. The hashed id is only remembered in memory here; it
    /// reaches the database later through UpdateThumbnailRecordAsync or the duplicate refresh.
    /// </summary>
    public string GetOrCreateThumbnailGuid(string filePath, string catalogRoot)
    {
        var normalizedPath = NormalizePath(filePath);
        var normalizedRoot = NormalizePath(catalogRoot);
        // The newline separator keeps root and path apart in the key.
        // RefreshThumbnailAsync(DuplicateImageFile) builds the same format, so its entries are
        // found here.
        var dictionaryKey = normalizedRoot + "\n" + normalizedPath;

        if (_thumbnailIds.TryGetValue(dictionaryKey, out var cachedGuid))
        {
            return cachedGuid;
        }

        // A missing database, a missing row or a query error all give null here, because
        // TryGetThumbnailRecord swallows exceptions.
        var storedGuid = TryGetThumbnailRecord(filePath, catalogRoot)?.ThumbnailGuid;
        if (!string.IsNullOrWhiteSpace(storedGuid))
        {
            RememberThumbnailId(dictionaryKey, storedGuid);
            return storedGuid;
        }

        // Because the path is lowercased first, two paths that differ only in letter case produce
        // the same id.
        var deterministicGuid = CreateDeterministicThumbnailGuid(normalizedPath);
        RememberThumbnailId(dictionaryKey, deterministicGuid);
        return deterministicGuid;
    }

    internal int CachedThumbnailIdCount => _thumbnailIds.Count;

    /// <summary>
    /// The first argument is the combined root-and-path key built by the callers.
    /// </summary>
    private void RememberThumbnailId(string normalizedPath, string thumbnailGuid)
    {
        // Example: with 20,000 entries already stored, the next call empties the map and then adds
        // its own entry, leaving a count of 1.
        if (_thumbnailIds.Count >= MaxCachedThumbnailIds)
        {
            _logger.LogDebug("[THUMB] Thumbnail id cache reached {Count} entries; starting over.", MaxCachedThumbnailIds);
            _thumbnailIds.Clear();
        }

        _thumbnailIds[normalizedPath] = thumbnailGuid;
    }

    /// <summary>
    /// Any exception while resolving the root, id or path yields false rather than propagating.
    /// </summary>
    public bool ThumbnailExists(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        try
        {
            var catalogRoot = GetCatalogRoot(filePath);
            var thumbnailGuid = GetOrCreateThumbnailGuid(filePath, catalogRoot);
            var thumbnailPath = TryGetExistingThumbnailPathByGuid(thumbnailGuid, catalogRoot);
            return !string.IsNullOrWhiteSpace(thumbnailPath) && File.Exists(thumbnailPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Fast path first: a valid, non-stale artifact on disk is returned without taking any lock.
    /// Otherwise the thumbnail is generated and only its path is returned.
    /// </summary>
    public async Task<string?> GenerateThumbnailIfNeeded(string filePath, CancellationToken ct = default)
    {
        var cachedPath = TryGetCached(filePath);
        if (!string.IsNullOrWhiteSpace(cachedPath))
        {
            return cachedPath;
        }

        var result = await EnsureThumbnailAsync(filePath, ct).ConfigureAwait(false);
        return result?.ThumbnailPath;
    }

    /// <summary>
    /// Returns a path only when an artifact exists and IsThumbnailArtifactStale accepts it. Any
    /// exception, including a database or file error, becomes null.
    /// </summary>
    public string? TryGetCached(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        try
        {
            var catalogRoot = GetCatalogRoot(filePath);
            var thumbnailGuid = GetOrCreateThumbnailGuid(filePath, catalogRoot);
            var thumbnailPath = TryGetExistingThumbnailPathByGuid(thumbnailGuid, catalogRoot);

            if (string.IsNullOrWhiteSpace(thumbnailPath) || !File.Exists(thumbnailPath))
            {
                return null;
            }

            var record = TryGetThumbnailRecord(filePath, catalogRoot);
            // The record may be null when there is no database or row; the staleness check then
            // falls back to comparing modification times.
            if (IsThumbnailArtifactStale(filePath, thumbnailPath, record))
            {
                return null;
            }

            // Loading happens only after the staleness check passes, so stale bytes are not placed
            // in the memory cache.
            WarmMemoryCache(thumbnailGuid, thumbnailPath);
            return thumbnailPath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Completes synchronously; no generation happens on this path.
    /// </summary>
    public Task<string?> GetThumbnailAsync(string filePath, CancellationToken ct = default)
    {
        return Task.FromResult(TryGetCached(filePath));
    }

    /// <summary>
    /// A missing source gives null before any lock is taken. A cached, non-stale artifact is
    /// returned with its stored or recomputed hash, and only otherwise is a new thumbnail rendered.
    /// </summary>
    public async Task<ThumbnailGenerationResult?> EnsureThumbnailAsync(string filePath, CancellationToken ct = default)
    {
        if (!File.Exists(filePath))
        {
            return null;
        }

        var cached = TryGetCachedArtifact(filePath);
        if (cached is not null)
        {
            return cached;
        }

        return await GenerateThumbnailArtifactAsync(filePath, ct);
    }

    public async Task<ThumbnailGenerationResult?> EnsureThumbnailAsync(string filePath, byte[] fileBytes, CancellationToken ct = default)
    {
        if (!File.Exists(filePath))
        {
            return null;
        }

        var cached = TryGetCachedArtifact(filePath);
        if (cached is not null)
        {
            return cached;
        }

        return await GenerateThumbnailArtifactAsync(filePath, fileBytes, ct);
    }

    /// <summary>
    /// Returns null for sources that RawImageDecoder does not treat as RAW. For RAW files it builds
    /// the thumbnail only from the preview embedded in the file, never from a full LibRaw decode.
    /// </summary>
    public async Task<ThumbnailGenerationResult?> TryEnsureEmbeddedRawThumbnailAsync(string filePath, CancellationToken ct = default)
    {
        if (!File.Exists(filePath))
            return null;

        var cached = TryGetCachedArtifact(filePath);
        if (cached is not null)
            return cached;

        // A cached artifact of any type is returned before this check, so a non-RAW file can still
        // get a result when its thumbnail already exists.
        if (!RawImageDecoder.IsRawFile(filePath))
            return null;

        return await CreateAndStoreThumbnailArtifactFromPreviewAsync(filePath, ct);
    }

    /// <summary>
    /// The buffer is not read; the embedded preview always comes from the file at filePath.
    /// </summary>
    public async Task<ThumbnailGenerationResult?> TryEnsureEmbeddedRawThumbnailAsync(string filePath, byte[] fileBytes, CancellationToken ct = default)
        => await TryEnsureEmbeddedRawThumbnailAsync(filePath, ct);

    /// <summary>
    /// Always regenerates, with no staleness check. When the existing artifact is a .jpg, that file
    /// is converted to WebP; otherwise the thumbnail is rendered again from the original.
    /// </summary>
    public async Task<ThumbnailGenerationResult?> RefreshThumbnailAsync(string filePath, CancellationToken ct = default)
    {
        if (!File.Exists(filePath))
        {
            return null;
        }

        var catalogRoot = GetCatalogRoot(filePath);
        var thumbnailGuid = GetOrCreateThumbnailGuid(filePath, catalogRoot);
        var legacyPath = TryGetExistingThumbnailPathByGuid(thumbnailGuid, catalogRoot);

        ThumbnailGenerationResult? generated;
        if (!string.IsNullOrWhiteSpace(legacyPath) && string.Equals(Path.GetExtension(legacyPath), LegacyThumbnailExtension, StringComparison.OrdinalIgnoreCase))
        {
            generated = await GenerateThumbnailFromLegacyAsync(filePath, catalogRoot, thumbnailGuid, legacyPath, ct);
        }
        else
        {
            generated = await GenerateThumbnailArtifactAsync(filePath, ct);
        }

        return generated;
    }

    /// <summary>
    /// Rewrites one duplicate-search file's thumbnail and its database row. It proceeds only when
    /// the caller's recorded size, modification time and optional creation time still match the
    /// file on disk before decoding, after decoding and inside the write transaction. Returns null
    /// when any check fails.
    /// </summary>
    public async Task<ThumbnailGenerationResult?> RefreshThumbnailAsync(
        DuplicateImageFile file,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(file);

        var catalogFolderPath = file.CatalogFolderPath;
        var absoluteDirectoryPath = Path.GetDirectoryName(Path.GetFullPath(file.FullPath));
        // Locks both the catalog folder and the source's own folder for the whole refresh, before
        // any validation reads the disk.
        await using var catalogWork = await CatalogWorkAccess.AcquireFoldersAsync(
            [catalogFolderPath, absoluteDirectoryPath],
            ct).ConfigureAwait(false);

        // An empty catalog id or a missing database file means there is no row to update.
        if (file.CatalogId == Guid.Empty ||
            !File.Exists(file.CatalogDatabasePath))
        {
            return null;
        }

        var root = Path.GetFullPath(file.CatalogFolderPath);
        var sourcePath = Path.GetFullPath(file.FullPath);
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        // Rebuilding the path from the catalog root and the stored relative path must give exactly
        // the caller's full path. Example: root /lib and relative a/b.jpg must equal /lib/a/b.jpg.
        // Case is ignored only on Windows.
        var canonicalSourcePath = Path.GetFullPath(Path.Combine(root, file.RelativePath));
        if (!string.Equals(canonicalSourcePath, sourcePath, comparison))
        {
            return null;
        }

        var relativePath = Path.GetRelativePath(root, sourcePath);
        // Rejects sources outside the root. Example: a full path of /other/x.jpg under root /lib
        // gives a relative path of "../other/x.jpg", which starts with ".." plus the separator.
        if (Path.IsPathRooted(relativePath) ||
            relativePath == ".." ||
            relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            return null;
        }

        // A null CreatedUtc skips the creation-time comparison; size and last write time are
        // always compared.
        bool MatchesSourceSnapshot()
        {
            var info = new FileInfo(sourcePath);
            return info.Exists &&
                info.Length == file.Size &&
                info.LastWriteTimeUtc == file.ModifiedUtc &&
                (file.CreatedUtc is not DateTime createdUtc || info.CreationTimeUtc == createdUtc);
        }

        try
        {
            // The stream stays open until the method returns and is opened with FileShare.Read,
            // which asks that other openers not write to the source while the snapshot checks and
            // decoding run.
            using var sourceLock = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!MatchesSourceSnapshot())
            {
                return null;
            }

            (byte[] ThumbnailBytes, byte[]? PreviewBytes) payload;
            // The gate is released at the end of this block, before the database write below
            // enters it again. The same gate is therefore never held twice at once by this method.
            using (await EnterGenerationAsync(sourcePath, ct).ConfigureAwait(false))
            {
                // Drops any remembered embedded preview for this path, so the RAW branch reads the
                // file again instead of reusing earlier bytes.
                RawEmbeddedThumbnail.Forget(sourcePath);
                payload = await CreateThumbnailPayloadFromOriginalAsync(sourcePath, ct).ConfigureAwait(false);
            }

            ct.ThrowIfCancellationRequested();
            // A second snapshot check after decoding catches changes made while the payload was
            // being rendered.
            if (!MatchesSourceSnapshot())
            {
                return null;
            }

            // The delegate runs through SqliteWriteCoordinator for this database path; everything
            // from the row lookup to the commit happens inside it.
            var result = await SqliteWriteCoordinator.RunSerializedAsync<ThumbnailGenerationResult?>(
                file.CatalogDatabasePath,
                async writeCt =>
                {
                    // The per-path gate is taken again around the file write and row update, so
                    // this overlaps no other generation of the same path.
                    using var _ = await EnterGenerationAsync(sourcePath, writeCt).ConfigureAwait(false);
                    await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
                    {
                        DataSource = file.CatalogDatabasePath,
                        Mode = SqliteOpenMode.ReadWrite
                    }.ToString());
                    await connection.OpenAsync(writeCt).ConfigureAwait(false);
                    await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, writeCt).ConfigureAwait(false);

                    using var transaction = connection.BeginTransaction();
                    // Matches file_id without regard to case and relative_path by exact bytes.
                    // Exactly one row must match, otherwise nothing is written.
                    var guidRows = await connection.QueryAsync<string>(new CommandDefinition(
                        "SELECT thumbnail_guid FROM files WHERE file_id=@Id COLLATE NOCASE AND relative_path=@Path COLLATE BINARY",
                        new { Id = file.FileId.ToString(), Path = file.RelativePath },
                        transaction,
                        cancellationToken: writeCt)).ConfigureAwait(false);
                    var matches = guidRows.ToList();
                    // The snapshot is checked a third time inside the transaction, just before the
                    // thumbnail file is written.
                    if (matches.Count != 1 || !MatchesSourceSnapshot())
                    {
                        return null;
                    }

                    // An empty stored id is replaced by the same path-hash id that
                    // GetOrCreateThumbnailGuid would compute for this source.
                    var thumbnailGuid = string.IsNullOrWhiteSpace(matches[0])
                        ? CreateDeterministicThumbnailGuid(NormalizePath(sourcePath))
                        : matches[0];
                    var preferredPath = GetPreferredThumbnailPathByGuid(thumbnailGuid, root);
                    // The thumbnail file is written before the row is updated and committed, and
                    // it stays on disk if the update below changes no row.
                    var modified = await WriteThumbnailBytesAsync(preferredPath, payload.ThumbnailBytes, writeCt).ConfigureAwait(false);
                    var thumbnailHash = ComputeHash(payload.ThumbnailBytes);
                    // Runs with CancellationToken.None, so once the file has been written a
                    // cancellation cannot stop this single row update.
                    var changed = await connection.ExecuteAsync(new CommandDefinition(
                        @"UPDATE files SET thumbnail_guid=@Guid, thumbnail_hash=@Hash, thumbnail_modified=@Modified
WHERE file_id=@Id COLLATE NOCASE AND relative_path=@Path COLLATE BINARY",
                        new
                        {
                            Guid = thumbnailGuid,
                            Hash = thumbnailHash,
                            Modified = modified.ToString("O"),
                            Id = file.FileId.ToString(),
                            Path = file.RelativePath
                        },
                        transaction,
                        cancellationToken: CancellationToken.None)).ConfigureAwait(false);
                    // A count other than 1 returns null. The transaction is then disposed without
                    // a commit.
                    if (changed != 1)
                    {
                        return null;
                    }

                    // Cleanup, rebalancing and cache updates happen only after the commit, so they
                    // reflect a row that was actually saved.
                    transaction.Commit();
                    DeleteLegacyThumbnailIfNeeded(thumbnailGuid, root, preferredPath);
                    ScheduleAdaptiveThumbnailRebalance(root, preferredPath);
                    // Uses the same key format as GetOrCreateThumbnailGuid, so later lookups of
                    // this source get the id that was just written.
                    RememberThumbnailId(NormalizePath(root) + "\n" + NormalizePath(sourcePath), thumbnailGuid);
                    _memoryCache.Set(thumbnailGuid, payload.ThumbnailBytes);
                    return new ThumbnailGenerationResult
                    {
                        ThumbnailGuid = thumbnailGuid,
                        ThumbnailPath = preferredPath,
                        ThumbnailHash = thumbnailHash,
                        ThumbnailModifiedUtc = modified,
                        PreviewBytes = payload.PreviewBytes
                    };
                },
                ct).ConfigureAwait(false);
            // A cancellation that arrives during the serialized write is still raised, even though
            // the row may already have been committed.
            ct.ThrowIfCancellationRequested();
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on to the caller rather than logged and turned into null.
            throw;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Every other exception except OutOfMemoryException is logged and reported as null;
            // out-of-memory errors are not caught by this filter.
            _logger.LogWarning(ex, "[THUMB] Duplicate search could not refresh thumbnail for {FilePath}", sourcePath);
            return null;
        }
    }

    /// <summary>
    /// Builds a full result from an existing, non-stale artifact and returns null for anything
    /// else, including any exception.
    /// </summary>
    private ThumbnailGenerationResult? TryGetCachedArtifact(string filePath)
    {
        try
        {
            var catalogRoot = GetCatalogRoot(filePath);
            var record = TryGetThumbnailRecord(filePath, catalogRoot);
            var thumbnailGuid = GetOrCreateThumbnailGuid(filePath, catalogRoot);
            var thumbnailPath = TryGetExistingThumbnailPathByGuid(thumbnailGuid, catalogRoot);

            if (string.IsNullOrWhiteSpace(thumbnailPath) || !File.Exists(thumbnailPath))
            {
                return null;
            }

            if (IsThumbnailArtifactStale(filePath, thumbnailPath, record))
            {
                return null;
            }

            // A stored hash is trusted as-is. Without one, the thumbnail file is read and hashed
            // again.
            var thumbnailHash = string.IsNullOrWhiteSpace(record?.ThumbnailHash)
                ? ComputeFileHash(thumbnailPath)
                : record.ThumbnailHash;
            // A stored timestamp that cannot be parsed, or a missing one, falls back to the
            // artifact file's last write time.
            var thumbnailModified = record?.ThumbnailModified is string thumbnailModifiedRaw
                && DateTime.TryParse(thumbnailModifiedRaw, out var parsedThumbModified)
                    ? parsedThumbModified.ToUniversalTime()
                    : File.GetLastWriteTimeUtc(thumbnailPath);

            return new ThumbnailGenerationResult
            {
                ThumbnailGuid = thumbnailGuid,
                ThumbnailPath = thumbnailPath,
                ThumbnailHash = thumbnailHash,
                SourceFingerprint = record?.SourceFingerprint,
                ThumbnailModifiedUtc = thumbnailModified
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Skips the read when the id is already cached, so repeated lookups do not read the file each
    /// time.
    /// </summary>
    private void WarmMemoryCache(string thumbnailGuid, string thumbnailPath)
    {
        if (_memoryCache.Contains(thumbnailGuid))
        {
            return;
        }

        try
        {
            _memoryCache.Set(thumbnailGuid, File.ReadAllBytes(thumbnailPath));
        }
        catch
        {
            // A cached file may disappear between validation and read; the path result remains usable.
        }
    }

    /// <summary>
    /// Lock order matches every other generation method: catalog folders first, then the per-path
    /// gate. Unlike CreateAndStoreThumbnailArtifactAsync, this method has no catch, so encode and
    /// write errors reach the caller.
    /// </summary>
    private async Task<ThumbnailGenerationResult?> CreateAndStoreThumbnailArtifactFromPreviewAsync(string filePath, CancellationToken ct)
    {
        await using var catalogWork = await AcquireCatalogWorkAsync(filePath, ct).ConfigureAwait(false);
        using var _ = await EnterGenerationAsync(filePath, ct).ConfigureAwait(false);
        if (!File.Exists(filePath))
            return null;

        // Only the JPEG preview the raw file already embeds is used here.
        var previewBytes = await Task.Run(() => RawEmbeddedThumbnail.Get(filePath), ct).ConfigureAwait(false);
        // No embedded preview means null, with nothing written to disk.
        if (previewBytes is null)
            return null;

        var catalogRoot = GetCatalogRoot(filePath);
        var thumbnailGuid = GetOrCreateThumbnailGuid(filePath, catalogRoot);
        var cachedPath = GetPreferredThumbnailPathByGuid(thumbnailGuid, catalogRoot);

        var thumbnailBytes = await EncodeWebpFromImageBytesAsync(previewBytes, ct).ConfigureAwait(false);
        var thumbnailModifiedUtc = await WriteThumbnailBytesAsync(cachedPath, thumbnailBytes, ct).ConfigureAwait(false);
        var thumbnailHash = ComputeHash(thumbnailBytes);
        var sourceFingerprint = ComputeSourceFingerprint(filePath);
        DeleteLegacyThumbnailIfNeeded(thumbnailGuid, catalogRoot, cachedPath);
        ScheduleAdaptiveThumbnailRebalance(catalogRoot, cachedPath);

        _memoryCache.Set(thumbnailGuid, thumbnailBytes);
        // Database bookkeeping is queued as background work with CancellationToken.None, so the
        // caller gets its result without waiting for SQLite. WaitForPendingWritesAsync is the way
        // to wait for it.
        _backgroundWrites.Run(async () =>
        {
            try
            {
                await UpdateThumbnailRecordAsync(
                    filePath,
                    catalogRoot,
                    thumbnailGuid,
                    sourceFingerprint,
                    thumbnailHash,
                    thumbnailModifiedUtc,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // Ignore SQLite-backed bookkeeping failures here too; the
                // thumbnail artifact already exists on disk at this point.
            }
        });

        return new ThumbnailGenerationResult
        {
            ThumbnailGuid = thumbnailGuid,
            ThumbnailPath = cachedPath,
            ThumbnailHash = thumbnailHash,
            SourceFingerprint = sourceFingerprint,
            ThumbnailModifiedUtc = thumbnailModifiedUtc,
            PreviewBytes = previewBytes
        };
    }

    /// <summary>
    /// Converts an existing thumbnail file, for example a legacy JPEG, to WebP without reading the
    /// original source, while the source's fingerprint is still recorded.
    /// </summary>
    private async Task<ThumbnailGenerationResult?> GenerateThumbnailArtifactFromExistingThumbnailAsync(string filePath, string catalogRoot, string thumbnailGuid, string legacyPath, CancellationToken ct)
    {
        await using var catalogWork = await AcquireCatalogWorkAsync(filePath, ct).ConfigureAwait(false);
        using var _ = await EnterGenerationAsync(filePath, ct).ConfigureAwait(false);

        var cachedPath = GetPreferredThumbnailPathByGuid(thumbnailGuid, catalogRoot);
        // The legacy file is read before anything is written. DeleteLegacyThumbnailIfNeeded runs
        // only after the new WebP exists, so there is always at least one artifact on disk.
        var thumbnailBytes = await CreateThumbnailBytesFromExistingThumbnailAsync(legacyPath, ct).ConfigureAwait(false);
        var thumbnailModifiedUtc = await WriteThumbnailBytesAsync(cachedPath, thumbnailBytes, ct).ConfigureAwait(false);
        var thumbnailHash = ComputeHash(thumbnailBytes);
        var sourceFingerprint = ComputeSourceFingerprint(filePath);
        // This removes the legacy file that was just converted, along with any other non-preferred
        // copy of the same id.
        DeleteLegacyThumbnailIfNeeded(thumbnailGuid, catalogRoot, cachedPath);
        ScheduleAdaptiveThumbnailRebalance(catalogRoot, cachedPath);

        _memoryCache.Set(thumbnailGuid, thumbnailBytes);
        _backgroundWrites.Run(async () =>
        {
            try
            {
                await UpdateThumbnailRecordAsync(
                    filePath,
                    catalogRoot,
                    thumbnailGuid,
                    sourceFingerprint,
                    thumbnailHash,
                    thumbnailModifiedUtc,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // The thumbnail artifact itself already exists on disk at this point.
            }
        });

        return new ThumbnailGenerationResult
        {
            ThumbnailGuid = thumbnailGuid,
            ThumbnailPath = cachedPath,
            ThumbnailHash = thumbnailHash,
            SourceFingerprint = sourceFingerprint,
            ThumbnailModifiedUtc = thumbnailModifiedUtc
        };
    }

    /// <summary>
    /// Renders from the original file and stores the artifact; every exception, including
    /// cancellation, is logged and becomes null.
    /// </summary>
    private async Task<ThumbnailGenerationResult?> CreateAndStoreThumbnailArtifactAsync(string filePath, CancellationToken ct)
    {
        await using var catalogWork = await AcquireCatalogWorkAsync(filePath, ct).ConfigureAwait(false);
        using var _ = await EnterGenerationAsync(filePath, ct).ConfigureAwait(false);
        // Checked again after waiting for the locks, because the source may have been removed
        // while this call was queued.
        if (!File.Exists(filePath))
        {
            return null;
        }

        var fileName = Path.GetFileName(filePath);
        var traceLog = new StringBuilder().Append($"Начало работы с файлом: {fileName}");

        var catalogRoot = GetCatalogRoot(filePath);
        var thumbnailGuid = GetOrCreateThumbnailGuid(filePath, catalogRoot);
        var cachedPath = GetPreferredThumbnailPathByGuid(thumbnailGuid, catalogRoot);

        var sw = Stopwatch.StartNew();
        try
        {
            // For RAW sources the preview JPEG is returned alongside the WebP bytes; other media
            // types give null preview bytes.
            var (thumbnailBytes, previewBytes) = await CreateThumbnailPayloadFromOriginalAsync(filePath, ct).ConfigureAwait(false);
            var thumbnailModifiedUtc = await WriteThumbnailBytesAsync(cachedPath, thumbnailBytes, ct).ConfigureAwait(false);
            var thumbnailHash = ComputeHash(thumbnailBytes);
            var sourceFingerprint = ComputeSourceFingerprint(filePath);
            DeleteLegacyThumbnailIfNeeded(thumbnailGuid, catalogRoot, cachedPath);
            ScheduleAdaptiveThumbnailRebalance(catalogRoot, cachedPath);

            _memoryCache.Set(thumbnailGuid, thumbnailBytes);
            // The background update checks again that the file on disk still has this hash before
            // writing the row, so a newer generation that finished first is not overwritten.
            _backgroundWrites.Run(async () =>
            {
                try
                {
                    await UpdateThumbnailRecordAsync(
                        filePath,
                        catalogRoot,
                        thumbnailGuid,
                        sourceFingerprint,
                        thumbnailHash,
                        thumbnailModifiedUtc,
                        CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                    // Ignore SQLite-backed bookkeeping failures in the local-first library path.
                    // The thumbnail artifact itself already exists on disk at this point.
                }
            });

            sw.Stop();
            _logger.LogDebug("[ThumbGen] Generated {Path} in {ElapsedMs}ms, {Size} bytes",
                Path.GetFileName(filePath), sw.ElapsedMilliseconds, thumbnailBytes.Length);
            LogGeneratedThumbnailDetails(filePath, cachedPath, thumbnailBytes.Length, "original");

            traceLog.Append($" | Конец работы с файлом: Успешно");
            traceLog.Clear().Append($"Begin file: {fileName} | End file: Success");
            var succTrace = $"[THUMB-TRACE] {traceLog}";
            _logger.LogInformation(succTrace);

            return new ThumbnailGenerationResult
            {
                ThumbnailGuid = thumbnailGuid,
                ThumbnailPath = cachedPath,
                ThumbnailHash = thumbnailHash,
                SourceFingerprint = sourceFingerprint,
                ThumbnailModifiedUtc = thumbnailModifiedUtc,
                PreviewBytes = previewBytes
            };
        }
        catch (Exception ex)
        {
            // Cancellation is also handled here, so a cancelled generation returns null instead of
            // throwing.
            sw.Stop();
            _logger.LogWarning("[ThumbGen] Failed {Path} after {ElapsedMs}ms: {Error}",
                Path.GetFileName(filePath), sw.ElapsedMilliseconds, ex.Message);

            traceLog.Append($" | Конец работы с файлом: Ошибка: {ex.Message}");
            traceLog.Clear().Append($"Begin file: {fileName} | End file: Error: {ex.Message}");
            var errTrace = $"[THUMB-TRACE] {traceLog}";
            _logger.LogWarning(errTrace);

            return null;
        }
    }

    private async Task<ThumbnailGenerationResult?> GenerateThumbnailArtifactAsync(string filePath, CancellationToken ct)
    {
        return await CreateAndStoreThumbnailArtifactAsync(filePath, ct);
    }

    private async Task<ThumbnailGenerationResult?> GenerateThumbnailArtifactAsync(string filePath, byte[] fileBytes, CancellationToken ct)
    {
        return await CreateAndStoreThumbnailArtifactAsync(filePath, fileBytes, ct);
    }

    /// <summary>
    /// Same flow as the path-only overload, but the payload is rendered from the caller's buffer
    /// where the media type allows it. The source must still exist on disk, since the fingerprint,
    /// FITS and video branches read the file.
    /// </summary>
    private async Task<ThumbnailGenerationResult?> CreateAndStoreThumbnailArtifactAsync(string filePath, byte[] fileBytes, CancellationToken ct)
    {
        await using var catalogWork = await AcquireCatalogWorkAsync(filePath, ct).ConfigureAwait(false);
        using var _ = await EnterGenerationAsync(filePath, ct).ConfigureAwait(false);
        if (!File.Exists(filePath))
        {
            return null;
        }

        var fileName = Path.GetFileName(filePath);
        var traceLog = new StringBuilder().Append($"Начало работы с файлом: {fileName}");

        var catalogRoot = GetCatalogRoot(filePath);
        var thumbnailGuid = GetOrCreateThumbnailGuid(filePath, catalogRoot);
        var cachedPath = GetPreferredThumbnailPathByGuid(thumbnailGuid, catalogRoot);

        var sw = Stopwatch.StartNew();
        try
        {
            // The existence check above ran after the locks were taken, but the buffer itself is
            // not compared with the file's current content.
            var (thumbnailBytes, previewBytes) = await CreateThumbnailPayloadFromOriginalAsync(filePath, fileBytes, ct).ConfigureAwait(false);
            var thumbnailModifiedUtc = await WriteThumbnailBytesAsync(cachedPath, thumbnailBytes, ct).ConfigureAwait(false);
            var thumbnailHash = ComputeHash(thumbnailBytes);
            var sourceFingerprint = ComputeSourceFingerprint(filePath);
            DeleteLegacyThumbnailIfNeeded(thumbnailGuid, catalogRoot, cachedPath);
            ScheduleAdaptiveThumbnailRebalance(catalogRoot, cachedPath);

            _memoryCache.Set(thumbnailGuid, thumbnailBytes);
            _backgroundWrites.Run(async () =>
            {
                try
                {
                    await UpdateThumbnailRecordAsync(
                        filePath,
                        catalogRoot,
                        thumbnailGuid,
                        sourceFingerprint,
                        thumbnailHash,
                        thumbnailModifiedUtc,
                        CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                    // Ignore SQLite-backed bookkeeping failures in the local-first library path.
                    // The thumbnail artifact itself already exists on disk at this point.
                }
            });

            sw.Stop();
            _logger.LogDebug("[ThumbGen] Generated {Path} in {ElapsedMs}ms, {Size} bytes",
                Path.GetFileName(filePath), sw.ElapsedMilliseconds, thumbnailBytes.Length);
            LogGeneratedThumbnailDetails(filePath, cachedPath, thumbnailBytes.Length, "original-buffer");

            traceLog.Append($" | Конец работы с файлом: Успешно");
            traceLog.Clear().Append($"Begin file: {fileName} | End file: Success");
            var succTrace = $"[THUMB-TRACE] {traceLog}";
            _logger.LogInformation(succTrace);

            return new ThumbnailGenerationResult
            {
                ThumbnailGuid = thumbnailGuid,
                ThumbnailPath = cachedPath,
                ThumbnailHash = thumbnailHash,
                SourceFingerprint = sourceFingerprint,
                ThumbnailModifiedUtc = thumbnailModifiedUtc,
                PreviewBytes = previewBytes
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            _logger.LogWarning("[ThumbGen] Failed {Path} after {ElapsedMs}ms: {Error}",
                Path.GetFileName(filePath), sw.ElapsedMilliseconds, ex.Message);

            traceLog.Append($" | Конец работы с файлом: Ошибка: {ex.Message}");
            traceLog.Clear().Append($"Begin file: {fileName} | End file: Error: {ex.Message}");
            var errTrace = $"[THUMB-TRACE] {traceLog}";
            _logger.LogWarning(errTrace);

            return null;
        }
    }

    /// <summary>
    /// Any exception while converting the legacy file, including cancellation, falls back to a full
    /// render from the original source.
    /// </summary>
    public async Task<ThumbnailGenerationResult?> GenerateThumbnailFromLegacyAsync(string filePath, string catalogRoot, string thumbnailGuid, string legacyPath, CancellationToken ct)
    {
        await using var catalogWork = await AcquireCatalogWorkAsync(filePath, ct).ConfigureAwait(false);
        try
        {
            return await GenerateThumbnailArtifactFromExistingThumbnailAsync(filePath, catalogRoot, thumbnailGuid, legacyPath, ct);
        }
        catch
        {
            return await GenerateThumbnailArtifactAsync(filePath, ct);
        }
    }

    /// <summary>
    /// Produces WebP bytes only: nothing is written, no lock is taken and no cache is updated.
    /// </summary>
    internal async Task<byte[]> RenderArchiveThumbnailAsync(string filePath, CancellationToken ct)
    {
        var (bytes, _) = await CreateThumbnailPayloadFromOriginalAsync(filePath, ct).ConfigureAwait(false);
        return bytes;
    }

    /// <summary>
    /// Chooses a renderer in a fixed order: FITS, then RAW, then video, then a general raster
    /// decode. A path that matches an earlier test never reaches a later branch. Each failure is
    /// raised as InvalidOperationException, or comes from the decoder itself.
    /// </summary>
    private async Task<(byte[] ThumbnailBytes, byte[]? PreviewBytes)> CreateThumbnailPayloadFromOriginalAsync(string filePath, CancellationToken ct)
    {
        // The FITS renderer returns bytes that are used as the thumbnail directly, without WebP
        // encoding or resizing here.
        if (SytaRio.Core.Models.MediaFileSupport.IsAstroPath(filePath))
        {
            var thumbnailBytes = await Task.Run(() =>
                FitsPreviewRenderer.TryRenderPreview(filePath, ThumbnailMaxSize, ct) ??
                throw new InvalidOperationException("The FITS frame could not be rendered."), ct).ConfigureAwait(false);
            return (thumbnailBytes, null);
        }

        if (RawImageDecoder.IsRawFile(filePath))
        {
            // Prefers the preview embedded in the RAW file and calls the LibRaw preview decode
            // only when there is none. Both run on the thread pool because they are blocking
            // calls.
            var decoded = await Task.Run(
                () => RawEmbeddedThumbnail.Get(filePath)
                    ?? RawImageDecoder.DecodePreviewJpeg(filePath, ThumbnailMaxSize, ThumbnailQuality),
                ct).ConfigureAwait(false);
            var previewBytes = decoded
                ?? throw new InvalidOperationException("LibRaw failed to decode RAW thumbnail or preview.");
            var thumbnailBytes = await EncodeWebpFromImageBytesAsync(previewBytes, ct).ConfigureAwait(false);
            return (thumbnailBytes, previewBytes);
        }

        // FFmpeg extraction of a middle frame; the frame is then resized and encoded like any
        // other image bytes.
        if (MediaFileSupport.IsVideoPath(filePath))
        {
            var videoFrame = await _videoThumbnailService.TryExtractMiddleFrameAsync(filePath, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("FFmpeg failed to extract a thumbnail frame from the video.");
            var thumbnailBytes = await EncodeWebpFromImageBytesAsync(videoFrame, ct).ConfigureAwait(false);
            return (thumbnailBytes, null);
        }

        // The decoder options supply the 320-pixel decode hint and keep only the first frame.
        using var image = await RasterImage.LoadAsync(ThumbnailDecoderOptions, filePath, ct);
        // Orientation is applied before ResizeToFitIfNeeded, so the size check sees the dimensions
        // as displayed.
        image.Mutate(x => x.AutoOrient());
        ResizeToFitIfNeeded(image);
        using var ms = new MemoryStream();
        await image.SaveAsync(ms, CreateFastWebpEncoder(), ct);
        return (ms.ToArray(), null);
    }

    /// <summary>
    /// Same dispatch as the path overload. Only the RAW preview decode and the general raster
    /// decode read from the buffer; the FITS, video and embedded-preview branches still read the
    /// file at filePath.
    /// </summary>
    private async Task<(byte[] ThumbnailBytes, byte[]? PreviewBytes)> CreateThumbnailPayloadFromOriginalAsync(string filePath, byte[] fileBytes, CancellationToken ct)
    {
        if (SytaRio.Core.Models.MediaFileSupport.IsAstroPath(filePath))
        {
            var thumbnailBytes = await Task.Run(() =>
                FitsPreviewRenderer.TryRenderPreview(filePath, ThumbnailMaxSize, ct) ??
                throw new InvalidOperationException("The FITS frame could not be rendered."), ct).ConfigureAwait(false);
            return (thumbnailBytes, null);
        }

        if (RawImageDecoder.IsRawFile(filePath))
        {
            // The embedded-preview lookup still uses the path; only the LibRaw fallback decodes
            // from the buffer.
            var decoded = await Task.Run(
                () => RawEmbeddedThumbnail.Get(filePath)
                    ?? RawImageDecoder.DecodePreviewJpeg(fileBytes, ThumbnailMaxSize, ThumbnailQuality),
                ct).ConfigureAwait(false);
            var previewBytes = decoded
                ?? throw new InvalidOperationException("LibRaw failed to decode RAW thumbnail or preview from memory buffer.");
            var thumbnailBytes = await EncodeWebpFromImageBytesAsync(previewBytes, ct).ConfigureAwait(false);
            return (thumbnailBytes, previewBytes);
        }

        if (SytaRio.Core.Models.MediaFileSupport.IsVideoPath(filePath))
        {
            var videoFrame = await _videoThumbnailService.TryExtractMiddleFrameAsync(filePath, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("FFmpeg failed to extract a thumbnail frame from the video.");
            var thumbnailBytes = await EncodeWebpFromImageBytesAsync(videoFrame, ct).ConfigureAwait(false);
            return (thumbnailBytes, null);
        }

        // A read-only stream wraps the caller's array, so decoding cannot change it.
        await using var memoryStream = new MemoryStream(fileBytes, writable: false);
        using var image = await RasterImage.LoadAsync(ThumbnailDecoderOptions, memoryStream, ct);
        image.Mutate(x => x.AutoOrient());
        ResizeToFitIfNeeded(image);
        using var outputStream = new MemoryStream();
        await image.SaveAsync(outputStream, CreateFastWebpEncoder(), ct);
        return (outputStream.ToArray(), null);
    }

    /// <summary>
    /// Used for legacy conversion: it decodes and resizes but does not auto-orient, as the existing
    /// thumbnail is taken as already oriented.
    /// </summary>
    private static async Task<byte[]> CreateThumbnailBytesFromExistingThumbnailAsync(string thumbnailPath, CancellationToken ct)
    {
        using var image = await RasterImage.LoadAsync(ThumbnailDecoderOptions, thumbnailPath, ct);
        ResizeToFitIfNeeded(image);
        using var ms = new MemoryStream();
        await image.SaveAsync(ms, CreateFastWebpEncoder(), ct);
        return ms.ToArray();
    }

    /// <summary>
    /// Shared by the RAW, video and legacy-preview paths. The bytes are decoded with the same
    /// options, scaled down when larger than 320 pixels and re-encoded as lossy WebP.
    /// </summary>
    private static async Task<byte[]> EncodeWebpFromImageBytesAsync(byte[] imageBytes, CancellationToken ct)
    {
        using var image = RasterImage.Load(ThumbnailDecoderOptions, imageBytes);
        ResizeToFitIfNeeded(image);
        using var ms = new MemoryStream();
        await image.SaveAsync(ms, CreateFastWebpEncoder(), ct);
        return ms.ToArray();
    }

    /// <summary>
    /// Writes to a uniquely named .tmp file in the destination folder, then moves it over the
    /// destination, so readers see either the old file or the complete new one.
    /// </summary>
    private static async Task<DateTime> WriteThumbnailBytesAsync(string destinationPath, byte[] bytes, CancellationToken ct)
    {
        var destinationDirectory = Path.GetDirectoryName(destinationPath)!;
        Directory.CreateDirectory(destinationDirectory);

        // A fresh Guid in the name keeps concurrent writers of the same id from sharing a temp
        // file. The .tmp extension keeps it out of EnumerateDirectThumbnailFiles during
        // rebalancing.
        var tempPath = Path.Combine(destinationDirectory, $"{Path.GetFileNameWithoutExtension(destinationPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllBytesAsync(tempPath, bytes, ct);
            // The returned last write time of the moved file becomes thumbnail_modified in the
            // database and the reference point for later staleness checks.
            File.Move(tempPath, destinationPath, overwrite: true);
            return File.GetLastWriteTimeUtc(destinationPath);
        }
        finally
        {
            // If the write or the move failed, or was cancelled, the leftover temp file is
            // removed; after a successful move it no longer exists.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    /// <summary>
    /// Deletes every existing candidate for this id except the preferred path, then prunes folders
    /// that became empty. Each failure is ignored, candidate by candidate.
    /// </summary>
    private void DeleteLegacyThumbnailIfNeeded(string thumbnailGuid, string catalogRoot, string preferredPath)
    {
        foreach (var candidatePath in EnumerateThumbnailPathCandidates(thumbnailGuid, catalogRoot))
        {
            // The comparison ignores case, so a candidate differing from the preferred path only
            // in case is kept.
            if (string.Equals(candidatePath, preferredPath, StringComparison.OrdinalIgnoreCase) || !File.Exists(candidatePath))
            {
                continue;
            }

            try
            {
                File.Delete(candidatePath);
                TryDeleteEmptyThumbnailDirectories(Path.GetDirectoryName(candidatePath), catalogRoot);
            }
            catch
            {
                // Ignore cleanup failures; the newest artifact already exists.
            }
        }
    }

    /// <summary>
    /// Lazy, de-duplicated sequence in priority order: adaptive WebP, adaptive JPEG, bucket WebP,
    /// bucket JPEG, flat WebP, flat JPEG. Callers that stop at the first hit never compute the
    /// later paths.
    /// </summary>
    private static IEnumerable<string> EnumerateThumbnailPathCandidates(string thumbnailGuid, string catalogRoot)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The HashSet drops paths that the resolver returns for more than one layout, so each file
        // is checked or deleted at most once.
        foreach (var path in CatalogStoragePathResolver.EnumerateAdaptiveThumbnailPathCandidates(catalogRoot, thumbnailGuid, PreferredThumbnailExtension))
        {
            if (seen.Add(path))
            {
                yield return path;
            }
        }

        foreach (var path in CatalogStoragePathResolver.EnumerateAdaptiveThumbnailPathCandidates(catalogRoot, thumbnailGuid, LegacyThumbnailExtension))
        {
            if (seen.Add(path))
            {
                yield return path;
            }
        }

        var legacyBucketPreferredPath = CatalogStoragePathResolver.ResolveLegacyBucketThumbnailPath(catalogRoot, thumbnailGuid, PreferredThumbnailExtension);
        if (seen.Add(legacyBucketPreferredPath))
        {
            yield return legacyBucketPreferredPath;
        }

        var legacyBucketJpgPath = CatalogStoragePathResolver.ResolveLegacyBucketThumbnailPath(catalogRoot, thumbnailGuid, LegacyThumbnailExtension);
        if (seen.Add(legacyBucketJpgPath))
        {
            yield return legacyBucketJpgPath;
        }

        var flatPreferredPath = CatalogStoragePathResolver.ResolveLegacyFlatThumbnailPath(catalogRoot, thumbnailGuid, PreferredThumbnailExtension);
        if (seen.Add(flatPreferredPath))
        {
            yield return flatPreferredPath;
        }

        var flatJpgPath = CatalogStoragePathResolver.ResolveLegacyFlatThumbnailPath(catalogRoot, thumbnailGuid, LegacyThumbnailExtension);
        if (seen.Add(flatJpgPath))
        {
            yield return flatJpgPath;
        }
    }

    /// <summary>
    /// The second argument is a thumbnail file path; its parent folder is the one that gets
    /// rebalanced.
    /// </summary>
    private void ScheduleAdaptiveThumbnailRebalance(string catalogRoot, string directoryPath)
    {
        var normalizedRoot = NormalizePath(catalogRoot);
        // The gate is created once per root and kept for the life of the service.
        var gate = _thumbnailRebalanceGates.GetOrAdd(normalizedRoot, _ => new SemaphoreSlim(1, 1));
        var directoryPathTrim = Path.GetDirectoryName(directoryPath);

        if (string.IsNullOrWhiteSpace(directoryPathTrim)) return;

        _backgroundWrites.Run(async () =>
        {
            await using var catalogWork = await CatalogWorkAccess.AcquireFoldersAsync([catalogRoot]).ConfigureAwait(false);
            // Wait(0) does not block: if a rebalance for this root is already running, this
            // request is dropped rather than queued.
            if (!gate.Wait(0))
            {
                return;
            }

            try
            {
                var thumbsDirectory = CatalogStoragePathResolver.ResolveThumbsDirectory(catalogRoot);
                RebalanceAdaptiveThumbnailDirectory(thumbsDirectory, directoryPathTrim);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "[THUMB] Adaptive thumbnail rebalance skipped for {CatalogRoot}", catalogRoot);
            }
            finally
            {
                gate.Release();
            }
        });
    }

    /// <summary>
    /// Recursive pass over the adaptive thumbnail tree. A folder below the top level that holds
    /// more than 512 thumbnails has each file pushed one level deeper, into a subfolder named by
    /// the next segment of its id. The pass then descends into every child folder.
    /// </summary>
    private static void RebalanceAdaptiveThumbnailDirectory(string thumbsDirectory, string directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
        {
            return;
        }

        var currentFiles = EnumerateDirectThumbnailFiles(directoryPath).ToList();
        var currentDepth = CatalogStoragePathResolver.GetAdaptiveThumbnailDirectoryDepth(thumbsDirectory, directoryPath);
        // Depth 0 is never split, and a folder with 512 or fewer files keeps its files. Example:
        // at depth 1 with 513 files, each file moves into a subfolder named by segment 1 of its
        // id.
        if (currentDepth > 0 && currentFiles.Count > 512)
        {
            foreach (var filePath in currentFiles)
            {
                var stem = Path.GetFileNameWithoutExtension(filePath);
                // Ids with no segment left at this depth cannot go deeper and stay where they are.
                if (string.IsNullOrWhiteSpace(stem) || currentDepth >= CatalogStoragePathResolver.GetThumbnailGuidSegmentCount(stem))
                {
                    continue;
                }

                // The segment is derived from the file's own id, so a file always lands in the
                // subfolder that the path resolver will later search for that id.
                var nextSegment = CatalogStoragePathResolver.GetThumbnailGuidSegment(stem, currentDepth);
                var nextDirectory = Path.Combine(directoryPath, nextSegment);
                Directory.CreateDirectory(nextDirectory);
                var destinationPath = Path.Combine(nextDirectory, Path.GetFileName(filePath));
                if (string.Equals(filePath, destinationPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // When the deeper location already holds a copy, the shallower file is deleted
                // instead of moved.
                if (File.Exists(destinationPath))
                {
                    File.Delete(filePath);
                }
                else
                {
                    File.Move(filePath, destinationPath);
                }
            }
        }

        // Child folders are listed after the moves, so subfolders created just now are rebalanced
        // in the same pass.
        foreach (var childDirectory in CatalogStoragePathResolver.EnumerateAdaptiveChildDirectories(directoryPath))
        {
            RebalanceAdaptiveThumbnailDirectory(thumbsDirectory, childDirectory);
        }
    }

    /// <summary>
    /// Lists only files directly in the folder whose extension is .webp or .jpg, ignoring case.
    /// Temp files and subfolders are skipped.
    /// </summary>
    private static IEnumerable<string> EnumerateDirectThumbnailFiles(string directoryPath)
    {
        if (!Directory.Exists(directoryPath))
        {
            yield break;
        }

        foreach (var filePath in Directory.EnumerateFiles(directoryPath, "*", SearchOption.TopDirectoryOnly))
        {
            var extension = Path.GetExtension(filePath);
            // Both extensions count, so legacy JPEGs are moved together with WebP files during a
            // split.
            if (extension.Equals(PreferredThumbnailExtension, StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(LegacyThumbnailExtension, StringComparison.OrdinalIgnoreCase))
            {
                yield return filePath;
            }
        }
    }

    /// <summary>
    /// Walks upward from the given folder and deletes each empty folder. It stops at the thumbs
    /// directory itself, at the first non-empty or missing folder, or at the first error.
    /// </summary>
    private static void TryDeleteEmptyThumbnailDirectories(string? directoryPath, string catalogRoot)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            return;
        }

        var thumbsDirectory = CatalogStoragePathResolver.ResolveThumbsDirectory(catalogRoot);
        var currentDirectory = directoryPath;

        // The thumbs directory is compared as a string, ignoring case, and is never deleted.
        while (!string.IsNullOrWhiteSpace(currentDirectory) &&
               !string.Equals(currentDirectory, thumbsDirectory, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                if (!Directory.Exists(currentDirectory) || Directory.EnumerateFileSystemEntries(currentDirectory).Any())
                {
                    break;
                }

                Directory.Delete(currentDirectory, recursive: false);
                currentDirectory = Path.GetDirectoryName(currentDirectory);
            }
            catch
            {
                break;
            }
        }
    }

    /// <summary>
    /// Example on Windows: "C:\Photos\IMG_01.JPG" becomes "c:/photos/img_01.jpg". The result keys
    /// the id map, picks the generation gate and seeds the path-hash id.
    /// </summary>
    private static string NormalizePath(string path)
    {
        return Path.GetFullPath(path)
            .Trim()
            .ToLowerInvariant()
            .Replace('\\', '/');
    }

    /// <summary>
    /// Keeps letter case and only unifies separators, since this value is matched against the
    /// relative_path column.
    /// </summary>
    private static string NormalizeRelativePath(string relativePath)
    {
        return relativePath.Trim().Replace('\\', '/');
    }

    /// <summary>
    /// Takes the first 16 bytes of the SHA-256 of the UTF-8 path and formats them as 32 lowercase
    /// hex characters. The same normalized path always gives the same id, across runs and machines.
    /// </summary>
    private static string CreateDeterministicThumbnailGuid(string normalizedFilePath)
    {
        var input = Encoding.UTF8.GetBytes(normalizedFilePath);
        var hash = SHA256.HashData(input);
        return Convert.ToHexString(hash[..16]).ToLowerInvariant();
    }

    /// <summary>
    /// The catalog root is the folder that contains the file, so the database lookups below use the
    /// bare file name as the relative path.
    /// </summary>
    private static string GetCatalogRoot(string filePath)
    {
        return Path.GetDirectoryName(Path.GetFullPath(filePath))
            ?? throw new InvalidOperationException("Cannot resolve catalog root for " + filePath);
    }

    /// <summary>
    /// Opens a short-lived connection per call and returns null when there is no database, no
    /// matching row or any error.
    /// </summary>
    private ThumbnailRecord? TryGetThumbnailRecord(string filePath, string catalogRoot)
    {
        try
        {
            var dbPath = CatalogStoragePathResolver.ResolveDatabasePath(catalogRoot);
            if (!File.Exists(dbPath))
            {
                return null;
            }

            // Example: root /lib and file /lib/a.jpg give the relative path "a.jpg".
            var relativePath = NormalizeRelativePath(Path.GetRelativePath(catalogRoot, filePath));
            using var connection = new SqliteConnection($"Data Source={dbPath}");
            connection.Open();
            SqliteWriteCoordinator.ConfigureConnection(connection);
            // The aliases match ThumbnailRecord's property names so Dapper can fill them; if
            // several rows match, only the first is used.
            return connection.QueryFirstOrDefault<ThumbnailRecord>(
                @"SELECT
    size as SourceSize,
    modified as SourceModified,
    source_fingerprint as SourceFingerprint,
    thumbnail_guid as ThumbnailGuid,
    thumbnail_hash as ThumbnailHash,
    thumbnail_modified as ThumbnailModified
FROM files
WHERE relative_path = @RelativePath",
                new { RelativePath = relativePath });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Checks run from cheapest to most costly: existence, then recorded size, then recorded source
    /// time, then the content fingerprint. Each passing case still ends with the source's
    /// modification time compared against the thumbnail's. Example: a recorded size of 1000 bytes
    /// against a current 1200 marks the artifact stale without reading any content.
    /// </summary>
    private static bool IsThumbnailArtifactStale(string filePath, string thumbnailPath, ThumbnailRecord? record)
    {
        if (!File.Exists(filePath) || !File.Exists(thumbnailPath))
        {
            return true;
        }

        var fileInfo = new FileInfo(filePath);
        var sourceModifiedUtc = fileInfo.LastWriteTimeUtc;
        // The thumbnail's time comes from the record when it parses, otherwise from the artifact
        // file on disk.
        var thumbnailModifiedUtc = record?.ThumbnailModified is string thumbnailModifiedRaw
            && DateTime.TryParse(thumbnailModifiedRaw, out var parsedThumbModified)
                ? parsedThumbModified.ToUniversalTime()
                : File.GetLastWriteTimeUtc(thumbnailPath);

        // With no database row, only modification times decide: a source written after the
        // thumbnail makes it stale.
        if (record is null)
        {
            return sourceModifiedUtc > thumbnailModifiedUtc;
        }

        // A null recorded size skips this check.
        if (record.SourceSize is long previousSize && previousSize != fileInfo.Length)
        {
            return true;
        }

        // The recorded source time must match the current last write time to the tick once
        // converted to UTC; a value that cannot be parsed skips the check.
        if (!string.IsNullOrWhiteSpace(record.SourceModified) &&
            DateTime.TryParse(record.SourceModified, out var previousModifiedRaw) &&
            previousModifiedRaw.ToUniversalTime().Ticks != sourceModifiedUtc.Ticks)
        {
            return true;
        }

        // Without a stored fingerprint the content cannot be compared, so only modification times
        // decide.
        if (string.IsNullOrWhiteSpace(record.SourceFingerprint))
        {
            return sourceModifiedUtc > thumbnailModifiedUtc;
        }

        // Reached only when size and time agree, so the file is read for a fingerprint only when
        // the cheaper checks could not decide.
        var currentFingerprint = ComputeSourceFingerprint(filePath, fileInfo.Length);
        if (!string.Equals(record.SourceFingerprint, currentFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return sourceModifiedUtc > thumbnailModifiedUtc;
    }

    /// <summary>
    /// Writes the source fingerprint and thumbnail fields into the row that matches the file's
    /// relative path. Failures are logged at debug level and not raised, since the artifact already
    /// exists.
    /// </summary>
    private async Task UpdateThumbnailRecordAsync(
        string filePath,
        string catalogRoot,
        string thumbnailGuid,
        string sourceFingerprint,
        string thumbnailHash,
        DateTime thumbnailModifiedUtc,
        CancellationToken ct)
    {
        try
        {
            // Takes the catalog folder lock before the database write, the same kind of lock that
            // generation holds while it writes files.
            await using var catalogWork = await CatalogWorkAccess.AcquireFoldersAsync([catalogRoot], ct).ConfigureAwait(false);

            var dbPath = CatalogStoragePathResolver.ResolveDatabasePath(catalogRoot);
            if (!File.Exists(dbPath))
            {
                return;
            }

            var relativePath = NormalizeRelativePath(Path.GetRelativePath(catalogRoot, filePath));
            var thumbnailModified = thumbnailModifiedUtc.ToString("O");

            // Runs through the write coordinator for this database path, like the duplicate
            // refresh.
            await SqliteWriteCoordinator.RunSerializedAsync(dbPath, async writeCt =>
            {
                // Inside the serialized section, the artifact on disk is hashed again and must
                // match this generation's hash. If a later generation has already replaced the
                // file, this older write is skipped.
                var currentThumbnailPath = TryGetExistingThumbnailPathByGuid(thumbnailGuid, catalogRoot);
                if (currentThumbnailPath is null ||
                    !string.Equals(ComputeFileHash(currentThumbnailPath), thumbnailHash, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(dbPath, writeCt);
                // Matches only on relative_path; when no row exists, nothing is inserted.
                await connection.ExecuteAsync(
                    @"UPDATE files
SET source_fingerprint = @SourceFingerprint,
    thumbnail_guid = @ThumbnailGuid,
    thumbnail_hash = @ThumbnailHash,
    thumbnail_modified = @ThumbnailModified
WHERE relative_path = @RelativePath",
                    new
                    {
                        SourceFingerprint = sourceFingerprint,
                        ThumbnailGuid = thumbnailGuid,
                        ThumbnailHash = thumbnailHash,
                        ThumbnailModified = thumbnailModified,
                        RelativePath = relativePath
                    });
            }, ct);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[THUMB] Failed to update thumbnail metadata for {FilePath}", filePath);
        }
    }

    /// <summary>
    /// Every generation path takes this lock before the per-path gate, which keeps one acquisition
    /// order throughout the service.
    /// </summary>
    private ValueTask<IAsyncDisposable> AcquireCatalogWorkAsync(string filePath, CancellationToken ct)
        => CatalogWorkAccess.AcquireFoldersAsync(
            [GetCatalogRoot(filePath), Path.GetDirectoryName(Path.GetFullPath(filePath))],
            ct);

    /// <summary>
    /// Waits for the striped gate of the normalized path and returns a lease that releases it once
    /// on dispose.
    /// </summary>
    private static async Task<IDisposable> EnterGenerationAsync(string filePath, CancellationToken ct)
    {
        // The cast to uint keeps the index non-negative. Example: a hash of -1 becomes 4294967295,
        // and 4294967295 % 64 is 63. String hash codes can differ between processes, but the gates
        // live only in this process.
        var gateIndex = (int)((uint)StringComparer.Ordinal.GetHashCode(NormalizePath(filePath)) % (uint)GenerationGates.Length);
        var gate = GenerationGates[gateIndex];
        await gate.WaitAsync(ct).ConfigureAwait(false);
        return new GenerationLease(gate);
    }

    /// <summary>
    /// Completes when the queued background work is idle, meaning database updates and rebalances.
    /// </summary>
    public Task WaitForPendingWritesAsync(CancellationToken ct = default)
        => _backgroundWrites.WhenIdleAsync(ct);

    /// <summary>
    /// Streams the file through SHA-256 and returns uppercase hex, the same format as ComputeHash,
    /// so a file's hash and its byte array's hash compare equal.
    /// </summary>
    private static string ComputeFileHash(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha256 = SHA256.Create();
        return Convert.ToHexString(sha256.ComputeHash(stream));
    }

    /// <summary>
    /// The one-argument form is used when storing a new artifact; the form with a length is used by
    /// the staleness check, which already has the size.
    /// </summary>
    private static string ComputeSourceFingerprint(string path)
        => ContentFingerprint.Compute(path);

    private static string ComputeSourceFingerprint(string path, long fileLength)
        => ContentFingerprint.Compute(path, fileLength);

    /// <summary>
    /// Hashes the bytes before they are written; UpdateThumbnailRecordAsync later compares this
    /// value with a hash of the file on disk.
    /// </summary>
    private static string ComputeHash(byte[] bytes)
    {
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// The default configuration is cloned so the parallelism cap applies only to thumbnail work.
    /// </summary>
    private static RasterConfiguration CreateThumbnailProcessingConfiguration()
    {
        var configuration = RasterConfiguration.Default.Clone();
        configuration.MaxDegreeOfParallelism = 4;
        return configuration;
    }

    /// <summary>
    /// A new encoder per call: lossy WebP at quality 60, at the fastest method level, with metadata
    /// stripped from the output.
    /// </summary>
    private static WebpEncoder CreateFastWebpEncoder()
        => new()
        {
            FileFormat = WebpFileFormatType.Lossy,
            Quality = ThumbnailQuality,
            Method = WebpEncodingMethod.Level0,
            SkipMetadata = true
        };

    /// <summary>
    /// Images within 320 pixels on both sides are left as they are. Example: 300x200 skips the
    /// resize, while 400x200 is resized.
    /// </summary>
    private static void ResizeToFitIfNeeded(RasterImage image)
    {
        if (image.Width <= ThumbnailMaxSize && image.Height <= ThumbnailMaxSize)
        {
            return;
        }

        // Max mode with a 320x320 box and the same Lanczos3 sampler as the decode options.
        image.Mutate(x => x.Resize(new ResizeOptions
        {
            Mode = ResizeMode.Max,
            Size = new Size(ThumbnailMaxSize, ThumbnailMaxSize),
            Sampler = KnownResamplers.Lanczos3
        }));
    }

    /// <summary>
    /// Reads back the written file's header only to log its dimensions; failures are logged at
    /// debug level and do not affect the result.
    /// </summary>
    private void LogGeneratedThumbnailDetails(string filePath, string thumbnailPath, int byteCount, string source)
    {
        try
        {
            // A null result from Identify is logged as 0 for width and height.
            var info = RasterImage.Identify(thumbnailPath);
            _logger.LogInformation(
                "[THUMB-QUALITY] Generated thumbnail path={FilePath}; thumb={ThumbnailPath}; source={Source}; width={Width}; height={Height}; bytes={Bytes}; maxLongSide={MaxLongSide}; quality={Quality}; sampler=Lanczos3",
                filePath,
                thumbnailPath,
                source,
                info?.Width ?? 0,
                info?.Height ?? 0,
                byteCount,
                ThumbnailMaxSize,
                ThumbnailQuality);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[THUMB-QUALITY] Failed to inspect generated thumbnail for {FilePath}", filePath);
        }
    }

    private sealed class ThumbnailRecord
    {
        public string Path = string.Empty;
        public byte[] Bytes = Array.Empty<byte>();
        public DateTime Timestamp = DateTime.MinValue;
        /// <summary>
        /// Dapper fills these from the aliased columns. The two time values stay as strings and are
        /// parsed with DateTime.TryParse where they are used, so a value that cannot be parsed is
        /// treated as absent.
        /// </summary>
        public long? SourceSize { get; init; }
        public string? SourceModified { get; init; }
        public string? SourceFingerprint { get; init; }
        public string? ThumbnailGuid { get; init; }
        public string? ThumbnailHash { get; init; }
        public string? ThumbnailModified { get; init; }
    }

    private sealed class CacheEntry
    {
        public string Path = string.Empty;
        public byte[] Bytes = Array.Empty<byte>();
        public DateTime Timestamp = DateTime.MinValue;
    }

}
