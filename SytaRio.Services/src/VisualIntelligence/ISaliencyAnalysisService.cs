/*
 * Asynchronously computes a saliency analysis result for a prepared visual analysis image.
 */
using SytaRio.Core.Models;

namespace SytaRio.Services.VisualIntelligence;

public interface ISaliencyAnalysisService
{
    Task<SaliencyAnalysisResult> AnalyzeAsync(PreparedVisualAnalysisImage image, CancellationToken ct = default);
}
