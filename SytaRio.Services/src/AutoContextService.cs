/*
 * Turns one image path into context drawn from its file name, its folder, its EXIF data and a geo
 * lookup, then weights and merges those fragments and stores the outcome per path. The three
 * public build methods each resolve the full path and share BuildAndCacheAsync, so the first call
 * fills the cache and later calls read the same entry until the file's last-write time changes.
 * Every stage runs through TryExtractAsync, which replaces a failing stage's output with a
 * fallback value so the rest still run, while cancellation still stops the whole build. Each
 * cached record holds a structured result, a prompt-ready snapshot and per-stage debug info, all
 * built from the same fragments.
 */
using System.Collections.Concurrent;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// Runs the automatic context pipeline for one image and returns cached results.
/// </summary>
public sealed class AutoContextService : IAutoContextService
{
    private readonly IFileNameContextService _fileNameContextService;
    private readonly IFolderContextService _folderContextService;
    private readonly IExifContextService _exifContextService;
    private readonly IGeoContextService _geoContextService;
    private readonly IContextWeightingService _contextWeightingService;
    private readonly IContextMergeService _contextMergeService;
    private readonly ILogger<AutoContextService> _logger;
    /// <summary>
    /// Keyed by full path and compared ignoring case, so "C:\Pics\a.jpg" and "c:\pics\A.JPG" share
    /// one entry. Concurrent calls for an uncached path can each run the pipeline, and the later
    /// assignment replaces the earlier entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedAutoContext> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Initializes a new auto-context service.
    /// </summary>
    public AutoContextService(
        IFileNameContextService fileNameContextService,
        IFolderContextService folderContextService,
        IExifContextService exifContextService,
        IGeoContextService geoContextService,
        IContextWeightingService contextWeightingService,
        IContextMergeService contextMergeService,
        ILogger<AutoContextService> logger)
    {
        _fileNameContextService = fileNameContextService;
        _folderContextService = folderContextService;
        _exifContextService = exifContextService;
        _geoContextService = geoContextService;
        _contextWeightingService = contextWeightingService;
        _contextMergeService = contextMergeService;
        _logger = logger;
    }

    /// <summary>
    /// Builds a prompt-ready auto context snapshot for the supplied image path.
    /// </summary>
    public async Task<PromptAutoContext> BuildAsync(string filePath, CancellationToken ct = default)
    {
        // Resolving against the current directory gives relative and absolute spellings of one
        // file the same cache key.
        var normalizedPath = Path.GetFullPath(filePath);
        var cached = await BuildAndCacheAsync(normalizedPath, ct).ConfigureAwait(false);
        return cached.PromptContext;
    }

    /// <summary>
    /// Builds the activation-safe structured context snapshot for UI and debug surfaces.
    /// </summary>
    public async Task<AutoContextResult> BuildResultAsync(string filePath, CancellationToken ct = default)
    {
        var normalizedPath = Path.GetFullPath(filePath);
        var cached = await BuildAndCacheAsync(normalizedPath, ct).ConfigureAwait(false);
        return cached.StructuredResult;
    }

    /// <summary>
    /// Builds verbose auto-context debugging information for the supplied image path.
    /// </summary>
    public async Task<ContextDebugInfo> BuildDebugInfoAsync(string filePath, CancellationToken ct = default)
    {
        var normalizedPath = Path.GetFullPath(filePath);
        var cached = await BuildAndCacheAsync(normalizedPath, ct).ConfigureAwait(false);
        return cached.DebugInfo;
    }

