/*
 * Confidence levels; Medium is zero, so values are not ordered low to high.
 */
namespace SytaRio.Core.Models;

public enum ConfidenceLevel
{
    Medium,
    High,
    Low,
}
