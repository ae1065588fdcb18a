namespace SytaRio.Core.Models;

/// <summary>A short-lived browser-playback token resolved to a concrete file. On an archive entry
/// it also carries the container slice.</summary>
public sealed record ResolvedMediaFile(
    string PlaybackToken,
    string FilePath,
    string FileName,
    string Extension,
    string MimeType,
    DateTimeOffset RegisteredAtUtc,
    DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// Left null by the primary constructor and set through an initializer. When present, the media
    /// is the Offset/Length slice of the container rather than the whole file.
    /// </summary>
    public ArchiveVideoRange? ArchiveRange { get; init; }
}

/// <summary>Describes an archive entry's slice of its container file. `Offset`/`Length` are the
/// slice, `ArchiveLength` is the whole container length, and `ModifiedUtcTicks` is the container's
/// write time.</summary>
public sealed record ArchiveVideoRange(
    long Offset,
    long Length,
    long ArchiveLength,
    long ModifiedUtcTicks);
