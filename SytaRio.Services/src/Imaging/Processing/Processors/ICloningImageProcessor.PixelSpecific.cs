using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.Imaging.Processing.Processors;

/// <summary>
/// Provides generic methods that allow the execution of image procedures using pixel agnostic parameters
/// on cloned images.
/// </summary>
public interface ICloningImageProcessor<TPixel> : IImageProcessor<TPixel>, IDisposable
   where TPixel : unmanaged, IPixel<TPixel>
{
   /// <summary>
   /// Executes the core filter logic on a clone of the original to update
   /// the internal values of the <see cref="IImageProcessor{TPixel}"/>.
   /// </summary>
   /// <returns>A clone of the original image with the operation applied.</returns>
   RasterImage<TPixel> CloneAndExecute();
}
