namespace SytaRio.Astro.Imaging;

/// <summary>
/// How a pass measures sensor noise.
/// </summary>
public enum NoiseEstimator
{
    /// <summary>MAD over the whole channel.</summary>
    WholeFrameMad,

    /// <summary>Median spread of differences between neighbouring samples.</summary>
    NeighbourDifference,
}
