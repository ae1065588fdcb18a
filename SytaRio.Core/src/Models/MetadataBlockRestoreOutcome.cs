/*
 * Block restore outcomes; Unchanged, Superseded, SomeStanding and Failure alias AlreadyCurrent,
 * Declined, PartiallyRestored and VerificationFailed.
 */
namespace SytaRio.Core.Models;

public enum MetadataBlockRestoreOutcome
{
    AlreadyCurrent,
    Declined,
    PartiallyRestored,
    VerificationFailed,
    Restored,
    Unchanged = AlreadyCurrent,
    Superseded = Declined,
    SomeStanding = PartiallyRestored,
    Failure = VerificationFailed,
}
