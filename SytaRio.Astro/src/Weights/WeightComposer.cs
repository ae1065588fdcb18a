using SytaRio.Astro.Measure;

namespace SytaRio.Astro.Weights;

/// <summary>
///     Composes the per-frame and per-local weight and derives the reject floor.
/// </summary>
public static class WeightComposer
{
    /// <summary>
    ///     Eccentricity at which a fully coherent elongation counts as trailing — the planetary
    ///     shake signature.  Overridable per call.
    /// </summary>
    public const double TrailingEccentricity = 0.55;

    /// <summary>
    ///     Per-frame weight from the quality faculties, each scored as a ratio against
    ///     the session's baseline, combined under the profile's exponents and multiplied by
    ///     the star flux ratio.  The result is clamped to [0,1]; a non-finite result is 0.
    /// </summary>
    public static double FrameWeight(
        FrameMetrics frame, SessionBaseline baseline,
        WeightProfile? profile = null, double trailingEccentricity = TrailingEccentricity)
    {
        ArgumentNullException.ThrowIfNull(frame);
        return FrameWeight(frame.SnrMedian, frame.FwhmMedian, frame.StarFluxMedian,
            frame.EccentricityMedian, frame.ElongationCoherence, baseline, profile, trailingEccentricity);
    }

    /// <summary>
    /// This overload reads the same five measurements from the core model, so both overloads share
    /// one scoring path.
    /// </summary>
    public static double FrameWeight(Core.Models.AstroFrameMeasurements frame, SessionBaseline baseline,
        WeightProfile? profile = null, double trailingEccentricity = TrailingEccentricity)
    {
        ArgumentNullException.ThrowIfNull(frame);
        return FrameWeight(frame.SnrMedian, frame.FwhmMedian, frame.StarFluxMedian,
            frame.EccentricityMedian, frame.ElongationCoherence, baseline, profile, trailingEccentricity);
    }

    private static double FrameWeight(double snrMedian, double fwhmMedian, double starFluxMedian,
        double eccentricityMedian, double elongationCoherence,
        SessionBaseline baseline, WeightProfile? profile, double trailingEccentricity)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        var p = profile ?? WeightProfile.Balanced;

        // Each ratio is above 1 when the frame beats the baseline, so the product can exceed 1
        // before the clamp; SNR 12 against a baseline of 10 gives 1.2.
        var snr = Ratio(snrMedian, baseline.SnrMedian);
        var fwhm = Ratio(baseline.FwhmMedian, fwhmMedian);        // sharper (smaller) than baseline ⇒ > 1
        var flux = Ratio(starFluxMedian, baseline.StarFluxMedian);
        // Roundness stays in [0,1], so under a positive exponent it can only lower the weight.
        var roundness = Roundness(eccentricityMedian, elongationCoherence, trailingEccentricity);

        // Flux enters linearly, outside the profile; under Balanced, snr 1.2, fwhm 0.8, roundness
        // 0.5 and flux 1 give 0.48.
        var weight = Math.Pow(snr, p.Snr) * Math.Pow(fwhm, p.Sharpness) * Math.Pow(roundness, p.Roundness) * flux;
        // An overflowing product, or a zero roundness under a negative exponent, gives infinity
        // here; NaN also lands here and scores 0.
        if (!double.IsFinite(weight))
            return 0;
        return Math.Clamp(weight, 0, 1);
    }

    /// <summary>
    ///     Roundness faculty: eccentricity scaled by elongation coherence, measured against the
    ///     trailing eccentricity; a coherence of 0 returns it whole — the round Moon is never
    ///     penalized.  Public for external weight policies that reuse the fixed faculty math.
    /// </summary>
    public static double Roundness(double eccentricity, double coherence,
        double trailingEccentricity = TrailingEccentricity)
    {
        // An unmeasured eccentricity abstains with 1 rather than penalizing the frame.
        if (!double.IsFinite(eccentricity))
            return 1;
        // Missing coherence counts as 0, so only elongation that is both strong and coherent costs
        // weight.
        var coh = double.IsFinite(coherence) ? Math.Clamp(coherence, 0, 1) : 0;
        var trailing = Math.Clamp(eccentricity, 0, 1) * coh;
        // The 1e-6 floor keeps a zero or negative threshold from dividing by zero. Eccentricity
        // 0.5 at coherence 0.8 is trailing 0.4; against 0.55 this gives 1 − 0.727 ≈ 0.27.
        return Math.Clamp(1 - trailing / Math.Max(trailingEccentricity, 1e-6), 0, 1);
    }

    /// <summary>
    ///     Per-local weight under an influence level: confidence 1 maps to weight 1 regardless
    ///     of λ, and confidence 0 maps to weight <c>1 − λ</c>.
    /// </summary>
    public static double LocalWeight(double confidence, AiInfluence influence)
    {
        // No influence ignores confidence entirely.
        if (influence.IsNone)
            return 1;
        // A missing confidence counts as full confidence, so it never lowers the weight.
        var c = double.IsFinite(confidence) ? Math.Clamp(confidence, 0, 1) : 1;
        // Confidence 0.25 at λ 0.8 gives 1 − 0.75 · 0.8 = 0.4.
        return 1 - (1 - c) * influence.Lambda;
    }

    /// <summary>
    ///     Global accumulation weight.  A defective frame's weight is zero everywhere — no λ
    ///     reaches a frame with no defect-free pixels.
    /// </summary>
    public static double Compose(double frameWeight, double confidence, bool defectFree, AiInfluence influence)
    {
        if (!defectFree)
            return 0;
        // A non-finite frame weight counts as 0, the same rule FrameWeight applies.
        var f = double.IsFinite(frameWeight) ? Math.Clamp(frameWeight, 0, 1) : 0;
        return f * LocalWeight(confidence, influence);
    }

    /// <summary>
    ///     The reject floor for a frame weight under an influence level:
    ///     <c>floor = frameWeight · (1 − λ)</c>.
    /// </summary>
    public static double FloorFor(double frameWeight, AiInfluence influence) =>
        Math.Clamp(frameWeight, 0, 1) * (1 - influence.Lambda);

    /// <summary>Ratio of two measurements; non-positive or non-finite values abstain.</summary>
    private static double Ratio(double better, double worse)
    {
        // Abstaining with 1 leaves the product unchanged and keeps every ratio positive, so Pow
        // stays defined.
        if (!double.IsFinite(better) || !double.IsFinite(worse) || better <= 0 || worse <= 0)
            return 1;
        return better / worse;
    }
}
