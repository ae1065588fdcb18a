namespace SytaRio.Core.Models;

/// <summary>
/// Canonical record of a single file operation: what was planned, where, by whom, and how it ended.
/// </summary>
public sealed record OperationRecord
{
    /// <summary>
    /// Members are init-only, so any change, such as a new status, needs a copy made with `with`;
    /// record equality compares every property, timestamps included.
    /// </summary>
    public required Guid OperationId { get; init; }

    public required string Kind { get; init; }

    public required OperationStatus Status { get; init; }

    public string? ScopeRoot { get; init; }

    public required int ItemCount { get; init; }

    public required int AppliedCount { get; init; }

    public required int FailedCount { get; init; }

    public required OperationOrigin Origin { get; init; }

    public string? AppEdition { get; init; }

    public string? MachineName { get; init; }

    public int? ProcessId { get; init; }

    public required bool IsUndoable { get; init; }

    public Guid? UndoOfOperationId { get; init; }

    public string? ErrorMessage { get; init; }

    public string? VerificationNote { get; init; }

    /// <summary>
    /// Not required, so it is false whenever an initializer leaves it out.
    /// </summary>
    public bool VerifyContentHashes { get; init; }

    public required DateTime PlannedAtUtc { get; init; }

    public DateTime? StartedAtUtc { get; init; }

    public DateTime? CompletedAtUtc { get; init; }

    public DateTime? RelationsObservedAtUtc { get; init; }

    /// <summary>Pinned protocol version.</summary>
    public int? CanonVersion { get; init; }

    /// <summary>SHA-256 of the planned entries.</summary>
    public string? PlanSha256 { get; init; }
}
