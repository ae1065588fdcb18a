namespace SytaRio.Core.Models;

public enum PublicationState
{
    Unknown,
    PublicationRefused,
    Published,
    RecoveryUnknown,
    NotStarted,
    Refused,
}
