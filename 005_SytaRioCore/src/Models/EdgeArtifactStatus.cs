namespace SytaRio.Core.Models;

public enum EdgeArtifactStatus
{
    None,
    NotAnalyzed,
    Unsupported,
    ExceedsLimit,
    OverLimit,
    Trimmable,
    NoEvidence,
    LimitExceeded,
    TrimRecommended,
}
