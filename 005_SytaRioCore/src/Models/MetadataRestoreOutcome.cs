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
    Unsupported,
    BaselineDamaged,
    Failed,
    PartiallyRestored,
    AlreadyCurrent,
    Declined,
    VerificationFailed,
}
