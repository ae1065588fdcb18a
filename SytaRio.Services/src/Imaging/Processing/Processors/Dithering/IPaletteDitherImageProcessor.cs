/*
 * Gives a palette dither what it needs: configuration, the palette, a dither scale, and mapping a
 * color to a palette color.
 */
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.Imaging.Processing.Processors.Dithering;

public interface IPaletteDitherImageProcessor<TPixel> where TPixel : unmanaged, IPixel<TPixel>
{
   public RasterConfiguration RasterConfiguration { get; }

   public ReadOnlyMemory<TPixel> Palette { get; }

   public float DitherScale { get; }

   TPixel GetPaletteColor(TPixel color);
}
