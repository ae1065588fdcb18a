/*
 * Chooses BT.709 or BT.601 luma weights for grayscale conversion.
 */
namespace SytaRio.Services.Imaging.Processing;

public enum GrayscaleMode
{
   Bt709,

   Bt601
}
