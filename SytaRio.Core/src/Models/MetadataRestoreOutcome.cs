/*
 * Restore outcomes: thirteen distinct values plus four aliases, as AlreadyCurrent, Unsupported,
 * PartiallyRestored and BaselineDamaged share the values of AlreadyMatches, NotSupported,
 * PartlyRestored and Unusable.
 */
namespace SytaRio.Core.Models;

public enum MetadataRestoreOutcome
{
    Restored,
    AlreadyMatches,
    NoBaseline,
    Unusable,
    NotSupported,
    TargetChanged,
    RestoredButNotPersisted,
    RestoredButRemovalUncertain,
    PartlyRestored,
    OutcomeUnknown,
    Failed,
    Declined,
    VerificationFailed,
    AlreadyCurrent = AlreadyMatches,
    Unsupported = NotSupported,
    PartiallyRestored = PartlyRestored,
    BaselineDamaged = Unusable,
}
