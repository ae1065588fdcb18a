/*
 * Turns one quality-analysis request into a metadata quality result.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IAiQualityPipelineService
{
    Task<MetadataQualityResult> AnalyzeAsync(QualityAnalysisRequest request, CancellationToken ct = default);
}
