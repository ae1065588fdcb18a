namespace SytaRio.Astro.Imaging;

/// <summary>
/// A saturation boost on mapped RGB levels, gated by brightness: nothing at or below
/// <see cref="Floor"/> (the sky), rising linearly to full strength <see cref="Knee"/> levels
/// above it, so the grain of the sky is not coloured. The default value is
/// <see cref="None"/> and leaves every pixel unchanged.
/// </summary>
public readonly record struct ChromaBoost(
    double Saturation,
    double Floor,
    double Knee,
    double Ceiling,
    bool Measured)
{
    /// <summary>No boost.</summary>
    public static ChromaBoost None => default;

    /// <summary>
    /// A boost multiplying each channel's distance from the pixel's luminance by
    /// <paramref name="saturation"/> at full strength, with results clamped to 0..<paramref name="ceiling"/>.
    /// </summary>
    public static ChromaBoost From(double saturation, double floor, double knee, double ceiling)
        => double.IsFinite(saturation) && saturation > 1 && double.IsFinite(floor) && ceiling > 0
            ? new ChromaBoost(saturation, floor, double.IsFinite(knee) ? Math.Max(0, knee) : 0, ceiling, true)
            : None;

    /// <summary>Boosts one pixel's mapped levels in place.</summary>
    public void Apply(ref double r, ref double g, ref double b)
    {
        if (!Measured)
        {
            return;
        }

        // Rec. 709 luminance: a grey pixel has no chroma and is left as it is.
        double luminance = (0.2126 * r) + (0.7152 * g) + (0.0722 * b);
        double above = luminance - Floor;
        if (above <= 0)
        {
            return;
        }

        double strength = Knee > 0 ? Math.Min(1.0, above / Knee) : 1.0;
        double factor = 1 + ((Saturation - 1) * strength);
        r = Math.Clamp(luminance + ((r - luminance) * factor), 0, Ceiling);
        g = Math.Clamp(luminance + ((g - luminance) * factor), 0, Ceiling);
        b = Math.Clamp(luminance + ((b - luminance) * factor), 0, Ceiling);
    }
}
