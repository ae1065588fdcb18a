/*
 * Adds to the public processing context a way to get the result image.
 */
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.Imaging.Processing;

internal interface IInternalImageProcessingContext<TPixel> : IImageProcessingContext where TPixel : unmanaged, IPixel<TPixel>
{
   RasterImage<TPixel> GetResultImage();
}
