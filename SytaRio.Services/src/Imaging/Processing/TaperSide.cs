/*
 * Image side on which a taper is applied.
 */
namespace SytaRio.Services.Imaging.Processing;

public enum TaperSide
{
   Left,

   Top,

   Right,

   Bottom
}
