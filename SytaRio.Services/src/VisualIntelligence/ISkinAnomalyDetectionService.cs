/*
 * Asynchronously detects skin anomalies in a prepared image, using the list of faces already
 * detected.
 */
using SytaRio.Core.Models;

namespace SytaRio.Services.VisualIntelligence;

public interface ISkinAnomalyDetectionService
{
    Task<SkinAnomalyDetectionResult> DetectAsync(
        PreparedVisualAnalysisImage image,
        IReadOnlyList<VisualDetectedFace> faces,
        CancellationToken ct = default);
}
