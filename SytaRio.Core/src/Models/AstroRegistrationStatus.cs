namespace SytaRio.Core.Models;

/// <summary>The outcome of registering a frame onto its session's reference.</summary>
public enum AstroRegistrationStatus
{
    NotAttempted,
    Reference,
    Registered,
    NeedsReview,
    NoUsableStars,
    Failed,

    NotRegistered = NotAttempted,
}
