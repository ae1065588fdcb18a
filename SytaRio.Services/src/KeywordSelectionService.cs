/*
 * Picks the best accepted keywords from a scored list, up to a target count held between 5 and 49.
 * Each accepted entry is normalized, deduplicated without regard to case, rescored and given a new
 * confidence level before ranking. Ties are broken by clip score, then rule score, then input
 * order. All work runs synchronously and comes back as a completed task.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class KeywordSelectionService : IKeywordSelectionService
{
    private readonly ILogger<KeywordSelectionService> _logger;

    public KeywordSelectionService(ILogger<KeywordSelectionService> logger)
    {
        _logger = logger;
    }

    public Task<IReadOnlyList<KeywordScore>> SelectAsync(
        IReadOnlyList<KeywordScore> filteredKeywords,
        int targetCount,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(filteredKeywords);

        // Requests outside the range are pulled in, so 0 becomes 5 and 100 becomes 49.
        var normalizedTargetCount = Math.Clamp(targetCount, 5, 49);
        if (filteredKeywords.Count == 0 || normalizedTargetCount <= 0)
        {
            return Task.FromResult<IReadOnlyList<KeywordScore>>(Array.Empty<KeywordScore>());
        }

        var seenKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var preparedKeywords = new List<PreparedKeyword>(filteredKeywords.Count);

        for (var i = 0; i < filteredKeywords.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var item = filteredKeywords[i];
            if (!item.Accepted || string.IsNullOrWhiteSpace(item.Keyword))
            {
                continue;
            }

            var normalized = KeywordNormalizationService.NormalizeKeywordText(item.Keyword);
            // Duplicates are compared on normalized text, so the first one in input order is kept
            // and later copies are dropped, even if they score higher.
            if (string.IsNullOrWhiteSpace(normalized) || !seenKeywords.Add(normalized))
            {
                continue;
            }

            var finalScore = ResolveSelectionScore(item);
            var normalizedScore = new KeywordScore
            {
                Keyword = normalized,
                ClipScore = item.ClipScore,
                RuleScore = item.RuleScore,
                RuleScoreAdjustment = item.RuleScoreAdjustment,
                DiversityPenalty = item.DiversityPenalty,
                FinalScore = finalScore,
                ConfidenceLevel = KeywordScoringService.ClassifyConfidence(finalScore),
                Accepted = true,
                Reason = item.Reason
            };

            // The original index is stored so that fully tied keywords keep their input order,
            // which makes the ranking deterministic.
            preparedKeywords.Add(new PreparedKeyword(normalizedScore, finalScore, i));
        }

        var selected = preparedKeywords
            .OrderByDescending(item => item.FinalScore)
            .ThenByDescending(item => item.Score.ClipScore)
            .ThenByDescending(item => item.Score.RuleScore)
            .ThenBy(item => item.OriginalIndex)
            .Take(normalizedTargetCount)
            .Select(item => item.Score)
            .ToArray();

        // IsInsufficient is true when fewer unique accepted keywords were found than the target.
        _logger.LogInformation(
            "Keyword selection completed. InputCount={InputCount} SelectedCount={SelectedCount} TargetCount={TargetCount} IsInsufficient={IsInsufficient}",
            filteredKeywords.Count,
            selected.Length,
            normalizedTargetCount,
            selected.Length < normalizedTargetCount);

        return Task.FromResult<IReadOnlyList<KeywordScore>>(selected);
    }

    /// <summary>
    /// A positive FinalScore is used first; otherwise the combined components are used. For
    /// example, clip 0.4, rule 0.3, adjustment 0.1 and penalty 0.2 give 0.6. If that sum is not
    /// positive, the clip score alone is used. Every result is clamped to the range 0 to 1.
    /// </summary>
    private static float ResolveSelectionScore(KeywordScore score)
    {
        if (score.FinalScore > 0)
        {
            return Math.Clamp(score.FinalScore, 0f, 1f);
        }

        var fallback = score.ClipScore + score.RuleScore + score.RuleScoreAdjustment - score.DiversityPenalty;
        if (fallback > 0)
        {
            return Math.Clamp(fallback, 0f, 1f);
        }

        return Math.Clamp(score.ClipScore, 0f, 1f);
    }

    private sealed record PreparedKeyword(KeywordScore Score, float FinalScore, int OriginalIndex);
}
