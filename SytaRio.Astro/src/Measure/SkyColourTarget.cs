namespace SytaRio.Astro.Measure;

/// <summary>
/// Whether, and how, the measured sky is pulled towards a targeted hue.
///
/// Off holds the natural colour. Neutral pulls the measured sky to even channels - no hue at all.
/// CoolNight is an explicit cool-toned redistribution.
/// </summary>
public enum SkyColourTarget
{
    /// <summary>
    /// Off is zero, so a default-initialised value leaves the sky colour untouched.
    /// </summary>
    Off = 0,
    Neutral,
    CoolNight,
}
