/*
 * Picks an upscale strategy decision from an image content analysis result.
 */
namespace SytaRio.Services.VisualIntelligence;

public interface IUpscaleStrategySelector
{
    UpscaleStrategyDecision Select(ImageContentAnalysisResult analysis);
}
