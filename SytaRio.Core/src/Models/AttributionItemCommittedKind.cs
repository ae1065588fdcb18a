/*
 * How an attribution item was committed; all six names are distinct values.
 */
namespace SytaRio.Core.Models;

public enum AttributionItemCommittedKind
{
    RatingApplied,
    DraftStored,
    FailureRecorded,
    File,
    Draft,
    Failure,
}
