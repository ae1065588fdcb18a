/*
 * Decides which regions of a whole image, or of one frame, supply the pixels to be sampled,
 * returned as a sequence of buffer regions.
 */
using SytaRio.Services.Imaging.Memory;
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.Imaging.Processing.Processors.Quantization;

public interface IPixelSamplingStrategy
{
   IEnumerable<Buffer2DRegion<TPixel>> EnumeratePixelRegions<TPixel>(RasterImage<TPixel> image) where TPixel : unmanaged, IPixel<TPixel>;

   IEnumerable<Buffer2DRegion<TPixel>> EnumeratePixelRegions<TPixel>(ImageFrame<TPixel> frame) where TPixel : unmanaged, IPixel<TPixel>;
}
