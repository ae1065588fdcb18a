namespace SytaRio.Core.Models;

/// <summary>
/// Ordered from lightest to heaviest: the hardware evaluator only ever lowers a tier, and a lighter
/// alternative ranks below the recommended pack.
/// </summary>
public enum LocalAiModelPackTier
{
    UltraBasic,
    Basic,
    Standard,
    Pro,
    Workstation,
    Enthusiast = Workstation,
}
