/*
 * Gathers timing and CPU figures for one folder scan and writes them to the logger as tagged
 * structured messages. Constructing the nested telemetry object starts a background loop. Once a
 * second the loop samples process CPU and logs it when the value moves into a new 5% bucket. It
 * also logs a summary of the slowest stages, at most every five seconds and only when progress has
 * moved. Scan code feeds in context, parallelism, progress and per-stage durations from any
 * thread. Complete, Fail or Dispose stops the loop and releases its resources, and only the first
 * of these calls does so.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace SytaRio.Data;

internal sealed partial class FileScanner
{

    /// <summary>
    /// Each instance covers one scan of one folder. Its monitor loop runs from construction until
    /// the first stop, so every instance needs one of Complete, Fail or Dispose.
    /// </summary>
    private sealed class ScanTelemetry : IDisposable
    {
        private readonly string _folderPath;
        private readonly ILogger<FileScanner> _logger;
        /// <summary>
        /// Started when the object is created, so every elapsedMs value counts from construction
        /// rather than from SetContext.
        /// </summary>
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly Process _process = Process.GetCurrentProcess();
        private readonly Task _monitorTask;
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Stage names differ only in case share one entry here, but GetSlowThresholdMs matches
        /// case-sensitively, so a name such as "DB-Insert" gets the default 1000 ms threshold.
        /// </summary>
        private readonly ConcurrentDictionary<string, StageStat> _stats = new(StringComparer.OrdinalIgnoreCase);
        private int _totalFiles;
        private int _processedFiles;
        /// <summary>
        /// No sample with zero or more CPU rounds to -1, so the monitor's first tick always logs a
        /// CPU line.
        /// </summary>
        private int _lastCpuBucket = -1;
        private int _lastSummaryProcessed;
        /// <summary>
        /// Set to 1 by Interlocked.Exchange in StopMonitor; any value other than 0 means shutdown
        /// has already run.
        /// </summary>
        private int _stopped;
        private string _resourceKind = "Unknown";

        public ScanTelemetry(string folderPath, ILogger<FileScanner> logger)
        {
            _folderPath = folderPath;
            _logger = logger;
            // Field initializers have already created _cts and _process before this line runs, so
            // the loop can use them as soon as it starts.
            _monitorTask = Task.Run(MonitorAsync);
        }

        public void SetContext(ResourceKind resourceKind, int totalFiles, int rawCount, int nonRawCount)
        {
            _resourceKind = resourceKind.ToString();
            // Written with Volatile because the monitor thread reads this count.
            Volatile.Write(ref _totalFiles, totalFiles);
            _logger.LogInformation(
                "[SCAN-PROFILE] Start folder={FolderPath}; resource={ResourceKind}; total={Total}; raw={Raw}; nonRaw={NonRaw}",
                _folderPath,
                _resourceKind,
                totalFiles,
                rawCount,
                nonRawCount);
        }

        public void SetParallelism(
            int rawPreviewParallelism,
            int rawMetadataParallelism,
            int nonRawParallelism,
            int minHeavySlots,
            int maxHeavySlots,
            long sharedReadBudgetBytes)
        {
            _logger.LogInformation(
                "[SCAN-PROFILE] Parallelism folder={FolderPath}; rawPreview={RawPreview}; rawMetadata={RawMetadata}; nonRaw={NonRaw}; heavySlots={MinHeavySlots}-{MaxHeavySlots}; sharedReadBudgetMB={SharedReadBudgetMb}",
                _folderPath,
                rawPreviewParallelism,
                rawMetadataParallelism,
                nonRawParallelism,
                minHeavySlots,
                maxHeavySlots,
                sharedReadBudgetBytes > 0 ? sharedReadBudgetBytes / (1024 * 1024) : 0);
        }

        public void UpdateProgress(int current, int total)
        {
            Volatile.Write(ref _processedFiles, current);
            // A total of zero or less keeps the previous value, such as the one given to
            // SetContext.
            if (total > 0) Volatile.Write(ref _totalFiles, total);
        }

        public void RecordStage(string stage, TimeSpan elapsed, string? item = null)
        {
            // Negative durations clamp to 0 and fractions are dropped, so 12.9 ms is recorded as
            // 12.
            var ms = Math.Max(0, (long)elapsed.TotalMilliseconds);
            _stats.GetOrAdd(stage, name => new StageStat(name)).Record(ms);
            var slowThreshold = GetSlowThresholdMs(stage);
            // Inclusive comparison, so a db-insert of exactly 250 ms is logged but 249 ms is not.
            if (ms >= slowThreshold)
            {
                _logger.LogInformation("[SCAN-TIMING] folder={FolderPath}; stage={Stage}; elapsedMs={ElapsedMs}; item={Item}", _folderPath, stage, ms, item ?? string.Empty);
            }
        }

        public void Complete(FileScanResult result, int newCount, int modifiedCount, int deletedCount)
        {
            // Stopping first means the monitor logs nothing after the completion line.
            StopMonitor();
            _logger.LogInformation(
                "[SCAN-PROFILE] Complete folder={FolderPath}; resource={ResourceKind}; elapsedMs={ElapsedMs}; completed={Completed}; stopReason={StopReason}; new={New}; modified={Modified}; deleted={Deleted}; stages={Stages}",
                _folderPath,
                _resourceKind,
                (long)_stopwatch.Elapsed.TotalMilliseconds,
                result.Completed,
                result.StopReason,
                newCount,
                modifiedCount,
                deletedCount,
                BuildSummary());
        }

        public void Fail(Exception ex, int newCount, int modifiedCount, int deletedCount)
        {
            StopMonitor();
            _logger.LogWarning(
                ex,
                "[SCAN-PROFILE] Failed folder={FolderPath}; resource={ResourceKind}; elapsedMs={ElapsedMs}; new={New}; modified={Modified}; deleted={Deleted}; stages={Stages}",
                _folderPath,
                _resourceKind,
                (long)_stopwatch.Elapsed.TotalMilliseconds,
                newCount,
                modifiedCount,
                deletedCount,
                BuildSummary());
        }

        public void Dispose() => StopMonitor();

        private async Task MonitorAsync()
        {
            var previousCpu = _process.TotalProcessorTime;
            var previousTicks = Stopwatch.GetTimestamp();
            var lastSummaryAt = TimeSpan.Zero;

            try
            {
                while (!_cts.IsCancellationRequested)
                {
                    // Cancelling _cts makes this delay throw OperationCanceledException, which
                    // ends the loop through the filtered catch below.
                    await Task.Delay(1000, _cts.Token);

                    var currentCpu = _process.TotalProcessorTime;
                    var currentTicks = Stopwatch.GetTimestamp();
                    var cpuDelta = currentCpu - previousCpu;
                    var elapsedDelta = Stopwatch.GetElapsedTime(previousTicks, currentTicks);
                    previousCpu = currentCpu;
                    previousTicks = currentTicks;

                    // CPU time is shared across all cores. For example, 4000 ms of CPU in 1000 ms
                    // on 8 cores gives 4000 / (1000 * 8) * 100 = 50%.
                    var cpuPercent = elapsedDelta <= TimeSpan.Zero
                        ? 0
                        : cpuDelta.TotalMilliseconds / (elapsedDelta.TotalMilliseconds * Math.Max(1, Environment.ProcessorCount)) * 100;

                    // Rounds to the nearest 5%. So 47.4% gives 9.48, rounded to bucket 9, while
                    // 47.5% gives 9.5, which rounds away from zero to bucket 10.
                    var cpuBucket = (int)Math.Round(cpuPercent / 5, MidpointRounding.AwayFromZero);
                    var processed = Volatile.Read(ref _processedFiles);
                    var total = Volatile.Read(ref _totalFiles);
                    if (cpuBucket != _lastCpuBucket)
                    {
                        _lastCpuBucket = cpuBucket;
                        _logger.LogInformation(
                            "[SCAN-CPU] folder={FolderPath}; cpu={CpuPercent:F1}; processed={Processed}/{Total}; elapsedMs={ElapsedMs}",
                            _folderPath,
                            cpuPercent,
                            processed,
                            total,
                            (long)_stopwatch.Elapsed.TotalMilliseconds);
                    }

                    // Needs both five seconds since the last summary and a change in the processed
                    // count, so a stalled scan logs no repeated summaries.
                    if (_stopwatch.Elapsed - lastSummaryAt >= TimeSpan.FromSeconds(5) && processed != _lastSummaryProcessed)
                    {
                        _lastSummaryProcessed = processed;
                        lastSummaryAt = _stopwatch.Elapsed;
                        _logger.LogInformation(
                            "[SCAN-SUMMARY] folder={FolderPath}; cpu={CpuPercent:F1}; processed={Processed}/{Total}; elapsedMs={ElapsedMs}; stages={Stages}",
                            _folderPath,
                            cpuPercent,
                            processed,
                            total,
                            (long)_stopwatch.Elapsed.TotalMilliseconds,
                            BuildSummary());
                    }
                }
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Any other exception from sampling or logging only ends the monitor; the scan
                // itself goes on.
                _logger.LogDebug(ex, "[SCAN-PROFILE] Monitor failed for {FolderPath}", _folderPath);
            }
        }

        private string BuildSummary()
        {
            // Shows only the eight stages with the largest total time, separated by "; ". With no
            // recorded stages the result is empty.
            return string.Join("; ", _stats.Values
                .OrderByDescending(stat => stat.TotalMs)
                .Take(8)
                .Select(stat => $"{stat.Name}[count={stat.Count},avg={stat.AverageMs:F0},max={stat.MaxMs},total={stat.TotalMs}]"));
        }

        private void StopMonitor()
        {
            // Only the first caller gets 0 back, so cancelling and disposing happen once even when
            // Complete and Dispose both run.
            if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
            _cts.Cancel();
            try
            {
                // Waits at most 250 ms for the loop to finish. An exception from the wait is
                // ignored, and disposal runs in finally whether or not the loop has finished.
                _monitorTask.Wait(250);
            }
            catch
            {
            }
            finally
            {
                _cts.Dispose();
                _process.Dispose();
            }
        }

        /// <summary>
        /// Per-stage limit at or above which RecordStage logs a single timing. Names not listed
        /// here use 1000 ms.
        /// </summary>
        private static long GetSlowThresholdMs(string stage) => stage switch
        {
            "raw-preview" => 1500,
            "raw-metadata" => 1200,
            "nonraw-thumbnail" => 900,
            "nonraw-metadata" => 700,
            "shared-read" => 500,
            "db-insert" or "db-update" => 250,
            "db-delete-batch" => 400,
            _ => 1000
        };

        /// <summary>
        /// Lock-free running totals for one stage, updated with Interlocked so that scan threads
        /// can record stages at the same time.
        /// </summary>
        private sealed class StageStat
        {
            private long _count;
            private long _totalMs;
            private long _maxMs;

            public StageStat(string name) => Name = name;
            public string Name { get; }
            public long Count => Volatile.Read(ref _count);
            public long TotalMs => Volatile.Read(ref _totalMs);
            public long MaxMs => Volatile.Read(ref _maxMs);
            public double AverageMs => Count == 0 ? 0 : (double)TotalMs / Count;

            public void Record(long elapsedMs)
            {
                Interlocked.Increment(ref _count);
                Interlocked.Add(ref _totalMs, elapsedMs);
                // Compare-and-swap loop. If another thread raises the max between the read and the
                // swap, the loop reads it again, and it stops once the stored max is at least
                // elapsedMs.
                while (true)
                {
                    var currentMax = Volatile.Read(ref _maxMs);
                    if (elapsedMs <= currentMax) break;
                    if (Interlocked.CompareExchange(ref _maxMs, elapsedMs, currentMax) == currentMax) break;
                }
            }
        }
    }
}
