namespace SytaRio.Astro.Measure;

/// <summary>
/// Trail limits scale with each frame: with a 3 px star PSF, a trail must be at least 45 px long
/// and at most 12 px wide. At 0.05 coverage, a 4000×3000 frame allows 600,000 trail pixels before
/// no trail claim is made.
/// </summary>
public sealed record DefectOptions
{
    /// <summary>Keep an object only if its peak is above this much σ over the background.</summary>
    public double ThresholdSigma { get; init; } = 6.0;

    /// <summary>Maximum FWHM of a cosmic-ray hit, in star-PSF widths.</summary>
    public double CosmicRaySharpness { get; init; } = 1.6;

    /// <summary>A hit this bright has enough signal to judge its shape; dimmer ones are judged by size alone.</summary>
    public double CosmicRayPeakSignificance { get; init; } = 5.0;

    public int MaxHotPixelArea { get; init; } = 2;

    /// <summary>Anything of bounded size, however soft, is still a small object rather than a trail.</summary>
    public double ExtendedPsfMultiple { get; init; } = 2.5;

    public int MaxCompactArea { get; init; } = 5000;

    // Trail geometry is described against the stars in the same frame, so each frame has its own scale.

    /// <summary>A trail must be at least this many star-PSF lengths along its axis.</summary>
    public double MinTrailPsfLengths { get; init; } = 15;

    /// <summary>…and at least this elongated. A round blob of the same area is an object.</summary>
    public double MinTrailAxisRatio { get; init; } = 5;

    /// <summary>…and no wider than this many star-PSF widths across its axis.</summary>
    public double MaxTrailPsfWidths { get; init; } = 4;

    public double MinTrailSpanSamples { get; init; } = 3.0;

    public double MaxTrailWidthSamples { get; init; } = 14.0;

    /// <summary>Steps this far either side of an object are not part of it, so its own edge never counts.</summary>
    public int TrailMargin { get; init; } = 4;

    /// <summary>Above this fraction of the image, the background fit is unreliable and no trail claim is made.</summary>
    public double MaxTrailCoverage { get; init; } = 0.05;

    public int MaxDefects { get; init; } = 20000;

    /// <summary>
    /// Shared instance whose init-only properties never change; derive variants with `with` rather
    /// than editing it.
    /// </summary>
    public static DefectOptions Default { get; } = new();
}
