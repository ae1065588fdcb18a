namespace SytaRio.Core.Models;

/// <summary>
/// How a session record was created.
/// </summary>
public enum AstroSessionGroupingSource
{
    Manual,
    RuleBased,
    Sequence,
    /// <summary>A night's sessions shown together under their merge key.</summary>
    Monitored,

    Deterministic = RuleBased,
    Metadata = RuleBased,
    Heuristic = Sequence,
}

/// <summary>
/// A durable session: a logical unit of astrophotography work (a target/night grouping).
/// Session records are not files; only files map into sessions.
/// </summary>
public sealed record AstroSessionRecord
{
    public required Guid SessionId { get; init; }

    /// <summary>Grouping key of the session.</summary>
    public required string SessionKey { get; init; }

    /// <summary>Display title surfaced in the UI; may be empty.</summary>
    public string DisplayName { get; init; } = string.Empty;

    public AstroFrameType FrameType { get; init; }

    public string Object { get; init; } = string.Empty;
    public string Filter { get; init; } = string.Empty;
    public string Instrument { get; init; } = string.Empty;

    /// <summary>
    /// The telescope the session was grouped under; empty when the frames carried none.
    /// </summary>
    public string Telescope { get; init; } = string.Empty;

    public double? FocalLengthMm { get; init; }
    public string Binning { get; init; } = string.Empty;
    public double? Gain { get; init; }
    public double? ExposureSeconds { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }

    public DateTime? Started { get; init; }
    public DateTime? Ended { get; init; }

    /// <summary>
    /// Stored beside the frame rows rather than computed from them, so it matches them only if
    /// whoever writes both keeps it in step.
    /// </summary>
    public int FrameCount { get; init; }
    public AstroSessionGroupingSource GroupingSource { get; init; }
    /// <summary>
    /// Set when the instance is constructed. A copy made with "with" keeps it, and a deserialized
    /// record lacking this value gets its load time.
    /// </summary>
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// Membership of one catalog file in a session, plus its per-frame determination.
/// </summary>
public sealed record AstroSessionFrame
{
    /// <summary>
    /// Links the file to AstroSessionRecord.SessionId; the session record holds no list of its
    /// frames.
    /// </summary>
    public required Guid SessionId { get; init; }

    /// <summary>Catalog-relative file path.</summary>
    public required string RelativePath { get; init; }

    public AstroFrameType FrameType { get; init; }
    public AstroFrameTypeEvidence FrameTypeEvidence { get; init; }
    public string FrameTypeMatchedValue { get; init; }
    public AstroSessionInclusion Inclusion { get; init; }

    public DateTime? Observed { get; init; }
}
