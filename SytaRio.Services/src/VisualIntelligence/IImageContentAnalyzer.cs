/*
 * Asynchronously analyzes the image file at sourcePath and returns its content analysis.
 */
namespace SytaRio.Services.VisualIntelligence;

public interface IImageContentAnalyzer
{
    Task<ImageContentAnalysisResult> AnalyzeAsync(string sourcePath, CancellationToken ct = default);
}
