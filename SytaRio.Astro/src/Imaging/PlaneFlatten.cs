namespace SytaRio.Astro.Imaging;

/// <summary>
/// One plane's low-order background: the linear tilt the three-colour background match
/// may apply, and the vignetting model the radial match may apply on top.
/// </summary>
/// <remarks>
/// <para>
/// Applied from one of these rather than from fresh measurements, the whole point.
/// Each pass's model lands in the measurements it writes, so anything that asked again
/// after the first pass would get brightness fitted while the frame already carries it
/// and tilt fitted while it is already level, on star residue instead of background.
/// The manifest, which tells the next pass what each frame already received, records
/// this rather than a boolean—"corrected" never said how, and absence is then genuinely
/// "unknown" rather than standing in for "nothing done".
/// </para>
/// <para>
/// Value-equal, because the definition ceilings compare a plane's current requested
/// model with the model an earlier pass already recorded: equality is what lets a
/// repeated pass be skipped cheaply and correctly rather than applied twice.
/// </para>
/// </remarks>
public readonly record struct PlaneTilt(
    double A,
    double B,
    double C,
    double Pedestal,
    bool Measured,
    double Dxx = 0,
    double Dxy = 0,
    double Dyy = 0)
{
    /// <summary>
    /// Whether the tilt has any bend in it. A plane tilt is exactly linear—one ramp
    /// through the data with nothing beyond—so a background that droops at the edges
    /// cannot be said by it, and a handler written before the quadratic terms existed
    /// would silently under-correct exactly the frames that needed it. A fallback that
    /// ignores the new terms must fail closed rather than apply part of a surface.
    /// </summary>
    public bool IsCurved => Dxx != 0 || Dxy != 0 || Dyy != 0;


    /// <summary>
    /// The surface at a pixel, less its pedestal; zero where the tilt was not measured.
    /// </summary>
    public double At(int x, int y)
    {
        // An unmeasured tilt contributes zero, so subtracting its surface leaves the plane
        // unchanged.
        if (!Measured)
        {
            return 0.0;
        }

        // For example A = 10, B = 0.01, C = 0, Pedestal = 10 at x = 100 gives 1. The quadratic
        // terms default to zero, so a linear tilt is unaffected by them.
        return A + (B * x) + (C * y) + (Dxx * x * x) + (Dxy * x * y) + (Dyy * y * y) - Pedestal;
    }


    /// <summary>No tilt: nothing measured, nothing to apply.</summary>
    public static PlaneTilt None { get; } = new(0, 0, 0, 0, false, 0, 0, 0);
}


/// <summary>
/// A frame's vignette, in the square of the fractional radius from its own optical
/// centre—the same coordinate <see cref="SkyFlatModel"/> uses, so a single frame and a
/// stack of them are corrected by the same terms.
/// </summary>
/// <remarks>
/// <para>
/// <paramref name="Measured"/> separates "the fit found nothing" from "the fit could
/// not be made": a flat that is genuinely a centre-bright glow normalises to an
/// identity with <c>Measured = true</c>, and must then be applied rather than
/// reported as missing.
/// </para>
/// <para>
/// A meridian flip gives the two sides different vignetting, which is why the
/// reference is a median transform taken over one side (see
/// <see cref="SytaRio.Astro.Imaging.Calibration.GainReference"/>).
/// </para>
/// </remarks>
public readonly record struct RadialGain(
    double C2,
    double C4,
    double C6,
    double CentreX,
    double CentreY,
    double RMax,
    bool Measured,
    double MeasuredTo = 1.0)
{
    /// <summary>Lowest transmission trusted rather than treated as missing data.</summary>
    public const double MinimumTransmission = 0.35;


    /// <summary>
    /// The transmission at fractional radius <paramref name="u"/> under the given
    /// coefficients. The single source of the model's shape: a gain plane and a
    /// reference normalised with this are the same function by construction, so the
    /// gain the reference predicts at any radius is exactly the transmission ratio at
    /// that radius.
    /// </summary>
    public static double Transmission(double c2, double c4, double c6, double u)
    {
        // Here u is the fractional radius and is squared, which is the shape At evaluates with u
        // already in squared form.
        double u2 = u * u;
        double u4 = u2 * u2;

        return 1.0 + (c2 * u2) + (c4 * u4) + (c6 * u4 * u2);
    }


    /// <summary>
    /// The multiplicative gain at a pixel, clamped at the reference where the model
    /// predicts no darkening. Clamping the model rather than measured values keeps a
    /// noisy but brighter-than-corner measurement from multiplying its frame's
    /// background.
    /// </summary>
    public double At(int x, int y)
    {
        // RMax ≤ 0 would divide by zero below, so it is treated like an unmeasured vignette: unit
        // gain.
        if (!Measured || RMax <= 0.0)
        {
            return 1.0;
        }

        double dx = x - CentreX;
        double dy = y - CentreY;
        // u is the squared fractional radius, which is why the polynomial below uses u, u² and u³.
        // For example a pixel at half of RMax gives u = 0.25.
        double u = ((dx * dx) + (dy * dy)) / (RMax * RMax);

        // Past MeasuredTo the model is an extrapolation, and the polynomial's
        // divergence there is not bounded by the MinimumTransmission check below.
        // The reference normalised the same clamped curve, so the two cancel where
        // the fit stopped and diverge where it did not.
        double edge = MeasuredTo > 0.0 ? MeasuredTo * MeasuredTo : 1.0;

        if (u > edge)
        {
            u = edge;
        }

        double u2 = u * u;

        double transmission = 1.0 + (C2 * u) + (C4 * u2) + (C6 * u2 * u);

        // Overcorrection at the corner is capped rather than followed: a truncated
        // expansion can drive the model towards zero or negative there, and
        // multiplying by that would destroy exactly the pixels star matching and
        // aperture photometry then rely on. 2.86 is the reciprocal of 0.35.
        if (!(transmission > MinimumTransmission))
        {
            return 1.0 / MinimumTransmission;
        }

        return 1.0 / transmission;
    }


    /// <summary>No vignette: nothing measured, unit gain everywhere.</summary>
    public static RadialGain None { get; } = new(0, 0, 0, 0, 0, 1, false, 1);
}
