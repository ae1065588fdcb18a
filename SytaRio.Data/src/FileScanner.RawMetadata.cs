/*
 * Runs one of several RAW-file workers that pull items from a shared queue, fill in a missing
 * thumbnail, read the file's metadata, and then insert, skip or update the file's row in the
 * SQLite catalog. Each item moves through thumbnail fallback, metadata snapshot, fingerprint
 * resolution and one of three outcomes: new, unchanged or modified. Workers share the work queue,
 * the heavy-work limiter, the database write lock, the `processed` counter and the shared read
 * budget. Every dequeued item reaches the final `finally`, whether it succeeds, is skipped, fails
 * or is cancelled, so the queue learns its outcome and the item's reserved read bytes are
 * returned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SytaRio.Core.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Data;

internal sealed partial class FileScanner
{
    /// <summary>
    /// Loops until the queue yields null, a cancellation or stop request arrives, or a failure
    /// handler returns `StopScan`. `diskRelativePaths` is only passed to the failure handlers along
    /// with the item's paths.
    /// </summary>
    private async Task RunRawMetadataWorkerAsync(int workerId, ScanRunContext scan, HashSet<string> diskRelativePaths)
    {
        _logger.LogInformation(
            "[SCAN-LIFECYCLE] Raw metadata worker start; scanRunId={ScanRunId}; folder={FolderPath}; workerId={WorkerId}",
            scan.scanRunId,
            scan.folderPath,
            workerId);
        // Each pass handles exactly one item; every `continue` and `return` inside the `try` still
        // runs the `finally` at the bottom of the loop.
        while (true)
        {
            // A null item means the queue has nothing more to hand out, and it is the only normal
            // exit that logs completion.
            RawMetadataWorkItem? item = await rawMetadataWorkQueue.DequeueAsync(scan.ct).ConfigureAwait(false);

            if (item is null)
            {
                _logger.LogInformation(
                    "[SCAN-LIFECYCLE] Raw metadata worker completed; scanRunId={ScanRunId}; folder={FolderPath}; workerId={WorkerId}",
                    scan.scanRunId,
                    scan.folderPath,
                    workerId);
                return;
            }

            // Stays false unless one of the three outcome branches finishes. Early returns, skips
            // and exceptions therefore report the item to the queue as not completed.
            var completedSuccessfully = false;
            try
            {
                // Checked before any work starts, so a stop or cancellation leaves the item
                // untouched. The scan is marked stopped and the `finally` still releases the item.
                if (scan.ct.IsCancellationRequested || ShouldStopStartingNewWork())
                {
                    scan.MarkStopped();
                    return;
                }

                var normalizedPath = NormalizeFilePath(item.FilePath);
                var existingFile = item.DbFile as StoredFile;
                // Compares the stored row's size and modified ticks with the current ones, so a
                // file that changed on disk gets a fresh thumbnail instead of a cached one.
                var forceThumbnailRefresh = ShouldForceThumbnailRefresh(existingFile, item.Size, item.ModifiedTicks);
                var thumbnailGuid = item.ThumbnailGuid;
                var sourceFingerprint = item.SourceFingerprint;
                var thumbnailHash = item.ThumbnailHash;
                DateTime? thumbnailModifiedUtc = item.ThumbnailModifiedUtc;
                var thumbnailPath = item.ThumbnailPath;
                var previewBytes = item.PreviewBytes;

                Stopwatch? sw = null;

                ThumbnailGenerationResult? generatedThumbnail = null;
                // The fallback runs only when the work item arrived without a thumbnail path.
                // Otherwise the item's own thumbnail values are used as they are.
                if (string.IsNullOrWhiteSpace(thumbnailPath))
                {
                    try
                    {
                        sw = Stopwatch.StartNew();
                        // The synchronous generator is wrapped in `Task.FromResult`, so the
                        // limiter's `Raw` bucket gates it and it runs inline inside the delegate.
                        generatedThumbnail = await RunHeavyWorkAsync(
                                heavyWorkLimiter,
                                HeavyWorkBucket.Raw,
                                _ => Task.FromResult(
                                    TryGenerateThumbnailForFile(
                                        item.FilePath,
                                        scan.folderPath,
                                        forceThumbnailRefresh)),
                                scan.ct);
                        scan.telemetry.RecordStage("raw-thumbnail-fallback", sw.Elapsed, item.RelativePath);
                        // Clearing the stopwatch marks that the stage has been recorded.
                        sw = null;
                    }
                    catch (Exception ex)
                    {
                        // Any outcome other than the three checked below falls through. Scanning
                        // then continues with `generatedThumbnail` still null and the item's
                        // original thumbnail values.
                        var handlingResult = HandleRecoverableFileProcessingFailure(
                            item.FilePath,
                            item.RelativePath,
                            existingFile,
                            diskRelativePaths,
                            scan.folderPath,
                            ex,
                            "RAW thumbnail fallback");
                        if (handlingResult == PathLossHandlingOutcome.StopScan)
                        {
                            return;
                        }
                        if (handlingResult == PathLossHandlingOutcome.SkipFile)
                        {
                            continue;
                        }
                        if (handlingResult == PathLossHandlingOutcome.SkipFileAndAdvanceProgress)
                        {
                            // Even a skipped file counts toward progress here. `processed` is
                            // shared by all workers, so it is advanced atomically.
                            heavyWorkLimiter.ReportCompleted(HeavyWorkBucket.Raw);
                            var skippedCount = Interlocked.Increment(ref processed);
                            ReportProgress("Indexing files...", skippedCount, total);
                            continue;
                        }
                    }

                    // This check follows the generator because the generator's result is not
                    // wanted once the scan is cancelled.
                    if (scan.ct.IsCancellationRequested)
                    {
                        return;
                    }

                    if (generatedThumbnail is not null)
                    {
                        // A generated thumbnail replaces every thumbnail field the item carried.
                        thumbnailGuid = generatedThumbnail.ThumbnailGuid;
                        sourceFingerprint = generatedThumbnail.SourceFingerprint;
                        thumbnailHash = generatedThumbnail.ThumbnailHash;
                        thumbnailModifiedUtc = generatedThumbnail.ThumbnailModifiedUtc;
                        thumbnailPath = generatedThumbnail.ThumbnailPath;
                        // Preview bytes that came with the item win. The generated preview only
                        // fills a null.
                        previewBytes ??= generatedThumbnail.PreviewBytes;
                        // Sends an early notice with the `false` flag so the new thumbnail can
                        // surface before metadata and the database write finish.
                        _fileIndexedCallback?.Invoke(new ScannedFile
                        {
                            RelativePath = item.RelativePath,
                            Size = item.Size,
                            Modified = item.ModifiedUtc,
                            SourceFingerprint = sourceFingerprint,
                            ThumbnailGuid = thumbnailGuid,
                            ThumbnailHash = thumbnailHash,
                            ThumbnailModified = thumbnailModifiedUtc
                        },
                        thumbnailPath,
                        false);
                    }

                    // Dropping the reference lets the generated result be freed before the
                    // metadata stage.
                    generatedThumbnail = null;
                }

                FileMetadataStorageSnapshot metadataSnapshot;
                string storedMetadataHash;
                try
                {
                    sw = Stopwatch.StartNew();
                    // Metadata collection shares the `Raw` heavy-work bucket with thumbnail
                    // generation, so both stages compete for the same slots.
                    metadataSnapshot = await RunHeavyWorkAsync(
                        heavyWorkLimiter,
                        HeavyWorkBucket.Raw,
                        _ => Task.FromResult(_fileMetadataService.CollectStorageSnapshot(item.FilePath)),
                        scan.ct);
                    scan.telemetry.RecordStage("raw-metadata", sw.Elapsed, item.RelativePath);
                    if (scan.ct.IsCancellationRequested)
                    {
                        return;
                    }

                    // The hash covers only the three JSON blobs. It is compared with the stored
                    // hash later to detect metadata changes.
                    storedMetadataHash = _fileMetadataService.ComputeStorageHash(
                        metadataSnapshot.ExifJson,
                        metadataSnapshot.IptcJson,
                        metadataSnapshot.AppMetadataJson);
                    sw = null;
                }
                catch (Exception ex)
                {
                    // Uses the path-loss handler instead of the recoverable-failure handler used
                    // for thumbnails. Unhandled outcomes do not drop the file; they fall through
                    // to the warning below.
                    var handlingResult = HandlePathLoss(
                        item.FilePath,
                        item.RelativePath,
                        existingFile,
                        diskRelativePaths,
                        scan.folderPath,
                        ex);
                    if (handlingResult == PathLossHandlingOutcome.StopScan)
                    {
                        return;
                    }
                    if (handlingResult == PathLossHandlingOutcome.SkipFile)
                    {
                        continue;
                    }
                    if (handlingResult == PathLossHandlingOutcome.SkipFileAndAdvanceProgress)
                    {
                        heavyWorkLimiter.ReportCompleted(HeavyWorkBucket.Raw);
                        var skippedCount = Interlocked.Increment(ref processed);
                        ReportProgress("Indexing files...", skippedCount, total);
                        continue;
                    }

                    _logger.LogWarning(ex, "[SCAN] Metadata snapshot failed for {RelativePath}. Proceeding without cached metadata.", item.RelativePath);
                    // Scanning continues with an empty snapshot and its matching hash, so the row
                    // is still written without cached metadata.
                    metadataSnapshot = CreateEmptyMetadataSnapshot(out storedMetadataHash);
                }

                // Chooses the fingerprint to store from the current size, ticks, any
                // thumbnail-derived fingerprint and the existing row. Its result feeds both the
                // new-row insert and the unchanged comparison.
                var itemFingerprint = ResolveStoredFingerprint(
                    item.FilePath,
                    item.Size,
                    item.ModifiedTicks,
                    sourceFingerprint,
                    existingFile);

                // No stored row exists for this path, so the file is inserted as new.
                if (existingFile is null)
                {
                    var indexedAt = DateTime.UtcNow;
                    var newFileId = Guid.NewGuid();
                    // Visual fingerprints are computed before taking the write lock, so this heavy
                    // work does not block other workers' writes. The generated `newFileId` ties
                    // them to the inserted row.
                    var fingerprints = await TryComputeNewFileFingerprintsAsync(
                        item.FilePath,
                        newFileId,
                        previewBytes,
                        scan.ct).ConfigureAwait(false);

                    var movedFile = new ScannedFile
                    {
                        RelativePath = item.RelativePath,
                        Size = item.Size,
                        Modified = item.ModifiedUtc,
                        IndexedAt = indexedAt,
                        SourceFingerprint = itemFingerprint,
                        ThumbnailGuid = thumbnailGuid,
                        ThumbnailHash = thumbnailHash,
                        ThumbnailModified = thumbnailModifiedUtc,
                        ExifJson = metadataSnapshot.ExifJson,
                        IptcJson = metadataSnapshot.IptcJson,
                        AppMetadataJson = metadataSnapshot.AppMetadataJson,
                        MetadataHash = storedMetadataHash
                    };
                    // The new entry is recorded on the scan before its row is written.
                    scan.newFiles.Add(movedFile);
                    if (scan.ct.IsCancellationRequested)
                    {
                        return;
                    }

                    // The lock is awaited with `CancellationToken.None`, so waiting cannot throw.
                    // Cancellation is checked after acquiring it, and the lock is released by hand
                    // because this early return sits outside the inner `try`/`finally`.
                    await dbWriteLock.WaitAsync(CancellationToken.None);
                    if (scan.ct.IsCancellationRequested)
                    {
                        dbWriteLock.Release();
                        return;
                    }

                    try
                    {
                        // Times only the database work done under the lock, not the wait for it.
                        Stopwatch? innerInsertSw = Stopwatch.StartNew();
                        await using (var insertCommand = CreateInsertCommand(_connection))
                        {
                            // Timestamps use the round-trip `"O"` format. Nullable text values
                            // become `DBNull` so the columns store SQL NULL rather than an empty
                            // string.
                            insertCommand.Parameters["@FileId"].Value = newFileId.ToString();
                            insertCommand.Parameters["@RelativePath"].Value = item.RelativePath;
                            insertCommand.Parameters["@Size"].Value = item.Size;
                            insertCommand.Parameters["@Modified"].Value = item.ModifiedUtc.ToString("O");
                            insertCommand.Parameters["@IndexedAt"].Value = indexedAt.ToString("O");
                            insertCommand.Parameters["@SourceFingerprint"].Value = itemFingerprint ?? (object)DBNull.Value;
                            insertCommand.Parameters["@ThumbnailGuid"].Value = thumbnailGuid ?? (object)DBNull.Value;
                            insertCommand.Parameters["@ThumbnailHash"].Value = thumbnailHash ?? (object)DBNull.Value;
                            insertCommand.Parameters["@ThumbnailModified"].Value = thumbnailModifiedUtc.HasValue ? thumbnailModifiedUtc.Value.ToString("O") : (object)DBNull.Value;
                            insertCommand.Parameters["@ExifJson"].Value = metadataSnapshot.ExifJson ?? (object)DBNull.Value;
                            insertCommand.Parameters["@IptcJson"].Value = metadataSnapshot.IptcJson ?? (object)DBNull.Value;
                            insertCommand.Parameters["@AppMetadataJson"].Value = metadataSnapshot.AppMetadataJson ?? (object)DBNull.Value;
                            insertCommand.Parameters["@MetadataHash"].Value = storedMetadataHash;
                            // These writes take `CancellationToken.None`, so once the lock is held
                            // the row, its filter index entry and its fingerprints are written
                            // together, not cut short.
                            await insertCommand.ExecuteNonQueryAsync(CancellationToken.None);
                            // Refreshes the filter index only for this one relative path.
                            await CatalogFileRowWriter
                                .RefreshFilterIndexAsync(_connection, null, new[] { item.RelativePath }, CancellationToken.None)
                                .ConfigureAwait(false);
                            // Stores the fingerprints computed earlier under the same `FileId` as
                            // the inserted row.
                            await InsertVisualFingerprintsAsync(_connection, fingerprints, CancellationToken.None).ConfigureAwait(false);
                            scan.telemetry.RecordStage("db-insert", innerInsertSw.Elapsed, item.RelativePath);
                        }
                        innerInsertSw = null;
                    }
                    finally
                    {
                        dbWriteLock.Release();
                    }

                    // The callback runs after the lock is released, with `true` marking the record
                    // as final.
                    _fileIndexedCallback?.Invoke(movedFile, thumbnailPath, true);
                    completedSuccessfully = true;
                    _logger.LogDebug("[SCAN] New file: {RelativePath}", item.RelativePath);
                    // Returns the `Raw` slot to the limiter and advances shared progress. Every
                    // finished or skipped-with-progress path does this.
                    heavyWorkLimiter.ReportCompleted(HeavyWorkBucket.Raw);
                    var newCount = Interlocked.Increment(ref processed);
                    ReportProgress("Indexing files...", newCount, total);
                    continue;
                }

                // Unchanged means all fields match. Fingerprint, GUID and hash compare
                // case-insensitively; the JSON blobs compare ordinally. A missing thumbnail time
                // counts as 0 ticks, so a stored value of 0 with a null `thumbnailModifiedUtc`
                // still matches.
                var hasUnchangedFile =
                    existingFile.Size == item.Size
                    && existingFile.ModifiedTicks == item.ModifiedTicks
                    && string.Equals(existingFile.SourceFingerprint, itemFingerprint, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(existingFile.ThumbnailGuid, thumbnailGuid, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(existingFile.ThumbnailHash, thumbnailHash, StringComparison.OrdinalIgnoreCase)
                    && existingFile.ThumbnailModifiedTicks == (thumbnailModifiedUtc?.Ticks ?? 0)
                    && string.Equals(existingFile.ExifJson, metadataSnapshot.ExifJson, StringComparison.Ordinal)
                    && string.Equals(existingFile.IptcJson, metadataSnapshot.IptcJson, StringComparison.Ordinal)
                    && string.Equals(existingFile.AppMetadataJson, metadataSnapshot.AppMetadataJson, StringComparison.Ordinal);
                // Even when every field matches, a differing stored metadata hash forces a
                // rewrite. This can happen, for example, after the empty-snapshot fallback or a
                // change in how the hash is computed.
                if (hasUnchangedFile
                    && !string.Equals(existingFile.MetadataHash, storedMetadataHash, StringComparison.Ordinal))
                {
                    hasUnchangedFile = false;
                }

                if (hasUnchangedFile)
                {
                    // An unchanged file is not written to the database. The callback still gets
                    // the full record with its original `IndexedAtUtc` and the `true` flag.
                    _fileIndexedCallback?.Invoke(new ScannedFile
                    {
                        RelativePath = item.RelativePath,
                        Size = item.Size,
                        Modified = item.ModifiedUtc,
                        IndexedAt = existingFile.IndexedAtUtc,
                        SourceFingerprint = itemFingerprint,
                        ThumbnailGuid = thumbnailGuid,
                        ThumbnailHash = thumbnailHash,
                        ThumbnailModified = thumbnailModifiedUtc,
                        ExifJson = metadataSnapshot.ExifJson,
                        IptcJson = metadataSnapshot.IptcJson,
                        AppMetadataJson = metadataSnapshot.AppMetadataJson,
                        MetadataHash = storedMetadataHash
                    },
                    thumbnailPath,
                    true);
                    completedSuccessfully = true;
                    _logger.LogDebug("[SCAN] Skipped file: {RelativePath}", item.RelativePath);
                    // `normalizedPath` is used only for this log line.
                    _logger.LogDebug("[THUMB] Skipped: {Path}", normalizedPath);
                    heavyWorkLimiter.ReportCompleted(HeavyWorkBucket.Raw);
                    var skippedCount = Interlocked.Increment(ref processed);
                    ReportProgress("Indexing files...", skippedCount, total);
                    continue;
                }

                // A changed file gets a new `IndexedAt`, unlike the unchanged branch, which keeps
                // the stored time.
                var movedModifiedFile = new ScannedFile
                {
                    RelativePath = item.RelativePath,
                    Size = item.Size,
                    Modified = item.ModifiedUtc,
                    IndexedAt = DateTime.UtcNow,
                    SourceFingerprint = itemFingerprint,
                    ThumbnailGuid = thumbnailGuid,
                    ThumbnailHash = thumbnailHash,
                    ThumbnailModified = thumbnailModifiedUtc,
                    ExifJson = metadataSnapshot.ExifJson,
                    IptcJson = metadataSnapshot.IptcJson,
                    AppMetadataJson = metadataSnapshot.AppMetadataJson,
                    MetadataHash = storedMetadataHash
                };
                // The changed entry is recorded on the scan before its row is updated.
                scan.modifiedFiles.Add(movedModifiedFile);

                // Same locking pattern as the insert: an uncancellable wait, a cancellation check
                // after acquiring, and a manual release on the early return.
                await dbWriteLock.WaitAsync(CancellationToken.None);
                if (scan.ct.IsCancellationRequested)
                {
                    dbWriteLock.Release();
                    return;
                }

                try
                {
                    Stopwatch? updateInnerSw = Stopwatch.StartNew();
                    await using (var updateCommand = CreateUpdateCommand(_connection))
                    {
                        // The update targets the row by `RelativePath`. Unlike the insert, it sets
                        // no `FileId` and writes no visual fingerprints.
                        updateCommand.Parameters["@RelativePath"].Value = item.RelativePath;
                        updateCommand.Parameters["@Size"].Value = item.Size;
                        updateCommand.Parameters["@Modified"].Value = item.ModifiedUtc.ToString("O");
                        // `IndexedAt` was just set to `DateTime.UtcNow`, so the `DBNull` branch
                        // does not occur here.
                        updateCommand.Parameters["@IndexedAt"].Value = movedModifiedFile.IndexedAt.HasValue ? movedModifiedFile.IndexedAt.Value.ToString("O") : (object)DBNull.Value;
                        updateCommand.Parameters["@SourceFingerprint"].Value = itemFingerprint ?? (object)DBNull.Value;
                        updateCommand.Parameters["@ThumbnailGuid"].Value = thumbnailGuid ?? (object)DBNull.Value;
                        updateCommand.Parameters["@ThumbnailHash"].Value = thumbnailHash ?? (object)DBNull.Value;
                        updateCommand.Parameters["@ThumbnailModified"].Value = thumbnailModifiedUtc.HasValue ? thumbnailModifiedUtc.Value.ToString("O") : (object)DBNull.Value;
                        updateCommand.Parameters["@ExifJson"].Value = metadataSnapshot.ExifJson ?? (object)DBNull.Value;
                        updateCommand.Parameters["@IptcJson"].Value = metadataSnapshot.IptcJson ?? (object)DBNull.Value;
                        updateCommand.Parameters["@AppMetadataJson"].Value = metadataSnapshot.AppMetadataJson ?? (object)DBNull.Value;
                        updateCommand.Parameters["@MetadataHash"].Value = storedMetadataHash;
                        // As with the insert, the update and the filter-index refresh ignore scan
                        // cancellation once the lock is held.
                        await updateCommand.ExecuteNonQueryAsync(CancellationToken.None);
                        await CatalogFileRowWriter
                            .RefreshFilterIndexAsync(_connection, null, new[] { item.RelativePath }, CancellationToken.None)
                            .ConfigureAwait(false);
                        scan.telemetry.RecordStage("db-update", updateInnerSw.Elapsed, item.RelativePath);
                    }
                    updateInnerSw = null;
                }
                finally
                {
                    dbWriteLock.Release();
                }

                // The final record is published only after the row is updated and the lock
                // released.
                _fileIndexedCallback?.Invoke(movedModifiedFile, thumbnailPath, true);
                completedSuccessfully = true;
                _logger.LogDebug("[SCAN] Updated file: {RelativePath}", item.RelativePath);
                heavyWorkLimiter.ReportCompleted(HeavyWorkBucket.Raw);
                var modifiedCount = Interlocked.Increment(ref processed);
                ReportProgress("Indexing files...", modifiedCount, total);
            }
            finally
            {
                // This always runs, even on `continue` and `return`. It reports the item's outcome
                // to the queue and returns the bytes it reserved from the shared read budget to
                // `sharedReadBytesInUse`.
                rawMetadataWorkQueue.Complete(item.FilePath, completedSuccessfully);
                ReleaseSharedReadBudget(item.ReservedSharedReadBytes, ref sharedReadBytesInUse);
            }
        }
    }
}
