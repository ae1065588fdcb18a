/*
 * Selects global, adaptive tile, sliding-window or auto-level histogram equalization.
 */
namespace SytaRio.Services.Imaging.Processing.Processors.Normalization;

public enum HistogramEqualizationMethod
{
   Global = 0,

   AdaptiveTileInterpolation = 1,

   AdaptiveSlidingWindow = 2,

   AutoLevel = 3,
}
