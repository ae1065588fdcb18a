using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.Imaging.Processing.Processors;

/// <summary>
/// Provides generic methods that allow the execution of image procedures using pixel agnostic parameters.
/// </summary>
public interface IImageProcessor<TPixel> : IDisposable where TPixel : unmanaged, IPixel<TPixel>
{
   /// <summary>
   /// Executes the core filter logic.
   /// </summary>
   void Execute();
}
