namespace SytaRio.Astro.Measure;

/// <summary>
/// Thresholds for the frame screening rules. Every rule compares a frame against the assessing
/// population's own robust median, so none of these are physical quantities - a unit of
/// <see cref="SoftFocusRatio"/> means "1.25 times the median FWHM" regardless of pixel scale or target.
/// </summary>
public sealed record FrameQualityOptions
{
    /// <summary>
    /// The default thresholds. The warning rules bind at 1.25x (a frame 25% soft against its session
    /// median). Trailing and gradient thresholds are the loosest part of the default set.
    /// </summary>
    public static FrameQualityOptions Default { get; } = new();

    /// <summary>FWHM at or above this multiple of the session median raises a soft-focus warning.</summary>
    public double SoftFocusRatio { get; init; } = 1.25;

    /// <summary>FWHM at or above this multiple rejects the frame outright (clear focus excursion).</summary>
    public double RejectFocusRatio { get; init; } = 1.5;

    /// <summary>
    /// Trailing-advice eccentricity: warn at this value when distorted-star coherence is also present.
    /// </summary>
    public double TrailingEccentricity { get; init; } = 0.55;

    /// <summary>Trailing-advice mean-coherence threshold, paired with <see cref="TrailingEccentricity"/>.</summary>
    public double TrailingCoherence { get; init; } = 0.5;

    /// <summary>Background above this multiple of the session median warns; at <see cref="RejectBackgroundRatio"/> it rejects.</summary>
    public double HighBackgroundRatio { get; init; } = 1.5;

    /// <inheritdoc cref="HighBackgroundRatio"/>
    public double RejectBackgroundRatio { get; init; } = 2.5;

    /// <summary>Star count below this fraction of the session median (clouds, partial occlusion) warns.</summary>
    public double LowStarCountRatio { get; init; } = 0.5;

    /// <summary>Star flux below this fraction of the session median (thin transparency) warns.</summary>
    public double LowTransparencyRatio { get; init; } = 0.6;

    /// <summary>
    /// Mean |gradient| as a fraction of the star peak that counts as a strong background gradient.
    /// The default of 1.0 is a gradient comparable to a star's brightness.
    /// </summary>
    public double StrongGradientFraction { get; init; } = 1.0;

    /// <summary>Gradient at this multiple of the session median progression also warns.</summary>
    public double GradientExcessRatio { get; init; } = 1.4;

    /// <summary>
    /// Saturation beyond this fraction (clipped or linear-tail pixels) also warns.
    /// </summary>
    public double SaturationFraction { get; init; } = 0.02;

    /// <summary>
    /// Session size at which the session baseline is treated as confident.
    /// </summary>
    public int ConfidentSessionSize { get; init; } = 8;

    /// <summary>
    /// Confident-star count at which the metric floor has converged.
    /// </summary>
    public int ConfidentStarCount { get; init; } = 30;

    /// <summary>A session shorter than this is never hard-rejected, whatever a frame's FWHM says.</summary>
    public int MinimumFramesToReject { get; init; } = 5;
}
