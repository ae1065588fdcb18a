/*
 * Bits per pixel component; each value equals its bit count.
 */
namespace SytaRio.Services.Imaging.PixelFormats;

public enum PixelComponentBitDepth
{
   Bit1 = 1,

   Bit2 = 2,

   Bit4 = 4,

   Bit8 = 8,

   Bit16 = 16,

   Bit32 = 32,

   Bit64 = 64,

   Bit128 = 128
}