    /// <summary>
    /// Builds a prompt-ready text block from one auto-context snapshot.
    /// </summary>
    public string BuildTextBlock(PromptAutoContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // A non-blank merged summary is returned by itself; the per-source lines below are used
        // only when nothing was merged.
        if (!string.IsNullOrWhiteSpace(context.Summary))
        {
            return context.Summary.Trim();
        }

        var lines = new List<string>();
        AddLine(lines, context.FileSummary);
        AddLine(lines, context.FolderSummary);

        if (context.ExifMetadata.Count > 0)
        {
            // Keys are sorted ignoring case so the text comes out in the same order on every call,
            // e.g. GeoContext, GpsCoordinates, SemanticHints.
            foreach (var pair in context.ExifMetadata.OrderBy(static pair => pair.Key, StringComparer.OrdinalIgnoreCase))
            {
                AddLine(lines, $"{pair.Key}: {pair.Value}");
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    private async Task<CachedAutoContext> BuildAndCacheAsync(string normalizedPath, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(normalizedPath);

        // A missing file gets 0 ticks, so its result is cached too; once the file exists it
        // reports real ticks and misses that entry.
        var lastWriteTicks = File.Exists(normalizedPath)
            ? File.GetLastWriteTimeUtc(normalizedPath).Ticks
            : 0;

        // A hit needs both the path and an unchanged last-write time; an edited file fails this
        // check and is rebuilt, and the new entry overwrites the old one.
        if (_cache.TryGetValue(normalizedPath, out var cached) &&
            cached.LastWriteTicks == lastWriteTicks)
        {
            return cached;
        }

        // Filename and folder stages fall back to an empty fragment list when they throw.
        var fileContext = await TryExtractAsync(
            () => _fileNameContextService.ExtractAsync(normalizedPath, ct),
            Array.Empty<ContextFragment>(),
            normalizedPath,
            "filename").ConfigureAwait(false);

        var folderContext = await TryExtractAsync(
            () => _folderContextService.ExtractAsync(normalizedPath, ct),
            Array.Empty<ContextFragment>(),
            normalizedPath,
            "folder").ConfigureAwait(false);

        var exifContext = await TryExtractAsync(
            () => _exifContextService.ExtractAsync(normalizedPath, ct),
            new ExifContextResult(),
            normalizedPath,
            "EXIF").ConfigureAwait(false);

        // Geo runs after EXIF because it takes the coordinates EXIF produced; when EXIF failed,
        // the coordinates of the fallback result are passed instead.
        var geoContext = await TryExtractAsync(
            () => _geoContextService.ResolveAsync(exifContext.Coordinates, ct),
            new GeoContextResult(),
            normalizedPath,
            "geo").ConfigureAwait(false);

        var geoFragments = BuildGeoFragments(geoContext);
        // The list is sized to the sum of all sources, and the order file, folder, EXIF, geo is
        // the order the weighting stage receives.
        var allFragments = new List<ContextFragment>(fileContext.Count + folderContext.Count + exifContext.Fragments.Count + geoFragments.Count);
        allFragments.AddRange(fileContext);
        allFragments.AddRange(folderContext);
        allFragments.AddRange(exifContext.Fragments);
        allFragments.AddRange(geoFragments);

        // If weighting throws, the unweighted fragments pass on unchanged.
        var weightedFragments = await TryExtractAsync(
            () => _contextWeightingService.ApplyWeightsAsync(allFragments, ct),
            allFragments,
            normalizedPath,
            "weighting").ConfigureAwait(false);

        // If merging throws, the weighted fragments become the final fragments.
        var mergedFragments = await TryExtractAsync(
            () => _contextMergeService.MergeAsync(weightedFragments, ct),
            weightedFragments,
            normalizedPath,
            "merge").ConfigureAwait(false);

        var structuredResult = new AutoContextResult
        {
            FileContext = fileContext,
            FolderContext = folderContext,
            ExifContext = exifContext,
            GeoContext = geoContext,
            FinalFragments = mergedFragments
        };

        // Debug info is always built and cached, but it is written to the log only when debug
        // logging is on.
        var debugInfo = BuildDebugInfo(normalizedPath, fileContext, folderContext, exifContext, geoFragments, weightedFragments, mergedFragments);
        var promptContext = BuildPromptAutoContext(normalizedPath, structuredResult);
        LogDebugInfo(debugInfo);

        var result = new CachedAutoContext(lastWriteTicks, structuredResult, promptContext, debugInfo);
        _cache[normalizedPath] = result;
        return result;
    }

    private static PromptAutoContext BuildPromptAutoContext(string filePath, AutoContextResult result)
    {
        var fileContextStrings = result.FileContext
            .Select(static fragment => fragment.Text)
            .ToArray();

        var folderContextStrings = result.FolderContext
            .Select(static fragment => fragment.Text)
            .ToArray();

        var exifContextStrings = result.ExifContext.Fragments
            .Select(static fragment => fragment.Text)
            .ToArray();

        var finalMergedContext = result.FinalFragments
            .Select(static fragment => fragment.Text)
            .ToArray();

        // A source with no fragments gets a null summary; two filename fragments "beach" and
        // "sunset" give "Filename context: beach, sunset".
        var fileSummary = BuildSummary("Filename context", fileContextStrings);
        var folderSummary = BuildSummary("Folder context", folderContextStrings);
        var mergedSummary = BuildSummary("Merged context", finalMergedContext);

        var fileMetadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var fileName = Path.GetFileName(filePath);
        var fileStem = Path.GetFileNameWithoutExtension(filePath);
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            fileMetadata["FileName"] = fileName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(fileStem))
        {
            fileMetadata["FileStem"] = fileStem.Trim();
        }

        if (fileContextStrings.Length > 0)
        {
            fileMetadata["ExtractedContext"] = string.Join(", ", fileContextStrings);
        }

        var folderMetadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // For C:\Photos\Family\Trip\a.jpg the current folder is Trip.
        var directory = new DirectoryInfo(Path.GetDirectoryName(filePath) ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(directory.Name))
        {
            folderMetadata["CurrentFolder"] = directory.Name.Trim();
        }

        var parentNames = new List<string>();
        var parent = directory.Parent;
        // Walks up at most two ancestors, nearest first, stopping at a null or blank name; the
        // example path gives "Family, Photos".
        for (var depth = 0; depth < 2 && parent is not null && !string.IsNullOrWhiteSpace(parent.Name); depth++, parent = parent.Parent)
        {
            parentNames.Add(parent.Name.Trim());
        }

        if (parentNames.Count > 0)
        {
            folderMetadata["ParentFolders"] = string.Join(", ", parentNames);
        }

        if (folderContextStrings.Length > 0)
        {
            folderMetadata["ExtractedContext"] = string.Join(", ", folderContextStrings);
        }

        var exifMetadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (exifContextStrings.Length > 0)
        {
            exifMetadata["SemanticHints"] = string.Join(" | ", exifContextStrings);
        }

        // Coordinates are written with at most four decimals and no trailing zeros, e.g. 48.858370
        // becomes 48.8584, using the current culture's decimal separator.
        if (result.ExifContext.Coordinates is { HasValue: true } coordinates)
        {
            exifMetadata["GpsCoordinates"] = $"{coordinates.Latitude:0.####}, {coordinates.Longitude:0.####}";
        }

        if (!string.IsNullOrWhiteSpace(result.GeoContext.HumanReadable))
        {
            exifMetadata["GeoContext"] = result.GeoContext.HumanReadable;
        }

        return new PromptAutoContext
        {
            Summary = mergedSummary,
            FileSummary = fileSummary,
            FolderSummary = folderSummary,
            FileMetadata = fileMetadata,
            FolderMetadata = folderMetadata,
            ExifMetadata = exifMetadata
        };
    }

    private static IReadOnlyList<ContextFragment> BuildGeoFragments(GeoContextResult? geoContext)
    {
        // Yields no fragment unless the geo result has useful content and non-blank text.
        if (geoContext is null || !geoContext.HasUsefulContent || string.IsNullOrWhiteSpace(geoContext.HumanReadable))
        {
            return Array.Empty<ContextFragment>();
        }

        // A near result gets confidence 0.9 and any other 0.78; the weight starts at 0.0 and the
        // fragment goes through the weighting stage with all others.
        var confidence = geoContext.IsNear ? 0.9 : 0.78;
        return
        [
            new ContextFragment
            {
                Source = ContextSourceType.Geo,
                Text = geoContext.HumanReadable,
                Weight = 0.0,
                Confidence = confidence
            }
        ];
    }

    private static string? BuildSummary(string label, IReadOnlyList<string> values)
    {
        // Empty input gives null, which AddLine and callers treat as no line.
        return values.Count == 0
            ? null
            : $"{label}: {string.Join(", ", values)}";
    }

    /// <summary>
    /// Blank values are dropped and the rest trimmed, so the joined block has no empty lines.
    /// </summary>
    private static void AddLine(ICollection<string> lines, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            lines.Add(value.Trim());
        }
    }

    private static ContextDebugInfo BuildDebugInfo(
        string filePath,
        IReadOnlyList<ContextFragment> fileContext,
        IReadOnlyList<ContextFragment> folderContext,
        ExifContextResult exifContext,
        IReadOnlyList<ContextFragment> geoFragments,
        IReadOnlyList<ContextFragment> weightedFragments,
        IReadOnlyList<ContextFragment> mergedFragments)
    {
        // Null rather than an empty string when the merge produced nothing.
        var finalMergedText = mergedFragments.Count == 0
            ? null
            : string.Join(", ", mergedFragments.Select(static fragment => fragment.Text));

        // The six stages appear in pipeline order, and each list is copied into its own array for
        // the stored snapshot.
        return new ContextDebugInfo
        {
            FilePath = filePath,
            Stages =
            [
                new ContextDebugStage { Stage = "filename", Fragments = fileContext.ToArray() },
                new ContextDebugStage { Stage = "folder", Fragments = folderContext.ToArray() },
                new ContextDebugStage { Stage = "exif", Fragments = exifContext.Fragments.ToArray() },
                new ContextDebugStage { Stage = "geo", Fragments = geoFragments.ToArray() },
                new ContextDebugStage { Stage = "weighted", Fragments = weightedFragments.ToArray() },
                new ContextDebugStage { Stage = "merge", Fragments = mergedFragments.ToArray() }
            ],
            FinalMergedContext = mergedFragments.ToArray(),
            FinalMergedText = finalMergedText
        };
    }

    private void LogDebugInfo(ContextDebugInfo debugInfo)
    {
        // Returns early when debug logging is off, so fragments are never formatted for a log that
        // would discard them.
        if (!_logger.IsEnabled(LogLevel.Debug) || debugInfo is null || !debugInfo.HasUsefulContent)
        {
            return;
        }

        foreach (var stage in debugInfo.Stages)
        {
            _logger.LogDebug(
                "Auto-context debug stage {Stage} for {FilePath}: {Fragments}",
                stage.Stage,
                debugInfo.FilePath,
                FormatFragments(stage.Fragments));
        }

        _logger.LogDebug(
            "Auto-context final merged context for {FilePath}: {FinalMergedText}",
            debugInfo.FilePath,
            debugInfo.FinalMergedText ?? string.Empty);
    }

    private static string FormatFragments(IReadOnlyList<ContextFragment>? fragments)
    {
        if (fragments is null || fragments.Count == 0)
        {
            return "(none)";
        }

        // One Geo fragment with weight 0 and confidence 0.9 formats as "Geo:Paris (w=0, c=0.9)";
        // several are joined with " | ".
        return string.Join(
            " | ",
            fragments.Select(static fragment =>
                $"{fragment.Source}:{fragment.Text} (w={fragment.Weight:0.###}, c={fragment.Confidence:0.###})"));
    }

    private async Task<T> TryExtractAsync<T>(
        Func<Task<T>> action,
        T fallback,
        string filePath,
        string stage)
    {
        try
        {
            // Cancellation is rethrown, so a cancelled build stores nothing in the cache.
            return await action().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception is logged as a warning naming the stage and path, and the
            // fallback is returned so later stages still run.
            _logger.LogWarning(ex, "Auto-context {Stage} stage failed for {FilePath}. Continuing with fallback.", stage, filePath);
            return fallback;
        }
    }

    /// <summary>
    /// Pairs the three outputs with the write ticks they were built from; BuildAndCacheAsync
    /// compares those ticks on each lookup.
    /// </summary>
    private sealed record CachedAutoContext(
        long LastWriteTicks,
        AutoContextResult StructuredResult,
        PromptAutoContext PromptContext,
        ContextDebugInfo DebugInfo);
}
