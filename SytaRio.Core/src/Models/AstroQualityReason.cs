namespace SytaRio.Core.Models;

/// <summary>Why a frame got its quality verdict.</summary>
public enum AstroQualityReason
{
    None,
    Typical,
    LostFocus,
    TrackingTrail,
    FewStars,
    HighBackground,
    LowTransparency,
    BackgroundGradient,
    Saturated,
    Defect,
    NoStars,
}
