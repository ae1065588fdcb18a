using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.Imaging.Processing.Processors;

/// <summary>
/// Binds a pixel-agnostic processor to one pixel type, source and rectangle; the result is
/// IDisposable, so the caller must dispose it.
/// </summary>
public interface IImageProcessor
{
   IImageProcessor<TPixel> CreatePixelSpecificProcessor<TPixel>(
      RasterConfiguration configuration,
      RasterImage<TPixel> source,
      Rectangle sourceRectangle)
      where TPixel : unmanaged, IPixel<TPixel>;
}
