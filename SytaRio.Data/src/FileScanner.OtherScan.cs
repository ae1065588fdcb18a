/*
 * Reconciles the stored file catalog with the supported files under folderPath and writes new or
 * changed files back to it. ScanAsync first lists the disk and walks a catalog snapshot, queueing
 * fingerprint migrations for entries still present and adding vanished entries to removedFiles. A
 * second disk walk keeps only files that are new or whose size or write time changed. These are
 * processed in parallel: an optional whole-file read under a shared byte budget, thumbnail and
 * metadata work, routing of failures through the path-loss handlers, and one row insert or update
 * at a time on the shared connection.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Dapper;
using SytaRio.Core;
using SytaRio.Core.Models;
using SytaRio.Infrastructure;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Data;

internal sealed partial class FileScanner
{
    /// <summary>
    /// Runs one full scan and returns the result of one of the two finish helpers, flagged
    /// WasCancelled when it stops early. The direct progress calls here pass null as the fourth
    /// argument. initialFingerprintPrefix and canSeedPrefixForAllSeen are only passed on to
    /// AppendFingerprintMigration and the finish helpers.
    /// </summary>
    internal async Task<FileScannerResult> ScanAsync(
        CancellationToken ct,
        Func<string, int, int, double?, Task>? progressCallback,
        byte[]? initialFingerprintPrefix,
        bool canSeedPrefixForAllSeen)
    {
        // This listing uses CancellationToken.None, so it runs to completion even if ct is already
        // cancelled. Paths are normalized to relative form and compared case-insensitively, so a
        // catalog key that differs from the disk path only in letter case still counts as present
        // on disk.
        HashSet<string> diskRelativePaths = new(
            AsyncFileSystemEnumerator
                .EnumerateFilesRecursively(folderPath, AppConstants.SupportedExtensions, null, CancellationToken.None)
                .Select(NormalizeRelativePath),
            StringComparer.OrdinalIgnoreCase);

        // Counts of 0 are sent because the number of catalog entries is not known until the
        // snapshot below has been loaded.
        progressCallback?.Invoke("Comparing database and disk...", 0, 0, null);

        // The snapshot shows the catalog as it was before this scan. Both the comparison loop and
        // the second disk walk read from it, and its IndexedRelativePaths later feed the directory
        // tree.
        FileCatalogSnapshot existingFiles = FileCatalogDatabaseSync.LoadFileCatalogSnapshot(_connection, null);
        // Copied into a list so that the loop has a fixed Count to report as the progress total.
        List<KeyValuePair<string, StoredFile>> existingFileEntries = existingFiles.FilesByRelativePath.ToList();

        // Counts entries whose migration was accepted. While it is still zero,
        // AppendFingerprintMigration is told that it is handling the first accepted entry; after
        // the first true return that flag stays false.
        int migratedFingerprintCount = 0;
        int deletedFiles = 0;
        int dbProcessed = 0;

        foreach (KeyValuePair<string, StoredFile> existingEntry in existingFileEntries)
        {
            // Checked for each catalog entry. A cancel or stop request ends the scan here with a
            // result built without the index flush.
            if (ct.IsCancellationRequested || ShouldStopStartingNewWork())
            {
                FileScannerResult cancelledResult = FinishScanWithoutIndexFlush(
                    canSeedPrefixForAllSeen,
                    initialFingerprintPrefix);
                cancelledResult.WasCancelled = true;
                return cancelledResult;
            }

            // Check both hashsets before deleting
            bool isSeenDuringIndexing = removedFiles.Contains(existingEntry.Key);
            bool isSeenDuringScan = diskRelativePaths.Contains(existingEntry.Key);

            // There are three cases. A key that is not in removedFiles but is still on disk is
            // offered for migration. A key that is neither in removedFiles nor on disk is added to
            // removedFiles and counted as deleted. A key already in removedFiles is left as it is
            // and only counted as processed.
            if (!isSeenDuringIndexing && isSeenDuringScan)
            {
                if (AppendFingerprintMigration(
                        existingEntry.Value,
                        migratedFingerprintCount == 0,
                        migratedFingerprints,
                        canSeedPrefixForAllSeen,
                        initialFingerprintPrefix))
                {
                    migratedFingerprintCount++;
                }
            }
            else if (!isSeenDuringIndexing)
            {
                // Once the key is in removedFiles, a later check of the same key through
                // removedFiles takes the already-present branch.
                removedFiles.Add(existingEntry.Key);
                deletedFiles++;
                _logger.LogDebug("[SCAN] Marked for deletion: {RelativePath}", existingEntry.Key);
            }

            // Progress is reported and the thread yields once every 500 entries. For example,
            // 1,234 entries give updates at 500 and 1,000 only, and this loop sends no final
            // update at 1,234.
            int currentProcessed = Interlocked.Increment(ref dbProcessed);
            if (currentProcessed % 500 == 0)
            {
                progressCallback?.Invoke("Comparing database and disk...", currentProcessed, existingFileEntries.Count, null);
                await Task.Yield();
            }
        }

        // The unchanged figure is derived. For example, 1,200 processed, 30 deleted and 100
        // migrated log 1,070 unchanged. Entries that were already in removedFiles are part of that
        // figure too.
        _logger.LogInformation(
            "Database comparison complete. Unchanged: {UnchangedCount}, Migrated fingerprints: {MigratedCount}, Deleted lookups: {DeletedCount}",
            dbProcessed - deletedFiles - migratedFingerprintCount,
            migratedFingerprintCount,
            deletedFiles);

        // These are the files that need work. previous is null for a path missing from the
        // snapshot and holds the stored row for a path whose size or write time differs.
        var candidateFiles = new List<(string physicalPath, string relativePath, long size, DateTime modified, long modifiedTicks, StoredFile? previous)>();

        progressCallback?.Invoke("Discovering files...", 0, 0, null);
        // This second walk can be cancelled through ct. diskRelativePaths holds only relative
        // paths, while this walk yields the physical paths that processing needs.
        foreach (var physicalPath in AsyncFileSystemEnumerator.EnumerateFilesRecursively(
                     folderPath,
                     AppConstants.SupportedExtensions,
                     null,
                     ct))
        {
            // Same early exit as the comparison loop: the scan finishes without the index flush
            // and is flagged cancelled.
            if (ct.IsCancellationRequested || ShouldStopStartingNewWork())
            {
                FileScannerResult cancelledResult = FinishScanWithoutIndexFlush(
                    canSeedPrefixForAllSeen,
                    initialFingerprintPrefix);
                cancelledResult.WasCancelled = true;
                return cancelledResult;
            }

            // Uses the same normalization as diskRelativePaths, so this path is looked up in the
            // snapshot in the same form.
            string relativePath = NormalizeRelativePath(physicalPath);

            // Thumbnail files found inside the scanned folder are excluded, so they are never
            // indexed as source files.
            if (_thumbnailService.IsThumbnailPath(physicalPath))
            {
                continue;
            }

            string fileName = Path.GetFileName(physicalPath);
            // Dot-files, Thumbs.db and desktop.ini are skipped by name alone, before their
            // attributes are read.
            if (fileName.StartsWith(".", StringComparison.Ordinal) ||
                fileName.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase) ||
                fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Hidden or System files are skipped. A file whose attributes cannot be read, for
            // example because it vanished after enumeration, is skipped silently rather than
            // failing the scan.
            try
            {
                FileAttributes attrs = File.GetAttributes(physicalPath);
                if (attrs.HasFlag(FileAttributes.Hidden) || attrs.HasFlag(FileAttributes.System))
                    continue;
            }
            catch
            {
                continue;
            }

            var fi = new FileInfo(physicalPath);
            long size = fi.Length;
            // The write time is read in UTC. The tick value is compared with the snapshot, and the
            // DateTime is what gets stored.
            long modifiedTicks = fi.LastWriteTimeUtc.Ticks;
            DateTime modified = fi.LastWriteTimeUtc;

            if (!existingFiles.FilesByRelativePath.TryGetValue(relativePath, out var existing))
            {
                candidateFiles.Add((physicalPath, relativePath, size, modified, modifiedTicks, null));
                continue;
            }

            // Equal size and equal UTC write ticks count as unchanged, with no content check. A
            // rewrite that keeps both values is therefore not reprocessed.
            if (existing.Size == size && existing.ModifiedTicks == modifiedTicks)
            {
                continue; // Unchanged
            }

            candidateFiles.Add((physicalPath, relativePath, size, modified, modifiedTicks, existing)); // Changed
        }

        int total = candidateFiles.Count;
        _logger.LogInformation("[THUMB] Files to process: {Count}", total);
        _logger.LogInformation("[THUMB] Files requiring full processing: {Count}", total);
        _logger.LogDebug("[THUMB] Skipped due to metadata match: 0");
        _logger.LogDebug("[THUMB] Skipped due to existing thumbnail: 0");
        // The coordinator is given the planned count before any item starts.
        _activeWorkCoordinator?.RegisterPlannedWork(total);
        // Unlike the earlier checks, this throws OperationCanceledException out of ScanAsync
        // instead of returning a result flagged WasCancelled.
        ct.ThrowIfCancellationRequested();

        // The tree is built from the snapshot's IndexedRelativePaths, so it reflects the catalog
        // as it was loaded at the start of this scan.
        DirectoryTreeBuilder.BuildAndStoreTree(_connection, existingFiles.IndexedRelativePaths);

        // Items finish at the same time as each other, so processed is only changed through
        // Interlocked.Increment, and each result is passed to ReportProgress with total.
        int processed = 0;
        // This single-slot semaphore makes sure that only one item at a time runs commands on
        // _connection.
        var dbWriteLock = new SemaphoreSlim(1, 1);
        var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = _workerCount, CancellationToken = ct };
        // Bytes held by whole-file reads across all workers. The lambda captures this local, so
        // every item shares one counter, which the reserve and release helpers update by ref.
        long sharedReadBytesInUse = 0;
        long sharedReadBudgetBytes = CalculateSharedReadBudgetBytes(_memoryBudgetBytes);

        try
        {
            // At most _workerCount items run at once. itemCt is the token passed in by
            // Parallel.ForEachAsync and is cancelled when ct is.
            await Parallel.ForEachAsync(candidateFiles, parallelOptions, async (trackedFile, itemCt) =>
            {
                // An item that starts after a cancel or stop request only records a budget pause
                // if one is needed. It writes nothing and does not advance processed.
                if (itemCt.IsCancellationRequested || ShouldStopStartingNewWork())
                {
                    MarkPauseForBudgetIfNeeded();
                    return;
                }

                string normalizedPath = NormalizeFilePath(trackedFile.physicalPath);
                string relativePath = trackedFile.relativePath;
                long size = trackedFile.size;
                DateTime modified = trackedFile.modified;
                long modifiedTicks = trackedFile.modifiedTicks;
                StoredFile? previous = trackedFile.previous;
                byte[]? bytes = null;

                // This is non-zero only while the item holds a share of the read budget. The outer
                // finally uses it to return that share exactly once.
                long reservedSharedReadBytes = 0;

                ThumbnailGenerationResult? thumbnailResult;
                FileMetadataStorageSnapshot? metadataSnapshot;
                string? metadataHash;

                try
                {
                    // The whole file is read into memory only when the helper allows it for this
                    // path and size and the budget has room for it. Otherwise bytes stays null and
                    // processing receives only the path.
                    if (ShouldUseSharedRead(trackedFile.physicalPath, size, sharedReadBudgetBytes) &&
                        TryReserveSharedReadBudget(size, sharedReadBudgetBytes, ref sharedReadBytesInUse))
                    {
                        reservedSharedReadBytes = size;

                        try
                        {
                            Stopwatch isw = Stopwatch.StartNew();
                            bytes = await File.ReadAllBytesAsync(trackedFile.physicalPath, itemCt);
                            telemetry.RecordStage("shared-read", isw.Elapsed, relativePath);
                        }
                        catch (Exception readFailure)
                        {
                            // The share is released and zeroed before the handlers run, so the
                            // outer finally does not release it a second time.
                            ReleaseSharedReadBudget(reservedSharedReadBytes, ref sharedReadBytesInUse);
                            reservedSharedReadBytes = 0;

                            // SkipFile drops the item without progress. SkipFileAndAdvanceProgress
                            // counts it as done. StopScan drops it. Any other outcome rethrows,
                            // which faults the parallel loop; unless ct is also cancelled, that
                            // exception leaves ScanAsync.
                            PathLossHandlingOutcome readFailureOutcome =
                                HandlePathLoss(
                                    trackedFile.physicalPath,
                                    relativePath,
                                    previous,
                                    diskRelativePaths,
                                    folderPath,
                                    readFailure);
                            if (readFailureOutcome == PathLossHandlingOutcome.SkipFile)
                            {
                                return;
                            }

                            if (readFailureOutcome == PathLossHandlingOutcome.SkipFileAndAdvanceProgress)
                            {
                                // Every item that counts as done reports to heavyWorkLimiter and
                                // then advances processed. This is the same pair of calls used on
                                // each success path.
                                heavyWorkLimiter.ReportCompleted(HeavyWorkBucket.NonRaw);
                                int processedAfterReadFailure = Interlocked.Increment(ref processed);
                                ReportProgress("Indexing files...", processedAfterReadFailure, total);
                                return;
                            }

                            if (readFailureOutcome == PathLossHandlingOutcome.StopScan)
                            {
                                return;
                            }

                            throw;
                        }
                    }

                    // Failures come back as values rather than as exceptions, so thumbnail
                    // problems and metadata problems can be routed separately.
                    Exception? thumbnailProcessingFailure;
                    Exception? metadataProcessingFailure;
                    (thumbnailResult, metadataSnapshot, metadataHash, thumbnailProcessingFailure, metadataProcessingFailure) =
                        await ProcessThumbnailAndMetadataInParallelAsync(
                            trackedFile.physicalPath,
                            bytes,
                            ShouldForceThumbnailRefresh(previous, size, modifiedTicks),
                            heavyWorkLimiter,
                            telemetry,
                            itemCt);

                    // Results are thrown away if the item was cancelled during processing. Nothing
                    // is written and progress does not advance.
                    if (itemCt.IsCancellationRequested)
                    {
                        return;
                    }

                    // A thumbnail failure has the same three exits. Any other outcome carries on
                    // without a thumbnail, which sends the item through the null-thumbnail check
                    // below.
                    if (thumbnailProcessingFailure is not null)
                    {
                        PathLossHandlingOutcome thumbnailFailureOutcome =
                            HandleRecoverableFileProcessingFailure(
                                trackedFile.physicalPath,
                                relativePath,
                                previous,
                                diskRelativePaths,
                                folderPath,
                                thumbnailProcessingFailure,
                                "Thumbnail generation");
                        if (thumbnailFailureOutcome == PathLossHandlingOutcome.SkipFile)
                        {
                            return;
                        }

                        if (thumbnailFailureOutcome == PathLossHandlingOutcome.SkipFileAndAdvanceProgress)
                        {
                            heavyWorkLimiter.ReportCompleted(HeavyWorkBucket.NonRaw);
                            int processedAfterFailure = Interlocked.Increment(ref processed);
                            ReportProgress("Indexing files...", processedAfterFailure, total);
                            return;
                        }

                        if (thumbnailFailureOutcome == PathLossHandlingOutcome.StopScan)
                        {
                            return;
                        }

                        thumbnailResult = null;
                    }

                    // For metadata, the fall-through case keeps the item and stores an empty
                    // snapshot with its matching hash in place of the failed extraction.
                    if (metadataProcessingFailure is not null)
                    {
                        PathLossHandlingOutcome metadataFailureOutcome =
                            HandleRecoverableFileProcessingFailure(
                                trackedFile.physicalPath,
                                relativePath,
                                previous,
                                diskRelativePaths,
                                folderPath,
                                metadataProcessingFailure,
                                "Metadata extraction");
                        if (metadataFailureOutcome == PathLossHandlingOutcome.SkipFile)
                        {
                            return;
                        }

                        if (metadataFailureOutcome == PathLossHandlingOutcome.SkipFileAndAdvanceProgress)
                        {
                            heavyWorkLimiter.ReportCompleted(HeavyWorkBucket.NonRaw);
                            int processedAfterFailure = Interlocked.Increment(ref processed);
                            ReportProgress("Indexing files...", processedAfterFailure, total);
                            return;
                        }

                        if (metadataFailureOutcome == PathLossHandlingOutcome.StopScan)
                        {
                            return;
                        }

                        // The out parameter replaces metadataHash, so the stored hash matches the
                        // empty snapshot.
                        metadataSnapshot = CreateEmptyMetadataSnapshot(out metadataHash);
                    }

                    // With no thumbnail, HandlePathLoss is called again without an exception. Any
                    // outcome other than the three exits continues indexing with null thumbnail
                    // fields.
                    if (thumbnailResult is null)
                    {
                        PathLossHandlingOutcome outcome =
                            HandlePathLoss(
                                trackedFile.physicalPath,
                                relativePath,
                                previous,
                                diskRelativePaths,
                                folderPath,
                                null);
                        if (outcome == PathLossHandlingOutcome.SkipFile)
                        {
                            return;
                        }

                        if (outcome == PathLossHandlingOutcome.SkipFileAndAdvanceProgress)
                        {
                            heavyWorkLimiter.ReportCompleted(HeavyWorkBucket.NonRaw);
                            int processedAfterSkip = Interlocked.Increment(ref processed);
                            ReportProgress("Indexing files...", processedAfterSkip, total);
                            return;
                        }

                        if (outcome == PathLossHandlingOutcome.StopScan)
                        {
                            return;
                        }
                    }

                    // When there is no thumbnail result, the GUID comes from the thumbnail service
                    // for this path and folder.
                    string thumbnailGuid = thumbnailResult?.ThumbnailGuid ??
                        _thumbnailService.GetOrCreateThumbnailGuid(trackedFile.physicalPath, folderPath);
                    // The stored fingerprint is worked out from the file's size and write ticks,
                    // the fingerprint reported by thumbnail generation, and the previous row.
                    string? sourceFingerprint = ResolveStoredFingerprint(
                        trackedFile.physicalPath,
                        size,
                        modifiedTicks,
                        thumbnailResult?.SourceFingerprint,
                        previous);
                    // This first notification passes false as its last argument and is sent before
                    // any database write. Each later notification on the insert, update and
                    // unchanged paths passes true.
                    _fileIndexedCallback?.Invoke(new ScannedFile
                    {
                        RelativePath = relativePath,
                        Size = size,
                        Modified = modified,
                        SourceFingerprint = sourceFingerprint,
                        ThumbnailGuid = thumbnailGuid,
                        ThumbnailHash = thumbnailResult?.ThumbnailHash,
                        ThumbnailModified = thumbnailResult?.ThumbnailModifiedUtc
                    }, thumbnailResult?.ThumbnailPath, false);

                    // A null previous means the path was absent from the snapshot, so the item is
                    // inserted as a new row under a freshly generated file id.
                    if (previous is null)
                    {
                        // NEW FILE
                        var indexedAt = DateTime.UtcNow;
                        var fileId = Guid.NewGuid();
                        // Visual fingerprints are computed before the write lock is taken, from
                        // the preview bytes when a thumbnail was produced and with null preview
                        // bytes otherwise.
                        IReadOnlyList<VisualFingerprintRecord> visualFingerprints = await
                            TryComputeNewFileFingerprintsAsync(
                                trackedFile.physicalPath,
                                fileId,
                                thumbnailResult?.PreviewBytes,
                                itemCt)
                            .ConfigureAwait(false);

                        // Build the new file BEFORE acquiring the write lock.
                        ScannedFile newFile = new()
                        {
                            RelativePath = relativePath,
                            Size = size,
                            Modified = modified,
                            IndexedAt = indexedAt,
                            SourceFingerprint = sourceFingerprint,
                            ThumbnailGuid = thumbnailGuid,
                            ThumbnailHash = thumbnailResult?.ThumbnailHash,
                            ThumbnailModified = thumbnailResult?.ThumbnailModifiedUtc,
                            ExifJson = metadataSnapshot.ExifJson,
                            IptcJson = metadataSnapshot.IptcJson,
                            AppMetadataJson = metadataSnapshot.AppMetadataJson,
                            MetadataHash = metadataHash
                        };

                        // Added to newFiles before the cancellation checks and the insert below.
                        newFiles.Add(newFile);

                        // Serialized write operation
                        if (itemCt.IsCancellationRequested) return;

                        // The wait uses CancellationToken.None, so waiting never throws.
                        // Cancellation is checked again once the slot is held, and the slot is
                        // released before returning.
                        await dbWriteLock.WaitAsync(CancellationToken.None);
                        if (itemCt.IsCancellationRequested)
                        {
                            dbWriteLock.Release();
                            return;
                        }

                        // The row insert, the filter-index refresh for this one path and the
                        // visual fingerprint insert run in that order under the lock, with no
                        // transaction. They use CancellationToken.None, so a write that has
                        // started is not interrupted by cancellation.
                        try
                        {
                            Stopwatch dsw = Stopwatch.StartNew();
                            await using (var newCmd = CreateInsertCommand(_connection))
                            {
                                newCmd.Parameters["@FileId"].Value = fileId.ToString();
                                newCmd.Parameters["@RelativePath"].Value = relativePath;
                                newCmd.Parameters["@Size"].Value = size;
                                // Dates are stored as round-trip "O" strings. Nullable values
                                // below are sent as DBNull when null.
                                newCmd.Parameters["@Modified"].Value = modified.ToString("O");
                                newCmd.Parameters["@IndexedAt"].Value = indexedAt.ToString("O");
                                newCmd.Parameters["@SourceFingerprint"].Value = (object?)sourceFingerprint ?? DBNull.Value;
                                newCmd.Parameters["@ThumbnailGuid"].Value = (object?)thumbnailGuid ?? DBNull.Value;
                                newCmd.Parameters["@ThumbnailHash"].Value = (object?)thumbnailResult?.ThumbnailHash ?? DBNull.Value;
                                // When thumbnailResult is null, the whole expression is null and
                                // the column receives DBNull.
                                newCmd.Parameters["@ThumbnailModified"].Value = (object?)thumbnailResult?.ThumbnailModifiedUtc.ToString("O") ?? DBNull.Value;
                                newCmd.Parameters["@ExifJson"].Value = (object?)metadataSnapshot.ExifJson ?? DBNull.Value;
                                newCmd.Parameters["@IptcJson"].Value = (object?)metadataSnapshot.IptcJson ?? DBNull.Value;
                                newCmd.Parameters["@AppMetadataJson"].Value = (object?)metadataSnapshot.AppMetadataJson ?? DBNull.Value;
                                newCmd.Parameters["@MetadataHash"].Value = metadataHash;
                                await newCmd.ExecuteNonQueryAsync();

                                await CatalogFileRowWriter.RefreshFilterIndexAsync(
                                    _connection,
                                    transaction: null,
                                    [relativePath],
                                    CancellationToken.None).ConfigureAwait(false);

                                await InsertVisualFingerprintsAsync(
                                    _connection,
                                    visualFingerprints,
                                    CancellationToken.None).ConfigureAwait(false);
                            }
                            telemetry.RecordStage("db-insert", dsw.Elapsed, relativePath);
                        }
                        finally
                        {
                            dbWriteLock.Release();
                        }

                        // Sent after the lock is released, so work done in the callback does not
                        // hold up other writers.
                        _fileIndexedCallback?.Invoke(newFile, thumbnailResult?.ThumbnailPath, true);
                        _logger.LogDebug("[SCAN] New file: {RelativePath}", relativePath);
                        heavyWorkLimiter.ReportCompleted(HeavyWorkBucket.NonRaw);
                        int processedAfterNewItem = Interlocked.Increment(ref processed);
                        ReportProgress("Indexing files...", processedAfterNewItem, total);

                        return;
                    }

                    // Skip the update when nothing has changed
                    bool isUnchanged = previous.Size == size &&
                        previous.ModifiedTicks == modifiedTicks &&
                        string.Equals(previous.SourceFingerprint, sourceFingerprint, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(previous.ThumbnailGuid, thumbnailGuid, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(previous.ThumbnailHash, thumbnailResult?.ThumbnailHash, StringComparison.OrdinalIgnoreCase) &&
                        previous.ThumbnailModifiedTicks == (thumbnailResult?.ThumbnailModifiedUtc.Ticks ?? 0) &&
                        string.Equals(previous.ExifJson, metadataSnapshot.ExifJson, StringComparison.Ordinal) &&
                        string.Equals(previous.IptcJson, metadataSnapshot.IptcJson, StringComparison.Ordinal) &&
                        string.Equals(previous.AppMetadataJson, metadataSnapshot.AppMetadataJson, StringComparison.Ordinal) &&
                        string.Equals(previous.MetadataHash, metadataHash, StringComparison.Ordinal);

                    // isUnchanged compares the fingerprint, GUID and thumbnail hash
                    // case-insensitively, and the JSON fields and metadata hash exactly. A missing
                    // thumbnail counts as ThumbnailModifiedTicks of 0.
                    if (isUnchanged)
                    {
                        // This path keeps the previous IndexedAtUtc and writes nothing to the
                        // database, but it still counts as processed.
                        _fileIndexedCallback?.Invoke(new ScannedFile
                        {
                            RelativePath = relativePath,
                            Size = size,
                            Modified = modified,
                            IndexedAt = previous.IndexedAtUtc,
                            SourceFingerprint = sourceFingerprint,
                            ThumbnailGuid = thumbnailGuid,
                            ThumbnailHash = thumbnailResult?.ThumbnailHash,
                            ThumbnailModified = thumbnailResult?.ThumbnailModifiedUtc,
                            ExifJson = metadataSnapshot.ExifJson,
                            IptcJson = metadataSnapshot.IptcJson,
                            AppMetadataJson = metadataSnapshot.AppMetadataJson,
                            MetadataHash = metadataHash
                        }, thumbnailResult?.ThumbnailPath, true);

                        _logger.LogDebug("[SCAN] Skipped file: {RelativePath}", relativePath);
                        _logger.LogDebug("[THUMB] Skipped: {Path}", normalizedPath);
                        heavyWorkLimiter.ReportCompleted(HeavyWorkBucket.NonRaw);
                        int processedAfterSkip = Interlocked.Increment(ref processed);
                        ReportProgress("Indexing files...", processedAfterSkip, total);
                        return;
                    }

                    // Checked before the update is built, so a cancelled item writes nothing.
                    if (itemCt.IsCancellationRequested) return;

                    // UPDATED FILE — build object before acquiring lock
                    ScannedFile modifiedFile = new()
                    {
                        RelativePath = relativePath,
                        Size = size,
                        Modified = modified,
                        IndexedAt = DateTime.UtcNow,
                        SourceFingerprint = sourceFingerprint,
                        ThumbnailGuid = thumbnailGuid,
                        ThumbnailHash = thumbnailResult?.ThumbnailHash,
                        ThumbnailModified = thumbnailResult?.ThumbnailModifiedUtc,
                        ExifJson = metadataSnapshot.ExifJson,
                        IptcJson = metadataSnapshot.IptcJson,
                        AppMetadataJson = metadataSnapshot.AppMetadataJson,
                        MetadataHash = metadataHash
                    };

                    // Recorded in modifiedFiles before the lock is taken and before the
                    // cancellation recheck.
                    modifiedFiles.Add(modifiedFile);

                    // Serialized write operation
                    await dbWriteLock.WaitAsync(CancellationToken.None);
                    // Same wait-then-recheck pattern as on the insert path: the slot is released
                    // before returning.
                    if (itemCt.IsCancellationRequested)
                    {
                        dbWriteLock.Release();
                        return;
                    }

                    // Only the row and the filter index for this path are rewritten here. No
                    // visual fingerprint step runs on this path.
                    try
                    {
                        Stopwatch dsw = Stopwatch.StartNew();
                        await using (var updateCmd = CreateUpdateCommand(_connection))
                        {
                            updateCmd.Parameters["@RelativePath"].Value = relativePath;
                            updateCmd.Parameters["@Size"].Value = size;
                            updateCmd.Parameters["@Modified"].Value = modified.ToString("O");
                            // Uses the UTC time stamped on modifiedFile above, so the row and the
                            // notification carry the same IndexedAt.
                            updateCmd.Parameters["@IndexedAt"].Value = modifiedFile.IndexedAt?.ToString("O") ?? (object)DBNull.Value;
                            updateCmd.Parameters["@SourceFingerprint"].Value = (object?)sourceFingerprint ?? DBNull.Value;
                            updateCmd.Parameters["@ThumbnailGuid"].Value = (object?)thumbnailGuid ?? DBNull.Value;
                            updateCmd.Parameters["@ThumbnailHash"].Value = (object?)thumbnailResult?.ThumbnailHash ?? DBNull.Value;
                            updateCmd.Parameters["@ThumbnailModified"].Value = (object?)thumbnailResult?.ThumbnailModifiedUtc.ToString("O") ?? DBNull.Value;
                            updateCmd.Parameters["@ExifJson"].Value = (object?)metadataSnapshot.ExifJson ?? DBNull.Value;
                            updateCmd.Parameters["@IptcJson"].Value = (object?)metadataSnapshot.IptcJson ?? DBNull.Value;
                            updateCmd.Parameters["@AppMetadataJson"].Value = (object?)metadataSnapshot.AppMetadataJson ?? DBNull.Value;
                            updateCmd.Parameters["@MetadataHash"].Value = metadataHash;
                            await updateCmd.ExecuteNonQueryAsync();

                            await CatalogFileRowWriter.RefreshFilterIndexAsync(
                                _connection,
                                transaction: null,
                                [relativePath],
                                CancellationToken.None).ConfigureAwait(false);
                        }
                        telemetry.RecordStage("db-update", dsw.Elapsed, relativePath);
                    }
                    finally
                    {
                        dbWriteLock.Release();
                    }

                    // Sent after the lock is released, like the notification on the insert path.
                    _fileIndexedCallback?.Invoke(modifiedFile, thumbnailResult?.ThumbnailPath, true);
                    _logger.LogDebug("[SCAN] Updated file: {RelativePath}", relativePath);
                    heavyWorkLimiter.ReportCompleted(HeavyWorkBucket.NonRaw);
                    int processed_now = Interlocked.Increment(ref processed);
                    ReportProgress("Indexing files...", processed_now, total);
                }
                finally
                {
                    // The finally block runs on every exit from the item, including early returns
                    // and rethrows, so any read-budget share the item still holds is returned.
                    if (reservedSharedReadBytes > 0)
                    {
                        ReleaseSharedReadBudget(reservedSharedReadBytes, ref sharedReadBytesInUse);
                    }
                }
            });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Reached only when ct itself was cancelled. An OperationCanceledException raised for
            // any other reason is not caught here.
            FileScannerResult cancelledResult = FinishScanWithoutIndexFlush(canSeedPrefixForAllSeen, initialFingerprintPrefix);
            cancelledResult.WasCancelled = true;
            return cancelledResult;
        }
        // A cancellation that arrives after the loop has ended throws rather than returning a
        // cancelled result.
        ct.ThrowIfCancellationRequested();
        // The index flush runs whenever the loop completes, including when items stopped early
        // through ShouldStopStartingNewWork.
        return FinishScanWithIndexFlush(canSeedPrefixForAllSeen, initialFingerprintPrefix);

    }
}
