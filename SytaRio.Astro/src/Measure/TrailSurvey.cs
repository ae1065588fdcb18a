using SytaRio.Astro.Imaging;

namespace SytaRio.Astro.Measure;

/// <param name="Mask">The pixels to leave out of anything that models the background; null when nothing is a trail.</param>
public sealed record TrailSurvey(FrameMask? Mask, int Count, double Coverage, bool Refused = false)
{
    /// <summary>
    /// False both when Mask is null and when it is empty; Count is not consulted.
    /// </summary>
    public bool Any => Mask?.IsEmpty == false;

    /// <summary>An empty survey: no mask, no trails, no coverage.</summary>
    public static TrailSurvey None { get; } = new(null, 0, 0);
}
