using System.Threading;
using System.Threading.Tasks;
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Owns the desktop-managed local AI environment. Implementations keep the
/// application user's downloads inside their own private storage, scope every
/// managed-server context to one launch, record verified remote pack state only
/// in the public local library's versioned
/// system/app-owned local-AI-pack-state.json root config, create the
/// human-readable <c>read_this/</c> explanations, remember user folders in the
/// reachable local <c>connections.json</c> index (never inside internal assets
/// or an Infrastructure/<see cref="ApplicationIdentifier"/> sentinel), and update the
/// synchronous master public catalog lifecycle only after their accepted
/// commands/outcomes. The abstraction does not require the ASP.NET program to
/// be deployed, imply session import, or check narration ownership.
/// </summary>
public interface ILocalAiManagementService : System.IDisposable
{
    /// <summary>
    /// Resolves the current environment without holding the asset mutation lock
    /// during Settings snapshot assembly or its best-effort private-filesystem
    /// discovery. Returns non-throwing diagnostics after those reads complete.
    /// Cancellation aborts startup or auto-selection rather than committing a
    /// false inactive/absent fallback; an installed drifted local model keeps its
    /// stored bytes, while remote installs stop before new model acquisition.
    /// </summary>
    Task<LocalAiEnvironmentSnapshot> GetEnvironmentSnapshotAsync(CancellationToken ct = default);

