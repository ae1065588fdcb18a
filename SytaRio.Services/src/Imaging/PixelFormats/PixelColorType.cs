/*
 * Bit flags describing which channels a pixel format carries.
 */
namespace SytaRio.Services.Imaging.PixelFormats;

[Flags]
public enum PixelColorType
{
   None = 0,

   Red = 1 << 0,

   Green = 1 << 1,

   Blue = 1 << 2,

   Alpha = 1 << 3,

   Exponent = 1 << 4,

   Luminance = 1 << 5,

   Binary = 1 << 6,

   Indexed = 1 << 7,

   // Common types:
   RGB = Red | Green | Blue | (1 << 8),

   /// <summary>
   /// Bits 8 and 9 keep RGB and BGR apart although both hold the same three channel bits: RGB is
   /// 0x107 and BGR is 0x207.
   /// </summary>
   BGR = Blue | Green | Red | (1 << 9),

   ChrominanceBlue = 1 << 10,

   ChrominanceRed = 1 << 11,

   YCbCr = Luminance | ChrominanceRed | ChrominanceBlue | (1 << 12),

   Cyan = 1 << 13,

   Magenta = 1 << 14,

   Yellow = 1 << 15,

   Key = 1 << 16,

   CMYK = Cyan | Magenta | Yellow | Key,

   YCCK = Luminance | ChrominanceRed | ChrominanceBlue | Key,

   Other = 1 << 17
}
