/*
 * Brings a catalogue's files table in line with one folder, using a single open connection for
 * every read and write. ScanAndUpsertAsync loads all rows into a case-insensitive map keyed by
 * relative path, then lists the folder and keeps only files that are new or whose size or write
 * time differs from the row. Rows matched as renames are taken out of that map, and every
 * remaining row with no file on disk is deleted in one transaction. Each remaining file then goes
 * through IndexFileAsync in turn: thumbnail, metadata snapshot, fingerprints, and an upsert
 * committed together with its filter index entry.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Data;

/// <summary>
/// Compares one catalogue folder with its files table and writes the difference: new and changed
/// media files are read (thumbnail, metadata, fingerprints) and upserted, rows whose file left the
/// folder are removed, and files moved or renamed outside the program keep their row.
/// </summary>
internal sealed partial class FileScanner
{
    /// <summary>
    /// Each file is awaited in turn, so the transactions on this connection never overlap within
    /// one scan.
    /// </summary>
    private readonly SqliteConnection _connection;
    private readonly IThumbnailService _thumbnailService;
    private readonly IFileMetadataService _fileMetadataService;
    private readonly IVisualFingerprintService _visualFingerprintService;
    private readonly ILogger<FileScanner> _logger;
    /// <summary>
    /// Receives a message, the number processed and the total; both numbers are 0 during phases
    /// that have no count.
    /// </summary>
    private readonly Action<string, int, int>? _progressCallback;
    /// <summary>
    /// This file passes the scanned row, the thumbnail path (null when no thumbnail was made) and
    /// true.
    /// </summary>
    private readonly Action<ScannedFile, string?, bool>? _fileIndexedCallback;
    /// <summary>
    /// Polled before each file is indexed, so a file already in progress always finishes.
    /// </summary>
    private readonly Func<bool>? _stopRequested;
    /// <summary>
    /// Told for each RAW file whether its row now holds metadata, including when indexing failed or
    /// the file vanished.
    /// </summary>
    private readonly RawMetadataWorkQueue? _rawMetadataQueue;
    /// <summary>
    /// Paths indexed ahead of the rest; backslashes are normalised to '/' before matching.
    /// </summary>
    private readonly IReadOnlyCollection<string>? _prioritizedRelativePaths;

    public FileScanner(
        SqliteConnection connection,
        IThumbnailService thumbnailService,
        IFileMetadataService fileMetadataService,
        IVisualFingerprintService visualFingerprintService,
        ILogger<FileScanner> logger,
        Action<string, int, int>? progressCallback,
        Action<ScannedFile, string?, bool>? fileIndexedCallback,
        Func<bool>? stopRequested,
        RawMetadataWorkQueue? rawMetadataQueue,
        IReadOnlyCollection<string>? prioritizedRelativePaths)
    {
        _connection = connection;
        _thumbnailService = thumbnailService;
        _fileMetadataService = fileMetadataService;
        _visualFingerprintService = visualFingerprintService;
        _logger = logger;
        _progressCallback = progressCallback;
        _fileIndexedCallback = fileIndexedCallback;
        _stopRequested = stopRequested;
        _rawMetadataQueue = rawMetadataQueue;
        _prioritizedRelativePaths = prioritizedRelativePaths;
    }

    /// <summary>
    /// Scans the folder's own media files (not its subfolders, like the catalogue's media probe)
    /// and brings the files table in line with them. A stop request ends the run between files
    /// with Completed = false; cancellation throws.
    /// </summary>
    public async Task<FileScanResult> ScanAndUpsertAsync(string folderPath, CancellationToken ct)
    {
        // Disposed when the method ends, whether it returns or throws.
        using var telemetry = new ScanTelemetry(folderPath, _logger);
        // Declared outside the try so the catch can report the partial counts.
        var newFiles = new List<ScannedFile>();
        var modifiedFiles = new List<ScannedFile>();
        var deletedFiles = new List<ScannedFile>();
        try
        {
            _progressCallback?.Invoke("Comparing database and disk...", 0, 0);
            var stored = await LoadStoredFilesAsync(ct).ConfigureAwait(false);

            _progressCallback?.Invoke("Discovering files...", 0, 0);
            // Used as a case-insensitive set of paths found on disk, so "IMG.JPG" on disk matches
            // a row stored as "img.jpg".
            var diskRelativePaths = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
            var filesToProcess = new List<(string FilePath, string RelativePath, long Size, DateTime ModifiedUtc, long ModifiedTicks, StoredFile? Existing)>();
            var rawCount = 0;
            foreach (var filePath in EnumerateMediaFiles(folderPath))
            {
                ct.ThrowIfCancellationRequested();
                FileInfo info;
                // A file that vanished or cannot be read between listing and FileInfo is skipped
                // before it enters diskRelativePaths, so its row counts as deleted.
                try
                {
                    info = new FileInfo(filePath);
                    if (!info.Exists) continue;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    continue;
                }

                // Rows store paths with '/'. Since only the folder itself is listed, the result is
                // the bare file name, e.g. "a.jpg" for "C:\Photos\a.jpg" under "C:\Photos".
                var relativePath = Path.GetRelativePath(folderPath, filePath).Replace('\\', '/');
                diskRelativePaths[relativePath] = 0;
                var modifiedUtc = info.LastWriteTimeUtc;
                stored.TryGetValue(relativePath, out var existing);
                // A file is changed only when its size or write time differs from its row.
                if (existing is not null && existing.Size == info.Length && existing.ModifiedTicks == modifiedUtc.Ticks)
                    continue;
                // Counts only files that will be indexed, not unchanged RAW files.
                if (MediaFileSupport.IsRawPath(filePath)) rawCount++;
                filesToProcess.Add((filePath, relativePath, info.Length, modifiedUtc, modifiedUtc.Ticks, existing));
            }

            if (_prioritizedRelativePaths is { Count: > 0 })
            {
                var priority = new HashSet<string>(_prioritizedRelativePaths.Select(p => p.Replace('\\', '/')), StringComparer.OrdinalIgnoreCase);
                // OrderBy is stable, so prioritised files come first and both groups keep their
                // listing order: with [a, b, c] and priority {c} the order becomes [c, a, b].
                filesToProcess = filesToProcess.OrderBy(file => priority.Contains(file.RelativePath) ? 0 : 1).ToList();
            }

            telemetry.SetContext(GetResourceKind(folderPath), filesToProcess.Count, rawCount, filesToProcess.Count - rawCount);

            // Created here, passed only to rename detection, and disposed when the method ends.
            using var dbWriteLock = new SemaphoreSlim(1, 1);
            // Matched old paths are dropped from stored so the deletion step below does not remove
            // rows that rename detection kept.
            var renamed = await DetectExternalRenamesAsync(stored, diskRelativePaths, filesToProcess, dbWriteLock, ct).ConfigureAwait(false);
            foreach (var rename in renamed)
                stored.Remove(rename.OldRelativePath);

            // Rows whose file is no longer in the folder go, with their filter index entries (the
            // fingerprints and analyses follow through the foreign keys).
            deletedFiles.AddRange(stored.Values
                .Where(row => !diskRelativePaths.ContainsKey(row.RelativePath))
                .Select(row => new ScannedFile
                {
                    RelativePath = row.RelativePath,
                    Size = row.Size,
                    Modified = new DateTime(row.ModifiedTicks, DateTimeKind.Utc)
                }));
            // The transaction is opened only when there is something to delete.
            if (deletedFiles.Count > 0)
            {
                var sw = Stopwatch.StartNew();
                await DeleteRowsAsync(deletedFiles.Select(file => file.RelativePath).ToList(), ct).ConfigureAwait(false);
                telemetry.RecordStage("db-delete-batch", sw.Elapsed);
            }

            // Counts only new and changed files, so progress is shown over work still to do rather
            // than over the whole folder.
            var total = filesToProcess.Count;
            var processed = 0;
            var stopped = false;
            foreach (var file in filesToProcess)
            {
                ct.ThrowIfCancellationRequested();
                // Stopping leaves the files not yet indexed for a later scan, because their rows
                // still differ from disk.
                if (_stopRequested?.Invoke() == true)
                {
                    stopped = true;
                    break;
                }

                var scanned = await IndexFileAsync(file.FilePath, file.RelativePath, file.Size, file.ModifiedUtc, file.Existing, telemetry, ct).ConfigureAwait(false);
                if (scanned is not null)
                    (file.Existing is null ? newFiles : modifiedFiles).Add(scanned);
                processed++;
                telemetry.UpdateProgress(processed, total);
                _progressCallback?.Invoke("Indexing files...", processed, total);
            }

            // Completed is false only when a stop request broke the loop; StopReason is None
            // either way here.
            var result = new FileScanResult
            {
                New = newFiles,
                Modified = modifiedFiles,
                Deleted = deletedFiles,
                Renamed = renamed,
                Completed = !stopped,
                StopReason = FileScanStopReason.None
            };
            telemetry.Complete(result, newFiles.Count, modifiedFiles.Count, deletedFiles.Count);
            return result;
        }
        catch (Exception ex)
        {
            // Cancellation also passes through here, because the catch takes every exception and
            // rethrows it after recording the failure.
            telemetry.Fail(ex, newFiles.Count, modifiedFiles.Count, deletedFiles.Count);
            throw;
        }
    }

    /// <summary>
    /// Reads one new or changed file and writes its row. Returns null when the file vanished
    /// before it could be read.
    /// </summary>
    private async Task<ScannedFile?> IndexFileAsync(
        string filePath,
        string relativePath,
        long size,
        DateTime modifiedUtc,
        StoredFile? existing,
        ScanTelemetry telemetry,
        CancellationToken ct)
    {
        var isRaw = MediaFileSupport.IsRawPath(filePath);
        // Stays false on any exception or early return, so the RAW queue is told the metadata was
        // not stored.
        var metadataWritten = false;
        try
        {
            var sw = Stopwatch.StartNew();
            ThumbnailGenerationResult? thumbnail = null;
            try
            {
                thumbnail = await _thumbnailService.EnsureThumbnailAsync(filePath, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failure caused by the file disappearing ends indexing with null and no row
                // written. Any other failure continues without a thumbnail, and cancellation is
                // never swallowed.
                if (!File.Exists(filePath)) return null;
                _logger.LogWarning(ex, "[SCAN] Thumbnail failed for {RelativePath}. Continuing without a thumbnail.", relativePath);
            }
            telemetry.RecordStage(isRaw ? "raw-preview" : "nonraw-thumbnail", sw.Elapsed, relativePath);

            sw.Restart();
            FileMetadataStorageSnapshot snapshot;
            try
            {
                snapshot = await _fileMetadataService.GetStorageSnapshotAsync(filePath, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The same rule as for the thumbnail: a vanished file gives null, any other
                // failure an empty snapshot.
                if (!File.Exists(filePath)) return null;
                _logger.LogWarning(ex, "[SCAN] Metadata snapshot failed for {RelativePath}. Proceeding without cached metadata.", relativePath);
                snapshot = new FileMetadataStorageSnapshot();
            }
            telemetry.RecordStage(isRaw ? "raw-metadata" : "nonraw-metadata", sw.Elapsed, relativePath);

            // Hashes the three JSON parts that will be stored.
            var metadataHash = _fileMetadataService.ComputeStorageHash(snapshot.ExifJson, snapshot.IptcJson, snapshot.AppMetadataJson);
            // Receives the thumbnail's fingerprint when there is one, together with the existing
            // row.
            var sourceFingerprint = ResolveStoredFingerprint(filePath, size, modifiedUtc.Ticks, thumbnail?.SourceFingerprint, existing);
            var scanned = new ScannedFile
            {
                RelativePath = relativePath,
                Size = size,
                Modified = modifiedUtc,
                IndexedAt = DateTime.UtcNow,
                SourceFingerprint = sourceFingerprint,
                ThumbnailGuid = thumbnail?.ThumbnailGuid,
                ThumbnailHash = thumbnail?.ThumbnailHash,
                ThumbnailModified = thumbnail?.ThumbnailModifiedUtc,
                ExifJson = snapshot.ExifJson,
                IptcJson = snapshot.IptcJson,
                AppMetadataJson = snapshot.AppMetadataJson,
                MetadataHash = metadataHash
            };

            IReadOnlyList<VisualFingerprintRecord> fingerprints = [];
            // A new file gets this id. For a changed file the id is still passed, but the upsert's
            // conflict branch keeps the stored file_id.
            var fileId = Guid.NewGuid();
            // Fingerprints are computed only for files with no row; for a changed file the list
            // stays empty.
            if (existing is null)
                fingerprints = await TryComputeNewFileFingerprintsAsync(filePath, fileId, thumbnail?.PreviewBytes, ct).ConfigureAwait(false);

            sw.Restart();
            // The row and its filter index entry are committed together, so either both change or
            // neither does.
            await using (var transaction = (SqliteTransaction)await _connection.BeginTransactionAsync(ct).ConfigureAwait(false))
            {
                await UpsertRowAsync(scanned, fileId, transaction, ct).ConfigureAwait(false);
                await CatalogFileRowWriter.RefreshFilterIndexAsync(_connection, transaction, [relativePath], ct).ConfigureAwait(false);
                await transaction.CommitAsync(ct).ConfigureAwait(false);
            }
            // Runs after the commit, in its own step; an exception here propagates with the row
            // already committed and metadataWritten still false.
            await InsertVisualFingerprintsAsync(_connection, fingerprints, ct).ConfigureAwait(false);
            telemetry.RecordStage(existing is null ? "db-insert" : "db-update", sw.Elapsed, relativePath);
            metadataWritten = true;

            _fileIndexedCallback?.Invoke(scanned, thumbnail?.ThumbnailPath, true);
            _logger.LogDebug("[SCAN] {Kind} file: {RelativePath}", existing is null ? "New" : "Updated", relativePath);
            return scanned;
        }
        finally
        {
            // A reader waiting for this RAW file's metadata learns whether the row now has it.
            if (isRaw) _rawMetadataQueue?.Complete(filePath, metadataWritten);
        }
    }

    /// <summary>
    /// Reads every row of the files table; Dapper maps each column to StoredFileRow through its
    /// alias.
    /// </summary>
    private async Task<Dictionary<string, StoredFile>> LoadStoredFilesAsync(CancellationToken ct)
    {
        var rows = await _connection.QueryAsync<StoredFileRow>(new CommandDefinition(
            """
            SELECT relative_path AS RelativePath, size AS Size, modified AS Modified, indexed_at AS IndexedAt,
                   source_fingerprint AS SourceFingerprint, thumbnail_guid AS ThumbnailGuid,
                   thumbnail_hash AS ThumbnailHash, thumbnail_modified AS ThumbnailModified,
                   exif_json AS ExifJson, iptc_json AS IptcJson, app_metadata_json AS AppMetadataJson,
                   metadata_hash AS MetadataHash
            FROM files
            """,
            cancellationToken: ct)).ConfigureAwait(false);

        var stored = new Dictionary<string, StoredFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            // Because the map is case-insensitive, rows whose paths differ only by case collapse
            // into the last one read.
            stored[row.RelativePath] = new StoredFile(
                row.RelativePath,
                row.Size,
                ParseUtc(row.Modified)?.Ticks ?? 0,
                ParseUtc(row.IndexedAt),
                row.SourceFingerprint,
                row.ThumbnailGuid ?? string.Empty,
                row.ThumbnailHash ?? string.Empty,
                ParseUtc(row.ThumbnailModified)?.Ticks ?? 0,
                row.ExifJson,
                row.IptcJson,
                row.AppMetadataJson,
                row.MetadataHash ?? string.Empty);
        }

        return stored;
    }

    /// <summary>
    /// Timestamps are written as round-trip "O" text, which ParseUtc reads back.
    /// </summary>
    private async Task UpsertRowAsync(ScannedFile file, Guid fileId, SqliteTransaction transaction, CancellationToken ct)
    {
        // file_id is not updated, so a changed file keeps its id and everything joined to it.
        await _connection.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO files (file_id, relative_path, size, modified, indexed_at, source_fingerprint, thumbnail_guid, thumbnail_hash, thumbnail_modified, exif_json, iptc_json, app_metadata_json, metadata_hash)
            VALUES (@FileId, @RelativePath, @Size, @Modified, @IndexedAt, @SourceFingerprint, @ThumbnailGuid, @ThumbnailHash, @ThumbnailModified, @ExifJson, @IptcJson, @AppMetadataJson, @MetadataHash)
            ON CONFLICT(relative_path) DO UPDATE SET
                size = excluded.size,
                modified = excluded.modified,
                indexed_at = excluded.indexed_at,
                source_fingerprint = excluded.source_fingerprint,
                thumbnail_guid = excluded.thumbnail_guid,
                thumbnail_hash = excluded.thumbnail_hash,
                thumbnail_modified = excluded.thumbnail_modified,
                exif_json = excluded.exif_json,
                iptc_json = excluded.iptc_json,
                app_metadata_json = excluded.app_metadata_json,
                metadata_hash = excluded.metadata_hash
            """,
            new
            {
                FileId = fileId.ToString(),
                file.RelativePath,
                file.Size,
                Modified = file.Modified.ToString("O"),
                IndexedAt = file.IndexedAt?.ToString("O"),
                file.SourceFingerprint,
                file.ThumbnailGuid,
                file.ThumbnailHash,
                ThumbnailModified = file.ThumbnailModified?.ToString("O"),
                file.ExifJson,
                file.IptcJson,
                file.AppMetadataJson,
                file.MetadataHash
            },
            transaction,
            cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes rows and their filter index entries in batches inside one transaction, so all
    /// batches commit together or none do.
    /// </summary>
    private async Task DeleteRowsAsync(IReadOnlyList<string> relativePaths, CancellationToken ct)
    {
        await using var transaction = (SqliteTransaction)await _connection.BeginTransactionAsync(ct).ConfigureAwait(false);
        for (var offset = 0; offset < relativePaths.Count; offset += 500)
        {
            // Dapper expands the IN list into one parameter per path, so batches of 500 keep each
            // statement bounded: 1200 paths run as 500, 500 and 200.
            var batch = relativePaths.Skip(offset).Take(500).ToList();
            await _connection.ExecuteAsync(new CommandDefinition(
                "DELETE FROM files WHERE relative_path IN @RelativePaths",
                new { RelativePaths = batch },
                transaction,
                cancellationToken: ct)).ConfigureAwait(false);
            await CatalogFileRowWriter.RemoveFilterIndexAsync(_connection, transaction, batch, ct).ConfigureAwait(false);
        }

        await transaction.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The folder's own media files, skipping hidden and system entries (dot-files included).
    /// </summary>
    private static IEnumerable<string> EnumerateMediaFiles(string folderPath)
    {
        // Listing is lazy. IgnoreInaccessible skips entries that cannot be read instead of
        // throwing, and files with the Hidden or System attribute are never returned.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System
        };
        return Directory.EnumerateFiles(folderPath, "*", options)
            .Where(path => !Path.GetFileName(path).StartsWith('.') && MediaFileSupport.IsTrackedMediaPath(path));
    }

    /// <summary>
    /// Classifies the folder's drive for telemetry, falling back to Local when the root is empty or
    /// the drive cannot be queried.
    /// </summary>
    private static ResourceKind GetResourceKind(string folderPath)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(folderPath));
            if (string.IsNullOrEmpty(root)) return ResourceKind.Local;
            return new DriveInfo(root).DriveType switch
            {
                DriveType.Network => ResourceKind.Network,
                DriveType.Removable => ResourceKind.Removable,
                _ => ResourceKind.Local
            };
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return ResourceKind.Local;
        }
    }

    /// <summary>
    /// Null or unparsable text gives null. RoundtripKind keeps a 'Z' or offset, and ToUniversalTime
    /// then converts the value to UTC; a value with no offset is treated as local time.
    /// </summary>
    private static DateTime? ParseUtc(string? value)
        => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.ToUniversalTime()
            : null;

    /// <summary>
    /// Every timestamp column is read as text and converted by ParseUtc in LoadStoredFilesAsync.
    /// </summary>
    private sealed class StoredFileRow
    {
        public string RelativePath { get; init; } = string.Empty;
        public long Size { get; init; }
        public string? Modified { get; init; }
        public string? IndexedAt { get; init; }
        public string? SourceFingerprint { get; init; }
        public string? ThumbnailGuid { get; init; }
        public string? ThumbnailHash { get; init; }
        public string? ThumbnailModified { get; init; }
        public string? ExifJson { get; init; }
        public string? IptcJson { get; init; }
        public string? AppMetadataJson { get; init; }
        public string? MetadataHash { get; init; }
    }
}
