/*
 * Names the color blending modes applied when one pixel is drawn over another.
 */
namespace SytaRio.Services.Imaging.PixelFormats;

public enum PixelColorBlendingMode
{
   Normal,
   Multiply,
   Add,
   Subtract,
   Screen,
   Darken,
   Lighten,
   Overlay,
   HardLight,
   ColorDodge,
   ColorBurn,
   SoftLight,
   Difference,
   Exclusion,
   Hue,
   Saturation,
   Color,
   Luminosity,
}
