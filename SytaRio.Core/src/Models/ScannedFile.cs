/*
 * Carries one scanned file's metadata as init-only properties: callers must set path, size and
 * modification time when creating it, while the fingerprint, thumbnail, metadata JSON and index
 * fields may stay null.
 */
namespace SytaRio.Core.Models;

/// <summary>Immutable metadata about a source image or RAW file returned by the scanner.</summary>
public sealed class ScannedFile
{
    public required string RelativePath { get; init; }
    public required long Size { get; init; }
    public required DateTime Modified { get; init; }
    public string? SourceFingerprint { get; init; }
    public string? ThumbnailGuid { get; init; }
    public string? ThumbnailHash { get; init; }
    /// <summary>
    /// Being nullable, this can record that no thumbnail time is set, which a plain DateTime could
    /// only mimic with a default value.
    /// </summary>
    public DateTime? ThumbnailModified { get; init; }
    public string? ExifJson { get; init; }
    public string? IptcJson { get; init; }
    public string? AppMetadataJson { get; init; }
    public string? MetadataHash { get; init; }
    public DateTime? IndexedAt { get; init; }
}
