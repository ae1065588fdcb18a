using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Opt-in native metadata-file coverage: explicit baseline captures, digest-
/// safe restore, and local external-change capture for files the user never
/// worked. Captures at most one untrimmed sidecar — no global, folder, or geo
/// context and no search corpus.
/// </summary>
public interface IMetadataBaselineService
{
    /// <summary>
    /// Captures the file's sidecar bytes as a baseline when versioning is
    /// enabled, the content differs from every retained baseline/acceptance of
    /// this file, and it matches the file's latest ledgered accepted state
    /// when one exists — otherwise the digest is recorded as an external
    /// change for review rather than baselined. Returns true only when a
    /// baseline version row was added.
    /// </summary>
    Task<bool> CaptureBaselineAsync(string filePath, FileVersionCaptureReason reason = FileVersionCaptureReason.BaselineOnEnable, CancellationToken ct = default);

    /// <summary>
    /// Baselines a bounded number of active files that have no retained
    /// baseline, skipping any file whose latest accepted state exists but
    /// whose bytes no longer match it (recorded as an external change
    /// instead). Never floods the review lane: at most
    /// <see cref="MetadataVersionLimits.MAX_EXTERNAL_CHANGE_SCAN_DEFERRALS_PER_BATCH"/>
    /// such deferrals are recorded per call, with the remainder reported as
    /// a count. Continuation is an explicit caller decision.
    /// </summary>
    /// <param name="catalogFolderPath">
    /// Any indexed library root. Native metadata-file version coverage is
    /// global(not folder- or library-scoped), so every opted-in root's active
    /// files remain eligible regardless of which opened root called this.
    /// </param>
    /// <param name="batchSize">Maximum baselines to capture; clamped to at least one.</param>
    Task<MetadataBaselineBatchResult> RunBaselineBatchAsync(string catalogFolderPath, int batchSize, CancellationToken ct = default);

    /// <summary>
    /// Restores a retained baseline. When the file changed since the
    /// baseline, the current sidecar is captured first and an
    /// <see cref="MetadataRestoreResult.UnsavedChangesCaptured"/> outcome needs
    /// a later explicit approval. A missing sidecar is created only when its
    /// required parent path type and owner can be checked; absent, other-type,
    /// non-directory, resource-busy, or unsupported owner shapes fail closed.
    /// Fully clean foreground users may activate the same staged bytes; the
    /// final executable follows one immutable limited identity across PID
    /// descendants. A 64-bit native Job assignment failure is a
    /// system-conservative fail-closed exception, and once it is accepted the
    /// clean supervisor has no downstream break or failure release.
    /// Inherited income leases from eligible violations settle under the
    /// root's execution-admission lock. Safe Writes receipts settle before
    /// invocation; sequencing must not rely on companion settlement deferral.
    /// Multiple half-open weakly-executable sibling isolation names pass PATHEXT/identity resolution, Pathsearch-unknown is
    /// higher fail, Unknown raw identity is a proven supervised non-clean-success equivalence, and a Safe Writes dependency
    /// refuses success/settlement. System-start PATHEXT, Pathsearch-unknown, and context-dependent canonical/`./` companion
    /// rejection are discarded while ordinary executable spelling is preserved; unused raw extensions are not rejected.
    /// Well-formed SSA is not proof. Raw pressure rejects before provenance; excessive canonical names and written
    /// arguments fail at the supervised child process boundary instead of CreateProcess rejection or command truncation.
    /// CreateProcess metadata-rollback writes stay a documented non-clean failure.
    /// Cancellation before these durable actions discards activation handles
    /// while preserving preflight errors. A native marker failure also verifies
    /// Host deletion and tunnel process absence by observation, not admission,
    /// and retries host-loss settlement when the child was already absent.
    /// Retention decisions run only after a successful native restore. Host
    /// sharing releases native ownership without verified mirror flush or
    /// crash durability, and ineffective locked foreground-client reverse
    /// sentinels can leave observed mirrors baseline-eligible. Cancellation
    /// shortens owned process waits and never claims terminal failure.
    /// </summary>
    Task<MetadataRestoreResult> RestoreBaselineAsync(string filePath, MetadataRestoreApproval? approval = null, CancellationToken ct = default);

    /// <summary>
    /// Explicitly records the file's current external bytes as an accepted
    /// state after a metadata block the shell already wrote, so the next flush
    /// or batch baseline sees a current file rather than a phantom external
    /// change. A generic native rewrite applies only when no metadata-block
    /// traces remain; complete recorded metadata blocks join the read stream,
    /// carrying their bounded recorded owner/EA/security/attribute evidence when
    /// still present. Missing metadata context rebaselines without approved
    /// closure. Both flows use the sparse file-content
    /// bounds, inherit the MPF writer lease, re-establish original open
    /// dispositions/desired-delete responsibility before release, and append a
    /// durable Safe Writes record linked to that baseline. Native operation may
    /// omit media attributes/timestamps; equal file identity alone, unrecorded
    /// reuse, supplied-metadata absent evidence, or completion without
    /// publication proof may not prove covered absence.
    /// </summary>
    Task<ExternalChangeAcceptance?> AcceptExternalChangeAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Batch review approval: accepts each path independently with one durable
    /// versioned decision, a resumable conservative-baseline boundary, bounded
    /// terminal failure evidence, and a cooperative progress callback.
    /// </summary>
    Task<ExternalChangeAcceptanceSummary> AcceptExternalChangesAsync(IReadOnlyList<string> filePaths, IProgress<ExternalChangeAcceptanceProgress>? progress = null, CancellationToken ct = default);
}
