namespace SytaRio.Core.Models;

/// <summary>What the archive version sweep released, or why it declined.</summary>
public sealed record ArchiveVersionSweepResult
{
    /// <summary>Folder whose catalog was swept.</summary>
    public required string CatalogFolderPath { get; init; }

    /// <summary>Orphaned non-current version rows whose content refs were dropped.</summary>
    public required int OrphanedVersionsReleased { get; init; }

    /// <summary>Stray blobs removed from the store.</summary>
    public required int StrayBlobsRemoved { get; init; }

    /// <summary>Bytes the store shrank by.</summary>
    public required long BytesReclaimed { get; init; }

    /// <summary>True when the sweep declined to run.</summary>
    public bool Skipped { get; init; }

    /// <summary>Why the sweep was skipped, when it was.</summary>
    public string SkipReason { get; init; }
}
