/*
 * Builds and upserts one filter-index row per catalog file from its stored EXIF and IPTC JSON,
 * turning the raw tags into a date-only string, trimmed camera and lens text, an ISO number, a
 * lowercase extension and a readiness code. It also raises scan progress and file-indexed events,
 * and keeps a counter of active scans with a shared completion signal that closing can await.
 * Closing takes folder work access, cancels any incremental scan, waits for pending thumbnail and
 * background writes, then disposes the connection and clears the SQLite pool before resetting the
 * current catalog state. Thumbnail maintenance deletes stray or unreferenced files under the
 * thumbs directory, moves the remaining ones to their expected adaptive path, and splits any
 * nested folder that holds more than 512 thumbnails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using Dapper;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;
using SytaRio.Data.Connection;
using SytaRio.Data.Migrations;
using System.Threading.Tasks;

namespace SytaRio.Data;

public sealed partial class CatalogService : ICatalogService, IStoredHashInvalidation, IDisposable
{
    /// <summary>
    /// Runs inside the caller's transaction, so the rows commit or roll back together with the
    /// caller's other writes. The ON CONFLICT clause keys on relative_path, so re-indexing a path
    /// overwrites every derived column instead of adding a second row.
    /// </summary>
    private static async Task UpsertFileFilterIndexEntriesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<FileFilterIndexSourceRow> sourceRows,
        CancellationToken ct)
    {
        // An empty batch returns before any SQL is sent.
        if (sourceRows.Count == 0)
        {
            return;
        }

        // One timestamp is taken for the whole batch, so every row written in this call gets the
        // same updated_utc, stored in the round-trip "O" text format.
        var updatedUtc = DateTime.UtcNow.ToString("O");
        var entries = sourceRows
            .Select(row => BuildFileFilterIndexEntry(row, updatedUtc))
            .ToList();

        // Because a list is passed as the parameter object, Dapper runs the statement once per
        // entry. NoCache keeps this command out of Dapper's cache.
        await connection.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO file_filter_index (
                relative_path,
                file_type,
                date_taken,
                camera_model,
                lens_model,
                iso,
                submission_readiness,
                source_metadata_hash,
                source_readiness_code,
                updated_utc)
            VALUES (
                @RelativePath,
                @FileType,
                @DateTaken,
                @CameraModel,
                @LensModel,
                @Iso,
                @SubmissionReadiness,
                @SourceMetadataHash,
                @SourceReadinessCode,
                @UpdatedUtc)
            ON CONFLICT(relative_path) DO UPDATE SET
                file_type = excluded.file_type,
                date_taken = excluded.date_taken,
                camera_model = excluded.camera_model,
                lens_model = excluded.lens_model,
                iso = excluded.iso,
                submission_readiness = excluded.submission_readiness,
                source_metadata_hash = excluded.source_metadata_hash,
                source_readiness_code = excluded.source_readiness_code,
                updated_utc = excluded.updated_utc
            """,
            entries,
            transaction,
            flags: CommandFlags.NoCache,
            cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Both JSON blobs are parsed once and shared by all the lookups. The normalized readiness
    /// value goes into both SubmissionReadiness and SourceReadinessCode, and a blank metadata hash
    /// is stored as null. For example, path "a/IMG_1.JPG" with an EXIF Model of " CamA " gives
    /// FileType "jpg" and CameraModel "CamA". ISO is read from ISOSpeedRatings first and falls back
    /// to PhotographicSensitivity.
    /// </summary>
    private static FileFilterIndexEntry BuildFileFilterIndexEntry(
        FileFilterIndexSourceRow row,
        string updatedUtc)
    {
        var exifValues = DeserializeMetadataFieldValues(row.ExifJson);
        var iptcValues = DeserializeMetadataFieldValues(row.IptcJson);
        var submissionReadiness = NormalizeSubmissionReadiness(row.SubmissionReadiness);

        return new FileFilterIndexEntry
        {
            RelativePath = row.RelativePath,
            FileType = NormalizeFileType(row.RelativePath),
            DateTaken = ResolveDateTaken(exifValues, iptcValues),
            CameraModel = NormalizeFilterText(GetMetadataValue(exifValues, "Model")),
            LensModel = NormalizeFilterText(GetMetadataValue(exifValues, "LensModel")),
            Iso = ResolveIso(GetMetadataValue(exifValues, "ISOSpeedRatings", "PhotographicSensitivity")),
            SubmissionReadiness = submissionReadiness,
            SourceMetadataHash = string.IsNullOrWhiteSpace(row.MetadataHash) ? null : row.MetadataHash,
            SourceReadinessCode = submissionReadiness,
            UpdatedUtc = updatedUtc
        };
    }

    /// <summary>
    /// Entries with a blank TagKey or Value are dropped. When a key repeats, the last entry wins.
    /// Keys compare ordinally, so "model" will not match a lookup for "Model". Blank input, a JSON
    /// null, or any exception while parsing gives an empty dictionary, so one bad blob cannot stop
    /// a batch.
    /// </summary>
    private static Dictionary<string, string> DeserializeMetadataFieldValues(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        try
        {
            var fields = JsonSerializer.Deserialize<List<StoredMetadataField>>(json);
            return fields?
                .Where(field => !string.IsNullOrWhiteSpace(field.TagKey) && !string.IsNullOrWhiteSpace(field.Value))
                .GroupBy(field => field.TagKey, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.Ordinal)
                ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Keys are tried in the order given, and the first present, non-blank value is returned
    /// trimmed. For example, ("ISOSpeedRatings", "PhotographicSensitivity") where the first holds "
    /// " and the second holds "200" returns "200". It returns null when no key matches.
    /// </summary>
    private static string? GetMetadataValue(
        IReadOnlyDictionary<string, string> fields,
        params string[] keys)
    {
        foreach (var key in keys)
        {
            if (fields.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// The candidates are in priority order: EXIF original, digitized and modified times, then the
    /// IPTC creation time. A tag that is present but cannot be parsed falls through to the next
    /// candidate instead of ending the search.
    /// </summary>
    private static string? ResolveDateTaken(
        IReadOnlyDictionary<string, string> exifValues,
        IReadOnlyDictionary<string, string> iptcValues)
    {
        var candidates = new[]
        {
            GetMetadataValue(exifValues, "DateTimeOriginal"),
            GetMetadataValue(exifValues, "DateTimeDigitized"),
            GetMetadataValue(exifValues, "DateTime"),
            GetMetadataValue(iptcValues, "CreatedDateTime")
        };

        foreach (var candidate in candidates)
        {
            if (TryNormalizeDateOnly(candidate, out var normalized))
            {
                return normalized;
            }
        }

        return null;
    }

    /// <summary>
    /// Parsing has three stages. Exact formats come first (EXIF colon style, ISO dash and T style,
    /// and dotted day-first), then a general invariant-culture parse, then a parse in the machine's
    /// current culture. Only the date part is kept. A value with an offset (K) is converted to
    /// local time by the parse, so its calendar day can differ from the day written in the string.
    /// </summary>
    private static bool TryNormalizeDateOnly(string? value, out string normalized)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            normalized = string.Empty;
            return false;
        }

        var trimmed = value.Trim();
        var formats = new[]
        {
            "yyyy:MM:dd HH:mm:ss",
            "yyyy:MM:dd HH:mm:ssK",
            "yyyy:MM:dd",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm:ssK",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ssK",
            "yyyy-MM-dd",
            "dd.MM.yyyy HH:mm:ss",
            "dd.MM.yyyy HH:mm:ssK",
            "dd.MM.yyyy"
        };

        // The exact formats are tried first so that colon-separated EXIF dates and day-first
        // dotted dates parse the same way on every machine. Only when none match does the
        // culture-dependent parse get a chance, and its result can vary with the user's locale.
        if (DateTime.TryParseExact(
                trimmed,
                formats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal,
                out var parsed) ||
            DateTime.TryParse(
                trimmed,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal,
                out parsed) ||
            DateTime.TryParse(
                trimmed,
                CultureInfo.CurrentCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal,
                out parsed))
        {
            // The output is always invariant yyyy-MM-dd, so stored dates sort and compare
            // correctly as plain text.
            normalized = parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return true;
        }

        normalized = string.Empty;
        return false;
    }

    /// <summary>
    /// Only the first token is used, after splitting on comma, semicolon or space. For example,
    /// "100, 200" gives 100, while "0", "-5" and "ISO 400" (whose first token is "ISO") all give
    /// null.
    /// </summary>
    private static int? ResolveIso(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var firstToken = value.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();

        return int.TryParse(firstToken, NumberStyles.Integer, CultureInfo.InvariantCulture, out var iso) && iso > 0
            ? iso
            : null;
    }

    private static string? NormalizeFilterText(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Returns the extension lowercased and without its dot, so "photo.JPG" gives "jpg". A path
    /// with no extension, such as "README", gives null.
    /// </summary>
    private static string? NormalizeFileType(string relativePath)
    {
        var extension = Path.GetExtension(relativePath);
        if (string.IsNullOrWhiteSpace(extension))
        {
            return null;
        }

        return extension.Trim().TrimStart('.').ToLowerInvariant();
    }

    /// <summary>
    /// A blank value defaults to "not_ready". Any other value is trimmed and lowercased, so " Ready
    /// " becomes "ready".
    /// </summary>
    private static string NormalizeSubmissionReadiness(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "not_ready"
            : value.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// The event is raised synchronously on the calling scan thread. With no subscribers nothing
    /// happens.
    /// </summary>
    private void OnScanProgress(string folderPath, string phase, int current, int total)
    {
        ScanProgress?.Invoke(this, new ScanProgressEventArgs
        {
            FolderPath = folderPath,
            Phase = phase,
            Current = current,
            Total = total
        });
    }

    /// <summary>
    /// An unavailability stop reason takes precedence over Completed. Any other reason reports
    /// "Complete" or "Paused" depending on whether the scan finished.
    /// </summary>
    private static string GetTerminalScanPhase(FileScanResult result)
    {
        return result.StopReason switch
        {
            FileScanStopReason.NetworkResourceUnavailable => "Network resource unavailable",
            FileScanStopReason.StorageUnavailable => "Storage device unavailable",
            _ => result.Completed ? "Complete" : "Paused"
        };
    }

    /// <summary>
    /// When this returns true, phase and message are non-null. When it returns false, callers
    /// should not read them.
    /// </summary>
    private static bool TryGetUnavailableScanState(
        string folderPath,
        Exception ex,
        out FileScanStopReason stopReason,
        [NotNullWhen(true)] out string? phase,
        [NotNullWhen(true)] out string? message)
    {
        return StorageAvailabilityHelper.TryClassifyUnavailable(folderPath, ex, out stopReason, out phase, out message);
    }

    /// <summary>
    /// The relative path is combined with the folder and made absolute before the IsSelfWrite
    /// check. When that check matches, no event is raised.
    /// </summary>
    private void OnFileIndexed(string folderPath, ScannedFile file, string? thumbnailPath, bool metadataReady)
    {
        var fullPath = Path.GetFullPath(Path.Combine(folderPath, file.RelativePath));
        if (IsSelfWrite(fullPath))
        {
            return;
        }

        FileIndexed?.Invoke(this, new CatalogFileIndexedEventArgs
        {
            FolderPath = folderPath,
            File = new CatalogFile
            {
                // Scan-time events carry the filesystem snapshot, not a durable file id.
                FileId = Guid.Empty,
                RelativePath = file.RelativePath,
                Size = file.Size,
                Modified = file.Modified,
                ThumbnailGuid = file.ThumbnailGuid,
                ThumbnailHash = file.ThumbnailHash,
                ThumbnailModified = file.ThumbnailModified,
                ExifJson = file.ExifJson,
                IptcJson = file.IptcJson,
                AppMetadataJson = file.AppMetadataJson,
                MetadataHash = file.MetadataHash,
                CustomOrder = null
            },
            ThumbnailPath = thumbnailPath,
            MetadataReady = metadataReady
        });
    }

    /// <summary>
    /// Closes the catalog. Delegates to <see cref="CloseCoreAsync"/> and waits for an
    /// in-flight incremental scan task to unwind after cancelling it.
    /// </summary>
    public async Task CloseAsync(CancellationToken ct = default)
    {
        // Unlike CloseAndDrainAsync, background writes get only the five-second flush window
        // inside CloseCoreAsync.
        await CloseCoreAsync(waitForScanCompletion: true, ct);
    }

    /// <summary>
    /// Close and wait until no catalog scan or background write can still own the database.
    /// </summary>
    public async Task CloseAndDrainAsync(CancellationToken ct = default)
    {
        // Only the currently open catalog folder is locked. When no catalog is open, an empty set
        // is acquired.
        IEnumerable<string> folders = Current is { } state ? [state.FolderPath] : [];
        await using var _ = await CatalogWorkAccess.AcquireFoldersAsync(folders, ct)
            .ConfigureAwait(false);

        // WaitAsync lets the caller's token abandon the wait without affecting the scan task
        // itself. The steps then run in order: the scan, counted scan operations, thumbnail writes
        // and background writes are each awaited with no deadline other than ct.
        await CancelIncrementalScanAsync(waitForCompletion: true)
            .WaitAsync(ct)
            .ConfigureAwait(false);
        await WaitForActiveScansAsync(ct).ConfigureAwait(false);
        await _thumbnailService.WaitForPendingWritesAsync(ct).ConfigureAwait(false);
        await _backgroundWrites.WhenIdleAsync(ct).ConfigureAwait(false);
        // A cancellation during draining throws here, so the connection is not closed halfway
        // through the drain.
        ct.ThrowIfCancellationRequested();

        await CloseCoreAsync(waitForScanCompletion: true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The steps run in a fixed order: take folder access, cancel the scan, flush writes with a
    /// bounded wait, dispose the connection, clear the pool, reset state, and only then notify
    /// listeners.
    /// </summary>
    private async Task CloseCoreAsync(bool waitForScanCompletion, CancellationToken ct = default)
    {
        IEnumerable<string> folders = Current is { } state ? [state.FolderPath] : [];
        await using var _ = await CatalogWorkAccess.AcquireFoldersAsync(folders, ct)
            .ConfigureAwait(false);

        await CancelIncrementalScanAsync(waitForScanCompletion);
        try
        {
            // Best-effort flush with a bounded deadline. A hung background worker
            // must not be able to block catalog close indefinitely; after the
            // deadline we close regardless.
            using var flushPatience = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source also ends early if the caller cancels ct. Either kind of
            // cancellation lands in the catch below, is logged, and the close continues.
            flushPatience.CancelAfter(TimeSpan.FromSeconds(5));
            await _thumbnailService.WaitForPendingWritesAsync(flushPatience.Token).ConfigureAwait(false);
            await _backgroundWrites.WhenIdleAsync(flushPatience.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("[Catalog] Closing with background writes still running after 5 s; the database may stay held until they finish.");
        }

        // Null-conditional calls make closing a catalog that was never opened a no-op for the
        // connection.
        _connection?.Close();
        _connection?.Dispose();
        if (!string.IsNullOrWhiteSpace(_currentDatabasePath))
        {
            // ClearPool releases pooled connections that share this connection string, so the
            // database file is not kept open after close.
            using var connectionForPoolClear = new SqliteConnection("Data Source=" + _currentDatabasePath);
            SqliteConnection.ClearPool(connectionForPoolClear);
        }

        // State is reset before CurrentChanged fires, so handlers see Current as null.
        _connection = null;
        _currentDatabasePath = null;
        Current = null;
        CurrentChanged?.Invoke(this, null);
    }

    /// <summary>
    /// Pending scan requests are cleared under the lock first, so no queued scan can start after
    /// cancellation. The task and token fields are then swapped to null before Cancel runs, so
    /// later callers find nothing to cancel. Without waiting, the task may still be unwinding when
    /// this returns.
    /// </summary>
    private async Task CancelIncrementalScanAsync(bool waitForCompletion)
    {
        lock (_incrementalScanStateLock)
        {
            _pendingIncrementalScanFolderPath = null;
            _pendingIncrementalPriorities.Clear();
        }

        var cts = _incrementalScanCts;
        var scanTask = _incrementalScanTask;
        _incrementalScanCts = null;
        _incrementalScanTask = null;

        if (cts != null)
        {
            try
            {
                // An exception from Cancel is ignored, and the source is always disposed.
                cts.Cancel();
            }
            catch
            {
            }
            finally
            {
                cts.Dispose();
            }
        }

        if (!waitForCompletion || scanTask == null || scanTask.IsCompleted)
        {
            return;
        }

        try
        {
            // Only cancellation outcomes are absorbed here. A scan that faulted with another
            // exception rethrows to the closer.
            await scanTask;
        }
        catch (OperationCanceledException)
        {
        }
        catch (AggregateException ex) when (ex.InnerExceptions.All(inner => inner is OperationCanceledException))
        {
        }
    }

    private bool IsScanStopRequested()
    {
        // Either the internal graceful-stop flag or the external delegate can stop a scan. With no
        // delegate attached, only the flag counts.
        return _gracefulStopRequested || (ScanStopRequested?.Invoke() ?? false);
    }

    private static string NormalizeFolderPath(string folderPath)
    {
        return FolderPaths.Normalize(folderPath);
    }

    /// <summary>
    /// Blank entries are skipped, backslashes become forward slashes, and duplicates are removed
    /// case-insensitively while the first-seen order is kept. For example, ["a\\b.jpg", "A/B.JPG",
    /// ""] gives ["a/b.jpg"].
    /// </summary>
    private static List<string> NormalizePrioritizedRelativePaths(IReadOnlyList<string>? prioritizedRelativePaths)
    {
        if (prioritizedRelativePaths == null || prioritizedRelativePaths.Count == 0)
        {
            return [];
        }

        var normalized = new List<string>(prioritizedRelativePaths.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var relativePath in prioritizedRelativePaths)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                continue;
            }

            var normalizedPath = NormalizeRelativePath(relativePath);
            if (seen.Add(normalizedPath))
            {
                normalized.Add(normalizedPath);
            }
        }

        return normalized;
    }

    /// <summary>
    /// A new completion source is created only on the transition from zero to one, so everyone
    /// waiting during one busy period shares one signal. RunContinuationsAsynchronously keeps
    /// awaiting code from running inline on the thread that ends the scan.
    /// </summary>
    private void BeginScanOperation()
    {
        lock (_scanTrackingLock)
        {
            if (_activeScanOperations == 0)
            {
                _activeScansCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            _activeScanOperations++;
        }
    }

    /// <summary>
    /// A call that arrives when the count is already zero is ignored, so an unmatched End cannot
    /// make the count negative. The signal is completed outside the lock. For example, Begin,
    /// Begin, End, End completes it on the second End.
    /// </summary>
    private void EndScanOperation()
    {
        TaskCompletionSource<bool>? completedSignal = null;

        lock (_scanTrackingLock)
        {
            if (_activeScanOperations <= 0)
            {
                return;
            }

            _activeScanOperations--;
            if (_activeScanOperations == 0)
            {
                completedSignal = _activeScansCompletion;
            }
        }

        completedSignal?.TrySetResult(true);
    }

    /// <summary>
    /// Returns a signal that is already completed, so awaiting it finishes at once.
    /// </summary>
    private static TaskCompletionSource<bool> CreateCompletedSignal()
    {
        var signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        signal.TrySetResult(true);
        return signal;
    }

    private static async Task EnsureColumnExistsAsync(
        SqliteConnection connection,
        string tableName,
        string columnName,
        string columnType,
        CancellationToken ct)
    {
        await using var pragmaCmd = connection.CreateCommand();
        pragmaCmd.CommandText = $"PRAGMA table_info({tableName});";

        var exists = false;
        await using (var reader = await pragmaCmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                {
                    exists = true;
                    break;
                }
            }
        }

        if (!exists)
        {
            await using var alterCmd = connection.CreateCommand();
            alterCmd.CommandText = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnType};";
            await alterCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Every row still missing indexed_at gets the same UTC timestamp. Rows that already have a
    /// value are left untouched, so a second run changes nothing.
    /// </summary>
    private static async Task BackfillIndexedAtAsync(SqliteConnection connection, CancellationToken ct)
    {
        var now = DateTime.UtcNow.ToString("O");
        await connection.ExecuteAsync(new CommandDefinition("""
            UPDATE files
            SET indexed_at = @Now
            WHERE indexed_at IS NULL OR TRIM(indexed_at) = ''
            """,
            new { Now = now },
            flags: CommandFlags.NoCache,
            cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// The check searches the serialized text for exact substrings instead of parsing the JSON, so
    /// it depends on compact serialization with no space after the colons. It returns true for
    /// blank JSON, for JSON with no TagKey entries at all, and for video metadata that lacks all of
    /// AudioCodec, BitRate and PixelFormat.
    /// </summary>
    private static bool HasMissingFileAppMetadata(string? appMetadataJson)
    {
        if (string.IsNullOrWhiteSpace(appMetadataJson))
        {
            return true;
        }

        if (!appMetadataJson.Contains("\"TagKey\":\"", StringComparison.Ordinal))
        {
            return true;
        }

        var hasVideoMediaKind = appMetadataJson.Contains("\"TagKey\":\"MediaKind\"", StringComparison.Ordinal)
            && appMetadataJson.Contains("\"Value\":\"Video\"", StringComparison.Ordinal);
        if (!hasVideoMediaKind)
        {
            return false;
        }

        var hasVideoParameters = appMetadataJson.Contains("\"TagKey\":\"AudioCodec\"", StringComparison.Ordinal)
            || appMetadataJson.Contains("\"TagKey\":\"BitRate\"", StringComparison.Ordinal)
            || appMetadataJson.Contains("\"TagKey\":\"PixelFormat\"", StringComparison.Ordinal);
        return !hasVideoParameters;
    }

    /// <summary>
    /// Only the separators change. Case and surrounding whitespace are kept as they are.
    /// </summary>
    private static string NormalizeRelativePath(string relativePath)
    {
        return relativePath.Replace('\\', '/');
    }

    /// <summary>
    /// Returns Empty when no catalog connection can be opened or the thumbs directory does not
    /// exist. Referenced GUIDs are compared case-insensitively. Each file is classified as a stray
    /// (not .jpg or .webp), unreferenced, or referenced, and referenced ones are moved to their
    /// expected path. A rebalance pass then runs over the whole tree. Cancellation is checked
    /// before each file.
    /// </summary>
    private async Task<ThumbnailMaintenanceResult> RunThumbnailMaintenanceAsync(string folderPath, CancellationToken ct)
    {
        await using var connection = await OpenCurrentReadConnectionAsync(ct).ConfigureAwait(false);
        if (connection == null)
        {
            return ThumbnailMaintenanceResult.Empty;
        }

        var thumbsDirectory = CatalogStoragePathResolver.ResolveThumbsDirectory(folderPath);
        if (!Directory.Exists(thumbsDirectory))
        {
            return ThumbnailMaintenanceResult.Empty;
        }

        var referencedGuids = (await connection.QueryAsync<string>(
            """
            SELECT thumbnail_guid
            FROM files
            WHERE thumbnail_guid IS NOT NULL AND TRIM(thumbnail_guid) <> ''
            """).ConfigureAwait(false))
            .Where(guid => !string.IsNullOrWhiteSpace(guid))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var enumerationOptions = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.System,
            BufferSize = 65536
        };

        // The listing is taken into memory before the loop so that deletes and moves made during
        // the loop cannot disturb the enumeration.
        var thumbnailFiles = Directory.EnumerateFiles(thumbsDirectory, "*", enumerationOptions).ToList();
        var removedUnreferencedThumbnailCount = 0;
        var removedUnexpectedFileCount = 0;
        var normalizedLocationCount = 0;
        foreach (var thumbnailFile in thumbnailFiles)
        {
            ct.ThrowIfCancellationRequested();

            var extension = Path.GetExtension(thumbnailFile);
            if (!extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".webp", StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteUnexpectedThumbnailFile(thumbnailFile, thumbsDirectory, ref removedUnexpectedFileCount);
                continue;
            }

            var thumbnailGuid = Path.GetFileNameWithoutExtension(thumbnailFile);
            // A file named only ".jpg" has an empty name without its extension and is left in
            // place.
            if (string.IsNullOrWhiteSpace(thumbnailGuid))
            {
                continue;
            }

            if (!referencedGuids.Contains(thumbnailGuid))
            {
                // When a delete fails, the file is not counted and stays for a later run.
                try
                {
                    File.Delete(thumbnailFile);
                    removedUnreferencedThumbnailCount++;
                    TryDeleteEmptyThumbnailDirectories(Path.GetDirectoryName(thumbnailFile), thumbsDirectory);
                }
                catch
                {
                }

                continue;
            }

            if (NormalizeThumbnailLocation(folderPath, thumbnailFile, thumbnailGuid, extension, thumbsDirectory))
            {
                normalizedLocationCount++;
            }
        }

        normalizedLocationCount += RebalanceAdaptiveThumbnailTree(thumbsDirectory, thumbsDirectory, ct);

        return new ThumbnailMaintenanceResult(removedUnreferencedThumbnailCount, removedUnexpectedFileCount, normalizedLocationCount);
    }
    /// <summary>
    /// Returns true only when the file was actually moved. If a copy already exists at the expected
    /// path, the current one is deleted, the move is not counted, and false is returned. Any IO
    /// error also gives false and leaves the file where it was.
    /// </summary>
    private static bool NormalizeThumbnailLocation(
        string folderPath,
        string currentPath,
        string thumbnailGuid,
        string extension,
        string thumbsDirectory)
    {
        var expectedPath = CatalogStoragePathResolver.ResolveAdaptiveThumbnailPath(
            folderPath,
            thumbnailGuid,
            extension);

        if (string.Equals(currentPath, expectedPath, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            if (File.Exists(expectedPath))
            {
                File.Delete(currentPath);
                TryDeleteEmptyThumbnailDirectories(Path.GetDirectoryName(currentPath), thumbsDirectory);
                return false;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(expectedPath)!);
            File.Move(currentPath, expectedPath);
            TryDeleteEmptyThumbnailDirectories(Path.GetDirectoryName(currentPath), thumbsDirectory);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The walk is depth-first. The root (depth 0) is never split. A nested directory holding more
    /// than 512 direct thumbnails pushes each one into a child folder named by the GUID segment at
    /// the current depth. A GUID with no further segments stays where it is. After the children are
    /// walked, this directory is offered for collapse, and moves, duplicate deletes and collapse
    /// results are all added to the returned count.
    /// </summary>
    private static int RebalanceAdaptiveThumbnailTree(string thumbsDirectory, string directoryPath, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
        {
            return 0;
        }

        ct.ThrowIfCancellationRequested();

        var normalizedCount = 0;
        var directThumbnailFiles = EnumerateDirectThumbnailFiles(directoryPath).ToList();
        var currentDepth = CatalogStoragePathResolver.GetAdaptiveThumbnailDirectoryDepth(thumbsDirectory, directoryPath);

        if (currentDepth > 0 && directThumbnailFiles.Count > 512)
        {
            foreach (var filePath in directThumbnailFiles)
            {
                ct.ThrowIfCancellationRequested();

                var thumbnailGuid = Path.GetFileNameWithoutExtension(filePath);
                if (string.IsNullOrWhiteSpace(thumbnailGuid) ||
                    currentDepth >= CatalogStoragePathResolver.GetThumbnailGuidSegmentCount(thumbnailGuid))
                {
                    continue;
                }

                var childSegment = CatalogStoragePathResolver.GetThumbnailGuidSegment(thumbnailGuid, currentDepth);
                var childDirectory = Path.Combine(directoryPath, childSegment);
                Directory.CreateDirectory(childDirectory);

                var destinationPath = Path.Combine(childDirectory, Path.GetFileName(filePath));
                if (string.Equals(filePath, destinationPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    // When the destination already exists, the source is deleted instead of
                    // overwriting it. Either outcome counts as one normalization.
                    if (File.Exists(destinationPath))
                    {
                        File.Delete(filePath);
                    }
                    else
                    {
                        File.Move(filePath, destinationPath);
                    }

                    normalizedCount++;
                }
                catch
                {
                }
            }
        }

        foreach (var childDirectory in CatalogStoragePathResolver.EnumerateAdaptiveChildDirectories(directoryPath))
        {
            normalizedCount += RebalanceAdaptiveThumbnailTree(thumbsDirectory, childDirectory, ct);
        }

        normalizedCount += TryCollapseAdaptiveThumbnailDirectory(thumbsDirectory, directoryPath, ct);

        return normalizedCount;
    }

    /// <summary>
    /// Lists only the top level, and only .jpg and .webp files. Because the method is lazy, the
    /// existence check runs when enumeration starts, and a missing directory yields nothing.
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
            if (extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".webp", StringComparison.OrdinalIgnoreCase))
            {
                yield return filePath;
            }
        }
    }
}
