/*
 * Selects which color vision deficiency a simulation filter reproduces.
 */
namespace SytaRio.Services.Imaging.Processing;

public enum ColorBlindnessMode
{
   Achromatomaly,

   Achromatopsia,

   Deuteranomaly,

   Deuteranopia,

   Protanomaly,

   Protanopia,

   Tritanomaly,

   Tritanopia
}
