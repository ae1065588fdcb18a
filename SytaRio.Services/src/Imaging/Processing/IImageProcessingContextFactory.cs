/*
 * Creates the internal processing context for one pixel type from a configuration, a source image
 * and the mutate flag.
 */
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.Imaging.Processing;

internal interface IImageProcessingContextFactory
{
   IInternalImageProcessingContext<TPixel> CreateImageProcessingContext<TPixel>(
      RasterConfiguration configuration,
      RasterImage<TPixel> source,
      bool mutate)
      where TPixel : unmanaged, IPixel<TPixel>;
}
