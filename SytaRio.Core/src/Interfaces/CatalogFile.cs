/*
 * Immutable catalog record for one file: identity, path, size and timestamp are required, while
 * thumbnail, metadata JSON and ordering fields are optional and default to null or false.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public sealed class CatalogFile
{
    /// <summary>
    /// The required modifier makes the compiler reject any initializer that omits FileId,
    /// RelativePath, Size or Modified.
    /// </summary>
    public required Guid FileId { get; init; }
    public required string RelativePath { get; init; }
    public required long Size { get; init; }
    public required DateTime Modified { get; init; }
    public string? ThumbnailGuid { get; init; }
    public string? ThumbnailHash { get; init; }
    public DateTime? ThumbnailModified { get; init; }
    public string? ExifJson { get; init; }
    public string? IptcJson { get; init; }
    public string? AppMetadataJson { get; init; }
    public string? AiMetadataJson { get; init; }
    public bool MetadataDraft { get; init; }
    public string? MetadataHash { get; init; }
    public string? CustomOrder { get; init; }
}
