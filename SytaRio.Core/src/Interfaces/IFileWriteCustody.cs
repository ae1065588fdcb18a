using System.Threading;
using System.Threading.Tasks;
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Lends a newly written sibling candidate for the inspector to verify. Nothing
/// publishes or accepts; unknown or unsettled candidates own quarantine and
/// irreplaceable backup accounting. Lease state omits paths and bytes; no
/// library is opened.
/// </summary>
public interface IFileWriteCustody
{
    /// <summary>Returns a validated lease path, or the source path after cleanup.</summary>
    Task<string> RequestCustodyPathAsync(string sourcePath, CancellationToken ct = default);

    /// <summary>Reports inspection complete; repositories retain the decision.</summary>
    Task ConfirmCustodyAsync(string sourcePath, CancellationToken ct = default);

    /// <summary>
    /// Lends the active output and links durable debt to the publication
    /// receipt and witness baseline that break on a later backup, replacement,
    /// or parent restructure, independent of active lease heartbeat. Persists
    /// the lease record before linking it; a true return means quarantines were
    /// disclosed and the caller must inspect the returned lease path, never
    /// source, since intermediate bytes may be hidden or failed handoff
    /// preservation may preempt the backup.
    /// </summary>
    /// <param name="sourcePath">Current output; links its immutable Stage 11
    /// witness only without a new target hash.</param>
    /// <param name="composedAgainstSize">Old target size for new hash-only edits.</param>
    /// <param name="composedAgainstSha256">Old target bytes or null without a target.</param>
    Task<string> RequestGuardedCustodyPathAsync(string sourcePath, long composedAgainstSize, string? composedAgainstSha256, CancellationToken ct = default);

    /// <summary>
    /// Records completed inspection against the repository-created receipt only
    /// and closes same-final-path Stage 11/15 debt the service recorded before
    /// handoff, preserving active unrelated debt. Quarantine outranks the
    /// inspection-complete claim, which maps to lease settlement.
    /// </summary>
    /// <param name="sourcePath">Must be the exact path from guarded request; kept for callers. No-op after cleanup.</param>
    /// <param name="receipt">Returned by guarded request and recorded before UI.</param>
    /// <param name="custodySha256">Disk hash when bytes changed and custody owes a read; null skips rehash.</param>
    Task<CustodyOutcome> ConfirmCustodyAsync(string sourcePath, PublicationReceipt? receipt, string? custodySha256 = null, CancellationToken ct = default);

    /// <summary>
    /// Cleans the lease only for active lease-backed debt from the exact
    /// guarded handoff, with a non-empty reason and keepCopy. Never transfers a
    /// Create-time irreplaceable backup.
    /// </summary>
    Task RefusePublicationAsync(string sourcePath, string reason, bool keepCopy, CancellationToken ct = default);

    /// <summary>
    /// Records a write this process verifiably created, owning the sibling and
    /// its later backup immediately. Before any rollback deletion, set
    /// <see cref="RefuseCreatingSomethingApprovedAsExisting"/> when failed
    /// backup handoff is inspecting existing get-latest bytes; unknown removal
    /// leaves the same path protected.
    /// </summary>
    Task RecordCreatedAsync(string createdPath, PublicationReceipt receipt, CancellationToken ct = default);

    /// <summary>
    /// Keeps the create obligation but refuses to record the siblings as
    /// publications of existing files when <see cref="RecordCreatedAsync"/> runs.
    /// </summary>
    void RefuseCreatingSomethingApprovedAsExisting(string createdPath);
}
