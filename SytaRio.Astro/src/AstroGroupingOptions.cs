namespace SytaRio.Astro;

/// <summary>Named knobs for <see cref="AstroSessionGrouper"/>.</summary>
public sealed record AstroGroupingOptions
{
    /// <summary>The default options.</summary>
    public static AstroGroupingOptions Default { get; } = new();

    /// <summary>
    /// The session time gap — two frames of identical metadata no
    /// more than this apart in <see cref="AstroFrameDescriptor.Observed"/> are one
    /// session; a gap over it starts another.
    /// </summary>
    public TimeSpan SessionGap { get; init; } = TimeSpan.FromHours(4);
}
