namespace SytaRio.Core.Models;

/// <summary>Why a frame was left out of an integration (None: it was stacked).</summary>
public enum AstroExclusionReason
{
    None,
    UserExcluded,
    FailedRegistration,
    NotRegistered,
    NeedsReview,
    AnalysisRejected,
    Trailed,
    MissingFile,
    Unreadable,

    RegistrationFailed = FailedRegistration,
    QualityRejected = AnalysisRejected,
}
