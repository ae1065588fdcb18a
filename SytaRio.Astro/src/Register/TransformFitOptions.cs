namespace SytaRio.Astro.Register;

/// <summary>
/// Controls how a geometric transform is estimated from star correspondences.
/// </summary>
public sealed record TransformFitOptions
{
    /// <summary>A shared static default options instance.</summary>
    public static TransformFitOptions Default { get; } = new TransformFitOptions();

    /// <summary>How close, in pixels, a correspondence must come to the transform to count as an inlier.</summary>
    public double InlierTolerance { get; init; } = 2.0;

    /// <summary>The fewest correspondences that must agree before the result is believed.</summary>
    public int MinimumInliers { get; init; } = 8;

    /// <summary>The largest RMS residual, in pixels, over the inliers that is still acceptable.</summary>
    public double MaximumResidualRms { get; init; } = 2.0;

    /// <summary>The largest allowed departure of the scale from one to one.</summary>
    public double MaximumScaleDeviation { get; init; } = 0.05;

    /// <summary>How many minimal samples to draw.</summary>
    public int Iterations { get; init; } = 200;

    /// <summary>Fixed seed for the sampler, so a given input always gives the same answer.</summary>
    public int Seed { get; init; } = 20260911;

    /// <summary>How far, as a multiple of <see cref="InlierTolerance"/>, a refined pair may lie from its prediction and still be accepted.</summary>
    public double RefineSearchFactor { get; init; } = 2.5;
}
