/*
 * Immutable thumbnail outcome: identifier, path, hash and UTC modification time must be set at
 * construction, while fingerprint and preview bytes may stay null.
 */
namespace SytaRio.Core.Models;

public sealed class ThumbnailGenerationResult
{
    public required string ThumbnailGuid { get; init; }

    public required string ThumbnailPath { get; init; }

    public required string ThumbnailHash { get; init; }

    public string? SourceFingerprint { get; init; }

    public required DateTime ThumbnailModifiedUtc { get; init; }

    public byte[]? PreviewBytes { get; init; }
}
