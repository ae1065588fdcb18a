/*
 * Scans a catalog folder for previewable images and classifies each image's focus quality, using
 * either a stored visual analysis or a fresh one. Images that the evaluator flags get the "PO"
 * review badge through the catalog service. After every candidate, the candidate list and running
 * counts are saved as a JSON checkpoint in the catalog's sidecar directory. A later AnalyzeAsync
 * call with ResumeIncompleteRun set can then continue from NextIndex, and GetIncompleteRunAsync
 * reads the same file to describe an unfinished run without starting one. The checkpoint is
 * deleted only when a run reaches the end of its list without being cancelled.
 */
using System.Diagnostics;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.VisualIntelligence;

public sealed class FocusCatalogAnalysisService : IFocusCatalogAnalysisService
{
    /// <summary>
    /// ShouldSkipFolder uses this name to keep child folders with it out of subfolder scans.
    /// </summary>
    private const string LegacyOutputFolderName = "OutOfFocus";
    private const string CheckpointFileName = "focus-quality-analysis.checkpoint.json";
    /// <summary>
    /// A file last written up to two seconds after the stored record's CreatedUtc still counts as
    /// unchanged. For a record created at 10:00:00, a write at 10:00:01.5 reuses the analysis,
    /// while a write at 10:00:03 forces reanalysis.
    /// </summary>
    private static readonly TimeSpan StoredAnalysisClockTolerance = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names; the same options read stored
    /// analysis JSON and read and write the checkpoint file.
    /// </summary>
    private static readonly JsonSerializerOptions AnalysisJsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IVisualAnalysisService _visualAnalysisService;
    private readonly IVisualAnalysisAvailabilityService _availabilityService;
    private readonly ICatalogService _catalogService;
    private readonly ILogger<FocusCatalogAnalysisService> _logger;

    public FocusCatalogAnalysisService(
        IVisualAnalysisService visualAnalysisService,
        IVisualAnalysisAvailabilityService availabilityService,
        ICatalogService catalogService,
        ILogger<FocusCatalogAnalysisService> logger)
    {
        _visualAnalysisService = visualAnalysisService;
        _availabilityService = availabilityService;
        _catalogService = catalogService;
        _logger = logger;
    }

    /// <summary>
    /// Returns null instead of throwing in every failure case: a blank or invalid path, a missing
    /// folder, an unreadable checkpoint, or one that CanResumeCheckpoint rejects.
    /// </summary>
    public async Task<FocusCatalogAnalysisResumeState?> GetIncompleteRunAsync(
        string catalogFolderPath,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(catalogFolderPath))
        {
            return null;
        }

        string catalogFolder;
        try
        {
            // The full path is needed because CanResumeCheckpoint compares it against the
            // checkpoint's normalized folder path; any exception from an invalid path is swallowed
            // here.
            catalogFolder = Path.GetFullPath(catalogFolderPath);
        }
        catch
        {
            return null;
        }

        if (!Directory.Exists(catalogFolder))
        {
            return null;
        }

