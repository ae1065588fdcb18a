using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// S09 keyword selection stage (§6.3.5 S9, §6.4.4): grades each surviving
/// keyword's intent-drift status against the image's own per-image
/// <c>subject</c> (mirroring <see cref="IKeywordScoringService"/>'s grading
/// pattern, §6.3.5 C-D1/C-D2), then picks the final set via MMR's max-
/// sum-of-similarities diversification with corpus-idf-weighted anchor
/// distance. Keywords come through in the expected
/// <c>countOf(keywordSelectionQualityScore &gt; 0) == targetCount</c>
/// shape — a quality-zero survivor (§6.4.4 S4) outranks a drifted one,
/// keeping the acceptance gate checkable without inventing an isolated
/// failed output path.
/// </summary>
public interface IKeywordSelectionService
{
    /// <summary>
    /// Grades every keyword in <paramref name="filteredKeywords"/> against
    /// its own <c>subject</c> (via
    /// <see cref="KeywordAlignmentMath.GradeFromScores"/> over the same three
    /// cosines §6.3.6 D4 uses) and populates
    /// <c>DriftStatus</c>/<c>Drift</c> in place. Grading is unconditional
    /// — the 85% acceptance floor (QC-B) makes any image-quality signal
    /// recency-insensitive by then, so there is no further gate that could
    /// safely skip it.
    /// </summary>
    Task<IReadOnlyList<KeywordScore>> SelectAsync(
        IReadOnlyList<KeywordScore> filteredKeywords,
        int targetCount,
        CancellationToken cancellationToken = default);
}
