/*
 * Holds the recovery state of one interrupted operation in a catalog folder: its recovery
 * proposal, whose Operation it passes through, and which of resume, roll back and accept current
 * state are possible. It also records why resume or rollback isn't available and carries flags for
 * manual review.
 */
namespace SytaRio.Core.Models;

public sealed record PendingOperationRecovery
{
    public required string CatalogFolderPath { get; init; }

    public required OperationRecoveryProposal Proposal { get; init; }

    public OperationRecord Operation => Proposal.Operation;

    public required bool CanResume { get; init; }

    public required bool CanRollBack { get; init; }

    public bool CanAcceptCurrentState { get; init; }

    public RecoveryActionUnavailableReason ResumeUnavailableReason { get; init; }

    public string? ResumeUnavailablePath { get; init; }

    public RecoveryActionUnavailableReason RollBackUnavailableReason { get; init; }

    public required bool NeedsManualReview { get; init; }

    public bool NeedsOnlyFinalising { get; init; }

    public bool IsInterruptedRollback { get; init; }
}