        var checkpoint = await TryLoadCheckpointAsync(catalogFolder, ct).ConfigureAwait(false);
        // The null-forgiving operator relies on CanResumeCheckpoint returning false for a null
        // checkpoint. CatalogFolderPath comes from the checkpoint, not from the caller's argument.
        return CanResumeCheckpoint(checkpoint, catalogFolder)
            ? new FocusCatalogAnalysisResumeState
            {
                CatalogFolderPath = checkpoint!.CatalogFolderPath,
                IncludeSubfolders = checkpoint.IncludeSubfolders,
                TotalCandidateCount = checkpoint.CandidatePaths.Count,
                AnalyzedCount = checkpoint.AnalyzedCount,
                StartedUtc = checkpoint.StartedUtc,
                LastUpdatedUtc = checkpoint.LastUpdatedUtc
            }
            : null;
    }

    /// <summary>
    /// Unlike GetIncompleteRunAsync, this validates strictly and throws. It then loads or creates a
    /// checkpoint, walks the candidates from NextIndex, deletes the checkpoint only on uncancelled
    /// completion, and returns the totals.
    /// </summary>
    public async Task<FocusCatalogAnalysisSummary> AnalyzeAsync(
        string catalogFolderPath,
        FocusCatalogAnalysisOptions? options = null,
        IProgress<FocusCatalogAnalysisProgress>? progress = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(catalogFolderPath))
        {
            throw new ArgumentException("A catalog folder is required.", nameof(catalogFolderPath));
        }

        var catalogFolder = Path.GetFullPath(catalogFolderPath);
        if (!Directory.Exists(catalogFolder))
        {
            throw new DirectoryNotFoundException(catalogFolder);
        }

        // Availability is checked before any checkpoint is created or overwritten.
        if (!_availabilityService.VisualAnalysisAvailable)
        {
            throw new InvalidOperationException("Visual analysis models are not available.");
        }

        options ??= new FocusCatalogAnalysisOptions();
        var stopwatch = Stopwatch.StartNew();
        // Without ResumeIncompleteRun, no checkpoint is read, so the save below overwrites any
        // existing one with a fresh run.
        var checkpoint = options.ResumeIncompleteRun
            ? await TryLoadCheckpointAsync(catalogFolder, ct).ConfigureAwait(false)
            : null;
        if (!CanResumeCheckpoint(checkpoint, catalogFolder))
        {
            // The candidate list is enumerated once and frozen into the checkpoint, so a resumed
            // run does not see files added later. An empty list means the loop never runs, and the
            // checkpoint is deleted again unless cancellation was requested.
            checkpoint = new FocusCatalogCheckpoint
            {
                AnalysisVersion = _visualAnalysisService.CurrentAnalysisVersion,
                CatalogFolderPath = catalogFolder,
                IncludeSubfolders = options.IncludeSubfolders,
                CandidatePaths = EnumerateCandidates(catalogFolder, options.IncludeSubfolders, ct),
                StartedUtc = DateTime.UtcNow,
                LastUpdatedUtc = DateTime.UtcNow
            };
            // Saving before the loop means a run interrupted during its first file still leaves a
            // resumable checkpoint.
            await SaveCheckpointAsync(checkpoint, ct).ConfigureAwait(false);
        }

        // Counters start from the checkpoint values, so a resumed run reports totals that include
        // earlier work; a fresh checkpoint starts them all at zero.
        var candidates = checkpoint!.CandidatePaths;
        var analyzed = checkpoint.AnalyzedCount;
        var reused = checkpoint.ReusedAnalysisCount;
        var focused = checkpoint.FocusedCount;
        var borderline = checkpoint.BorderlineCount;
        var outOfFocus = checkpoint.OutOfFocusCount;
        var unableToDetermine = checkpoint.UnableToDetermineCount;
        // When a loaded checkpoint has a zero TaggedCount, its RoutedCount is carried into tagged.
        // Every save in the loop writes the total to TaggedCount and zeroes RoutedCount, so that
        // value is folded in only once.
        var tagged = checkpoint.TaggedCount > 0 ? checkpoint.TaggedCount : checkpoint.RoutedCount;
        var skipped = checkpoint.SkippedCount;
        var failed = checkpoint.FailedCount;

        _logger.LogInformation(
            "[FOCUS-CATALOG] Analysis started. Folder='{FolderPath}' Candidates={Candidates} ForceReanalysis={ForceReanalysis} Resume={Resume} NextIndex={NextIndex}",
            catalogFolder,
            candidates.Count,
            options.ForceReanalysis,
            options.ResumeIncompleteRun,
            checkpoint.NextIndex);
        _logger.LogInformation(
            "[FOCUS-CATALOG] Candidate scope. Folder='{FolderPath}' IncludeSubfolders={IncludeSubfolders}",
            catalogFolder,
            checkpoint.IncludeSubfolders);
        // The first report has no current file, which ReportProgress sends as an empty string.
        ReportProgress(progress, candidates.Count, analyzed, focused, borderline, outOfFocus,
            unableToDetermine, skipped, failed, stopwatch.Elapsed, currentFilePath: null);

        // Cancellation is checked only between candidates; GetOrAnalyzeAsync takes no token, so
        // the image in progress is always finished.
        for (var candidateIndex = checkpoint.NextIndex; candidateIndex < candidates.Count; candidateIndex++)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }

            var filePath = candidates[candidateIndex];
            ReportProgress(progress, candidates.Count, analyzed, focused, borderline, outOfFocus,
                unableToDetermine, skipped, failed, stopwatch.Elapsed, filePath);

            try
            {
                // A listed file that has disappeared counts as skipped. The continue still runs
                // the finally block, so the checkpoint moves past it.
                if (!File.Exists(filePath))
                {
                    skipped++;
                    continue;
                }

                var (report, reusedStoredAnalysis) = await GetOrAnalyzeAsync(filePath, options.ForceReanalysis)
                    .ConfigureAwait(false);
                // analyzed counts reused and freshly computed analyses alike.
                analyzed++;
                if (reusedStoredAnalysis)
                {
                    reused++;
                }

                var evaluation = FocusQualityEvaluator.Evaluate(report.FocusSummary, options.Settings);
                // Inside the loop, continue skips the badge step for Focused, UnableToDetermine
                // and any unlisted value. Only Borderline and OutOfFocus use break and go on to
                // the badge check.
                switch (evaluation.Classification)
                {
                    case FocusQualityClassification.Focused:
                        focused++;
                        continue;
                    case FocusQualityClassification.Borderline:
                        borderline++;
                        break;
                    case FocusQualityClassification.OutOfFocus:
                        outOfFocus++;
                        break;
                    case FocusQualityClassification.UnableToDetermine:
                        unableToDetermine++;
                        continue;
                    default:
                        unableToDetermine++;
                        continue;
                }

                // Only Borderline and OutOfFocus reach this point; the evaluator decides whether
                // the badge applies to that classification.
                if (!FocusQualityEvaluator.ShouldApplyPossibleOutOfFocusBadge(evaluation.Classification))
                {
                    continue;
                }

                await _catalogService.UpdateReviewBadgesAsync(
                    filePath,
                    new[] { "PO" },
                    Array.Empty<string>()).ConfigureAwait(false);
                // If the badge update throws, the image has already been counted as analyzed and
                // classified, and it is also counted as failed.
                tagged++;
            }
            catch (Exception exception)
            {
                // A failure on one file is counted and logged, and the loop continues with the
                // next candidate.
                failed++;
                _logger.LogWarning(exception,
                    "[FOCUS-CATALOG] Focus analysis failed for '{FilePath}'.", filePath);
            }
            finally
            {
                // This runs after every candidate, including continue and exceptions. Setting
                // NextIndex past the current index means a resumed run never retries a file, even
                // one that failed. If SaveCheckpointAsync throws here, the exception leaves
                // AnalyzeAsync.
                checkpoint.NextIndex = candidateIndex + 1;
                checkpoint.AnalyzedCount = analyzed;
                checkpoint.ReusedAnalysisCount = reused;
                checkpoint.FocusedCount = focused;
                checkpoint.BorderlineCount = borderline;
                checkpoint.OutOfFocusCount = outOfFocus;
                checkpoint.UnableToDetermineCount = unableToDetermine;
                checkpoint.TaggedCount = tagged;
                checkpoint.RoutedCount = 0;
                checkpoint.SkippedCount = skipped;
                checkpoint.FailedCount = failed;
                checkpoint.LastUpdatedUtc = DateTime.UtcNow;
                // CancellationToken.None lets a cancelled run still persist the file it just
                // finished.
                await SaveCheckpointAsync(checkpoint, CancellationToken.None).ConfigureAwait(false);

                // The second report for the same file carries the counts updated by processing it.
                ReportProgress(progress, candidates.Count, analyzed, focused, borderline, outOfFocus,
                    unableToDetermine, skipped, failed, stopwatch.Elapsed, filePath);
            }
        }

        stopwatch.Stop();

        // A cancellation requested after the last file still marks the run as cancelled and keeps
        // the checkpoint. With NextIndex equal to the count, that checkpoint cannot be resumed,
        // because CanResumeCheckpoint requires NextIndex below the count.
        var cancelled = ct.IsCancellationRequested;
        if (!cancelled && checkpoint.NextIndex >= candidates.Count)
        {
            DeleteCheckpoint(catalogFolder);
        }

        // This service only applies badges, so the summary reports TagOnly with no output folder
        // and zero routed files.
        var summary = new FocusCatalogAnalysisSummary
        {
            CatalogFolderPath = catalogFolder,
            OutputFolderPath = string.Empty,
            FileHandlingMode = FocusCatalogFileHandlingMode.TagOnly,
            IncludeSubfolders = checkpoint.IncludeSubfolders,
            TotalCandidateCount = candidates.Count,
            AnalyzedCount = analyzed,
            ReusedAnalysisCount = reused,
            FocusedCount = focused,
            BorderlineCount = borderline,
            OutOfFocusCount = outOfFocus,
            UnableToDetermineCount = unableToDetermine,
            TaggedCount = tagged,
            RoutedCount = 0,
            SkippedCount = skipped,
            FailedCount = failed,
            Cancelled = cancelled,
            Elapsed = stopwatch.Elapsed
        };

        _logger.LogInformation(
            "[FOCUS-CATALOG] Analysis completed. Folder='{FolderPath}' Candidates={Candidates} Analyzed={Analyzed} Reused={Reused} Focused={Focused} Borderline={Borderline} OutOfFocus={OutOfFocus} UnableToDetermine={UnableToDetermine} Tagged={Tagged} Skipped={Skipped} Failed={Failed} Cancelled={Cancelled} ElapsedMs={ElapsedMs}",
            summary.CatalogFolderPath, summary.TotalCandidateCount, summary.AnalyzedCount,
            summary.ReusedAnalysisCount, summary.FocusedCount, summary.BorderlineCount,
            summary.OutOfFocusCount, summary.UnableToDetermineCount, summary.TaggedCount,
            summary.SkippedCount, summary.FailedCount, summary.Cancelled, summary.Elapsed.TotalMilliseconds);

        return summary;
    }

    /// <summary>
    /// Unless reanalysis is forced, a valid stored analysis is used first; otherwise the image is
    /// analyzed again. The boolean tells the caller which path produced the report.
    /// </summary>
    private async Task<(VisualAnalysisReport Report, bool ReusedStoredAnalysis)> GetOrAnalyzeAsync(
        string filePath,
        bool forceReanalysis)
    {
        if (!forceReanalysis)
        {
            var storedReport = await _visualAnalysisService
                .GetStoredAnalysisAsync(filePath)
                .ConfigureAwait(false);
            if (TryRestoreCurrentAnalysis(filePath, storedReport, out var report))
            {
                return (report!, true);
            }
        }

        // Do not let the outer UI Stop request vote on a completed image.
        var analyzedReport = await _visualAnalysisService
            .AnalyzeImageAsync(filePath)
            .ConfigureAwait(false);
        return (analyzedReport, false);
    }

    /// <summary>
    /// Rejects a stored record that is null, has empty JSON, or has a version that differs
    /// ordinally from the current one. It also rejects a record older than the file's last write
    /// plus the tolerance, and JSON that will not deserialize or lacks a FocusSummary. Only
    /// JsonException is caught; other errors reach the loop's catch and count as failed.
    /// </summary>
    private bool TryRestoreCurrentAnalysis(
        string filePath,
        StoredVisualAnalysisRecord? stored,
        out VisualAnalysisReport? report)
    {
        report = null;
        if (stored == null || string.IsNullOrWhiteSpace(stored.AnalysisJson) ||
            !string.Equals(stored.AnalysisVersion, _visualAnalysisService.CurrentAnalysisVersion,
                StringComparison.Ordinal))
        {
            return false;
        }

        // If the image changed after the saved analysis, force a fresh calculation.
        if (File.GetLastWriteTimeUtc(filePath) > stored.CreatedUtc + StoredAnalysisClockTolerance)
        {
            return false;
        }

        try
        {
            report = JsonSerializer.Deserialize<VisualAnalysisReport>(stored.AnalysisJson, AnalysisJsonOptions);
            // FocusSummary must be present because FocusQualityEvaluator.Evaluate reads it. The
            // report may stay non-null when this returns false, and the caller ignores it in that
            // case.
            return report?.FocusSummary != null;
        }
        catch (JsonException exception)
        {
            _logger.LogDebug(exception,
                "[FOCUS-CATALOG] Stored visual analysis could not be restored for '{FilePath}'.", filePath);
            report = null;
            return false;
        }
    }

    /// <summary>
    /// Walks folders depth-first with an explicit stack, so subfolders are visited in reverse of
    /// their enumeration order. Folders that cannot be read add nothing instead of stopping the
    /// scan. Cancellation returns the list gathered so far.
    /// </summary>
    private static List<string> EnumerateCandidates(
        string rootFolder,
        bool includeSubfolders,
        CancellationToken ct)
    {
        var candidates = new List<string>();
        var stack = new Stack<string>();
        stack.Push(rootFolder);

        while (stack.Count > 0 && !ct.IsCancellationRequested)
        {
            var folder = stack.Pop();
            foreach (var filePath in EnumerateFilesSafely(folder))
            {
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                if (MediaFileSupport.IsPreviewableImagePath(filePath))
                {
                    candidates.Add(filePath);
                }
            }

            // Without subfolders, only the root folder's own files are considered.
            if (!includeSubfolders)
            {
                continue;
            }

            foreach (var childFolder in EnumerateDirectoriesSafely(folder))
            {
                if (!ShouldSkipFolder(rootFolder, childFolder))
                {
                    stack.Push(childFolder);
                }
            }
        }

        return candidates;
    }

    private static IEnumerable<string> EnumerateFilesSafely(string folderPath)
    {
        try
        {
            // ToList forces enumeration inside the try, so access errors raised while iterating
            // are caught here too, not later in the caller's loop.
            return Directory.EnumerateFiles(folderPath, "*", SearchOption.TopDirectoryOnly).ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static IEnumerable<string> EnumerateDirectoriesSafely(string folderPath)
    {
        try
        {
            // As with files, ToList keeps lazily raised enumeration errors inside this try.
            return Directory.EnumerateDirectories(folderPath, "*", SearchOption.TopDirectoryOnly).ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Skips the sidecar folder and legacy OutOfFocus child folders; the root folder itself is
    /// never skipped on the legacy rule.
    /// </summary>
    private static bool ShouldSkipFolder(string rootFolder, string folderPath)
    {
        // Trailing separators are trimmed first, because otherwise GetFileName would return an
        // empty name.
        var folderName = Path.GetFileName(folderPath.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

        // Skip the application-owned sidecar folder.
        if (string.Equals(folderName, ".sytario", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A child folder named OutOfFocus is legacy output and is not scanned.
        // If someone selects that folder itself as the catalog root, rootFolder is identical and scanning remains allowed.
        return !string.Equals(
                   Path.GetFullPath(rootFolder),
                   Path.GetFullPath(folderPath),
                   StringComparison.OrdinalIgnoreCase) &&
               string.Equals(folderName, LegacyOutputFolderName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The remaining-time estimate is the average ticks per analyzed image times the images not yet
    /// analyzed. For example, 50 seconds elapsed with 10 of 30 analyzed gives 5 seconds times 20,
    /// which is 100 seconds. There is no estimate while analyzed is zero or once it reaches the
    /// total.
    /// </summary>
    private static void ReportProgress(
        IProgress<FocusCatalogAnalysisProgress>? progress,
        int total,
        int analyzed,
        int focused,
        int borderline,
        int outOfFocus,
        int unableToDetermine,
        int skipped,
        int failed,
        TimeSpan elapsed,
        string? currentFilePath)
    {
        TimeSpan? estimated = null;
        if (analyzed > 0 && total > analyzed)
        {
            var averageTicks = elapsed.Ticks / analyzed;
            estimated = TimeSpan.FromTicks(averageTicks * (total - analyzed));
        }

        progress?.Report(new FocusCatalogAnalysisProgress
        {
            CurrentFilePath = currentFilePath ?? string.Empty,
            TotalCount = total,
            AnalyzedCount = analyzed,
            FocusedCount = focused,
            BorderlineCount = borderline,
            OutOfFocusCount = outOfFocus,
            UnableToDetermineCount = unableToDetermine,
            SkippedCount = skipped,
            FailedCount = failed,
            Elapsed = elapsed,
            EstimatedRemaining = estimated
        });
    }

    /// <summary>
    /// A checkpoint is resumable only if it exists, has candidates left, matches the current
    /// analysis version ordinally, and names the same folder, compared as full paths ignoring case.
    /// IncludeSubfolders is not compared, so a resumed run keeps the checkpoint's scope whatever
    /// the options say.
    /// </summary>
    private bool CanResumeCheckpoint(FocusCatalogCheckpoint? checkpoint, string catalogFolder)
    {
        return checkpoint != null &&
               checkpoint.NextIndex < checkpoint.CandidatePaths.Count &&
               string.Equals(checkpoint.AnalysisVersion, _visualAnalysisService.CurrentAnalysisVersion,
                   StringComparison.Ordinal) &&
               string.Equals(Path.GetFullPath(checkpoint.CatalogFolderPath), catalogFolder,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any failure to open or parse the file returns null, including cancellation of ct, so
    /// AnalyzeAsync then starts a fresh checkpoint.
    /// </summary>
    private static async Task<FocusCatalogCheckpoint?> TryLoadCheckpointAsync(
        string catalogFolder,
        CancellationToken ct)
    {
        var checkpointPath = ResolveCheckpointPath(catalogFolder, ensureExists: false);
        if (!File.Exists(checkpointPath))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(checkpointPath);
            return await JsonSerializer.DeserializeAsync<FocusCatalogCheckpoint>(
                stream, AnalysisJsonOptions, ct).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Serializes to a uniquely named temp file and then moves it over the checkpoint, so an
    /// interruption during serialization leaves the previous checkpoint in place. The finally block
    /// removes the temp file only if it is still there after a failure; after a successful move it
    /// no longer exists.
    /// </summary>
    private static async Task SaveCheckpointAsync(
        FocusCatalogCheckpoint checkpoint,
        CancellationToken ct)
    {
        var checkpointPath = ResolveCheckpointPath(checkpoint.CatalogFolderPath, ensureExists: true);
        var tempPath = $"{checkpointPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(stream, checkpoint, AnalysisJsonOptions, ct)
                    .ConfigureAwait(false);
            }

            File.Move(tempPath, checkpointPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    /// <summary>
    /// Called only after an uncancelled run reaches the end of its list; a missing file is not an
    /// error.
    /// </summary>
    private static void DeleteCheckpoint(string catalogFolder)
    {
        var checkpointPath = ResolveCheckpointPath(catalogFolder, ensureExists: false);
        if (File.Exists(checkpointPath))
        {
            File.Delete(checkpointPath);
        }
    }

    /// <summary>
    /// Every load, save and delete goes through this, so they all use the same file in the
    /// catalog's sidecar directory.
    /// </summary>
    private static string ResolveCheckpointPath(string catalogFolder, bool ensureExists)
    {
        return Path.Combine(CatalogStoragePathResolver.ResolveSidecarDirectory(catalogFolder, ensureExists), CheckpointFileName);
    }

    /// <summary>
    /// The persisted run state. Init-only members are fixed when the run starts, and settable
    /// counts are rewritten after each candidate. OutputFolderPath and FileHandlingMode are never
    /// assigned here, so they are saved with their defaults.
    /// </summary>
    private sealed class FocusCatalogCheckpoint
    {
        public string AnalysisVersion { get; init; } = string.Empty;
        public string CatalogFolderPath { get; init; } = string.Empty;
        public string OutputFolderPath { get; init; } = string.Empty;
        public FocusCatalogFileHandlingMode FileHandlingMode { get; init; }
        public bool IncludeSubfolders { get; init; }
        public List<string> CandidatePaths { get; init; } = new();
        public int NextIndex { get; set; }
        public int AnalyzedCount { get; set; }
        public int ReusedAnalysisCount { get; set; }
        public int FocusedCount { get; set; }
        public int BorderlineCount { get; set; }
        public int OutOfFocusCount { get; set; }
        public int UnableToDetermineCount { get; set; }
        public int TaggedCount { get; set; }
        public int RoutedCount { get; set; }
        public int SkippedCount { get; set; }
        public int FailedCount { get; set; }
        public DateTime StartedUtc { get; init; }
        public DateTime LastUpdatedUtc { get; set; }
    }
}
