/*
 * Extracts keywords for one image by running six stages in a fixed order: generate, normalize,
 * deduplicate, score, filter and select. Each stage consumes the previous stage's output, and its
 * elapsed milliseconds and output count go into a case-insensitive string dictionary. When
 * selection falls short of the target, a fallback expansion adds candidates, which are merged with
 * the deduplicated first-pass list and run through the same five stages again. The fallback result
 * replaces the first pass only if it selects at least as many keywords. The chosen lists, counts
 * and debug dictionary form the returned result and are summarized in one log entry.
 */
using System.Diagnostics;
using System.Globalization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class KeywordPipelineService : IKeywordPipelineService
{
    private readonly IAiKeywordGenerator _keywordGenerator;
    private readonly IKeywordNormalizationService _normalizationService;
    private readonly IKeywordDedupService _dedupService;
    private readonly IKeywordScoringService _scoringService;
    private readonly IKeywordFilteringService _filteringService;
    private readonly IKeywordSelectionService _selectionService;
    private readonly IKeywordFallbackExpansionService _fallbackExpansionService;
    private readonly ILogger<KeywordPipelineService> _logger;

    public KeywordPipelineService(
        IAiKeywordGenerator keywordGenerator,
        IKeywordNormalizationService normalizationService,
        IKeywordDedupService dedupService,
        IKeywordScoringService scoringService,
        IKeywordFilteringService filteringService,
        IKeywordSelectionService selectionService,
        IKeywordFallbackExpansionService fallbackExpansionService,
        ILogger<KeywordPipelineService> logger)
    {
        _keywordGenerator = keywordGenerator;
        _normalizationService = normalizationService;
        _dedupService = dedupService;
        _scoringService = scoringService;
        _filteringService = filteringService;
        _selectionService = selectionService;
        _fallbackExpansionService = fallbackExpansionService;
        _logger = logger;
    }

    public async Task<KeywordPipelineResult> ProcessAsync(
        KeywordPipelineRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The image path is used by both the generator and the scorer, and its file name goes into
        // the debug info, so it must be present before any stage runs.
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ImagePath);

        // The clamped target is resolved once and then passed to generation, filtering, selection
        // and fallback expansion, so every stage works toward the same count.
        var effectiveTargetCount = ResolveTargetCount(request);
        var debugInfo = CreateDebugInfo(request, effectiveTargetCount);

        var generationRequest = new KeywordGenerationRequest
        {
            ImagePath = request.ImagePath,
            PromptContext = request.PromptContext,
            PromptSettings = request.PromptSettings,
            GenerationSettings = request.GenerationSettings
        };

        var generatedCandidates = await MeasureStageAsync(
            debugInfo,
            "generateMs",
            () => _keywordGenerator.GenerateCandidatesAsync(generationRequest, effectiveTargetCount, cancellationToken)).ConfigureAwait(false);
        debugInfo["generatedCount"] = generatedCandidates.Count.ToString(CultureInfo.InvariantCulture);

        var normalizedCandidates = await MeasureStageAsync(
            debugInfo,
            "normalizeMs",
            () => _normalizationService.NormalizeAsync(generatedCandidates, cancellationToken)).ConfigureAwait(false);
        debugInfo["normalizedCount"] = normalizedCandidates.Count.ToString(CultureInfo.InvariantCulture);

        var deduplicatedCandidates = await MeasureStageAsync(
            debugInfo,
            "deduplicateMs",
            () => _dedupService.DeduplicateAsync(normalizedCandidates, cancellationToken)).ConfigureAwait(false);
        debugInfo["deduplicatedCount"] = deduplicatedCandidates.Count.ToString(CultureInfo.InvariantCulture);

        var scoredKeywords = await MeasureStageAsync(
            debugInfo,
            "scoreMs",
            () => _scoringService.ScoreAsync(request.ImagePath, deduplicatedCandidates, cancellationToken)).ConfigureAwait(false);
        debugInfo["scoredCount"] = scoredKeywords.Count.ToString(CultureInfo.InvariantCulture);

        var filteredKeywords = await MeasureStageAsync(
            debugInfo,
            "filterMs",
            () => _filteringService.FilterAsync(scoredKeywords, effectiveTargetCount, cancellationToken)).ConfigureAwait(false);
        debugInfo["filteredCount"] = filteredKeywords.Count.ToString(CultureInfo.InvariantCulture);

        var selectedKeywords = await MeasureStageAsync(
            debugInfo,
            "selectMs",
            () => _selectionService.SelectAsync(filteredKeywords, effectiveTargetCount, cancellationToken)).ConfigureAwait(false);

        // These keys keep the first-pass numbers, because filteredCount is overwritten below with
        // the counts from whichever pass wins.
        debugInfo["initialFilteredCount"] = filteredKeywords.Count.ToString(CultureInfo.InvariantCulture);
        debugInfo["initialFinalCount"] = selectedKeywords.Count.ToString(CultureInfo.InvariantCulture);

        var finalFilteredKeywords = filteredKeywords;
        var finalSelectedKeywords = selectedKeywords;
        // For example, with a target of 20 and 14 selected keywords, this is true and the fallback
        // pass runs.
        var isInsufficient = selectedKeywords.Count < effectiveTargetCount;
        debugInfo["fallbackTriggered"] = isInsufficient.ToString(CultureInfo.InvariantCulture);
        debugInfo["fallbackApplied"] = bool.FalseString;

        if (isInsufficient)
        {
            // Expansion receives the first-pass deduplicated candidates and the keywords already
            // selected, so it can build on what the first pass produced.
            var fallbackCandidates = await MeasureStageAsync(
                debugInfo,
                "fallbackExpandMs",
                () => _fallbackExpansionService.ExpandAsync(deduplicatedCandidates, selectedKeywords, effectiveTargetCount, cancellationToken)).ConfigureAwait(false);
            debugInfo["fallbackExpandedCount"] = fallbackCandidates.Count.ToString(CultureInfo.InvariantCulture);

            // When expansion returns nothing, the first-pass lists stay final, fallbackApplied
            // stays False, and the remaining fallback keys are never written.
            if (fallbackCandidates.Count > 0)
            {
                // The merged list puts the original candidates ahead of the expanded ones, so on a
                // duplicate the original candidate is kept.
                var mergedCandidates = MergeCandidates(deduplicatedCandidates, fallbackCandidates);
                debugInfo["fallbackMergedCandidateCount"] = mergedCandidates.Count.ToString(CultureInfo.InvariantCulture);

                // The merged list goes back through the full chain from normalization onward, so
                // fallback keywords are scored and filtered by the same rules as first-pass ones.
                var fallbackNormalizedCandidates = await MeasureStageAsync(
                    debugInfo,
                    "fallbackNormalizeMs",
                    () => _normalizationService.NormalizeAsync(mergedCandidates, cancellationToken)).ConfigureAwait(false);
                debugInfo["fallbackNormalizedCount"] = fallbackNormalizedCandidates.Count.ToString(CultureInfo.InvariantCulture);

                var fallbackDeduplicatedCandidates = await MeasureStageAsync(
                    debugInfo,
                    "fallbackDeduplicateMs",
                    () => _dedupService.DeduplicateAsync(fallbackNormalizedCandidates, cancellationToken)).ConfigureAwait(false);
                debugInfo["fallbackDeduplicatedCount"] = fallbackDeduplicatedCandidates.Count.ToString(CultureInfo.InvariantCulture);

                var fallbackScoredKeywords = await MeasureStageAsync(
                    debugInfo,
                    "fallbackScoreMs",
                    () => _scoringService.ScoreAsync(request.ImagePath, fallbackDeduplicatedCandidates, cancellationToken)).ConfigureAwait(false);
                debugInfo["fallbackScoredCount"] = fallbackScoredKeywords.Count.ToString(CultureInfo.InvariantCulture);

                var fallbackFilteredKeywords = await MeasureStageAsync(
                    debugInfo,
                    "fallbackFilterMs",
                    () => _filteringService.FilterAsync(fallbackScoredKeywords, effectiveTargetCount, cancellationToken)).ConfigureAwait(false);
                debugInfo["fallbackFilteredCount"] = fallbackFilteredKeywords.Count.ToString(CultureInfo.InvariantCulture);

                var fallbackSelectedKeywords = await MeasureStageAsync(
                    debugInfo,
                    "fallbackSelectMs",
                    () => _selectionService.SelectAsync(fallbackFilteredKeywords, effectiveTargetCount, cancellationToken)).ConfigureAwait(false);
                debugInfo["fallbackFinalCount"] = fallbackSelectedKeywords.Count.ToString(CultureInfo.InvariantCulture);

                // A tie favours the fallback pass: 14 against 14 takes the fallback lists, while a
                // fallback of 12 against 14 keeps the first pass.
                if (fallbackSelectedKeywords.Count >= selectedKeywords.Count)
                {
                    finalFilteredKeywords = fallbackFilteredKeywords;
                    finalSelectedKeywords = fallbackSelectedKeywords;
                    debugInfo["fallbackApplied"] = bool.TrueString;
                }
            }
        }

        // The flag is recomputed against the chosen selection, so it can turn false after a
        // successful fallback.
        isInsufficient = finalSelectedKeywords.Count < effectiveTargetCount;
        debugInfo["filteredCount"] = finalFilteredKeywords.Count.ToString(CultureInfo.InvariantCulture);
        debugInfo["finalCount"] = finalSelectedKeywords.Count.ToString(CultureInfo.InvariantCulture);
        debugInfo["isInsufficient"] = isInsufficient.ToString(CultureInfo.InvariantCulture);

        var result = new KeywordPipelineResult
        {
            GeneratedCount = generatedCandidates.Count,
            FilteredCount = finalFilteredKeywords.Count,
            FinalCount = finalSelectedKeywords.Count,
            FinalKeywords = finalSelectedKeywords,
            DebugInfo = debugInfo,
            IsInsufficient = isInsufficient
        };

        _logger.LogInformation(
            "Keyword pipeline completed for {ImagePath}. TargetCount={TargetCount} GeneratedCount={GeneratedCount} FilteredCount={FilteredCount} FinalCount={FinalCount} IsInsufficient={IsInsufficient} FallbackApplied={FallbackApplied}",
            request.ImagePath,
            effectiveTargetCount,
            result.GeneratedCount,
            result.FilteredCount,
            result.FinalCount,
            result.IsInsufficient,
            debugInfo["fallbackApplied"]);

        return result;
    }

    /// <summary>
    /// A positive TargetCount on the request wins; otherwise the prompt settings' count is used.
    /// The value is then kept within 5 to 49, so 3 becomes 5, 0 with a settings value of 60 becomes
    /// 49, and 20 stays 20.
    /// </summary>
    private static int ResolveTargetCount(KeywordPipelineRequest request)
    {
        var explicitTargetCount = request.TargetCount > 0
            ? request.TargetCount
            : request.PromptSettings.EffectiveKeywordsCount;

        return Math.Clamp(explicitTargetCount, 5, 49);
    }

    /// <summary>
    /// The dictionary stores both the raw requested count and the clamped target, so a difference
    /// between them shows when clamping or the settings value took effect. Its keys ignore case, so
    /// later writes differing only in case replace an existing entry.
    /// </summary>
    private static Dictionary<string, string> CreateDebugInfo(KeywordPipelineRequest request, int effectiveTargetCount)
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["imageFileName"] = Path.GetFileName(request.ImagePath),
            ["targetCount"] = effectiveTargetCount.ToString(CultureInfo.InvariantCulture),
            ["requestedTargetCount"] = request.TargetCount.ToString(CultureInfo.InvariantCulture),
            ["candidateMultiplier"] = request.GenerationSettings.EffectiveCandidateMultiplier.ToString(CultureInfo.InvariantCulture),
            ["maxGeneratedCandidates"] = request.GenerationSettings.EffectiveMaxGeneratedCandidates.ToString(CultureInfo.InvariantCulture),
            ["aiMode"] = request.PromptSettings.AiMode.ToString(),
            ["singleWordOnly"] = request.PromptSettings.SingleWordKeywordsOnly.ToString(CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Times a single stage and stores its elapsed milliseconds under the given key. The finally
    /// block records the time even when the stage throws or is cancelled, and the exception still
    /// reaches the caller. Writing to an existing key replaces its earlier value.
    /// </summary>
    private static async Task<T> MeasureStageAsync<T>(
        IDictionary<string, string> debugInfo,
        string key,
        Func<Task<T>> action)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            return await action().ConfigureAwait(false);
        }
        finally
        {
            stopwatch.Stop();
            debugInfo[key] = stopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Builds one list with the original candidates first and the expanded ones after, skipping
    /// blank or repeated normalized texts, which are compared ignoring case. Positions are
    /// renumbered from zero across the whole merged list.
    /// </summary>
    private static IReadOnlyList<KeywordCandidate> MergeCandidates(
        IReadOnlyList<KeywordCandidate> originalCandidates,
        IReadOnlyList<KeywordCandidate> expandedCandidates)
    {
        var merged = new List<KeywordCandidate>(originalCandidates.Count + expandedCandidates.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The counter is passed by reference, so numbering continues from the originals into the
        // expanded candidates, and skipped candidates use no number. For example, three originals
        // plus two expanded, one of which repeats an original, get positions 0, 1, 2 and 3.
        var position = 0;

        foreach (var candidate in originalCandidates)
        {
            AddMergedCandidate(merged, seen, candidate, ref position);
        }

        foreach (var candidate in expandedCandidates)
        {
            AddMergedCandidate(merged, seen, candidate, ref position);
        }

        return merged;
    }

    private static void AddMergedCandidate(
        List<KeywordCandidate> target,
        ISet<string> seen,
        KeywordCandidate candidate,
        ref int position)
    {
        // Stored NormalizedText is normalized again when present, so a value from expansion that
        // was never normalized still gets compared in the same form; otherwise EffectiveText is
        // normalized.
        var normalized = !string.IsNullOrWhiteSpace(candidate.NormalizedText)
            ? KeywordNormalizationService.NormalizeKeywordText(candidate.NormalizedText)
            : KeywordNormalizationService.NormalizeKeywordText(candidate.EffectiveText);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        // Add returns false for a text already seen, so only the first candidate with a given
        // normalized text is kept.
        if (!seen.Add(normalized))
        {
            return;
        }

        // Weights fall back to each other the same way as in the normalization service, and the
        // post-increment gives this candidate the current number before moving the counter on.
        target.Add(new KeywordCandidate
        {
            Text = string.IsNullOrWhiteSpace(candidate.Text) ? candidate.EffectiveText : candidate.Text,
            NormalizedText = normalized,
            Source = candidate.Source,
            InitialWeight = candidate.InitialWeight ?? candidate.GenerationScore,
            Keyword = normalized,
            Position = position++,
            IsFallback = candidate.IsFallback,
            GenerationScore = candidate.GenerationScore ?? candidate.InitialWeight,
            Notes = candidate.Notes
        });
    }
}
