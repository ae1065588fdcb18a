namespace SytaRio.Data;

/// <summary>The stored metadata of one catalogue file row, written as one update.</summary>
public sealed class CatalogFileMetadataWrite
{
    public required string RelativePath { get; init; }
    /// <summary>The file's last-write time, round-trip ("O") text.</summary>
    public required string ModifiedUtc { get; init; }
    public string? ExifJson { get; init; }
    public string? IptcJson { get; init; }
    public string? AppMetadataJson { get; init; }
    public string? MetadataHash { get; init; }
}
