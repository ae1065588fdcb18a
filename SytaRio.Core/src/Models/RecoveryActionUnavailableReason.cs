/*
 * Why a recovery action is unavailable; None is zero, so it is the default.
 */
namespace SytaRio.Core.Models;

public enum RecoveryActionUnavailableReason
{
    None,
    IncompletePaths,
    SourceUnavailable,
    DestinationOccupied,
    SourceUnreadable,
    ManualReview,
    RestoreUnavailable,
    InterruptedRollBack,
    UnsupportedReplay,
}
