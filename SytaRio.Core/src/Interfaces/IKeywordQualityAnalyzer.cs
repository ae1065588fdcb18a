using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Keyword-field quality analysis: scores
/// <see cref="QualityAnalysisRequest.CurrentValue"/> (or regenerates a
/// candidate when it is empty) against the image's own local
/// <c>clip_patch_tokens</c>. Runs last in the keyword-pipeline order, after
/// the earlier stages have finalized their fields; never authors
/// <see cref="CommercialKeywordScores"/>' owner fields, and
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
