/*
 * Maintains a folder's SQLite catalog and reads and writes per-file data in it: stored relative
 * paths, deletion of file rows, custom sort ranks, and metadata, AI and edit drafts. Writes first
 * take folder access through CatalogWorkAccess, then run inside
 * SqliteWriteCoordinator.RunSerializedAsync keyed by the database path, on a connection opened
 * inside that callback. Maintenance ties several steps together in a fixed order: it lists media
 * files on disk, deletes rows whose files are gone, cleans thumbnails, compacts the database and
 * recounts rows. Metadata reads try each resolved catalog reference in turn and fall back to
 * reading the file itself.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Core.Ordering;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SytaRio.Data;

public sealed partial class CatalogService : ICatalogService, IStoredHashInvalidation, IDisposable
{
    /// <summary>
    /// Returns the distinct non-blank relative paths stored in the current catalog, sorted. Returns
    /// an empty array when OpenCurrentReadConnectionAsync yields no connection.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetStoredRelativePathsAsync(CancellationToken ct = default)
    {
        await using var connection = await OpenCurrentReadConnectionAsync(ct).ConfigureAwait(false);
        if (connection is null)
        {
            return Array.Empty<string>();
        }

        var entries = await connection.QueryAsync<string>(new CommandDefinition(
            """
            SELECT relative_path
            FROM files
            WHERE relative_path IS NOT NULL
            ORDER BY relative_path
            """,
            cancellationToken: ct)).ConfigureAwait(false);

        // Duplicates are removed case-insensitively after the SQL ORDER BY, and Distinct keeps the
        // first occurrence. Rows "A.jpg" and "a.jpg" sort under SQLite's default binary ordering
        // with "A.jpg" first, so only "A.jpg" is returned.
        return entries
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Does nothing when no catalog is current. Otherwise it passes the current state on, so the
    /// rest of the work uses the folder and database captured here.
    /// </summary>
    public Task DeleteFilesByRelativePathsAsync(IReadOnlyList<string> relativePaths, CancellationToken ct = default)
    {
        var current = Current;
        return current is null
            ? Task.CompletedTask
            : DeleteFilesByRelativePathsAsync(current, relativePaths, ct);
    }

    /// <summary>
    /// Deletes file rows, and their filter index entries, whose relative_path matches one of the
    /// given paths. Blank paths are dropped, and duplicates that differ only in case are collapsed
    /// before any access is taken.
    /// </summary>
    private async Task DeleteFilesByRelativePathsAsync(CatalogState current, IReadOnlyList<string> relativePaths, CancellationToken ct)
    {
        // An empty list returns before folder access or a write slot is acquired.
        if (relativePaths.Count == 0)
        {
            return;
        }

        var uniquePaths = relativePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (uniquePaths.Count == 0)
        {
            return;
        }

        // Folder access is held for the whole serialized write and released when the method
        // returns.
        await using var access = await CatalogWorkAccess.AcquireFoldersAsync(new[] { current.FolderPath }, ct).ConfigureAwait(false);

        await SqliteWriteCoordinator.RunSerializedAsync(current.DatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(current.DatabasePath, writeCt);

            // Paths are deleted in chunks of 500, so each DELETE binds at most 500 parameters. For
            // example, 1,234 paths give batches at offsets 0, 500 and 1000, with sizes 500, 500
            // and 234.
            for (var offset = 0; offset < uniquePaths.Count; offset += 500)
            {
                var batch = uniquePaths.Skip(offset).Take(500).ToList();
                if (batch.Count == 0)
                {
                    continue;
                }

                // The placeholder list and parameter set are rebuilt for each batch, so names
                // restart at p0 and never go past p499.
                var placeholders = new StringBuilder();
                var parameters = new DynamicParameters();

                for (var index = 0; index < batch.Count; index++)
                {
                    if (index > 0)
                    {
                        placeholders.Append(',');
                    }

                    var paramName = $"p{index}";
                    placeholders.Append($"@{paramName}");
                    parameters.Add(paramName, batch[index]);
                }

                // The IN clause matches relative_path exactly as stored. Only the parameter names
                // are put into the SQL text, and the path values are bound as parameters.
                await connection.ExecuteAsync(
                    $"DELETE FROM files WHERE relative_path IN ({placeholders})",
                    parameters).ConfigureAwait(false);

                // The filter index rows for the same batch are removed on the same connection
                // right after the file rows.
                await DeleteFileFilterIndexEntriesAsync(connection, null, batch, writeCt).ConfigureAwait(false);
            }
        }, ct);
    }

    /// <summary>
    /// Brings the current catalog back in line with the folder on disk. With no current catalog it
    /// returns an empty result and changes nothing.
    /// </summary>
    public async Task<CatalogMaintenanceResult> RunMaintenanceAsync(CancellationToken ct = default)
    {
        var current = Current;
        if (current is null)
        {
            return new CatalogMaintenanceResult();
        }

        await using var access = await CatalogWorkAccess.AcquireFoldersAsync(new[] { current.FolderPath }, ct).ConfigureAwait(false);

        var folderPath = current.FolderPath;
        var databasePath = current.DatabasePath;
        // Size is measured before any change, so the result can report what compaction and
        // deletion saved.
        var databaseBytesBefore = GetDatabaseStorageBytes(databasePath);

        // Listing the directory runs on the thread pool. Only top-level files are listed, files
        // with the System attribute and inaccessible entries are skipped, and only tracked media
        // paths are kept. Cancellation is checked once per file.
        var existingRelativePaths = await Task.Run(() =>
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var options = new EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = false,
                AttributesToSkip = FileAttributes.System,
                BufferSize = 64 * 1024
            };

            foreach (var filePath in Directory.EnumerateFiles(folderPath, "*", options))
            {
                ct.ThrowIfCancellationRequested();
                if (!MediaFileSupport.IsTrackedMediaPath(filePath))
                {
                    continue;
                }

                // Disk paths go through the same normalization applied to stored paths below, so
                // both sides are compared in one form. The set is case-insensitive.
                var relativePath = NormalizeRelativePath(Path.GetRelativePath(folderPath, filePath));
                if (!string.IsNullOrWhiteSpace(relativePath))
                {
                    result.Add(relativePath);
                }
            }

            return result;
        }, ct);

        await using var snapshotConnection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, ct).ConfigureAwait(false);
        IEnumerable<string> storedRelativePaths = await snapshotConnection.QueryAsync<string>(new CommandDefinition(
            "SELECT relative_path FROM files WHERE relative_path IS NOT NULL",
            cancellationToken: ct)).ConfigureAwait(false);

        // A stored path is stale when its normalized form is not among the files found on disk.
        // The raw stored value is kept, so the later DELETE matches the row as it was written.
        var staleRelativePaths = storedRelativePaths
            .Where(path => !existingRelativePaths.Contains(NormalizeRelativePath(path)))
            .ToList();

        if (staleRelativePaths.Count > 0)
        {
            // Deletion reuses the batched delete path with the captured state, which runs its own
            // serialized write.
            await DeleteFilesByRelativePathsAsync(current, staleRelativePaths, ct);
        }

        // Thumbnails are cleaned before compaction, and the file count is read only after both
        // have finished.
        var thumbnailMaintenance = await RunThumbnailMaintenanceAsync(folderPath, ct);
        await CompactDatabaseAsync(databasePath, ct);

        // The cached FileCount is refreshed from the table before CatalogUpdated is raised, so
        // handlers of the event read the new count.
        current.FileCount = await snapshotConnection.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COUNT(*) FROM files",
            cancellationToken: ct)).ConfigureAwait(false);
        CatalogUpdated?.Invoke(this, folderPath);

        // DeletedMissingFileRecords counts stale stored values, not distinct files. The size after
        // is measured last, after VACUUM.
        return new CatalogMaintenanceResult
        {
            DeletedMissingFileRecords = staleRelativePaths.Count,
            DeletedOrphanedThumbnails = thumbnailMaintenance.DeletedOrphanedThumbnails,
            DeletedUnexpectedThumbnailFiles = thumbnailMaintenance.DeletedUnexpectedThumbnailFiles,
            RelocatedThumbnails = thumbnailMaintenance.RelocatedThumbnails,
            DatabaseBytesBefore = databaseBytesBefore,
            DatabaseBytesAfter = GetDatabaseStorageBytes(databasePath)
        };
    }

    /// <summary>
    /// The first checkpoint folds pending WAL pages into the main file before VACUUM rebuilds it.
    /// The second checkpoint truncates the WAL again after the VACUUM's own writes, so the -wal
    /// file does not keep the reclaimed space.
    /// </summary>
    private static async Task CompactDatabaseAsync(string databasePath, CancellationToken ct)
    {
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, ct).ConfigureAwait(false);

        await using var command = connection.CreateCommand();
        command.CommandText = """
                              PRAGMA wal_checkpoint(TRUNCATE);
                              VACUUM;
                              PRAGMA wal_checkpoint(TRUNCATE);
                              """;
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Sums the sizes of the database file and its -wal and -shm companions. A missing file adds 0,
    /// and any error reading one file is ignored, so the total counts only what could be read. For
    /// example, a 10 MB main file, a 2 MB WAL and no shm file give 12 MB.
    /// </summary>
    private static long GetDatabaseStorageBytes(string databasePath)
    {
        long total = 0;

        foreach (var path in EnumerateDatabaseArtifactPaths(databasePath))
        {
            try
            {
                if (File.Exists(path))
                {
                    total += new FileInfo(path).Length;
                }
            }
            catch
            {
            }
        }

        return total;
    }

    /// <summary>
    /// Yields the main file path first, then its SQLite WAL and shared-memory companions, which are
    /// named by suffixing the path.
    /// </summary>
    private static IEnumerable<string> EnumerateDatabaseArtifactPaths(string databasePath)
    {
        yield return databasePath;
        yield return databasePath + "-wal";
        yield return databasePath + "-shm";
    }

    public async Task<int> GetFileCountAsync(CancellationToken ct = default)
    {
        // Returns 0 only when there is no current catalog and no database path is remembered
        // either. If either one is present, the count comes from GetFileCountInternalAsync.
        if (Current is null && string.IsNullOrWhiteSpace(_currentDatabasePath))
        {
            return 0;
        }

        return await GetFileCountInternalAsync(ct);
    }

    /// <summary>
    /// Replaces the whole custom order. Every row's custom_rank is cleared, then the listed files
    /// get fresh ranks in list order, all in one transaction. Files not in the list are left with a
    /// NULL rank. An empty list returns without clearing anything.
    /// </summary>
    public async Task SaveCustomOrderAsync(IReadOnlyList<Guid> orderedFileIds, CancellationToken ct = default)
    {
        var current = Current;
        if (orderedFileIds.Count == 0 || current is null)
        {
            return;
        }

        await using var access = await CatalogWorkAccess.AcquireFoldersAsync(new[] { current.FolderPath }, ct).ConfigureAwait(false);

        await SqliteWriteCoordinator.RunSerializedAsync(current.DatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(current.DatabasePath, writeCt);

            await using var transaction = await connection.BeginTransactionAsync(writeCt);
            await connection.ExecuteAsync("UPDATE files SET custom_rank = NULL", transaction: transaction);
            // With no bounds on either side, Between produces one rank per listed file. It is
            // indexed by list position, so the first file gets ranks[0].
            var ranks = FractionalRank.Between(null, null, orderedFileIds.Count);
            for (var index = 0; index < orderedFileIds.Count; index++)
            {
                await connection.ExecuteAsync(
                    "UPDATE files SET custom_rank = @Rank WHERE file_id = @FileId",
                    new { Rank = ranks[index], FileId = orderedFileIds[index].ToString() },
                    transaction: transaction);
            }

            await transaction.CommitAsync(writeCt);
        }, ct);
    }

    /// <summary>
    /// Re-ranks only the given files so they fall between two neighbours. Either neighbour may be
    /// null or Guid.Empty, which means there is no bound on that side. Other rows keep their ranks.
    /// </summary>
    public async Task SaveCustomOrderRangeAsync(
        Guid? previousFileId,
        Guid? nextFileId,
        IReadOnlyList<Guid> orderedFileIds,
        CancellationToken ct = default)
    {
        var current = Current;
        if (orderedFileIds.Count == 0 || current is null)
        {
            return;
        }

        await using var access = await CatalogWorkAccess.AcquireFoldersAsync(new[] { current.FolderPath }, ct).ConfigureAwait(false);

        await SqliteWriteCoordinator.RunSerializedAsync(current.DatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(current.DatabasePath, writeCt);
            await using var transaction = await connection.BeginTransactionAsync(writeCt);

            // Reads a file's custom_rank inside the transaction. A missing or empty id yields null
            // without querying, and so does an unknown id, because ExecuteScalar returns null when
            // there is no row.
            static async Task<string?> ReadRankAsync(SqliteConnection connection, DbTransaction transaction, Guid? fileId)
            {
                if (fileId is null || fileId == Guid.Empty)
                {
                    return null;
                }

                return await connection.ExecuteScalarAsync<string?>(
                    "SELECT custom_rank FROM files WHERE file_id = @FileId",
                    new { FileId = fileId.Value.ToString() },
                    transaction);
            }

            var previousRank = await ReadRankAsync(connection, transaction, previousFileId);
            var nextRank = await ReadRankAsync(connection, transaction, nextFileId);

            // A fresh backfill is needed when a named neighbour has no rank, or when both ranks
            // exist but are not strictly increasing under ordinal comparison. For example,
            // previousRank "m" and nextRank "c" compare above 0, which triggers it.
            var needsFreshBackfill = (previousFileId.HasValue && previousFileId != Guid.Empty && previousRank is null)
                || (nextFileId.HasValue && nextFileId != Guid.Empty && nextRank is null)
                || (previousRank is not null && nextRank is not null && string.CompareOrdinal(previousRank, nextRank) >= 0);

            if (needsFreshBackfill)
            {
                // The backfill runs inside this transaction, so it commits or rolls back together
                // with the range update. Both neighbour ranks are read again afterwards because
                // the backfill may have given them values.
                await BackfillCustomRankAsync(connection, writeCt, transaction);
                previousRank = await ReadRankAsync(connection, transaction, previousFileId);
                nextRank = await ReadRankAsync(connection, transaction, nextFileId);
            }

            // A neighbour that still has no rank after the backfill is passed as null, the same as
            // an absent neighbour.
            var ranks = FractionalRank.Between(previousRank, nextRank, orderedFileIds.Count);
            for (var index = 0; index < orderedFileIds.Count; index++)
            {
                await connection.ExecuteAsync(
                    "UPDATE files SET custom_rank = @Rank WHERE file_id = @FileId",
                    new { Rank = ranks[index], FileId = orderedFileIds[index].ToString() },
                    transaction: transaction);
            }

            await transaction.CommitAsync(writeCt);
        }, ct);
    }

    /// <summary>
    /// Gives a fractional rank to each row that has a legacy custom_order but no custom_rank yet.
    /// Rows that already have a rank are never touched.
    /// </summary>
    private static async Task BackfillCustomRankAsync(SqliteConnection connection, CancellationToken ct, DbTransaction? callerTransaction = null)
    {
        // Legacy rows are read in custom_order order, so the ranks they receive keep that same
        // relative order. Inside a caller's transaction the backfill runs in it; otherwise it
        // opens and commits its own.
        var legacyIds = (await connection.QueryAsync<string>(
            new CommandDefinition(
                "SELECT file_id FROM files WHERE custom_rank IS NULL AND custom_order IS NOT NULL ORDER BY custom_order",
                transaction: callerTransaction,
                cancellationToken: ct)).ConfigureAwait(false)).ToList();
        // With no legacy rows it returns before any transaction is opened.
        if (legacyIds.Count == 0)
        {
            return;
        }

        var ranks = FractionalRank.Between(null, null, legacyIds.Count);
        // A transaction of its own is opened only when the caller passed none. In that case
        // ownTransaction is null, and the await using disposes nothing.
        await using var ownTransaction = callerTransaction is null ? await connection.BeginTransactionAsync(ct).ConfigureAwait(false) : null;
        var transaction = callerTransaction ?? ownTransaction;

        for (var index = 0; index < legacyIds.Count; index++)
        {
            await connection.ExecuteAsync(
                new CommandDefinition(
                    "UPDATE files SET custom_rank = @Rank WHERE file_id = @FileId",
                    new { Rank = ranks[index], FileId = legacyIds[index] },
                    transaction,
                    cancellationToken: ct)).ConfigureAwait(false);
        }

        if (ownTransaction is not null)
        {
            await ownTransaction.CommitAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Convenience overload that asks for every metadata section.
    /// </summary>
    public Task<FileMetadataDocument> GetFileMetadataAsync(string filePath, CancellationToken ct = default) =>
        GetFileMetadataAsync(filePath, FileMetadataSections.All, ct);

    /// <summary>
    /// Returns metadata for a file. It tries each resolved catalog reference in order and returns
    /// the document from the first row found. If no reference resolves, it returns the empty
    /// document from CreateDocument. If references resolve but none has a row, it reads the file
    /// itself. Each stage is timed through DatabasePerformanceDiagnostics.
    /// </summary>
    public async Task<FileMetadataDocument> GetFileMetadataAsync(
        string filePath,
        FileMetadataSections sections,
        CancellationToken ct = default)
    {
        _logger.LogInformation("Reading metadata from catalog. FilePath={FilePath}, Sections={Sections}", filePath, sections);

        var resolvedReferenceBuildStopwatch = SytaRio.Data.Diagnostics.DatabasePerformanceDiagnostics.Shared.StartWatch();
        var references = await ResolveCatalogFileReferencesAsync(filePath, ct).ConfigureAwait(false);
        SytaRio.Data.Diagnostics.DatabasePerformanceDiagnostics.Shared.Complete(
            nameof(GetFileMetadataAsync),
            "ResolveReferences",
            resolvedReferenceBuildStopwatch,
            filePath,
            $"Sections={sections};References={references.Count}");

        if (references.Count == 0)
        {
            _logger.LogWarning("Could not resolve catalog file reference for {FilePath}.", filePath);
            return _fileMetadataService.CreateDocument(filePath);
        }

        foreach (var reference in references)
        {
            var rowReadStopwatch = SytaRio.Data.Diagnostics.DatabasePerformanceDiagnostics.Shared.StartWatch();
            // Each reference may point at a different database. The connection, command and reader
            // are disposed at the end of each loop pass, including passes that continue on a miss.
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(reference.DatabasePath, ct).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT exif_json, iptc_json, app_metadata_json, indexed_at FROM files WHERE relative_path = @RelativePath";
            command.Parameters.AddWithValue("@RelativePath", reference.RelativePath);

            await using var reader = await command.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct))
            {
                SytaRio.Data.Diagnostics.DatabasePerformanceDiagnostics.Shared.Complete(
                    nameof(GetFileMetadataAsync),
                    "ReadCatalogRow",
                    rowReadStopwatch,
                    filePath,
                    $"NoRow;Db={Path.GetFileName(reference.DatabasePath)};RelativePath={reference.RelativePath}");
                continue;
            }

            // Any of the four columns may be NULL, and each is passed on as null rather than an
            // empty string.
            var exifJson = reader.IsDBNull(0) ? null : reader.GetString(0);
            var iptcJson = reader.IsDBNull(1) ? null : reader.GetString(1);
            var appMetadataJson = reader.IsDBNull(2) ? null : reader.GetString(2);
            var indexedAt = reader.IsDBNull(3) ? null : reader.GetString(3);
            SytaRio.Data.Diagnostics.DatabasePerformanceDiagnostics.Shared.Complete(
                nameof(GetFileMetadataAsync),
                "ReadCatalogRow",
                rowReadStopwatch,
                filePath,
                $"Hit;Db={Path.GetFileName(reference.DatabasePath)};RelativePath={reference.RelativePath}");

            _logger.LogInformation("Found metadata in catalog. FilePath={FilePath}, Database={DatabasePath}, RelativePath={RelativePath}", filePath, reference.DatabasePath, reference.RelativePath);
            // The raw-file flag is taken from the extension only, and it just decides whether
            // building the document is timed and logged.
            return CreateCatalogMetadataDocumentFromStorage(
                filePath,
                exifJson,
                iptcJson,
                appMetadataJson,
                indexedAt,
                sections,
                MediaFileSupport.IsRawExtension(Path.GetExtension(filePath)));
        }

        // Reached only when references exist but none has a row. The warning names the first
        // reference's database and lists every relative path that was tried.
        _logger.LogWarning("File not found in catalog. FilePath={FilePath}, Database={DatabasePath}, RelativePathCandidates={RelativeCandidates}", filePath, references[0].DatabasePath, string.Join(", ", references.Select(reference => reference.RelativePath)));

        var readFileStopwatch = SytaRio.Data.Diagnostics.DatabasePerformanceDiagnostics.Shared.StartWatch();
        var fileMetadata = await _fileMetadataService.GetFileMetadataAsync(filePath, sections).ConfigureAwait(false);
        SytaRio.Data.Diagnostics.DatabasePerformanceDiagnostics.Shared.Complete(
            nameof(GetFileMetadataAsync),
            "FallbackReadFromFile",
            readFileStopwatch,
            filePath,
            $"Sections={sections}");

        return fileMetadata;
    }

    /// <summary>
    /// Builds the document from stored JSON columns through the metadata service. For raw files it
    /// also logs how long that took and how many file, EXIF and IPTC fields came out.
    /// </summary>
    private FileMetadataDocument CreateCatalogMetadataDocumentFromStorage(
        string filePath,
        string? exifJson,
        string? iptcJson,
        string? appMetadataJson,
        string? indexedAt,
        FileMetadataSections sections,
        bool isRawFile)
    {
        var stopwatch = isRawFile ? System.Diagnostics.Stopwatch.StartNew() : null;
        var document = _fileMetadataService.CreateDocumentFromStorage(
            filePath,
            exifJson,
            iptcJson,
            appMetadataJson,
            indexedAt,
            sections);

        if (stopwatch is not null)
        {
            stopwatch.Stop();
            _logger.LogInformation(
                "[RAW-META][Catalog] Storage document materialized. File={FilePath}; Sections={Sections}; FileFields={FileFields}; ExifFields={ExifFields}; IptcFields={IptcFields}; ElapsedMs={ElapsedMs}",
                filePath,
                sections,
                document.FileFields.Count,
                document.ExifFields.Count,
                document.IptcFields.Count,
                stopwatch.Elapsed.TotalMilliseconds);
        }

        return document;
    }

    /// <summary>
    /// Tries each resolved reference in order and returns the first draft found. Null means no
    /// reference resolved, or none held a usable draft.
    /// </summary>
    public async Task<StoredAiMetadataDraft?> GetAiMetadataDraftAsync(string filePath, CancellationToken ct = default)
    {
        var references = await ResolveCatalogFileReferencesAsync(filePath, ct).ConfigureAwait(false);
        if (references.Count == 0)
        {
            _logger.LogWarning("Could not resolve catalog file reference while reading stored AI metadata for {FilePath}.", filePath);
            return null;
        }

        foreach (var reference in references)
        {
            var draft = await GetAiMetadataDraftAsync(reference.DatabasePath, reference.RelativePath, ct).ConfigureAwait(false);
            if (draft is not null)
            {
                return draft;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads the stored AI draft for one row. The database path is made absolute first, so the work
    /// access and the connection use the same path whatever form the caller passed.
    /// </summary>
    public async Task<StoredAiMetadataDraft?> GetAiMetadataDraftAsync(string catalogDatabasePath, string relativePath, CancellationToken ct = default)
    {
        var normalizedDatabasePath = Path.GetFullPath(catalogDatabasePath);
        await using var access = await AcquireCatalogDatabaseWorkAsync(normalizedDatabasePath, ct).ConfigureAwait(false);

        // Normalization happens after access is acquired. A path that normalizes to blank returns
        // null without opening a connection.
        var normalizedRelativePath = NormalizeStoredRelativePath(relativePath);
        if (string.IsNullOrWhiteSpace(normalizedRelativePath))
        {
            return null;
        }

        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(normalizedDatabasePath, ct).ConfigureAwait(false);
        // EnsureColumnExistsAsync is called for ai_metadata before the SELECT that reads that
        // column.
        await EnsureColumnExistsAsync(connection, "files", "ai_metadata", "TEXT", ct).ConfigureAwait(false);

        var json = await connection.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT ai_metadata FROM files WHERE relative_path = @RelativePath",
            new { RelativePath = normalizedRelativePath },
            cancellationToken: ct)).ConfigureAwait(false);

        // No row, a NULL value and whitespace-only text all end here as null.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Malformed JSON is logged with the path and database and treated as no draft, instead of
        // failing the caller.
        try
        {
            return JsonSerializer.Deserialize<StoredAiMetadataDraft>(json);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to parse stored AI metadata for relative path {RelativePath} in catalog database {DatabasePath}", normalizedRelativePath, normalizedDatabasePath);
            return null;
        }
    }

    /// <summary>
    /// Unlike the read, which tries every reference, this writes only to the first resolved
    /// reference. With no reference it logs a warning and returns.
    /// </summary>
    public async Task SaveAiMetadataDraftAsync(string filePath, StoredAiMetadataDraft? draft, CancellationToken ct = default)
    {
        var references = await ResolveCatalogFileReferencesAsync(filePath, ct).ConfigureAwait(false);
        if (references.Count == 0)
        {
            _logger.LogWarning("Could not resolve catalog file reference while saving stored AI metadata for {FilePath}.", filePath);
            return;
        }

        var reference = references[0];
        await SaveAiMetadataDraftAsync(reference.DatabasePath, reference.RelativePath, draft, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores the AI draft for one row as JSON, or writes NULL when draft is null, which clears any
    /// stored draft. An UPDATE that matches no row changes nothing and reports no error.
    /// </summary>
    public async Task SaveAiMetadataDraftAsync(string catalogDatabasePath, string relativePath, StoredAiMetadataDraft? draft, CancellationToken ct = default)
    {
        var normalizedDatabasePath = Path.GetFullPath(catalogDatabasePath);
        await using var access = await AcquireCatalogDatabaseWorkAsync(normalizedDatabasePath, ct).ConfigureAwait(false);

        var normalizedRelativePath = NormalizeStoredRelativePath(relativePath);
        if (string.IsNullOrWhiteSpace(normalizedRelativePath))
        {
            return;
        }

        // Serialization happens before the serialized write starts, so a serialization failure
        // never takes a write slot.
        var json = draft is null ? null : JsonSerializer.Serialize(draft);

        await SqliteWriteCoordinator.RunSerializedAsync(normalizedDatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(normalizedDatabasePath, writeCt).ConfigureAwait(false);
            // The column check runs again inside the write callback, on the connection that does
            // the UPDATE.
            await EnsureColumnExistsAsync(connection, "files", "ai_metadata", "TEXT", writeCt).ConfigureAwait(false);
            await connection.ExecuteAsync(new CommandDefinition(
                """
                UPDATE files
                SET ai_metadata = @AiMetadata
                WHERE relative_path = @RelativePath
                """,
                new
                {
                    AiMetadata = json,
                    RelativePath = normalizedRelativePath
                },
                cancellationToken: writeCt)).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the metadata edit draft the same way as the AI draft: every resolved reference is
    /// tried in order and the first non-null draft is returned. Null means nothing was found.
    /// </summary>
    public async Task<StoredMetadataEditDraft?> GetMetadataEditDraftAsync(string filePath, CancellationToken ct = default)
    {
        var references = await ResolveCatalogFileReferencesAsync(filePath, ct).ConfigureAwait(false);
        if (references.Count == 0)
        {
            _logger.LogWarning("Could not resolve catalog file reference while reading metadata edit draft for {FilePath}.", filePath);
            return null;
        }

        foreach (var reference in references)
        {
            var draft = await GetMetadataEditDraftAsync(reference.DatabasePath, reference.RelativePath, ct).ConfigureAwait(false);
            if (draft is not null)
            {
                return draft;
            }
        }

        return null;
    }
}
