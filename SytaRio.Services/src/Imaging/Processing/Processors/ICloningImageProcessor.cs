using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.Imaging.Processing.Processors;

/// <summary>
/// Provides generic methods that allow the execution of image procedures on cloned images using pixel agnostic parameters.
/// </summary>
public interface ICloningImageProcessor : IImageProcessor
{
   /// <summary>
   /// Same binding as CreatePixelSpecificProcessor, but the result also offers CloneAndExecute; the
   /// caller owns and disposes it.
   /// </summary>
   ICloningImageProcessor<TPixel> CreatePixelSpecificCloningProcessor<TPixel>(
      RasterConfiguration configuration,
      RasterImage<TPixel> source,
      Rectangle sourceRectangle)
      where TPixel : unmanaged, IPixel<TPixel>;
}
