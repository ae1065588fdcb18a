/*
 * Lists the modes for compositing a source pixel with its destination.
 */
namespace SytaRio.Services.Imaging.PixelFormats;

public enum PixelAlphaCompositionMode
{
   SrcOver,
   Src,
   SrcAtop,
   SrcIn,
   SrcOut,
   Dest,
   DestAtop,
   DestOver,
   DestIn,
   DestOut,
   Clear,
   Xor,
   Plus,
}
