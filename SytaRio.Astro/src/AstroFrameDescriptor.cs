using SytaRio.Core.Models;

namespace SytaRio.Astro;

/// <summary>
/// Everything the astro session grouper needs to know about one frame.
/// </summary>
/// <remarks><para>
/// Zero or an empty string stands for "unknown" on the numeric columns, and that is
/// legitimate — a flat with no object, a stacked frame with no gain. What is never
/// legitimate is guessing: <see cref="FrameType"/> keeps <c>Unknown</c> rather than
/// becoming the more likely guess, and <see cref="Observed"/> keeps null rather than
/// the import time. That the natural columns of an incomplete header come out empty
/// rather than wrong is what lets the grouping key be a plain equality on them.
/// </para><para>
/// <see cref="Observed"/> is UTC.
/// </para></remarks>
public sealed record AstroFrameDescriptor
{
    /// <summary>
    /// Takes no part in the key, so frames differing only in path can share a session.
    /// </summary>
    public required string RelativePath { get; init; }

    /// <summary>
    /// Unknown is keyed as a type of its own, so an unclassified frame never joins lights or flats
    /// that have the same metadata.
    /// </summary>
    public AstroFrameTypeDecision FrameType { get; init; } = AstroFrameTypeDecision.Unknown;

    /// <summary>
    /// May be null or empty where the frame recorded no object; emptiness here is not
    /// an error about the frame.
    /// </summary>
    public string? Object { get; init; }

    /// <summary>Null where the frame recorded no filter.</summary>
    public string? Filter { get; init; }
    public string? Instrument { get; init; }
    public string? Telescope { get; init; }

    public double? FocalLengthMm { get; init; }

    public string? Binning { get; init; }

    /// <summary>
    /// Rounded to a whole number in the key, so gains of 99.6 and 100.4 share a key.
    /// </summary>
    public double? Gain { get; init; }

    /// <summary>
    /// How long the shutter was open. Null is a real case rather than a gap to
    /// interpolate away: a bias frame has no exposure time.
    /// </summary>
    public double? ExposureSeconds { get; init; }

    /// <summary>Zero where the size is unknown.</summary>
    public int Width { get; init; }

    public int Height { get; init; }

    /// <summary>
    /// Observation time in UTC — null where it is not known.
    /// Used for in-session ordering and the session time gap.
    /// </summary>
    public DateTime? Observed { get; init; }
}
