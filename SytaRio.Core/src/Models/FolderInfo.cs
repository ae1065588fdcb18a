namespace SytaRio.Core.Models;

/// <summary>
/// Information about a folder (imagery location) stored in the alias catalog.
/// </summary>
public sealed class FolderInfo
{
    public required Guid Id { get; init; }
    public required Guid CatalogId { get; init; }
    /// <summary>
    /// Id, CatalogId, RelativePath and Name are fixed once the object is built; the counts below
    /// are settable so they can be refreshed without rebuilding the record.
    /// </summary>
    public required string RelativePath { get; init; }
    public required string Name { get; init; }

    /// <summary>
    /// Number of files directly in this folder (not recursive).
    /// </summary>
    public int FileCount { get; set; }

    /// <summary>
    /// Total size of all files directly in this folder, in bytes.
    /// </summary>
    public long TotalSizeBytes { get; set; }

    /// <summary>
    /// Number of direct subfolders.
    /// </summary>
    public int SubfolderCount { get; set; }

    /// <summary>
    /// Extended properties stored as key-value pairs.
    /// </summary>
    public Dictionary<string, string> ExtendedProperties { get; init; } = new();
}
