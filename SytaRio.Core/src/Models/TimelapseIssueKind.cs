/*
 * Two kinds of time-lapse issue: a duplicate index or a size mismatch.
 */
namespace SytaRio.Core.Models;

public enum TimelapseIssueKind
{
    DuplicateIndex,
    SizeMismatch,
}
