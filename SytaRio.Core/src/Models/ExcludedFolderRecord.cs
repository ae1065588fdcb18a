/*
 * Holds an excluded folder path with its creation time, and an impact record telling whether a
 * path is already excluded or is an indexed catalog.
 */
namespace SytaRio.Core.Models;

public sealed class ExcludedFolderRecord
{
    public required string Path { get; init; }
    public DateTime CreatedUtc { get; init; }
}

public sealed class ExcludedFolderImpact
{
    public required string Path { get; init; }
    public bool IsAlreadyExcluded { get; init; }
    public bool IsIndexedCatalog { get; init; }
    public Guid? CatalogId { get; init; }
    public string? CatalogDatabasePath { get; init; }
}
