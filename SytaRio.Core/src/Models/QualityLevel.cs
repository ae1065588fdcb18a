namespace SytaRio.Core.Models;

/// <summary>
/// Ordered from poorest to best: the quality pipeline keeps the lowest of its stage levels, and
/// issues are read most severe first.
/// </summary>
public enum QualityLevel
{
    Risky,
    Weak,
    Acceptable,
    Strong,
    Excellent,
    VeryLow = Risky,
    Unusable = Risky,
    Poor = Risky,
    Low = Weak,
    Insufficient = Weak,
    Fair = Weak,
    Warning = Weak,
    Medium = Acceptable,
    Moderate = Acceptable,
    Info = Acceptable,
    High = Strong,
    Good = Strong,
    VeryGood = Excellent,
}
