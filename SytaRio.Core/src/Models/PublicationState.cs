/*
 * Publication states; Refused and PublicationRefused alias NotStarted, RecoveryUnknown aliases
 * Unknown.
 */
namespace SytaRio.Core.Models;

public enum PublicationState
{
    Unknown,
    Published,
    NotStarted,
    PublicationRefused = NotStarted,
    RecoveryUnknown = Unknown,
    Refused = NotStarted,
}
