/*
 * Declares categories of sky defects, and an immutable record for a rectangular region with a kind
 * and a confidence score.
 */
namespace SytaRio.Services.VisualIntelligence;

public enum SkyRegionKind
{
    HotPixel,
    ColdPixel,
    StarSaturation,
    AirplaneTrail,
    SatelliteTrail,
    MeteorTrail,
    NoisyBackground,
    FaintDetails
}

public sealed record SpecialRegion(
    SpecialRegionKind Kind,
    int X,
    int Y,
    int Width,
    int Height,
    double Confidence);
