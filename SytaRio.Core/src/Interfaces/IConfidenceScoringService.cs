/*
 * Scores confidence for a quality request, and needs the keyword and metadata-field analyses as
 * inputs, so those must exist first.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IConfidenceScoringService
{
    Task<ConfidenceResult> ScoreAsync(QualityAnalysisRequest request, KeywordQualityAnalysisResult keywordAnalysis, MetadataFieldQualityAnalysisResult metadataAnalysis, CancellationToken ct = default);
}
