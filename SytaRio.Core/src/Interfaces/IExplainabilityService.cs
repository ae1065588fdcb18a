/*
 * Builds an explanation from a quality request together with the confidence, issues and
 * weak-result detection already computed, so those steps must run first.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IExplainabilityService
{
    Task<ExplainabilityResult> BuildAsync(
        QualityAnalysisRequest request,
        ConfidenceResult confidence,
        IReadOnlyList<QualityIssue> issues,
        WeakResultDetectionResult weakResult,
        CancellationToken ct = default);
}
