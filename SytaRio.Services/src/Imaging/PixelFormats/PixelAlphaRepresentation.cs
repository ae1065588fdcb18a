/*
 * Says whether a format stores alpha, premultiplied (Associated) or straight.
 */
namespace SytaRio.Services.Imaging.PixelFormats;

public enum PixelAlphaRepresentation
{
   None,
   Associated,
   Unassociated,
}
