namespace SytaRio.Core.Models;

public enum QualityLevel
{
    Excellent,
    High,
    Medium,
    Low,
    VeryLow,
    VeryGood,
    Good,
    Insufficient,
    Unusable,
    Moderate,
    Weak,
    Risky,
    Strong,
    Acceptable,
    Fair,
    Poor,
    Warning,
    Info,
}
