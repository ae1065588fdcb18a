/*
 * Reports whether opening a catalog view was granted, plus optional lease, owner process and busy
 * details, and the canonical folder path.
 */
namespace SytaRio.Core.Models;

public sealed record CatalogViewOpenResult
{
    public required bool Granted { get; init; }

    public Guid? LeaseId { get; init; }

    public int? OwnerProcessId { get; init; }

    public bool IsOperationBusy { get; init; }

    public required string CanonicalFolderPath { get; init; }
}
