using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Candidate filtering stage: three-pass coherence-based
/// noise rejection, approximation-budget early termination, min_keywords
/// safety net, and a low-coherence warning. Honours, and does not duplicate,
/// the deduplication stage's opposite-meaning guarantee (the merged survivor
/// always outlives the minority keyword) or its nonzero-<c>COMPOSITE-QUALITY</c>
/// merge preference (the final merged-scoring stage owns the correction of a merge
/// union); filtering also never consumes or unions CLIP <c>logit_scale</c>
/// without its prerequisite being met.
/// </summary>
public interface IKeywordFilteringService
{
    /// <summary>
    /// Filters down toward targetCount but keeps the min_keywords safety net, so the result can
    /// exceed noise-only pruning when too few survive.
    /// </summary>
    Task<IReadOnlyList<KeywordScore>> FilterAsync(
        IReadOnlyList<KeywordScore> scoredKeywords,
        int targetCount,
        CancellationToken cancellationToken = default);
}
