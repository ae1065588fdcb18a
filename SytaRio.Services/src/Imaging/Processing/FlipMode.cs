/*
 * Chooses the flip direction applied to an image, or none.
 */
namespace SytaRio.Services.Imaging.Processing;

public enum FlipMode
{
   None,

   Horizontal,

   Vertical
}
