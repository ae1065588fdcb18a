namespace SytaRio.Astro.Measure;

/// <summary>What a defect found in a frame looks like.</summary>
public enum AstroDefectKind
{
    HotPixel,
    DeadPixel,
    CosmicRay,
    Trail,
    PossibleSatelliteStreak,
    UnknownTransient,
}
