using SytaRio.Core.Models;

namespace SytaRio.Astro.Integrate;

/// <summary>A per-frame correction applied before combination: <c>v' = v·Multiplicative + Additive</c>.</summary>
public readonly record struct FrameNormalization(double Additive, double Multiplicative)
{
    /// <summary>The correction that leaves a frame untouched.</summary>
    public static FrameNormalization Identity { get; } = new(0, 1);

    /// <summary>True when applying this would change nothing, so a combination can skip it.</summary>
    public bool IsIdentity => Additive == 0 && Multiplicative == 1;

    /// <summary>Maps a sample to the reference's photometric scale, scaling it about the local background.</summary>
    /// <remarks>
    /// Mapping around the local terrain preserves detected surface brightness in the overlap.
    /// Stretching the reference's background terrain over a fainter frame would paint its own
    /// gradient into the combined image.
    /// </remarks>
    public float Apply(float sample, float background)
        => (float)(background + Additive + (sample - background) * Multiplicative);
}

/// <summary>
/// Derives the per-frame correction from measurements already taken.
/// </summary>
/// <remarks>
/// Normalisation is the difference between honestly combining sky images and producing flat,
/// washed-out ones, and it is computed from data the analyser has already paid to gather:
/// the background level and scatter, and the star flux.
/// </remarks>
public static class FrameNormalizer
{
    /// <summary>
    /// A correction is clamped to a sane range rather than trusted blindly.
    /// </summary>
    /// <remarks>
    /// A frame that needs a factor outside this range has failed normalisation rather than
    /// been caught by it — cirrus, a vignetting profile, or a background that is not flat.
    /// Amplifying such a frame until it matches would manufacture signal from defects, and is
    /// how an integration becomes confidently wrong instead of merely noisy.
    /// </remarks>
    public const double MaximumScaling = 4.0;

    /// <summary>Brightness and scatter, for frames shot in the same conditions.</summary>
    /// <remarks>
    /// The honest choice when exposures match: it trusts the histograms and uses every pixel,
    /// so it cannot be steadied by a handful of bright stars happening to land in one corner.
    /// </remarks>
    public static FrameNormalization FromBackground(AstroFrameMeasurements frame, AstroFrameMeasurements reference)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(reference);

        // The offset is reference background minus frame background, computed in double; Apply
        // adds it after scaling about the frame's background.
        double additive = (double)reference.BackgroundMedian - frame.BackgroundMedian;
        // The scale is the ratio of background scatter: reference 10 over frame 5 gives 2. A zero
        // or negative sigma on either side leaves it at 1.
        double multiplicative = frame.BackgroundSigma > 0 && reference.BackgroundSigma > 0
            ? (double)reference.BackgroundSigma / frame.BackgroundSigma
            : 1.0;
        return Sane(new FrameNormalization(additive, multiplicative));
    }

    /// <summary>Star flux, for mixed exposure lengths.</summary>
    /// <remarks>
    /// Matching background under mixed exposures would cancel the signal being collected,
    /// because the sky brightens with exposure. The stars are the honest brightness reference
    /// and were already measured.
    /// </remarks>
    public static FrameNormalization FromFlux(AstroFrameMeasurements frame, AstroFrameMeasurements reference)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(reference);

        // Same offset as the background method; only the source of the scale differs.
        double additive = (double)reference.BackgroundMedian - frame.BackgroundMedian;
        // Both star fluxes must be finite and positive; otherwise the scale stays 1 rather than
        // dividing by zero or flipping sign.
        bool flux = double.IsFinite(frame.StarFluxMedian) && frame.StarFluxMedian > 0
                 && double.IsFinite(reference.StarFluxMedian) && reference.StarFluxMedian > 0;
        // For example, a reference flux of 3000 over a frame flux of 1500 gives 2.
        double multiplicative = flux ? reference.StarFluxMedian / frame.StarFluxMedian : 1.0;
        return Sane(new FrameNormalization(additive, multiplicative));
    }

    private static FrameNormalization Sane(FrameNormalization normalization)
    {
        double m = normalization.Multiplicative;
        // Non-finite or non-positive factors become 1 before clamping, since Math.Clamp passes NaN
        // through unchanged.
        if (!double.IsFinite(m) || m <= 0) m = 1.0;
        // Clamped to 0.25–4: a measured 6 becomes 4, a measured 0.1 becomes 0.25.
        m = Math.Clamp(m, 1.0 / MaximumScaling, MaximumScaling);
        // The offset is never clamped, only replaced by 0 when non-finite.
        return new FrameNormalization(double.IsFinite(normalization.Additive) ? normalization.Additive : 0.0, m);
    }
}
