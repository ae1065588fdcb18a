using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Chooses the staged model to run for a source image, given its analysis maps and content kind.
/// </summary>
public interface IAutomaticModelSelector
{
   /// <summary>
   /// The source must already be Rgb24; the hash comes in beside the pixels together with the
   /// models root and a default id.
   /// </summary>
   ModelSelectionResult Select(
      string modelsRoot,
      string sourceSha256,
      RasterImage<Rgb24> source,
      LocalImageAnalysisMaps maps,
      ImageContentKind kind,
      string defaultModelId);
}
