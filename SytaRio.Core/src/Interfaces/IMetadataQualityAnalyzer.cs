using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Thin inference analyzer for free-text fields — returns a
/// RAW per-candidate/per-component breakdown only. Never authors
/// <see cref="CommercialKeywordScores"/>' owner-only fields; never decides,
/// persists, or renders anything itself — the caller owns that.
/// </summary>
public interface IMetadataQualityAnalyzer
{
    /// <summary>
    /// Returns a raw breakdown only; the caller decides, persists and renders.
    /// </summary>
    Task<MetadataFieldQualityAnalysisResult> AnalyzeAsync(
        QualityAnalysisRequest request,
        CancellationToken ct = default);
}
