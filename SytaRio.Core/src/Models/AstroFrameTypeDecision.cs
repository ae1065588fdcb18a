namespace SytaRio.Core.Models;

/// <summary>
/// Per-frame determination of a frame's type, with the evidence it rests on.
/// </summary>
public sealed record AstroFrameTypeDecision(
    AstroFrameType Type,
    AstroFrameTypeEvidence Evidence,
    string? MatchedValue)
{
    public static AstroFrameTypeDecision Unknown { get; } =
        new(AstroFrameType.Unknown, AstroFrameTypeEvidence.None, null);

    /// <summary>
    /// True when <paramref name="other"/> rests on stronger evidence than this decision.
    /// </summary>
    public bool IsSupersededBy(AstroFrameTypeDecision other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Compares the enum's numeric order, so evidence members must be declared weakest to
        // strongest. Equal evidence never supersedes, which keeps the earlier decision.
        return other.Evidence > Evidence;
    }
}
