using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Keyword selection stage: grades each surviving
/// keyword's intent-drift status against the image's own per-image
/// <c>subject</c> (mirroring <see cref="IKeywordScoringService"/>'s grading
/// pattern), then picks the final set via MMR's max-
/// sum-of-similarities diversification with corpus-idf-weighted anchor
/// distance. Keywords come through in the expected
/// <c>countOf(keywordSelectionQualityScore &gt; 0) == targetCount</c>
/// shape — a quality-zero survivor outranks a drifted one,
/// keeping the acceptance gate checkable without inventing an isolated
/// failed output path.
/// </summary>
public interface IKeywordSelectionService
{
    /// <summary>
    /// Grades every keyword in <paramref name="filteredKeywords"/> against
    /// its own <c>subject</c> (via
    /// <see cref="KeywordAlignmentMath.GradeFromScores"/> over the same three
    /// cosines the scoring stage uses) and populates
    /// <c>DriftStatus</c>/<c>Drift</c> in place. Grading is unconditional
    /// — the 85% acceptance floor makes any image-quality signal
    /// recency-insensitive by then, so there is no further gate that could
    /// safely skip it.
    /// </summary>
    Task<IReadOnlyList<KeywordScore>> SelectAsync(
        IReadOnlyList<KeywordScore> filteredKeywords,
        int targetCount,
        CancellationToken cancellationToken = default);
}
