/*
 * Synchronously builds a healing preview from a prepared image and an earlier skin anomaly
 * detection result.
 */
namespace SytaRio.Services.VisualIntelligence;

public interface ILocalizedHealingService
{
    LocalizedHealingResult CreatePreview(
        PreparedVisualAnalysisImage image,
        SkinAnomalyDetectionResult detection,
        CancellationToken ct = default);
}
