using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Local expansion used only when normal models and CLIP yield too few
/// composite winners. Creates stable image-independent words from anchor
/// glosses plus short morphological variants, scores them with the scoring math, and lets
/// the existing quality/legal gates decide acceptance. It never invents a color
/// name without either trusted ViT evidence or a legal photographic gloss.
/// </summary>
public interface IKeywordFallbackExpansionService
{
    /// <summary>
    /// Runs only when composite winners fall short of targetCount; acceptance of the expanded words
    /// is left to the existing quality and legal gates.
    /// </summary>
    Task<IReadOnlyList<KeywordCandidate>> ExpandAsync(
        IReadOnlyList<KeywordCandidate> existingCandidates,
        IReadOnlyList<KeywordScore> selectedKeywords,
        int targetCount,
        CancellationToken cancellationToken = default);
}
