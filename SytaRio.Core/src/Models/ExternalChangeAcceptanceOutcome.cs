/*
 * Outcomes of accepting an external change; FileMissing aliases Missing, Accepted is default.
 */
namespace SytaRio.Core.Models;

public enum ExternalChangeAcceptanceOutcome
{
    Accepted,
    Missing,
    Unreadable,
    NoCatalogReference,
    Failed,
    FileMissing = Missing,
}
