/*
 * Time-lapse quality levels; Normal is an alias sharing Balanced's value.
 */
namespace SytaRio.Core.Models;

public enum TimelapseQuality
{
    High,
    Balanced,
    Normal = Balanced,
}
