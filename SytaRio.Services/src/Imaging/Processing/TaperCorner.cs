/*
 * Which corner or corners of the chosen side a taper affects.
 */
namespace SytaRio.Services.Imaging.Processing;

public enum TaperCorner
{
   LeftOrTop,

   RightOrBottom,

   Both
}
