/*
 * Pixel-agnostic quantizer that holds options and creates a quantizer for a given pixel type, with
 * either its own options or options passed in.
 */
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.Imaging.Processing.Processors.Quantization;

public interface IQuantizer
{
   QuantizerOptions Options { get; }

   IQuantizer<TPixel> CreatePixelSpecificQuantizer<TPixel>(RasterConfiguration configuration) where TPixel : unmanaged, IPixel<TPixel>;

   IQuantizer<TPixel> CreatePixelSpecificQuantizer<TPixel>(
      RasterConfiguration configuration,
      QuantizerOptions options)
      where TPixel : unmanaged, IPixel<TPixel>;
}