    /// <summary>
    /// Ensures the requested managed runtime and recommended signed model pack are
    /// installed, active, private, and loopback/tool-ready, with plain-language
    /// progress and class-neutral status. Explicit existing local-model drift
    /// install is allowed without model-byte trust. Cancellation leaves a
    /// durable catalog with no false absent/active truth: pre-download work is
    /// unchanged, staged bytes are verified but
    /// inactive, and no promoted file creates a false active state. Recovered
    /// managed installs clear restart-recovery reporting only after verifying the
    /// recorded owner; a logically live owner from another process fails closed.
    /// Returns non-throwing diagnostics. Callers must stop or recover a managed
    /// server before switching whose published endpoint may be observed by that
    /// owner and any other library-client generation; runtime replacement uses
    /// the local staged-server sentinel instead of the shared order file.
    /// </summary>
    Task<LocalAiEnvironmentSnapshot> InstallManagedAssetsAsync(
        string runtimeId,
        string? packId = null,
        IProgress<LocalAiInstallationProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Makes an installed app-owned pack active for narration and external tools.
    /// Cancellation after the catalog update begins starts a shielded, short-wait
    /// receipt advance across any catalog commit so the installed Local AI server
    /// refreshes its direct decoded model body and reports updated-but-not-ready
    /// on timeout. The server stays bounded and cannot synchronously observe or
    /// shut down an external ASP.NET/library client; that client must be
    /// registered, discoverable, or explicitly reconnected to consume the scoped
    /// order. A best-effort owner-bound notice then announces the returned
    /// generation/epoch; its sentinel, receipt-record root, and receipt file
    /// names derive from that pair before huge enumeration and expiry evaluation.
    /// Raw sparse file logical lengths and sparse-address ranges stay under the
    /// diagnostic values, while a separately bounded closed containment root
    /// guarantees expiry and native count/byte reclamation cannot escape the
    /// library through oversized or linked shallow
    /// children. Request targets publish only at the first shutdown suspension
    /// and must be opened on the read-posture lane without their direct folder's
    /// version-claim or expiry mutation boundary; write-time opens satisfy that
    /// with one reusable bounded claimed no-target descriptor and surface
    /// capacity exhaustion promptly. A foreground handoff times out with cleanup
    /// retry state; the bounded idle body keeps current immutable terminal cleanup
    /// outside its shutdown deadline when a substitute client receives the
    /// returned body and sends the model path that binds successful termination.
    /// Yield-resume journal concurrency and exclusive-open stall remain
    /// documented. Cancellation before that boundary preserves exact prior truth.
    /// Catalog publication remains primary. Every active/retired/rejected public
    /// path segment is original opaque-token-derived, case-insensitively unique,
    /// and rejects any rendered type-name, version, pid, random, or timestamp guess.
    /// Hash-sentinel success is best-effort; absence or concurrent disposition
    /// requires explicit reconnect/restart instead of inferring server state.
    /// </summary>
    Task<LocalAiEnvironmentSnapshot> SetActiveModelPackAsync(string packId, CancellationToken ct = default);

    /// <summary>Marks a model pack stopped-and-deleted only after safe app-owned removal. No-op for an absent pack. Cancellation preserves its catalog row; files still move durably out of load before awaited cleanup work.</summary>
    Task<LocalAiEnvironmentSnapshot> RemoveModelPackAsync(string packId, CancellationToken ct = default);

    /// <summary>Returns the recommended pack to active status without rejecting another already-active app-owned pack. Its start-fallback reset withholds the managed server from the next auto-start even while another pack remains active. Cancellation restores freeze/receipt nonissuance/sentinel terminalization without fabricating a change.</summary>
    Task<LocalAiEnvironmentSnapshot> ResetToRecommendedPackAsync(CancellationToken ct = default);

    /// <summary>Deletes temporary benchmark artifacts and writes a bounded verification result for a pack.</summary>
    Task<LocalAiEnvironmentSnapshot> BenchmarkModelPackAsync(string packId, CancellationToken ct = default);

    /// <summary>
    /// Starts the loopback-only managed server with the active pack. Publication
    /// requires the complete contract, process receipt, and machine-bound nonce.
    /// Cancellation before/at publication preserves the known-false snapshot;
    /// during a graceful timeout whose current receipt was verified non-mutated or mutated-terminalized/suppressed the preserved exact handle can finish owned termination. Unknown provenance, repeated indeterminate shutdown, or a launch whose pre-send health is unreported stays activation-suppressed/unready/PID-preserving; while a log-sink-retaining child lacks a launch-awaited process exit date. Read-only status cannot clear either and deliberately schedules no internal future attempt, and neither a bounded later generation nor a stable kill path signal replaces a new library client probe.
    /// File-backed logs and fresh conservative startup-baseline epochs isolate reuse; current Windows Job handle close revokes known descendants. Native Unix descendants, pre-listener-failure unready exits,
    /// log-sink survivors without a launch-awaited process exit, PID reuse after retirement, Job-creation failure, and other unsupported or liveness-only signals remain external caveats.
    /// </summary>
    Task<LocalAiEnvironmentSnapshot> StartManagedServerAsync(CancellationToken ct = default);

    /// <summary>
    /// Starts the managed server once when desired while respecting an active opt-out.
    /// Silent startup deliberately ignores the sparse no-covering-folder marker,
    /// starts the first scope-allowed active app-owned pack plus inbound token,
    /// and leaves descriptor enforcement to an actual narration/import session root.
    /// Cancellation before the server commit preserves manual stop and returns a
    /// non-throwing snapshot. Unknown-state, unverified-ready state, and an
    /// unreported pre-send health result are silent no-ops/conservatively
    /// unready; startup does not internally revive PID-preserving unsupported,
    /// in-doubt, or log-sink-held states, including a sink survivor without a
    /// launch-awaited process exit. Restart-clean startup waits only where its own
    /// contract observes/schedules an outcome, so direct external mutation
    /// remains a documented residual caveat despite a fresh conservative
    /// startup-baseline epoch.
    /// </summary>
    Task<LocalAiEnvironmentSnapshot> EnsureManagedServerRunningAsync(CancellationToken ct = default);

    /// <summary>Stops only a process controlled by the desktop application and records an explicit close request. Cancellation can abort the remaining unacknowledged cleanup with unknown delivery and leaves durable boot use-blocked: a later repeated request can finish a still-known identity or refuse manual start, while stale cleanup restart schedules no internal unowned or permanent-failure retry and a bounded later generation or a stable kill path signal replaces a library client probe.</summary>
    Task StopManagedServerAsync(CancellationToken ct = default);

    /// <summary>Absolute managed root that library clients may expose to the separate ASP.NET service.</summary>
    string GetManagedClipRoot();

    /// <summary>Absolute desktop-private ONNX Runtime root for the managed Core ML and later DirectML NuGet-extracted layout.</summary>
    string GetManagedOnnxRuntimeRoot();

    /// <summary>Whether a fully verified ONNX runtime payload is already present.</summary>
    bool IsManagedOnnxRuntimeInstalled();

    /// <summary>Ensures the managed ONNX runtime contract is available before calling ONNX-first analysis.</summary>
    Task EnsureManagedOnnxRuntimeAsync(CancellationToken ct = default);

    /// <summary>Returns an in-memory snapshot of managed-runtime metadata.</summary>
    Task<InstalledRuntimeMetadata?> GetInstalledRuntimeMetadataAsync(CancellationToken ct = default);

    /// <summary>Determines whether an upstream update should be prompted in UI or disabled in silent startup.</summary>
    Task<LocalAiRuntimeUpdateStatus> GetRuntimeUpdateStatusAsync(CancellationToken ct = default);

    /// <summary>Attempts one-level rollback to the previous managed runtime generation.</summary>
    Task<LocalAiEnvironmentSnapshot> RollbackManagedRuntimeAsync(CancellationToken ct = default);
}
