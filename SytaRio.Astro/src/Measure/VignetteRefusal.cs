namespace SytaRio.Astro.Measure;

/// <summary>
/// Why a vignette was not measured, or <see cref="None"/> when a curve is returned.
/// </summary>
public enum VignetteRefusal
{
    /// <summary>
    /// None is zero, so a default-initialised value means a curve was returned rather than a
    /// refusal.
    /// </summary>
    None = 0,

    /// <summary>A non-positive background, so no curve is meaningful.</summary>
    NoSky,

    /// <summary>There is no plane to measure against.</summary>
    NoPlane,

    /// <summary>Too few distance bands to fit a curve.</summary>
    TooFewBands,

    /// <summary>No candidate curve is plausible.</summary>
    NoPlausibleCurve,

    /// <summary>The curve does not fall away from the middle.</summary>
    NotAFall,

    /// <summary>Too dark to trust.</summary>
    TooDark,
}
