/*
 * Quality estimates; Standard is zero, so values are not ordered by quality.
 */
namespace SytaRio.Core.Models;

public enum LocalAiEstimatedMetadataQuality
{
    Standard,
    Basic,
    Pro,
    Maximum,
}
