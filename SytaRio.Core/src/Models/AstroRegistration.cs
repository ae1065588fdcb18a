namespace SytaRio.Core.Models;

using System.Text.Json.Serialization;

/// <summary>
/// The outcome of registering one session file against the session's reference image.
/// </summary>
public sealed class AstroRegistration
{
    public AstroRegistrationStatus Status { get; init; }

    public int InlierCount { get; init; }

    public int CandidateCount { get; init; }

    public double ResidualRms { get; init; }

    public DateTime RegisteredUtc { get; init; }

    /// <summary>
    /// These three paths, like FailureReason, default to empty strings rather than null, so an
    /// unset record serializes with empty values.
    /// </summary>
    public string RelativePath { get; init; } = string.Empty;

    public string SessionKey { get; init; } = string.Empty;

    public string ReferenceRelativePath { get; init; } = string.Empty;

    /// <summary>Maps this file's original pixel coordinates onto the aligned canvas.</summary>
    public AstroTransform Transform { get; init; } = AstroTransform.Identity;

    /// <summary>Why registration failed; empty when it succeeded.</summary>
    public string FailureReason { get; init; } = string.Empty;
}
