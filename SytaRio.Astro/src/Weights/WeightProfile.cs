namespace SytaRio.Astro.Weights;

/// <summary>
///     How strongly each faculty pulls on the frame weight.  Each value is a power-law exponent:
///     an exponent of 1 is neutral, below 1 damps that faculty's say, above 1 lets it dominate.
///     The three are independent dials rather than rigid presets, so nothing forces one style.
/// </summary>
public readonly record struct WeightProfile(double Snr, double Sharpness, double Roundness)
{
    /// <summary>Deep sky — depth dominates.</summary>
    public static WeightProfile Deep { get; } = new(1.5, 0.5, 0.5);

    /// <summary>Planetary — sharpness leads.</summary>
    public static WeightProfile Sharp { get; } = new(0.5, 2.0, 1.5);

    /// <summary>
    /// Every exponent is 1, so each faculty ratio enters the weight unchanged; FrameWeight uses
    /// this when no profile is given.
    /// </summary>
    public static WeightProfile Balanced { get; } = new(1.0, 1.0, 1.0);
}
