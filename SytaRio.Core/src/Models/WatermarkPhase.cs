/*
 * Watermark phases; Stamping aliases Processing, so both are zero, the default.
 */
namespace SytaRio.Core.Models;

public enum WatermarkPhase
{
    Processing,
    Finalizing,
    Stamping = Processing,
}
