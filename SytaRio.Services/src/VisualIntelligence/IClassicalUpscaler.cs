using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// An upscaler that interpolates instead of generating detail.
/// </summary>
internal interface IClassicalUpscaler
{
   /// <summary>
   /// Writes into target rather than returning an image; progress reports integers and ct allows
   /// cancellation.
   /// </summary>
   void UpscaleTo(
      RasterImage<Rgb24> source, IUpscaleCanvas target, int scale,
      ClassicalResampler resampler, IProgress<int> progress, CancellationToken ct);
}
