/*
 * Edge artifact statuses; OverLimit and LimitExceeded alias ExceedsLimit, NoEvidence aliases None,
 * TrimRecommended aliases Trimmable.
 */
namespace SytaRio.Core.Models;

public enum EdgeArtifactStatus
{
    None,
    NotAnalyzed,
    Unsupported,
    ExceedsLimit,
    Trimmable,
    OverLimit = ExceedsLimit,
    NoEvidence = None,
    LimitExceeded = ExceedsLimit,
    TrimRecommended = Trimmable,
}
