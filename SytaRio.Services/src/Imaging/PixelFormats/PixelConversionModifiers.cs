/*
 * Flags adjusting a pixel conversion; combine them bitwise, None adds nothing.
 */
namespace SytaRio.Services.Imaging.PixelFormats;

[Flags]
public enum PixelConversionModifiers
{
   None = 0,

   Scale = 1 << 0,

   Premultiply = 1 << 1,

   SRgbCompand = 1 << 2,

   UnPremultiply = 1 << 3,
}
