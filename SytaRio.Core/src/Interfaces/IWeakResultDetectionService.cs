/*
 * Judges weak results from a quality request, its ConfidenceResult and QualityIssue list,
 * returning a WeakResultDetectionResult.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IWeakResultDetectionService
{
    Task<WeakResultDetectionResult> DetectAsync(QualityAnalysisRequest request, ConfidenceResult confidence, IReadOnlyList<QualityIssue> issues, CancellationToken ct = default);
}
