/*
 * Callback handed each read-only pixel row with its row index during quantization.
 */
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.Imaging.Processing.Processors.Quantization;

internal interface IQuantizingPixelRowDelegate<TPixel> where TPixel : unmanaged, IPixel<TPixel>
{
   void Invoke(ReadOnlySpan<TPixel> row, int rowIndex);
}
