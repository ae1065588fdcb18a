/*
 * Verification results; Inconsistent is zero, so an unset outcome reads as Inconsistent.
 */
namespace SytaRio.Core.Models;

public enum VerificationOutcome
{
    Inconsistent,
    Verified,
    Incomplete,
}
