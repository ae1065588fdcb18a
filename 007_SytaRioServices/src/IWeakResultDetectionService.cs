using SytaRio.Core.Models;

namespace SytaRio.Services;

public interface IWeakResultDetectionService
{
    Task<WeakResultDetectionResult> DetectAsync(QualityAnalysisRequest request, ConfidenceResult confidence, IReadOnlyList<QualityIssue> issues, CancellationToken ct = default);
}
