/*
 * Asynchronously detects subjects in a prepared visual analysis image and returns the result.
 */
using SytaRio.Core.Models;

namespace SytaRio.Services.VisualIntelligence;

public interface ISubjectDetectionService
{
    Task<SubjectDetectionResult> DetectAsync(PreparedVisualAnalysisImage image,
        CancellationToken ct = default);
}
