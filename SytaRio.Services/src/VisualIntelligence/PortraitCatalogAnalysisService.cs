/*
 * Walks a catalog folder for image files that can be previewed and are not raw, then for each file
 * either reuses a stored portrait retouch report that is still current or runs a fresh analysis,
 * counting portraits and retouch suggestions. Progress is reported once before the loop and around
 * each file, with a remaining-time estimate. Cancellation is checked only between files, and each
 * file's work is passed CancellationToken.None, so a file that has started always finishes. A
 * failure on one file is logged and counted, and the batch goes on.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Batch facade for portrait retouch candidate discovery. This service never starts external retouch engines.
/// </summary>
public sealed class PortraitCatalogAnalysisService : IPortraitCatalogAnalysisService
{
    /// <summary>
    /// A stored analysis counts as current when the file's UTC write time is at most two seconds
    /// after the row's CreatedUtc.
    /// </summary>
    private static readonly TimeSpan StoredAnalysisClockTolerance = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching when stored report
    /// JSON is read.
    /// </summary>
    private static readonly JsonSerializerOptions CatalogAnalysisJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IPortraitRetouchAnalysisService _portraitRetouchAnalysisService;
    private readonly IPortraitRetouchAvailabilityService _availabilityService;
    private readonly ICatalogService _catalogService;
    private readonly ILogger<PortraitCatalogAnalysisService> _logger;

    public PortraitCatalogAnalysisService(
        IPortraitRetouchAnalysisService portraitRetouchAnalysisService,
        IPortraitRetouchAvailabilityService availabilityService,
        ICatalogService catalogService,
        ILogger<PortraitCatalogAnalysisService> logger)
    {
        _portraitRetouchAnalysisService = portraitRetouchAnalysisService;
        _availabilityService = availabilityService;
        _catalogService = catalogService;
        _logger = logger;
    }

    public async Task<PortraitCatalogAnalysisSummary> AnalyzeAsync(
        string catalogFolderPath,
        PortraitCatalogAnalysisOptions? options = null,
        IProgress<PortraitCatalogAnalysisProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogFolderPath);
        options ??= new PortraitCatalogAnalysisOptions();
        // Model availability is checked before the folder is touched, so missing models fail the
        // whole call.
        if (!_availabilityService.PortraitRetouchAvailable)
            throw new InvalidOperationException("Portrait Retouch models are not available.");

        var catalogFolder = Path.GetFullPath(catalogFolderPath);
        if (!Directory.Exists(catalogFolder))
            throw new DirectoryNotFoundException(catalogFolder);

        var stopwatch = Stopwatch.StartNew();
        // The full candidate list is built first, so the total stays fixed during the loop. If
        // cancellation happens while folders are scanned, the list may be partial and the loop
        // stops at once.
        var candidates = EnumerateCandidates(catalogFolder, options.IncludeSubfolders, ct);
        var analyzed = 0;
        var portraits = 0;
        var suggested = 0;
        var tagged = 0;
        var skipped = 0;
        var failed = 0;

        // Sent before any work is done; a null path becomes an empty CurrentFilePath.
        ReportProgress(progress, candidates.Count, analyzed, portraits, suggested, skipped, failed, stopwatch.Elapsed, null);

        foreach (var filePath in candidates)
        {
            if (ct.IsCancellationRequested)
                break;

            ReportProgress(progress, candidates.Count, analyzed, portraits, suggested, skipped, failed, stopwatch.Elapsed, filePath);

            try
            {
                // The file may have been removed after enumeration. The continue skips the
                // progress report at the end of this iteration.
                if (!File.Exists(filePath))
                {
                    skipped++;
                    continue;
                }

                // ForceReanalysis skips the stored lookup and is also passed on to the analyzer.
                var report = options.ForceReanalysis
                    ? null
                    : await TryGetStoredCurrentReportAsync(filePath, CancellationToken.None).ConfigureAwait(false);
                if (report is null)
                {
                    // No retouch preview is requested, and the batch progress is not passed into
                    // the per-image call.
                    var result = await _portraitRetouchAnalysisService.AnalyzeImageAsync(
                        filePath,
                        new PortraitRetouchAnalysisOptions
                        {
                            ForceReanalysis = options.ForceReanalysis,
                            CreateRetouchPreview = false
                        },
                        progress: null,
                        CancellationToken.None).ConfigureAwait(false);
                    report = result.Report;
                }
                else if (report.RetouchSuggested)
                {
                    // Only a reused stored report leads to this call, which applies the "RN" badge
                    // and passes an empty second collection.
                    await _catalogService.UpdateReviewBadgesAsync(
                        filePath,
                        new[] { "RN" },
                        [],
                        CancellationToken.None).ConfigureAwait(false);
                }

                // Reused and fresh reports are counted alike, and each retouch suggestion also
                // increases the tagged count.
                analyzed++;
                if (report.HasPortraitFace)
                    portraits++;
                if (report.RetouchSuggested)
                {
                    suggested++;
                    tagged++;
                }
            }
            catch (Exception ex)
            {
                // Catches errors from the stored lookup, the analyzer and the badge update alike.
                failed++;
                _logger.LogWarning(
                    ex,
                    "[PORTRAIT-RETOUCH-CATALOG] Portrait analysis failed for '{FilePath}'.",
                    filePath);
            }

            ReportProgress(progress, candidates.Count, analyzed, portraits, suggested, skipped, failed, stopwatch.Elapsed, filePath);
        }

        stopwatch.Stop();
        // Cancelled reflects the token at return, so it can be true even when every candidate was
        // processed.
        return new PortraitCatalogAnalysisSummary
        {
            CatalogFolderPath = catalogFolder,
            IncludeSubfolders = options.IncludeSubfolders,
            TotalCandidateCount = candidates.Count,
            AnalyzedCount = analyzed,
            PortraitCount = portraits,
            RetouchSuggestedCount = suggested,
            TaggedCount = tagged,
            SkippedCount = skipped,
            FailedCount = failed,
            Cancelled = ct.IsCancellationRequested,
            Elapsed = stopwatch.Elapsed
        };
    }

    private async Task<PortraitRetouchAnalysisReport?> TryGetStoredCurrentReportAsync(
        string filePath,
        CancellationToken ct)
    {
        var row = await _portraitRetouchAnalysisService
            .GetStoredAnalysisAsync(filePath, ct)
            .ConfigureAwait(false);
        // The row is rejected when it is absent, its JSON is blank, or its version differs from
        // the current one by ordinal comparison.
        if (row is null ||
            string.IsNullOrWhiteSpace(row.AnalysisJson) ||
            !string.Equals(row.AnalysisVersion, _portraitRetouchAnalysisService.CurrentAnalysisVersion, StringComparison.Ordinal))
        {
            return null;
        }

        // Example: a row created at 10:00:00 stays valid for a write at 10:00:01.5, but a write at
        // 10:00:03 forces a fresh analysis.
        if (File.GetLastWriteTimeUtc(filePath) > row.CreatedUtc + StoredAnalysisClockTolerance)
            return null;

        try
        {
            // A JSON literal null deserializes to null, and the caller then runs a fresh analysis.
            return JsonSerializer.Deserialize<PortraitRetouchAnalysisReport>(
                row.AnalysisJson,
                CatalogAnalysisJsonOptions);
        }
        catch (JsonException ex)
        {
            _logger.LogDebug(
                ex,
                "[PORTRAIT-RETOUCH-CATALOG] Stored portrait retouch analysis could not be restored for '{FilePath}'.",
                filePath);
            // Malformed JSON falls back to a fresh analysis instead of counting the file as
            // failed.
            return null;
        }
    }

    private static List<string> EnumerateCandidates(
        string rootFolder,
        bool includeSubfolders,
        CancellationToken ct)
    {
        var result = new List<string>();
        // An explicit stack gives a depth-first walk without recursion. Sibling folders are popped
        // in the reverse of the order they were enumerated.
        var stack = new Stack<string>();
        stack.Push(rootFolder);

        while (stack.Count > 0 && !ct.IsCancellationRequested)
        {
            var folder = stack.Pop();
            foreach (var file in EnumerateFilesSafely(folder))
            {
                if (ct.IsCancellationRequested)
                    break;
                if (IsPortraitRetouchCandidatePath(file))
                    result.Add(file);
            }

            // Without subfolders, only the root's own files are collected.
            if (!includeSubfolders)
                continue;

            foreach (var subfolder in EnumerateDirectoriesSafely(folder))
            {
                // Trailing separators are trimmed so that GetFileName returns the folder's own
                // name and not an empty string.
                var name = Path.GetFileName(subfolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                // The application's own .sytario folder is never descended into, at any depth.
                if (string.Equals(name, ".sytario", StringComparison.OrdinalIgnoreCase))
                    continue;
                stack.Push(subfolder);
            }
        }

        return result;
    }

    private static bool IsPortraitRetouchCandidatePath(string filePath) =>
        MediaFileSupport.IsPreviewableImagePath(filePath) && !MediaFileSupport.IsRawPath(filePath);

    private static IEnumerable<string> EnumerateFilesSafely(string folderPath)
    {
        try
        {
            // ToList forces enumeration inside the try. Because of this, access errors are caught
            // here, and an unreadable folder yields no files.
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
            return Directory.EnumerateDirectories(folderPath, "*", SearchOption.TopDirectoryOnly).ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static void ReportProgress(
        IProgress<PortraitCatalogAnalysisProgress>? progress,
        int total,
        int analyzed,
        int portraits,
        int suggested,
        int skipped,
        int failed,
        TimeSpan elapsed,
        string? currentFilePath)
    {
        TimeSpan? estimated = null;
        // An estimate needs at least one analyzed file and some remaining. Example: 30 s elapsed
        // with 10 of 40 analyzed gives 3 s per file times 30, which is 90 s. Skipped and failed
        // files count as remaining.
        if (analyzed > 0 && total > analyzed)
        {
            var perItemTicks = elapsed.Ticks / analyzed;
            estimated = TimeSpan.FromTicks(perItemTicks * (total - analyzed));
        }

        // When no progress sink is given, nothing is reported.
        progress?.Report(new PortraitCatalogAnalysisProgress
        {
            CurrentFilePath = currentFilePath ?? string.Empty,
            TotalCount = total,
            AnalyzedCount = analyzed,
            PortraitCount = portraits,
            RetouchSuggestedCount = suggested,
            SkippedCount = skipped,
            FailedCount = failed,
            Elapsed = elapsed,
            EstimatedRemaining = estimated
        });
    }
}
