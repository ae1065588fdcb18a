/*
 * Which pixel measure a binary threshold compares against its cutoff.
 */
namespace SytaRio.Services.Imaging.Processing;

public enum BinaryThresholdMode
{
   Luminance,

   Saturation,

   MaxChroma
}
