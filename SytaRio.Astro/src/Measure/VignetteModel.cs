using SytaRio.Astro.Imaging;

namespace SytaRio.Astro.Measure;

/// <summary>
/// A vignetting model measured off the frame itself: the sky the camera's own light leaves behind, past
/// the stars, nebulosity and galaxy, fitted onto an even curve in transmission, then lifted back out of
/// the lights.
///
/// <para>It can only be trusted as far as it was measured. Past <see cref="MeasuredTo"/> the curve is an
/// extrapolation; <see cref="ToGain"/> hands that limit on to the gain.</para>
/// </summary>
public readonly record struct VignetteModel(
    double C2,
    double C4,
    double C6,
    double CornerTransmission,
    bool Measured,
    double MeasuredTo = 1,
    VignetteRefusal Refusal = VignetteRefusal.None,
    int Bands = 0,
    double Wanted = 1)
{
    /// <summary>A model that measured nothing and lifts nothing.</summary>
    public static VignetteModel None { get; } = new(0, 0, 0, 1, false, 1, VignetteRefusal.None, 0, 1);

    /// <summary>A model that refused to be measured, and why.</summary>
    internal static VignetteModel Refused(VignetteRefusal why, int bands = 0, double wanted = 1) =>
        new(0, 0, 0, 1, false, 1, why, bands, wanted);

    /// <summary>What the refusal means, in one sentence worth putting to a user.</summary>
    public string Explain() => Refusal switch
    {
        VignetteRefusal.NoSky => "show no fall, because too little of the frame is sky to measure one from",
        VignetteRefusal.NoPlane => "show no fall, because the sky's own gradient could not be fitted and taken out",
        VignetteRefusal.TooFewBands => $"show no fall that could be fitted: only {Bands} radius band(s) held enough sky",
        VignetteRefusal.NoPlausibleCurve => $"show a fall across {Bands} band(s), but no curve through it has the shape of a lens",
        VignetteRefusal.NotAFall => "show no fall every direction shares, so nothing was lifted",
        VignetteRefusal.TooDark => $"fall to {Wanted:0.00} of the centre, which is steeper than this will lift",
        _ => $"pass {CornerTransmission:0.00} of the centre and are lifted back",
    };

    /// <summary>Transmission at <paramref name="u"/>, the normalized distance from the centre.</summary>
    public double TransmissionAt(double u) => RadialGain.Transmission(C2, C4, C6, u);

    /// <summary>
    /// The gain field that lifts this model's vignetting back out, or <see cref="RadialGain.None"/> when
    /// nothing was measured.
    /// </summary>
    public RadialGain ToGain(int width, int height)
    {
        // A model that measured nothing, or a frame with no pixels, gets no gain.
        if (!Measured || width < 1 || height < 1) return RadialGain.None;
        // The centre is the frame's geometric middle. Example: a 6000×4000 frame gives a centre of
        // (3000, 2000) and a centre-to-corner distance of about 3605.6.
        double hw = width / 2.0, hh = height / 2.0;
        // The half-diagonal is passed as the centre-to-corner distance. MeasuredTo goes along so
        // the gain carries the limit of what was measured.
        return new RadialGain(C2, C4, C6, hw, hh, Math.Sqrt(hw * hw + hh * hh), Measured: true, MeasuredTo);
    }
}
