namespace SytaRio.Core.Models;

public enum MetadataBlockRestoreOutcome
{
    AlreadyCurrent,
    Declined,
    PartiallyRestored,
    VerificationFailed,
    Unchanged,
    Superseded,
    Failure,
    Restored,
    SomeStanding,
}
