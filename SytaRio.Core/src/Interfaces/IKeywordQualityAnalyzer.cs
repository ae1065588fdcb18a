using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// D10 keyword-field quality analysis (S11, §6.6.3): scores
/// <see cref="QualityAnalysisRequest.CurrentValue"/> (or regenerates a
/// candidate when it is empty) against the image's own local
/// <c>clip_patch_tokens</c>. Runs last in the keyword-pipeline order, after
/// S06-S13/S17 have finalized their fields (§6.3, §6.6.3); never authors
/// <see cref="CommercialKeywordScores"/>' owner fields (S12, §6.5.3), and
/// never writes the final sidecar.
/// </summary>
public interface IKeywordQualityAnalyzer
{
    /// <summary>
    /// Runs last in the pipeline after earlier stages finalize their fields; an empty current value
    /// triggers regeneration of a candidate.
    /// </summary>
    Task<KeywordQualityAnalysisResult> AnalyzeAsync(
        QualityAnalysisRequest request,
        CancellationToken ct = default);
}
