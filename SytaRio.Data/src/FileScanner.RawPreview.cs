/*
 * Indexes RAW image files for one folder scan. Each worker drains a shared channel of tracked
 * files and may load a file into memory under a byte budget shared by all workers. It then
 * extracts or refreshes the file's embedded preview thumbnail through a heavy-work limiter.
 * Finally it reports the file as indexed and passes it, with any loaded bytes, to a RAW metadata
 * queue. Depending on the outcome the path-loss handlers return, a file is skipped, skipped and
 * counted, or the worker stops.
 */
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace SytaRio.Data;

internal sealed partial class FileScanner
{
    /// <summary>
    /// One worker loop. Several workers can read the same previewQueue, and the budget and progress
    /// counters are boxed so that every worker updates the same values.
    /// </summary>
    private async Task RunRawPreviewWorkerAsync(
        int workerId,
        Guid scanRunId,
        string folderPath,
        ChannelReader<(string FilePath, string RelativePath, long Size, DateTime Modified, long Changed, StoredFile StoredFile)> previewQueue,
        RawMetadataWorkQueue rawMetadataWorkQueue,
        HeavyWorkLimiter heavyWorkLimiter,
        ScanTelemetry telemetry,
        ConcurrentBag<string> diskRelativePaths,
        long sharedReadBudgetBytes,
        StrongBox<long> sharedReadBytesInUse,
        StrongBox<int> processed,
        int total,
        Action<string, int, int> reportProgress,
        Action onStopRequested,
        CancellationToken ct)
    {
        _logger.LogInformation(
            "[SCAN-LIFECYCLE] Raw preview worker start; scanRunId={ScanRunId}; folder={FolderPath}; workerId={WorkerId}",
            scanRunId,
            folderPath,
            workerId);

        await foreach (var trackedFile in previewQueue.ReadAllAsync(ct))
        {
            // This check runs before any budget is reserved, so returning here leaves nothing to
            // release. onStopRequested signals that this worker ended before the queue drained.
            if (ct.IsCancellationRequested || ShouldStopStartingNewWork())
            {
                onStopRequested();
                return;
            }

            byte[]? sharedFileBytes = null;
            long reservedBytes = 0;

            if (ct.IsCancellationRequested || ShouldStopStartingNewWork())
            {
                onStopRequested();
                return;
            }

            // The whole file is read into memory only when ShouldUseSharedRead accepts it and its
            // size fits the remaining shared budget. Otherwise sharedFileBytes stays null and
            // reservedBytes stays 0, so later ReleaseSharedReadBudget calls for this item pass 0.
            if (ShouldUseSharedRead(trackedFile.FilePath, trackedFile.Size, sharedReadBudgetBytes)
                && TryReserveSharedReadBudget(trackedFile.Size, sharedReadBudgetBytes, ref sharedReadBytesInUse.Value))
            {
                reservedBytes = trackedFile.Size;
                try
                {
                    var readStopwatch = Stopwatch.StartNew();
                    sharedFileBytes = await File.ReadAllBytesAsync(trackedFile.FilePath, ct);
                    telemetry.RecordStage("raw-shared-read", readStopwatch.Elapsed, trackedFile.RelativePath);
                }
                catch (Exception ex)
                {
                    // The reservation is returned before the outcome is decided because no bytes
                    // are kept. Any outcome other than the three handled ones rethrows and ends
                    // the worker.
                    ReleaseSharedReadBudget(reservedBytes, ref sharedReadBytesInUse.Value);
                    reservedBytes = 0;
                    var readOutcome = HandlePathLoss(trackedFile.FilePath, trackedFile.RelativePath, trackedFile.StoredFile, diskRelativePaths, folderPath, ex);
                    if (readOutcome == PathLossHandlingOutcome.StopScan)
                        return;
                    if (readOutcome == PathLossHandlingOutcome.SkipFile)
                        continue;
                    if (readOutcome == PathLossHandlingOutcome.SkipFileAndAdvanceProgress)
                    {
                        int current = Interlocked.Increment(ref processed.Value);
                        reportProgress("Indexing files...", current, total);
                        continue;
                    }
                    throw;
                }
            }

            // Chooses one of three thumbnail calls. A forced refresh ignores any loaded bytes.
            // Otherwise the embedded preview is taken from the in-memory copy when the shared read
            // succeeded, or from the file on disk when it did not.
            bool forceThumbnailRefresh = ShouldForceThumbnailRefresh(trackedFile.StoredFile, trackedFile.Size, trackedFile.Changed);
            ThumbnailGenerationResult? preview = null;
            try
            {
                var previewStopwatch = Stopwatch.StartNew();
                preview = await RunHeavyWorkAsync<ThumbnailGenerationResult>(
                    heavyWorkLimiter,
                    HeavyWorkBucket.Raw,
                    innerCt => forceThumbnailRefresh
                        ? _thumbnailService.RefreshThumbnailAsync(trackedFile.FilePath, innerCt)
                        : sharedFileBytes != null
                            ? _thumbnailService.TryEnsureEmbeddedRawThumbnailAsync(trackedFile.FilePath, sharedFileBytes, innerCt)
                            : _thumbnailService.TryEnsureEmbeddedRawThumbnailAsync(trackedFile.FilePath, innerCt),
                    ct);
                telemetry.RecordStage("raw-preview", previewStopwatch.Elapsed, trackedFile.RelativePath);
            }
            catch (Exception ex)
            {
                // Unlike the read failure above, an unhandled outcome here does not rethrow.
                // preview stays null and the file goes on to the missing-file check and indexing.
                var failureOutcome = HandleRecoverableFileProcessingFailure(trackedFile.FilePath, trackedFile.RelativePath, trackedFile.StoredFile, diskRelativePaths, folderPath, ex, "RAW preview extraction");
                if (failureOutcome == PathLossHandlingOutcome.StopScan)
                {
                    ReleaseSharedReadBudget(reservedBytes, ref sharedReadBytesInUse.Value);
                    return;
                }
                if (failureOutcome == PathLossHandlingOutcome.SkipFile)
                {
                    ReleaseSharedReadBudget(reservedBytes, ref sharedReadBytesInUse.Value);
                    continue;
                }
                if (failureOutcome == PathLossHandlingOutcome.SkipFileAndAdvanceProgress)
                {
                    ReleaseSharedReadBudget(reservedBytes, ref sharedReadBytesInUse.Value);
                    // Only the skip-with-progress branch reports the Raw bucket as completed to
                    // the limiter. A plain skip does not.
                    heavyWorkLimiter.ReportCompleted(HeavyWorkBucket.Raw);
                    int current = Interlocked.Increment(ref processed.Value);
                    reportProgress("Indexing files...", current, total);
                    continue;
                }
            }

            // Cancellation after the preview step drops the item without indexing it, and its
            // reservation is returned first.
            if (ct.IsCancellationRequested)
            {
                ReleaseSharedReadBudget(reservedBytes, ref sharedReadBytesInUse.Value);
                return;
            }

            // A null preview on its own is not treated as a failure. Only when the file has also
            // disappeared is it handled as a path loss, with no exception to pass. If the file
            // still exists, it is indexed without thumbnail details.
            if (preview is null && !File.Exists(trackedFile.FilePath))
            {
                var missingOutcome = HandlePathLoss(trackedFile.FilePath, trackedFile.RelativePath, trackedFile.StoredFile, diskRelativePaths, folderPath, null);
                if (missingOutcome == PathLossHandlingOutcome.StopScan)
                {
                    ReleaseSharedReadBudget(reservedBytes, ref sharedReadBytesInUse.Value);
                    return;
                }
                if (missingOutcome == PathLossHandlingOutcome.SkipFile)
                {
                    ReleaseSharedReadBudget(reservedBytes, ref sharedReadBytesInUse.Value);
                    continue;
                }
                if (missingOutcome == PathLossHandlingOutcome.SkipFileAndAdvanceProgress)
                {
                    ReleaseSharedReadBudget(reservedBytes, ref sharedReadBytesInUse.Value);
                    heavyWorkLimiter.ReportCompleted(HeavyWorkBucket.Raw);
                    int current = Interlocked.Increment(ref processed.Value);
                    reportProgress("Indexing files...", current, total);
                    continue;
                }
            }

            // Without a preview, the GUID comes from GetOrCreateThumbnailGuid, so the indexed
            // record and the metadata item carry the same value.
            string thumbnailGuid = preview?.ThumbnailGuid ?? _thumbnailService.GetOrCreateThumbnailGuid(trackedFile.FilePath, folderPath);
            _fileIndexedCallback?.Invoke(
                new ScannedFile
                {
                    RelativePath = trackedFile.RelativePath,
                    Size = trackedFile.Size,
                    Modified = trackedFile.Modified,
                    SourceFingerprint = preview?.SourceFingerprint,
                    ThumbnailGuid = thumbnailGuid,
                    ThumbnailHash = preview?.ThumbnailHash,
                    ThumbnailModified = preview?.ThumbnailModifiedUtc
                },
                preview?.ThumbnailPath,
                false);
            // On this path the reservation is not released here. reservedBytes travels with the
            // work item together with the loaded bytes.
            rawMetadataWorkQueue.Enqueue(new RawMetadataWorkItem(
                trackedFile.FilePath,
                trackedFile.RelativePath,
                trackedFile.Size,
                trackedFile.Modified,
                trackedFile.Changed,
                trackedFile.StoredFile,
                thumbnailGuid,
                preview?.SourceFingerprint,
                preview?.ThumbnailHash,
                preview?.ThumbnailModifiedUtc,
                preview?.ThumbnailPath,
                preview?.PreviewBytes,
                sharedFileBytes,
                reservedBytes));
        }

        // Logged only when the channel completes. Every early return above skips this line.
        _logger.LogInformation(
            "[SCAN-LIFECYCLE] Raw preview worker completed; scanRunId={ScanRunId}; folder={FolderPath}; workerId={WorkerId}",
            scanRunId,
            folderPath,
            workerId);
    }
}
