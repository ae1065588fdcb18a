using System;

namespace SytaRio.Core.Models;

/// <summary>One retained pre-edit snapshot, stored outside metadata.db.</summary>
public sealed record FileVersionRecord
{
    public required Guid VersionId { get; init; }
    public required string RelativePath { get; init; }
    public required FileVersionContent Content { get; init; }
    public required FileVersionCaptureReason CaptureReason { get; init; }

    /// <summary>
    /// BlobPath, InlineContent and BlobSize are all optional, and nothing in this record forces
    /// exactly one storage form to be set.
    /// </summary>
    public string? BlobPath { get; init; }
    public byte[]? InlineContent { get; init; }
    public long? BlobSize { get; init; }
    public string? ContentSha256 { get; init; }

    public long? OriginalSize { get; init; }
    public DateTime? OriginalModifiedAtUtc { get; init; }

    public required DateTime CapturedAtUtc { get; init; }
    public required bool IsRetained { get; init; }
    public string? ReleaseReason { get; init; }
}

/// <summary>
/// A request to retain the current on-disk state of <see cref="SourceFilePath"/> before one whole change.
/// Pass <see cref="Payload"/> only when the catalog already has those bytes in memory. Leaving it null makes capture
/// read the file from disk instead.
/// </summary>
public sealed record FileVersionCaptureRequest
{
    public required string SourceFilePath { get; init; }
    public required FileVersionContent Content { get; init; }
    public required FileVersionCaptureReason CaptureReason { get; init; }
    /// <summary>
    /// The nullable wrapper keeps null apart from an empty non-null payload, and only null is
    /// documented to trigger the disk read.
    /// </summary>
    public ReadOnlyMemory<byte>? Payload { get; init; }

    /// <summary>Retain a snapshot even when the previous retained snapshot has the same identity.</summary>
    public bool ForceRecapture { get; init; }
}

/// <summary>Derived disk usage shown by self-managed preference budgets.</summary>
public sealed record FileVersionStoreUsage
{
    public int TotalVersions { get; init; }
    public int RetainedVersions { get; init; }
    /// <summary>
    /// A long, because summed sizes can pass int.MaxValue: three 1 GiB snapshots make 3,221,225,472
    /// bytes.
    /// </summary>
    public long RetainedBytes { get; init; }
    public int CoveredFiles { get; init; }
}
