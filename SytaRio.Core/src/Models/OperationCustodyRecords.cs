/*
 * Immutable, init-only records carry file-custody data for an operation: snapshots of source
 * files, grants of custody paths, operation leases, and recovery proposals that pair an operation
 * with per-item actions. Members marked required must be set when the record is created.
 */
namespace SytaRio.Core.Models;

public sealed record OperationFileSnapshotRecord
{
    public required Guid SnapshotId { get; init; }
    public required Guid OperationId { get; init; }
    public Guid? ItemId { get; init; }
    public required string SourcePath { get; init; }
    /// <summary>
    /// Required members like this one must appear in the object initializer, while the nullable
    /// ones may be left unset.
    /// </summary>
    public required FileVersionKind VersionKind { get; init; }
    public string? CustodyPath { get; init; }
    public long? OriginalSize { get; init; }
    public DateTime? OriginalModifiedAtUtc { get; init; }
    public string? ContentSha256 { get; init; }
    public string? PixelSha256 { get; init; }
    /// <summary>
    /// A plain bool that defaults to false, separate from the nullable published hash, size and
    /// time values.
    /// </summary>
    public bool PublishedAbsence { get; init; }
    public PublicationState? PublicationState { get; init; }
    public string? PublishedSha256 { get; init; }
    public long? PublishedSize { get; init; }
    public DateTime? PublishedModifiedAtUtc { get; init; }
    public string? PromotingToPath { get; init; }
    public required bool IsRetained { get; init; }
    public string? ReleaseReason { get; init; }
    public required DateTime CreatedAtUtc { get; init; }
}

/// <summary>
/// Unlike the snapshot's nullable CustodyPath, a grant always carries a path.
/// </summary>
public sealed record FileCustodyGrant
{
    public required Guid SnapshotId { get; init; }
    public required string CustodyPath { get; init; }
}

public sealed record OperationLeaseRecord
{
    public required Guid OperationId { get; init; }
    public required string CatalogFolderPath { get; init; }
    public required string JournalDatabasePath { get; init; }
    public required string Kind { get; init; }
    public required int ProcessId { get; init; }
    public required DateTime OpenedAtUtc { get; init; }
}

public sealed record OperationItemRecoveryProposal
{
    public required OperationItemRecord Item { get; init; }
    public required OperationItemRecoveryAction Action { get; init; }
    public required string Reason { get; init; }
    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    public bool HasRecordedCustody { get; init; }
    public string? ObservedSha256 { get; init; }
    public string? ObservedPath { get; init; }
}

public sealed record OperationRecoveryProposal
{
    public required OperationRecord Operation { get; init; }
    public required IReadOnlyList<OperationItemRecoveryProposal> Items { get; init; }
    /// <summary>
    /// Set independently of the items' own HasRecordedCustody values; nothing in this record
    /// derives one from the other.
    /// </summary>
    public bool HasRecordedCustody { get; init; }
}
