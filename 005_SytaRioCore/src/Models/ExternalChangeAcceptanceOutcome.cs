namespace SytaRio.Core.Models;

public enum ExternalChangeAcceptanceOutcome
{
    Accepted,
    Missing,
    Unreadable,
    FileMissing,
    NoCatalogReference,
    Failed,
}
