/*
 * Timelapse encoding settings; Default is one shared instance, and callers change values through
 * with-copies because every property is init-only.
 */
namespace SytaRio.Core.Models;

public sealed record TimelapseOptions
{
    public static TimelapseOptions Default { get; } = new();

    public int FramesPerSecond { get; init; } = SytaRioDefaults.DefaultTimelapseFrameRate;

    public int MaxLongSide { get; init; } = 1920;

    public TimelapseQuality Quality { get; init; } = TimelapseQuality.Balanced;

    /// <summary>
    /// False unless set, so deflicker is opt-in.
    /// </summary>
    public bool Deflicker { get; init; }
}
