/*
 * Speed classes; Balanced is zero, so values are not ordered by speed.
 */
namespace SytaRio.Core.Models;

public enum LocalAiEstimatedSpeedClass
{
    Balanced,
    VeryFast,
    Fast,
    Slow,
    Heavy,
}
