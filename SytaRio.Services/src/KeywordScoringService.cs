/*
 * Scores keyword candidates against an image by CLIP similarity. ScoreAsync resolves each
 * candidate's keyword and drops blank ones. It then encodes the image once and each distinct
 * keyword once, prompting with "a photo of " plus the keyword, and maps the cosine similarity onto
 * 0..1. One result comes out for each remaining candidate, in input order, so candidates with the
 * same keyword share a score. The rule, adjustment and diversity fields are left at zero, and
 * every result is marked accepted.
 */
using System.Linq;
using Microsoft.Extensions.Logging;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed class KeywordScoringService : IKeywordScoringService
{
    private readonly IClipService _clipService;
    private readonly ILogger<KeywordScoringService> _logger;

    public KeywordScoringService(IClipService clipService, ILogger<KeywordScoringService> logger)
    {
        _clipService = clipService;
        _logger = logger;
    }

    public async Task<IReadOnlyList<KeywordScore>> ScoreAsync(
        string imagePath,
        IReadOnlyList<KeywordCandidate> candidates,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        ArgumentNullException.ThrowIfNull(candidates);

        // Returning here means the image is never encoded for an empty candidate list.
        if (candidates.Count == 0)
        {
            return [];
        }

        var preparedCandidates = new List<PreparedCandidate>(candidates.Count);
        for (var index = 0; index < candidates.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var candidate = candidates[index];
            var keyword = ResolveKeyword(candidate);
            if (string.IsNullOrWhiteSpace(keyword))
            {
                continue;
            }

            // The weight is the candidate's initial weight, or its generation score when that is
            // null.
            preparedCandidates.Add(new PreparedCandidate(
                keyword,
                candidate.InitialWeight ?? candidate.GenerationScore,
                candidate.Source,
                candidate.IsFallback));
        }

        // Also skips all CLIP work when every candidate resolved to a blank keyword.
        if (preparedCandidates.Count == 0)
        {
            return [];
        }

        var imageEmbedding = await _clipService.EncodeImageAsync(imagePath, cancellationToken).ConfigureAwait(false);
        // Deduplication ignores case, so "Cat" and "cat" are encoded once, using whichever
        // spelling appears first.
        var uniqueKeywords = preparedCandidates
            .Select(candidate => candidate.Keyword)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Uses the same comparer as the dedup, so a keyword in any casing finds the score of the
        // spelling that was encoded.
        var scoreMap = new Dictionary<string, float>(uniqueKeywords.Length, StringComparer.OrdinalIgnoreCase);
        foreach (var keyword in uniqueKeywords)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var keywordEmbedding = await _clipService.EncodeTextAsync(BuildClipPrompt(keyword), cancellationToken).ConfigureAwait(false);
            var cosineSimilarity = _clipService.ComputeCosineSimilarity(imageEmbedding, keywordEmbedding);
            scoreMap[keyword] = NormalizeCosineSimilarity(cosineSimilarity);
        }

        var result = new List<KeywordScore>(preparedCandidates.Count);
        for (var index = 0; index < preparedCandidates.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var candidate = preparedCandidates[index];
            // This lookup cannot miss, because each prepared keyword went through the dedup that
            // filled the map.
            var finalScore = scoreMap[candidate.Keyword];
            result.Add(new KeywordScore
            {
                Keyword = candidate.Keyword,
                ClipScore = finalScore,
                RuleScore = 0.0f,
                RuleScoreAdjustment = 0.0f,
                DiversityPenalty = 0.0f,
                FinalScore = finalScore,
                ConfidenceLevel = ClassifyConfidence(finalScore),
                Accepted = true,
                Reason = BuildReason(candidate),
            });
        }

        // CandidateCount minus ScoredCount is the number of candidates dropped for blank keywords.
        _logger.LogInformation(
            "Keyword CLIP scoring completed for {ImagePath}. CandidateCount={CandidateCount} UniqueKeywordCount={UniqueKeywordCount} ScoredCount={ScoredCount}",
            imagePath,
            candidates.Count,
            uniqueKeywords.Length,
            result.Count);

        return result;
    }

    /// <summary>
    /// Maps cosine similarity in -1..1 linearly onto 0..1, so 0.5 becomes 0.75 and 0 becomes 0.5.
    /// The clamp holds inputs that fall slightly outside that range.
    /// </summary>
    internal static float NormalizeCosineSimilarity(float cosineSimilarity)
    {
        return Math.Clamp((cosineSimilarity + 1.0f) * 0.5f, 0.0f, 1.0f);
    }

    /// <summary>
    /// A score of 0.75 or more is High, which is cosine 0.5 or more. A score from 0.5 up to 0.75 is
    /// Medium, which is cosine 0 or more, and anything lower is Low.
    /// </summary>
    internal static ConfidenceLevel ClassifyConfidence(float normalizedScore)
    {
        if (normalizedScore >= 0.75f)
        {
            return ConfidenceLevel.High;
        }

        if (normalizedScore >= 0.5f)
        {
            return ConfidenceLevel.Medium;
        }

        return ConfidenceLevel.Low;
    }

    /// <summary>
    /// Prefers the pre-normalized text and only normalizes EffectiveText when that is blank; a
    /// blank result makes the caller skip the candidate.
    /// </summary>
    private static string ResolveKeyword(KeywordCandidate candidate)
    {
        if (!string.IsNullOrWhiteSpace(candidate.NormalizedText))
        {
            return candidate.NormalizedText;
        }

        return KeywordNormalizationService.NormalizeKeywordText(candidate.EffectiveText);
    }

    private static string BuildClipPrompt(string keyword)
    {
        return "a photo of " + keyword;
    }

    private static string BuildReason(PreparedCandidate candidate)
    {
        // A blank source is reported as "generation". For example, a source of " llm " on a
        // fallback candidate gives "CLIP score from llm fallback candidate".
        var source = string.IsNullOrWhiteSpace(candidate.Source) ? "generation" : candidate.Source.Trim();
        return candidate.IsFallback
            ? "CLIP score from " + source + " fallback candidate"
            : "CLIP score from " + source + " candidate";
    }

    private sealed record PreparedCandidate(string Keyword, double? InitialWeight, string Source, bool IsFallback);
}
