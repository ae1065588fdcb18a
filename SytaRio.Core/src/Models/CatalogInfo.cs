/*
 * Holds one catalog's identity and bookkeeping: the identifier and creation time are fixed once
 * set, while the name, root, indexing figures, state and database path may be updated in place.
 */
namespace SytaRio.Core.Models;

public sealed class CatalogInfo
{
    public required Guid Id { get; init; }

    public required string Name { get; set; }

    public required string RootPath { get; set; }

    public required DateTime CreatedAt { get; init; }

    public DateTime LastAccessedAt { get; set; }

    public DateTime? LastIndexedAt { get; set; }

    public int TotalFiles { get; set; }

    public long TotalSizeBytes { get; set; }

    public bool IsIndexing { get; set; }

    public string? DatabasePath { get; set; }

    public Dictionary<string, string> Metadata { get; init; } = new();
}
