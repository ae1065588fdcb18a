/*
 * Chooses coarse or exact color matching during quantization.
 */
namespace SytaRio.Services.Imaging.Processing.Processors.Quantization;

public enum ColorMatchingMode
{
   Coarse,

   Exact
}
