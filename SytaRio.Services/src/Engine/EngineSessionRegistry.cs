/*
 * Keeps a registry of client sessions, each bound to one process identity, along with the folder
 * leases they hold, the desktop UI windows they register and drag-transfer permissions passed
 * between windows. A single async gate serializes all state changes. Leases are saved through the
 * lease store, and window registrations through the window store, before the in-memory list is
 * replaced, so a failed save leaves memory as it was. InitializeAsync rebuilds sessions from both
 * stores, and many operations first reap sessions whose processes are dead. Attaching or acquiring
 * increments an activity generation, which lets idle shutdown detect any activity that happened
 * since it last looked. Transfers run create, claim, then complete or abandon; the steps that
 * touch the filesystem run outside the gate, and the grant is checked again once the gate is
 * reacquired.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using SytaRio.Core.Engine;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;

namespace SytaRio.Services.Engine;

/// <summary>
/// onSessionExpired is called at most once per dead session, and any exception it throws is logged
/// rather than rethrown. windowClock, when given, drives both transfer deadlines and window-launch
/// expiry. transferCharacterBudget caps the total path characters held by transfer grants; it
/// defaults to 4 * 1024 * 1024 and must be positive.
/// </summary>
internal sealed class EngineSessionRegistry(
    EngineLeaseStore store,
    IEngineProcessProbe processes,
    Action<Guid>? onSessionExpired = null,
    TimeProvider? windowClock = null,
    int transferCharacterBudget = 4 * 1024 * 1024)
{
    /// <summary>
    /// Path comparisons ignore case on Windows and are exact elsewhere, and every path dictionary
    /// and set in this class uses this comparer.
    /// </summary>
    private static readonly StringComparer Paths = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;
    /// <summary>
    /// A transfer grant still pending after this long is expired by PruneTransfersCoreAsync.
    /// </summary>
    private static readonly TimeSpan TransferGrantLifetime = TimeSpan.FromMinutes(2);
    /// <summary>
    /// A finished grant stays queryable through transfer/status for this long after FinishedAtUtc,
    /// then it is removed.
    /// </summary>
    private static readonly TimeSpan TransferResultLifetime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A window-launch reservation is dropped if no window registers with it within this time.
    /// </summary>
    private static readonly TimeSpan WindowLaunchLifetime = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Only one caller holds the gate at a time. Methods ending in Core assume the caller already
    /// holds it, and must never call a gated method, because SemaphoreSlim is not reentrant and
    /// that call would deadlock.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<Guid, Session> _sessions = [];
    /// <summary>
    /// This is an immutable snapshot that is only ever replaced, never changed in place. It holds
    /// both view leases and work leases. A work token may own several rows, one per folder, all
    /// sharing the same LeaseId.
    /// </summary>
    private IReadOnlyList<EngineCatalogLease> _leases = [];
    /// <summary>
    /// Sessions owned by this engine process are left out of idle checks and of the "other windows"
    /// checks, and they can never become UI windows.
    /// </summary>
    private readonly EngineProcessIdentity _engine = EngineProcessProbe.Current();
    /// <summary>
    /// _hadDesktopWindow becomes true once any window is restored or registered. _stopping is set
    /// only when a shutdown is granted, and from then on RequireSession rejects every session.
    /// </summary>
    private bool _hadDesktopWindow, _stopping;
    /// <summary>
    /// Incremented by attaches and by new leases; TryBeginIdleShutdownAsync refuses if this has
    /// changed since GetIdleStateAsync was observed.
    /// </summary>
    private long _activityGeneration;
    /// <summary>
    /// Set when the last desktop window exits. While it is set, AttachAsync rejects processes that
    /// have no existing session, except the engine itself.
    /// </summary>
    private bool _drainingForDesktopExit;
    /// <summary>
    /// Grants remain here after they finish so their status can still be read, until
    /// PruneTransfersCoreAsync or TrimTransferPayloadsCore removes them.
    /// </summary>
    private readonly Dictionary<Guid, TransferGrant> _transferGrants = [];
    private readonly TimeProvider _transferClock = windowClock ?? TimeProvider.System;
    /// <summary>
    /// A budget of zero or less throws when the object is constructed.
    /// </summary>
    private readonly int _transferCharacterBudget = transferCharacterBudget is > 0
        ? transferCharacterBudget
        : throw new ArgumentOutOfRangeException(nameof(transferCharacterBudget));
    private readonly EngineWindowStore _windowStore = new(store.WindowStatePath);
    private readonly TimeProvider _windowClock = windowClock ?? TimeProvider.System;
    /// <summary>
    /// This holds at most two windows, a limit enforced in RegisterUiAsync.
    /// </summary>
    private IReadOnlyList<EngineUiWindow> _uiWindows = [];
    /// <summary>
    /// Maps each launch token to the session that issued it; these reservations count against the
    /// two-window limit.
    /// </summary>
    private readonly Dictionary<Guid, PendingWindowLaunch> _windowLaunches = [];
    internal EngineProcessIdentity EngineProcess => _engine;

    /// <summary>
    /// This must complete before any other call. It sets up the sessions, leases and windows that
    /// every other method relies on, and it throws InvalidDataException when the saved data
    /// contradicts itself.
    /// </summary>
    internal async Task InitializeAsync(CancellationToken ct)
    {
        var restored = await store.LoadAsync(ct).ConfigureAwait(false);
        var restoredByLease = new Dictionary<Guid, EngineCatalogLease>();
        foreach (var lease in restored)
        {
            // A worker process or BlocksViews is valid only on a work lease. A repeated LeaseId is
            // accepted only when both rows are work rows of one token and agree on session,
            // processes and flags, because AcquireWorkAsync writes one row per folder under one
            // token.
            if (lease is null
                || lease.LeaseId == Guid.Empty
                || lease.SessionId == Guid.Empty
                || lease.Process is null
                || lease.Process.ProcessId <= 0
                || lease.Process.StartedAtUtcTicks <= 0
                || lease.WorkProcess is { } restoredProcess
                    && (restoredProcess.ProcessId <= 0
                        || restoredProcess.StartedAtUtcTicks <= 0
                        || !lease.IsWork)
                || lease.BlocksViews && !lease.IsWork
                || string.IsNullOrWhiteSpace(lease.CatalogKey)
                || !Path.IsPathFullyQualified(lease.CanonicalFolderPath)
                || restoredByLease.TryGetValue(lease.LeaseId, out var existingLease)
                    && (!lease.IsWork || !existingLease.IsWork
                        || existingLease.SessionId != lease.SessionId
                        || existingLease.Process != lease.Process
                        || existingLease.WorkProcess != lease.WorkProcess
                        || existingLease.BlocksViews != lease.BlocksViews
                        || existingLease.IncludesDescendants != lease.IncludesDescendants))
                throw new InvalidDataException("The saved engine leases are inconsistent.");

            // For a repeated token the first row is kept; it has already been checked to match the
            // later rows.
            restoredByLease.TryAdd(lease.LeaseId, lease);
            // Each session id must map to exactly one process, and each process to exactly one
            // session; AttachAsync relies on this when it looks sessions up by process.
            if (_sessions.TryGetValue(lease.SessionId, out var existing) && existing.Process != lease.Process
                || _sessions.Values.Any(item => item.Process == lease.Process && item.Id != lease.SessionId))
            {
                throw new InvalidDataException("The saved engine sessions are inconsistent.");
            }

            _sessions.TryAdd(lease.SessionId, new Session(lease.SessionId, lease.Process));
        }
        // The full list is kept, including the repeated token rows, exactly as it was loaded.
        _leases = restored;
        // Windows are restored after _leases is set, because a missing window file is rebuilt from
        // these leases.
        await InitializeWindowsAsync(ct).ConfigureAwait(false);
        // Reaping takes the gate itself, so dead processes left over from before a restart lose
        // their view leases and sessions here.
        await ReapDeadSessionsAsync(ct).ConfigureAwait(false);
        _hadDesktopWindow = _uiWindows.Count > 0;
    }

    /// <summary>
    /// The same process always gets the same session id back, and each attach increments
    /// Connections. For example, a process attaching twice receives one id, and that session's
    /// Connections becomes 2.
    /// </summary>
    internal async Task<Guid> AttachAsync(EngineProcessIdentity process, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_stopping) throw new IOException("The engine is stopping.");
            // Only a process currently reported as Alive can attach; an unknown status is rejected
            // as well.
            if (processes.GetStatus(process) != EngineProcessStatus.Alive)
                throw new InvalidOperationException("The client process identity cannot be verified.");

            var existing = _sessions.Values.FirstOrDefault(item => item.Process == process);
            // During a desktop-exit drain, processes that already have a session may still
            // reconnect, but new client processes are refused.
            if (_drainingForDesktopExit && process != _engine && existing is null)
                throw new EngineDrainingException(_engine);
            if (existing is null)
            {
                // The count includes sessions kept for exited desktops and sessions whose leases
                // outlive them.
                if (_sessions.Count >= 512) throw new InvalidOperationException("The engine session limit has been reached.");
                existing = new Session(Guid.NewGuid(), process);
                _sessions.Add(existing.Id, existing);
            }

            existing.Connections++;
            _activityGeneration++;
            return existing.Id;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// This takes no cancellation token, so a detach always runs to completion. The count never
    /// drops below zero, and the session itself is never removed here.
    /// </summary>
    internal async Task DetachAsync(Guid sessionId)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_sessions.TryGetValue(sessionId, out var session) && session.Connections > 0) session.Connections--;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Opens a view lease on one folder. Acquired is true only when a new lease row was saved.
    /// Granted reports whether the caller now owns the view.
    /// </summary>
    internal async Task<(CatalogViewOpenResult Result, bool Acquired)> AcquireAsync(
        Guid sessionId,
        string folderPath,
        CancellationToken ct)
    {
        // The folder identity is resolved before taking the gate, so this filesystem work does not
        // hold up other callers.
        var identity = EngineCatalogIdentity.Resolve(folderPath);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var session = RequireSession(sessionId);
            // Once a session has released its views for exit, or has begun exiting, it cannot open
            // new views.
            if (session.ViewsReleasedForExit || session.DesktopExit is not null)
                throw new InvalidOperationException("The desktop has finished browsing.");
            if (processes.GetStatus(session.Process) != EngineProcessStatus.Alive)
                throw new InvalidOperationException("The client process identity cannot be verified.");
            // Reaping first lets leases of dead processes stop blocking this request.
            await ReapDeadSessionsCoreAsync(ct).ConfigureAwait(false);

            // Any existing view lease on the same catalog counts, whether it belongs to this
            // session or another.
            bool SameResource(EngineCatalogLease lease) =>
                !lease.IsWork && EngineSessionRegistry.SameResource(lease, identity);
            // Work leases of other sessions block a view when they cover the folder. The engine's
            // own work blocks views only when it was acquired with BlocksViews.
            bool Shared(EngineCatalogLease lease) =>
                lease.IsWork && lease.SessionId != sessionId
                && (lease.Process != _engine || lease.BlocksViews)
                && EngineSessionRegistry.Covers(lease, identity);
            // An existing view owner takes precedence over a work owner. For example, if session A
            // already views folder X and session B asks for X, B receives Granted false with A's
            // process id. If A asks again, it gets its existing LeaseId back with Acquired false.
            if ((_leases.FirstOrDefault(SameResource) ?? _leases.FirstOrDefault(Shared)) is { } owner)
            {
                return (new CatalogViewOpenResult
                {
                    Granted = owner.SessionId == sessionId,
                    LeaseId = owner.SessionId == sessionId ? owner.LeaseId : default(Guid?),
                    OwnerProcessId = owner.Process.ProcessId,
                    IsOperationBusy = owner.IsWork,
                    CanonicalFolderPath = identity.CanonicalFolderPath,
                }, false);
            }

            // A view lease for the caller's own process; unlike work taken on another's behalf, it
            // records no separate worker process.
            var lease = new EngineCatalogLease(
                Guid.NewGuid(),
                sessionId,
                session.Process,
                identity.Key,
                identity.CanonicalFolderPath,
                false,
                null,
                false,
                true);
            var proposed = _leases.Append(lease).ToArray();
            // The lease is saved before _leases is replaced, so a failed save leaves the in-memory
            // state unchanged.
            await store.SaveAsync(proposed, ct).ConfigureAwait(false);
            _leases = proposed;
            _activityGeneration++;
            return (new CatalogViewOpenResult
            {
                Granted = true,
                LeaseId = lease.LeaseId,
                OwnerProcessId = session.Process.ProcessId,
                CanonicalFolderPath = identity.CanonicalFolderPath,
            }, true);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Releases only view leases, and only those owned by the calling session.
    /// </summary>
    internal async Task ReleaseAsync(Guid sessionId, Guid leaseId, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var session = RequireSession(sessionId);
            var lease = _leases.FirstOrDefault(lease => lease.LeaseId == leaseId && !lease.IsWork);
            // After a desktop has released its views for exit, releasing a lease that is already
            // gone counts as success.
            if (lease is null && session.ViewsReleasedForExit) return;
            if (lease is null || lease.SessionId != sessionId)
                throw new InvalidOperationException("The catalog lease does not belong to this session.");

            var proposed = _leases.Where(lease => lease.LeaseId != leaseId).ToArray();
            await store.SaveAsync(proposed, ct).ConfigureAwait(false);
            _leases = proposed;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Reserves folders for an operation under a single token that covers every listed folder. The
    /// engine's own session may pass ownerSessionId to hold work on behalf of another session; the
    /// rows then record the engine process as the worker.
    /// </summary>
    internal async Task<Guid> AcquireWorkAsync(
        Guid sessionId,
        IReadOnlyList<string> folderPaths,
        CancellationToken ct,
        Guid? ownerSessionId = null,
        bool requireUnviewed = false,
        bool includeDescendants = false,
        Guid? transferClaimId = null)
    {
        // The list must hold between 1 and 1024 folders. Folders that resolve to the same catalog
        // key are merged, so two spellings of one folder produce one lease row.
        if (folderPaths.Count is 0 or > 1024)
            throw new ArgumentException("A bounded nonempty list of work folders is required.");
        var identities = folderPaths.Select(EngineCatalogIdentity.ResolveWork).DistinctBy(identity => identity.Key).ToArray();

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var caller = RequireSession(sessionId);
            if (caller.DesktopExit is not null || caller.DirectWorkReleasedForExit)
                throw new InvalidOperationException("The desktop is closing.");
            // Only the engine's session may act for another session; the owner session named in
            // ownerSessionId must exist and be alive.
            if (ownerSessionId is not null && caller.Process != _engine)
                throw new InvalidOperationException("Only the engine may work on behalf of another session.");
            var session = ownerSessionId is { } owner ? RequireSession(owner) : caller;
            if (processes.GetStatus(session.Process) != EngineProcessStatus.Alive)
                throw new InvalidOperationException("The client process identity cannot be verified.");
            await ReapDeadSessionsCoreAsync(ct).ConfigureAwait(false);
            // When a transfer claim id is supplied, every requested identity must fall inside that
            // claim's scopes. The grant that comes back lets the source window's views be
            // tolerated in the conflict check below.
            var transfer = ValidateTransferWorkCore(session.Id, transferClaimId, identities, includeDescendants);
            foreach (var identity in identities)
            {
                // Other sessions' work leases always conflict. Their view leases conflict only
                // when requireUnviewed is set, when the caller is not the engine, or when the work
                // is delegated, so the engine's own direct work can run alongside views.
                var conflict = _leases.FirstOrDefault(lease =>
                    lease.SessionId != session.Id
                    && (lease.IsWork || requireUnviewed || caller.Process != _engine || ownerSessionId is not null)
                    && WorkScopesIntersect(lease, identity, includeDescendants)
                    && !AllowsTransferSourceView(transfer, lease, identity, includeDescendants));
                if (conflict is not null)
                    throw new EngineCatalogBusyException(conflict.CanonicalFolderPath, conflict.Process.ProcessId, conflict.IsWork);
            }

            // Every row shares this token, and ReleaseWorkAsync removes them all together; two
            // folders, for example, produce two rows with the same LeaseId.
            var token = Guid.NewGuid();
            var proposed = _leases.Concat(identities.Select(identity => new EngineCatalogLease(
                token, session.Id, session.Process, identity.Key, identity.CanonicalFolderPath, true,
                ownerSessionId is null ? null : caller.Process, requireUnviewed, includeDescendants))).ToArray();
            await store.SaveAsync(proposed, ct).ConfigureAwait(false);
            _leases = proposed;
            _activityGeneration++;
            return token;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Removes every row of a work token, as long as the caller is its owner, or its worker process
    /// when the work was delegated.
    /// </summary>
    internal async Task ReleaseWorkAsync(Guid sessionId, Guid token, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var session = RequireSession(sessionId);
            // A claimed transfer's id is also a work token, but it has to end through
            // transfer/complete or transfer/abandon so the grant's state stays consistent.
            if (_transferGrants.Values.Any(grant =>
                    grant.State == EngineTransferState.Claimed && grant.ClaimId == token))
            {
                throw new InvalidOperationException(
                    "An active transfer reservation must be released through its transfer lease.");
            }
            var lease = _leases.FirstOrDefault(lease => lease.IsWork && lease.LeaseId == token);
            // After direct work has been released for exit, a token that is already gone counts as
            // released.
            if (lease is null && session.DirectWorkReleasedForExit) return;
            // For delegated work the releasing session's process must match the worker; otherwise
            // the releasing session must be the lease's owner.
            if (lease is null || (lease.WorkProcess is { } worker ? session.Process != worker : lease.SessionId != sessionId))
                throw new InvalidOperationException("The work lease does not belong to this session.");

            var proposed = _leases.Where(lease => lease.LeaseId != token).ToArray();
            await store.SaveAsync(proposed, ct).ConfigureAwait(false);
            _leases = proposed;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Shutdown is granted only when no leases or launch reservations exist, the requester holds
    /// exactly one connection, and every other session belongs to the engine process.
    /// </summary>
    internal async Task<bool> TryBeginRequestedShutdownAsync(Guid requester, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var session = RequireSession(requester);
            await ReapDeadSessionsCoreAsync(ct).ConfigureAwait(false);
            if (_leases.Count > 0 || _windowLaunches.Count > 0 || session.Connections != 1 || _sessions.Values.Any(item => item.Id != requester && item.Process != _engine))
                return false;

            _stopping = true;
            return true;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns null when the registry is busy. Otherwise it returns the current generation, which
    /// the caller should pass back to TryBeginIdleShutdownAsync.
    /// </summary>
    internal async Task<(long Generation, bool HadDesktopWindow)?> GetIdleStateAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await ReapDeadSessionsCoreAsync(ct).ConfigureAwait(false);
            return IsIdle ? (_activityGeneration, _hadDesktopWindow) : null;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// No reaping happens here, so an observed generation stays comparable. For example, idle was
    /// observed at generation 7 and a client then attached, raising it to 8; shutdown is refused.
    /// </summary>
    internal async Task<bool> TryBeginIdleShutdownAsync(long observedGeneration, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!IsIdle || observedGeneration != _activityGeneration) return false;
            _stopping = true;
            return true;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Idle means nothing is stopping, no leases or launches exist, and every session is the
    /// engine's own or has finished desktop exit with no connections left.
    /// </summary>
    private bool IsIdle => !_stopping
                           && _leases.Count == 0
                           && _windowLaunches.Count == 0
                           && _sessions.Values.All(session => session.Process == _engine
                                                              || session.DesktopExit is not null
                                                              && session.Connections == 0);

    /// <summary>
    /// Wrapper that takes the gate, for callers that do not already hold it, such as
    /// InitializeAsync.
    /// </summary>
    private async Task ReapDeadSessionsAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { await ReapDeadSessionsCoreAsync(ct).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Only processes reported as Dead are reaped; a session whose status is uncertain stays. Dead
    /// sessions' windows and launch reservations are removed before the leases.
    /// </summary>
    private async Task ReapDeadSessionsCoreAsync(CancellationToken ct)
    {
        var dead = _sessions.Values.Where(session => processes.GetStatus(session.Process) == EngineProcessStatus.Dead)
            .Select(session => session.Id).ToHashSet();
        await ReapDeadWindowsCoreAsync(dead, ct).ConfigureAwait(false);
        // A work lease lives as long as its worker process, or its owner when there is no worker,
        // so engine work done on behalf of a dead client survives. View leases go with their
        // session.
        var proposed = _leases.Where(lease =>
            lease.IsWork
                ? processes.GetStatus(lease.WorkProcess ?? lease.Process) != EngineProcessStatus.Dead
                : !dead.Contains(lease.SessionId)).ToArray();
        // With no dead sessions and no dropped leases, nothing is saved or notified.
        if (dead.Count is 0 && proposed.Length == _leases.Count) return;
        // The store is written only when leases actually changed; dead sessions alone do not
        // trigger a save.
        if (proposed.Length != _leases.Count) await store.SaveAsync(proposed, ct).ConfigureAwait(false);
        _leases = proposed;
        foreach (var id in dead)
        {
            var session = _sessions[id];
            // ExpirationNotified stops a session that is kept because of remaining leases from
            // being reported again on a later reap.
            if (!session.ExpirationNotified)
            {
                session.ExpirationNotified = true;
                try { onSessionExpired?.Invoke(id); }
                catch (Exception ex) { Trace.TraceWarning("Could not release expired engine session caches: {0}", ex.Message); }
            }
            // A dead session that still owns leases, such as delegated work, stays registered
            // until those leases go.
            if (!_leases.Any(lease => lease.SessionId == id)) _sessions.Remove(id);
        }
    }

    /// <summary>
    /// Every public operation on a session goes through here, so once _stopping is set every
    /// request is refused.
    /// </summary>
    private Session RequireSession(Guid sessionId)
    {
        if (_stopping || !_sessions.TryGetValue(sessionId, out var session))
            throw new InvalidOperationException("The engine session is unavailable.");
        return session;
    }

    /// <summary>
    /// Two identities match when either their catalog key or their canonical folder path matches.
    /// </summary>
    private static bool SameResource(EngineCatalogLease lease, EngineCatalogIdentity identity) =>
        lease.CatalogKey == identity.Key || Paths.Equals(lease.CanonicalFolderPath, identity.CanonicalFolderPath);

    /// <summary>
    /// A work lease that includes descendants also covers folders strictly below its own folder.
    /// </summary>
    private static bool Covers(EngineCatalogLease lease, EngineCatalogIdentity identity) =>
        SameResource(lease, identity) || lease.IncludesDescendants && IsBelow(identity.CanonicalFolderPath, lease.CanonicalFolderPath);

    /// <summary>
    /// Overlap works in both directions: an existing descendant work lease covers the request, and
    /// a descendant request covers existing leases below it. View leases are never widened downward
    /// here, whatever flags they carry.
    /// </summary>
    private static bool WorkScopesIntersect(EngineCatalogLease lease, EngineCatalogIdentity identity, bool includeDescendants) =>
        SameResource(lease, identity)
        || lease.IsWork && lease.IncludesDescendants && IsBelow(identity.CanonicalFolderPath, lease.CanonicalFolderPath)
        || includeDescendants && IsBelow(lease.CanonicalFolderPath, identity.CanonicalFolderPath);

    /// <summary>
    /// Appending a separator stops sibling prefixes from matching. For example, with root C:\Data
    /// the prefix becomes C:\Data\, so C:\Database is not below it and C:\Data\x is.
    /// </summary>
    private static bool IsBelow(string path, string root)
    {
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal);
    }

    /// <summary>
    /// Routes a transfer command to its handler. A missing argument makes GetProperty throw, and a
    /// null sourcePaths becomes an empty list, which source resolution then rejects.
    /// </summary>
    internal Task<JsonElement> DispatchTransferAsync(
        Guid session,
        string method,
        JsonElement args,
        CancellationToken ct) => method switch
    {
        "transfer/create" => CreateTransferGrantAsync(
            session,
            JsonSerializer.Deserialize<string[]>(args.GetProperty("sourcePaths")) ?? [],
            args.GetProperty("folders").GetBoolean(),
            ct),
        "transfer/claim" => ClaimTransferAsync(
            session,
            args.GetProperty("grantId").GetGuid(),
            JsonSerializer.Deserialize<string[]>(args.GetProperty("sourcePaths")) ?? [],
            args.GetProperty("targetFolder").GetString() ?? "",
            args.GetProperty("move").GetBoolean(),
            ct),
        "transfer/status" => GetTransferStatusAsync(session, args.GetProperty("grantId").GetGuid(), ct),
        "transfer/revoke" => RevokeTransferAsync(session, args.GetProperty("grantId").GetGuid(), ct),
        "transfer/complete" => CompleteTransferAsync(
            session,
            args.GetProperty("claimId").GetGuid(),
            JsonSerializer.Deserialize<EngineTransferCompletion>(args.GetProperty("completion"))
                ?? throw new ArgumentException("A transfer result is required."),
            abandoned: false,
            ct),
        "transfer/abandon" => CompleteTransferAsync(
            session,
            args.GetProperty("claimId").GetGuid(),
            completion: null,
            abandoned: true,
            ct),
        _ => throw new InvalidOperationException("Unknown transfer command."),
    };

    /// <summary>
    /// Lets the source window announce the items it is dragging. The grant returned stays Pending
    /// until it is claimed, revoked, or reaches TransferGrantLifetime.
    /// </summary>
    private async Task<JsonElement> CreateTransferGrantAsync(
        Guid sessionId,
        IReadOnlyList<string> paths,
        bool folders,
        CancellationToken ct)
    {
        // Sources are resolved before the gate is taken, because resolution reads file attributes
        // and resolves storage paths.
        var sources = ResolveTransferSources(paths, folders);
        // Maps each canonical path to the full path as the caller spelled it, so confirmed moves
        // are later reported in that spelling. The pairing works by index because
        // ResolveTransferSources keeps the input order.
        var spellings = sources.Select((source, index) =>
            (Resolved: source, Requested: Path.TrimEndingDirectorySeparator(Path.GetFullPath(paths[index])))).ToDictionary(
            item => item.Resolved,
            item => item.Requested,
            Paths);
        // Files lock their parent folder and folders lock themselves, reduced to distinct catalog
        // keys.
        var sourceIdentities = sources.Select(source => folders ? source : Path.GetDirectoryName(source)!)
            .Distinct(Paths)
            .Select(EngineCatalogIdentity.Resolve)
            .DistinctBy(identity => identity.Key).ToArray();
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var session = RequireLiveTransferSession(sessionId);
            if (session.DirectWorkReleasedForExit) throw new InvalidOperationException("The transfer window is closing.");
            await PruneTransfersCoreAsync(ct).ConfigureAwait(false);
            // Each source session may have at most four pending grants. Trimming must also make
            // room for this grant's characters plus one more record, or the request is refused.
            if (_transferGrants.Values.Count(item => item.SourceSession == sessionId && item.State == EngineTransferState.Pending) >= 4
                || !TrimTransferPayloadsCore(sources.Sum(path => (long)path.Length) + spellings.Values.Sum(path => (long)path.Length), addingRecord: true))
                throw new InvalidOperationException("There are too many pending transfers.");
            // Only other sessions' view leases block a new grant here; work conflicts are checked
            // when the grant is claimed.
            foreach (var identity in sourceIdentities)
            {
                if (_leases.FirstOrDefault(lease => !lease.IsWork
                        && lease.SessionId != sessionId
                        && WorkScopesIntersect(lease, identity, folders)) is { } busy)
                {
                    throw new EngineCatalogBusyException(busy.CanonicalFolderPath, busy.Process.ProcessId, false);
                }
            }
            var deadline = _transferClock.GetUtcNow().UtcDateTime + TransferGrantLifetime;
            var grant = new TransferGrant(Guid.NewGuid(), sessionId, session.Process, sources, spellings,
                sourceIdentities, folders, deadline);
            _transferGrants.Add(grant.Id, grant);
            return JsonSerializer.SerializeToElement(new EngineTransferGrant(grant.Id, grant.ExpiresAtUtc));
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Lets the receiving window claim a pending grant for a drop. The grant is looked up under the
    /// gate, the filesystem is checked outside it, and then the gate is retaken so the same grant
    /// object, still Pending, can be confirmed before it is reserved.
    /// </summary>
    private async Task<JsonElement> ClaimTransferAsync(
        Guid receiverId,
        Guid grantId,
        IReadOnlyList<string> paths,
        string targetFolder,
        bool move,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetFolder);
        var target = EngineCatalogIdentity.Resolve(targetFolder);

        TransferGrant? peeked;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            RequireLiveTransferSession(receiverId);
            await PruneTransfersCoreAsync(ct).ConfigureAwait(false);
            if (!_transferGrants.TryGetValue(grantId, out peeked) || peeked.State != EngineTransferState.Pending)
                throw new InvalidOperationException("This drag permission has expired or was already used.");
        }
        finally { _gate.Release(); }
        // The receiver has to present exactly the source set that was granted, compared without
        // regard to order and using the platform comparer.
        var requestedSources = ResolveTransferSources(paths, peeked.Folders);
        if (requestedSources.Length != peeked.Sources.Length
            || !requestedSources.ToHashSet(Paths).SetEquals(peeked.Sources))
            throw new InvalidOperationException("The dropped files do not match the source window's permission.");
        var sourceIdentities = requestedSources.Select(path => peeked.Folders
                ? EngineCatalogIdentity.Resolve(path)
                : EngineCatalogIdentity.Resolve(Path.GetDirectoryName(path)!))
            .DistinctBy(item => item.Key).ToArray();
        // Resolving the parent identities again catches a catalog that now resolves to different
        // keys than when the grant was made.
        if (!sourceIdentities.Select(item => item.Key).ToHashSet(StringComparer.Ordinal)
                .SetEquals(peeked.SourceIdentities.Select(item => item.Key)))
            throw new InvalidOperationException("The source directories changed while the drag was in progress.");
        // For example, a folder C:\A cannot be dropped into C:\A or into C:\A\B, and a file from
        // C:\A cannot be dropped back into C:\A.
        if (requestedSources.Any(path => peeked.Folders
                ? Paths.Equals(path, target.CanonicalFolderPath) || IsBelow(target.CanonicalFolderPath, path)
                : Paths.Equals(Path.GetDirectoryName(path), target.CanonicalFolderPath)))
            throw new InvalidOperationException("The transfer destination is inside its source or is the same folder.");

        // Scopes are built outside the gate, because finding the nearest catalog database requires
        // File.Exists calls.
        var scopes = BuildTransferScopes(requestedSources, peeked.Folders, target);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var receiver = RequireLiveTransferSession(receiverId);
            await PruneTransfersCoreAsync(ct).ConfigureAwait(false);
            // The check against peeked makes sure the grant was not removed and replaced by
            // another object while the gate was released.
            if (!_transferGrants.TryGetValue(grantId, out var grant) || grant != peeked || grant.State != EngineTransferState.Pending)
                throw new InvalidOperationException("This drag permission has expired or was already used.");
            var source = RequireLiveTransferSession(grant.SourceSession);
            if (receiver.DirectWorkReleasedForExit || source.DirectWorkReleasedForExit)
                throw new InvalidOperationException("A transfer window is closing.");
            if (grant.SourceSession == receiverId)
                throw new InvalidOperationException("A transfer permission is only needed between different windows.");
            foreach (var scope in scopes)
            {
                // Any overlapping lease held by another session conflicts, except view leases of
                // the source session on source scopes, so the source window can keep showing the
                // items being dragged.
                if (_leases.FirstOrDefault(lease => lease.SessionId != receiverId
                        && WorkScopesIntersect(lease, scope.Identity, scope.Descendants)
                        && (!scope.Source || lease.IsWork || lease.SessionId != grant.SourceSession)) is { } busy)
                {
                    throw new EngineCatalogBusyException(busy.CanonicalFolderPath, busy.Process.ProcessId, busy.IsWork);
                }
            }

            // The claim id becomes the token for every scope row, and the same id is later used to
            // complete or abandon the transfer.
            var claimId = Guid.NewGuid();
            var proposed = _leases.Concat(scopes.Select(scope => new EngineCatalogLease(
                claimId, receiverId, receiver.Process, scope.Identity.Key, scope.Identity.CanonicalFolderPath,
                true, null, true, scope.Descendants))).ToArray();
            await store.SaveAsync(proposed, ct).ConfigureAwait(false);
            _leases = proposed;
            // The grant records the receiver and its process, which lets PruneTransfersCoreAsync
            // abandon the grant if the receiver's process dies.
            grant.ClaimId = claimId;
            grant.ReceiverSession = receiverId;
            grant.ReceiverProcess = receiver.Process;
            grant.Target = target.CanonicalFolderPath;
            grant.Move = move;
            grant.Scopes = scopes;
            grant.State = EngineTransferState.Claimed;
            return JsonSerializer.SerializeToElement(new EngineTransferClaim(claimId));
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns null when no claim id is given. Otherwise the claim must be active, the owner must
    /// be its receiver, the claim's leases must still exist, and every identity must sit inside one
    /// of its scopes.
    /// </summary>
    private TransferGrant? ValidateTransferWorkCore(
        Guid ownerSession,
        Guid? claimId,
        IReadOnlyList<EngineCatalogIdentity> identities,
        bool descendants)
    {
        if (claimId is null) return null;
        var grant = _transferGrants.Values.FirstOrDefault(item =>
            item.ClaimId == claimId && item.State == EngineTransferState.Claimed);
        if (grant is null || grant.ReceiverSession != ownerSession
            || !_leases.Any(lease => lease.LeaseId == claimId && lease.IsWork && lease.SessionId == ownerSession)
            || identities.Any(identity => !grant.Scopes.Any(scope => ScopeContains(scope, identity, descendants))))
        {
            throw new InvalidOperationException("This work is outside the active transfer permission.");
        }
        return grant;
    }

    /// <summary>
    /// Permits a source-session view lease to overlap new work only when the work falls inside a
    /// source scope and the view overlaps that same scope.
    /// </summary>
    private static bool AllowsTransferSourceView(
        TransferGrant? grant,
        EngineCatalogLease view,
        EngineCatalogIdentity requested,
        bool descendants)
    {
        return grant is not null && !view.IsWork && view.SessionId == grant.SourceSession
               && grant.Scopes.Any(scope => scope.Source && ScopeContains(scope, requested, descendants)
                   && WorkScopesIntersect(view, scope.Identity, scope.Descendants));
    }

    /// <summary>
    /// For example, a scope C:\A with Descendants true contains C:\A\B for non-descendant work. If
    /// Descendants is false, it contains only C:\A itself, and any work that includes descendants
    /// requires a descendant scope.
    /// </summary>
    private static bool ScopeContains(TransferScope scope, EngineCatalogIdentity identity, bool descendants)
    {
        var identityScope = scope.Identity.Key == identity.Key
                            || Paths.Equals(scope.Identity.CanonicalFolderPath, identity.CanonicalFolderPath)
                            || scope.Descendants && IsBelow(identity.CanonicalFolderPath, scope.Identity.CanonicalFolderPath);
        return identityScope && (!descendants || scope.Descendants);
    }

    /// <summary>
    /// A grant that cannot be found is reported as Expired rather than as an error, which also
    /// covers grants already pruned after TransferResultLifetime.
    /// </summary>
    private async Task<JsonElement> GetTransferStatusAsync(
        Guid sessionId,
        Guid grantId,
        CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            RequireLiveTransferSession(sessionId);
            await PruneTransfersCoreAsync(ct).ConfigureAwait(false);
            if (!_transferGrants.TryGetValue(grantId, out var grant))
            {
                return JsonSerializer.SerializeToElement(new EngineTransferStatus
                {
                    GrantId = grantId,
                    State = EngineTransferState.Expired,
                });
            }
            if (grant.SourceSession != sessionId && grant.ReceiverSession != sessionId)
                throw new InvalidOperationException("This transfer belongs to other windows.");
            return JsonSerializer.SerializeToElement(StatusOf(grant));
        }
        finally { _gate.Release(); }
    }

    private async Task<JsonElement> RevokeTransferAsync(
        Guid sessionId,
        Guid grantId,
        CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            RequireLiveTransferSession(sessionId);
            await PruneTransfersCoreAsync(ct).ConfigureAwait(false);
            // Revoking an unknown grant returns an empty object.
            if (!_transferGrants.TryGetValue(grantId, out var grant)) return JsonSerializer.SerializeToElement(new { });
            if (grant.SourceSession != sessionId)
                throw new InvalidOperationException("Only the source window may revoke a drag permission.");
            // Only a Pending grant is cancelled; revoking one that is claimed or finished changes
            // nothing.
            if (grant.State == EngineTransferState.Pending) FinishTransferState(grant, EngineTransferState.Cancelled);
            return JsonSerializer.SerializeToElement(new { });
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Finishes a claimed transfer, either with a reported result or as abandoned. Repeated calls
    /// after it has finished return the stored status.
    /// </summary>
    private async Task<JsonElement> CompleteTransferAsync(
        Guid sessionId,
        Guid claimId,
        EngineTransferCompletion? completion,
        bool abandoned,
        CancellationToken ct)
    {
        TransferGrant grant;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            RequireLiveTransferSession(sessionId);
            await PruneTransfersCoreAsync(ct).ConfigureAwait(false);
            grant = _transferGrants.Values.FirstOrDefault(item => item.ClaimId == claimId)
                    ?? throw new InvalidOperationException("The transfer reservation is unavailable.");
            if (grant.ReceiverSession != sessionId)
                throw new InvalidOperationException("Only the receiving window may finish this transfer.");
            // A grant that has already finished returns its status instead of failing, so retries
            // do not change its state.
            if (grant.State != EngineTransferState.Claimed) return JsonSerializer.SerializeToElement(StatusOf(grant));
        }
        finally { _gate.Release(); }

        // The reported result is checked outside the gate, because the canonical paths and the
        // source-absence check both touch the filesystem.
        EngineTransferCompletion? confirmed = null;
        if (completion is not null)
        {
            // No more paths may be reported than were granted.
            if (completion.MovedSourcePaths.Count > grant.Sources.Length
                || completion.TransferredTargetPaths.Count > grant.Sources.Length)
                throw new InvalidOperationException("The transfer result is outside its permitted sources.");
            var parents = new Dictionary<string, string>(Paths);
            var movedSources = completion.MovedSourcePaths.Select(path => CanonicalTransferPath(path, parents)).Distinct(Paths).ToArray();
            var targets = completion.TransferredTargetPaths.Select(path => CanonicalTransferPath(path, parents)).Distinct(Paths).ToArray();
            var permittedSources = grant.Sources.ToDictionary(path => path, path => path, Paths);
            // Moved paths are accepted only when the grant is a move and each path is one of the
            // granted sources. Every target must sit directly inside the claimed target folder.
            if (!grant.Move && movedSources.Length > 0
                || movedSources.Any(path => !permittedSources.ContainsKey(path))
                || targets.Any(path => !Paths.Equals(Path.GetDirectoryName(path), grant.Target)))
                throw new InvalidOperationException("The transfer result does not match the approved source and destination.");
            // A reported move counts only if its source is really gone, and it is mapped back to
            // the spelling the source window used.
            var confirmedMoves = movedSources.Where(IsTransferSourceAbsent)
                .Select(path => grant.SourceSpellings[path]).ToArray();
            confirmed = completion with
            {
                MovedSourcePaths = confirmedMoves,
                TransferredTargetPaths = targets,
            };
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            RequireLiveTransferSession(sessionId);
            await PruneTransfersCoreAsync(ct).ConfigureAwait(false);
            // If the grant was replaced or its receiver changed while the gate was released, the
            // result is rejected.
            if (!_transferGrants.TryGetValue(grant.Id, out var current) || current != grant
                || grant.ReceiverSession != sessionId)
                throw new InvalidOperationException("The transfer reservation changed while its result was being checked.");
            if (grant.State != EngineTransferState.Claimed)
                return JsonSerializer.SerializeToElement(StatusOf(grant));

            // Removing every row under the claim id frees all of its scopes at once.
            var proposed = _leases.Where(lease => lease.LeaseId != claimId).ToArray();
            await store.SaveAsync(proposed, ct).ConfigureAwait(false);
            _leases = proposed;
            if (confirmed is not null) grant.Completion = confirmed;
            // An abandon always ends as Abandoned. Otherwise the completion's WasCancelled flag
            // chooses between Cancelled and Completed.
            FinishTransferState(grant, abandoned ? EngineTransferState.Abandoned
                : completion!.WasCancelled ? EngineTransferState.Cancelled
                : EngineTransferState.Completed);
            TrimTransferPayloadsCore();
            return JsonSerializer.SerializeToElement(StatusOf(grant));
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns true only when the item is reported missing and its nearest existing ancestor is a
    /// directory; any other failure leaves the removal unconfirmed.
    /// </summary>
    private static bool IsTransferSourceAbsent(string path)
    {
        try
        {
            File.GetAttributes(path);
            return false;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing item counts as gone only when its nearest existing
            // ancestor is a directory.
            for (var parent = Path.GetDirectoryName(path); parent is not null; parent = Path.GetDirectoryName(parent))
            {
                try { return (File.GetAttributes(parent) & FileAttributes.Directory) != 0; }
                catch (Exception parentException)
                    when (parentException is FileNotFoundException or DirectoryNotFoundException)
                {
                    continue;
                }
                catch (Exception parentException) when (parentException is IOException or UnauthorizedAccessException)
                {
                    return false;
                }
            }
            // No ancestor could be found at all, so the removal is not confirmed.
            return false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Transfers also refuse sessions that have begun desktop exit, and sessions whose process is
    /// not confirmed Alive.
    /// </summary>
    private Session RequireLiveTransferSession(Guid sessionId)
    {
        var session = RequireSession(sessionId);
        if (session.DesktopExit is not null || processes.GetStatus(session.Process) != EngineProcessStatus.Alive)
            throw new InvalidOperationException("The transfer window's process identity cannot be verified.");
        return session;
    }

    /// <summary>
    /// Dead sessions are reaped first, so a claim held by a dead receiver loses its work lease
    /// before its grant is marked Abandoned.
    /// </summary>
    private async Task PruneTransfersCoreAsync(CancellationToken ct)
    {
        await ReapDeadSessionsCoreAsync(ct).ConfigureAwait(false);
        var now = _transferClock.GetUtcNow().UtcDateTime;
        foreach (var grant in _transferGrants.Values)
        {
            if (grant.State == EngineTransferState.Pending
                && (grant.ExpiresAtUtc <= now || processes.GetStatus(grant.SourceProcess) == EngineProcessStatus.Dead))
            {
                FinishTransferState(grant, EngineTransferState.Expired);
            }
            else if (grant.State == EngineTransferState.Claimed
                     && grant.ReceiverProcess is { } receiver
                     && processes.GetStatus(receiver) == EngineProcessStatus.Dead)
            {
                FinishTransferState(grant, EngineTransferState.Abandoned);
            }
        }
        // Finished grants older than TransferResultLifetime are dropped. The ids are copied to an
        // array first so the dictionary is not modified while it is being enumerated.
        foreach (var id in _transferGrants.Values
                     .Where(grant => grant.FinishedAtUtc is { } finished
                                     && finished + TransferResultLifetime <= now)
                     .Select(grant => grant.Id).ToArray())
        {
            _transferGrants.Remove(id);
        }
        TrimTransferPayloadsCore();
    }

    /// <summary>
    /// Clearing the path lists frees budget for other grants; the state, the completion and the
    /// finish time are kept for status queries.
    /// </summary>
    private void FinishTransferState(TransferGrant grant, EngineTransferState state)
    {
        grant.State = state;
        grant.FinishedAtUtc = _transferClock.GetUtcNow().UtcDateTime;
        grant.Sources = [];
        grant.SourceSpellings = new(Paths);
        grant.SourceIdentities = [];
        grant.Scopes = [];
    }

    /// <summary>
    /// Evicts finished grants, oldest first, until the characters held plus additionalCharacters
    /// fit the budget and the record count, plus one when addingRecord, is at most 256. Pending and
    /// claimed grants are never evicted. For example, with a budget of 100, 90 characters held and
    /// 20 more requested, evicting a 15-character finished grant leaves 75 + 20 = 95, which fits.
    /// </summary>
    private bool TrimTransferPayloadsCore(
        long additionalCharacters = 0,
        bool addingRecord = false)
    {
        static long Units(TransferGrant grant) =>
            grant.Sources.Sum(path => (long)path.Length)
            + grant.SourceSpellings.Values.Sum(path => (long)path.Length)
            + grant.Completion.MovedSourcePaths.Sum(path => (long)path.Length)
            + grant.Completion.TransferredTargetPaths.Sum(path => (long)path.Length);
        var total = _transferGrants.Values.Sum(Units);
        foreach (var grant in (_transferGrants.Values
                     .Where(grant => grant.FinishedAtUtc is not null)
                     .OrderBy(grant => grant.FinishedAtUtc)).ToArray())
        {
            if (total + additionalCharacters <= _transferCharacterBudget
                && _transferGrants.Count + (addingRecord ? 1 : 0) <= 256)
            {
                return true;
            }
            total -= Units(grant);
            _transferGrants.Remove(grant.Id);
        }
        // Reached when every finished grant has been evicted; the result is false if active grants
        // alone still exceed either limit.
        return total + additionalCharacters <= _transferCharacterBudget
               && _transferGrants.Count + (addingRecord ? 1 : 0) <= 256;
    }

    private static EngineTransferStatus StatusOf(TransferGrant grant) => new()
    {
        GrantId = grant.Id,
        State = grant.State,
        Move = grant.Move,
        MovedSourcePaths = grant.Completion.MovedSourcePaths,
        TransferredTargetPaths = grant.Completion.TransferredTargetPaths,
        WasCancelled = grant.Completion.WasCancelled,
    };

    /// <summary>
    /// Allows between 1 and 32,768 paths and at most 1,048,576 characters in total. A path that
    /// does not exist makes File.GetAttributes throw, and reparse points are rejected.
    /// </summary>
    private static string[] ResolveTransferSources(IReadOnlyList<string> paths, bool folders)
    {
        if (paths.Count is 0 or > 32_768 || paths.Sum(path => (long)(path?.Length ?? 0)) > 1_048_576)
            throw new ArgumentException("A bounded nonempty list of transfer sources is required.");
        var parents = new Dictionary<string, string>(Paths);
        var resolved = new List<string>(paths.Count);
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
                throw new ArgumentException("Transfer source paths must be absolute.");
            var attributes = File.GetAttributes(path);
            // Every item must match the grant's kind: all folders, or all files.
            if ((attributes.HasFlag(FileAttributes.Directory) != folders)
                || (attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("The source kind does not match this drag permission.");
            }
            resolved.Add(CanonicalTransferPath(path, parents));
        }
        // Duplicates are checked after canonicalization, so two spellings of the same item are
        // rejected.
        if (resolved.Distinct(Paths).Count() != resolved.Count)
            throw new ArgumentException("A transfer source cannot be listed twice.");
        return [.. resolved];
    }

    /// <summary>
    /// Only the parent folder is resolved to its storage path, and the result is cached in parents;
    /// the final name is kept as given. A root has no parent and is rejected.
    /// </summary>
    private static string CanonicalTransferPath(string path, Dictionary<string, string> parents)
    {
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("A transfer path must be absolute.");
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var parentPath = Path.GetDirectoryName(full)
                         ?? throw new InvalidOperationException("A drive root cannot be transferred.");
        if (!parents.TryGetValue(parentPath, out var parent))
            parents[parentPath] = parent = EngineCatalogIdentity.ResolveStoragePath(parentPath);
        return Path.Combine(parent, Path.GetFileName(full));
    }

    /// <summary>
    /// Merges scopes that share a key or a path, OR-ing their Descendants and Source flags. The
    /// sources, the parents of moved folders, the target and the nearest catalog-owning ancestor of
    /// each all become scopes.
    /// </summary>
    private static TransferScope[] BuildTransferScopes(
        string[] sources,
        bool folders,
        EngineCatalogIdentity target)
    {
        void Add(
            List<TransferScope> list,
            string path,
            bool descendants,
            bool source)
        {
            var identity = EngineCatalogIdentity.ResolveWork(path);
            var existing = list.FindIndex(scope =>
                scope.Identity.Key == identity.Key
                || Paths.Equals(scope.Identity.CanonicalFolderPath, identity.CanonicalFolderPath));
            if (existing < 0) list.Add(new TransferScope(identity, descendants, source));
            else list[existing] = list[existing] with
            {
                Descendants = list[existing].Descendants || descendants,
                Source = list[existing].Source || source,
            };
        }

        var scopes = new List<TransferScope>();
        foreach (var source in sources.Select(path => folders ? path : Path.GetDirectoryName(path)!).Distinct(Paths))
        {
            Add(scopes, source, folders, true);
            // When folders move, their parent folder is also locked, without descendants, because
            // its listing changes.
            if (folders) Add(scopes, Path.GetDirectoryName(source)!, false, true);

            // Walks upward to the first ancestor that has a catalog database and locks only that
            // one.
            for (var parent = source; parent is not null; parent = Path.GetDirectoryName(parent))
            {
                if (File.Exists(CatalogStoragePathResolver.ResolveDatabasePath(parent, createIfMissing: false)))
                {
                    Add(scopes, parent, descendants: false, source: true);
                    break;
                }
            }
        }

        // The target gets descendants only when whole folders land in it.
        Add(scopes, target.CanonicalFolderPath, descendants: folders, source: false);
        for (var parent = target.CanonicalFolderPath; parent is not null; parent = Path.GetDirectoryName(parent))
        {
            if (File.Exists(CatalogStoragePathResolver.ResolveDatabasePath(parent, createIfMissing: false)))
            {
                Add(scopes, parent, descendants: false, source: false);
                break;
            }
        }
        return [.. scopes];
    }

    /// <summary>
    /// When the window file is missing, windows are rebuilt from the view leases of live non-engine
    /// processes, and the result is saved. Every window is checked for a unique session and process
    /// that agree with the existing sessions.
    /// </summary>
    private async Task InitializeWindowsAsync(CancellationToken ct)
    {
        var restored = await _windowStore.LoadAsync(ct).ConfigureAwait(false);
        // Bring the engine forward from the former view-lease registry without
        // turning stale or idle protocol sessions into fictitious UI windows.
        var windows = restored ?? _leases
            .Where(lease => lease.Process != _engine && processes.GetStatus(lease.Process) != EngineProcessStatus.Dead)
            .DistinctBy(lease => lease.SessionId)
            .Select(lease => new EngineUiWindow(lease.SessionId, lease.Process))
            .ToArray();
        var ids = new HashSet<Guid>();
        var processesById = new HashSet<EngineProcessIdentity>();
        foreach (var window in windows)
        {
            if (window is null || window.SessionId == Guid.Empty ||
                window.Process is null || window.Process.ProcessId <= 0 ||
                window.Process.StartedAtUtcTicks <= 0 || !ids.Add(window.SessionId) ||
                !processesById.Add(window.Process) || window.Process == _engine ||
                _sessions.TryGetValue(window.SessionId, out var existing) &&
                    existing.Process != window.Process ||
                _sessions.Values.Any(item => item.Process == window.Process &&
                    item.Id != window.SessionId))
            {
                throw new InvalidDataException("The saved desktop window registrations are inconsistent.");
            }
            _sessions.TryAdd(window.SessionId, new Session(window.SessionId, window.Process));
        }
        _uiWindows = windows;
        if (restored is null) await _windowStore.SaveAsync(windows, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true when the session is, or becomes, a registered window. At most two windows may
    /// exist, and pending launches count toward that limit unless the caller holds one. For
    /// example, with one window and one launch pending, a caller without a token is refused, while
    /// the caller holding the token is registered and the token is consumed.
    /// </summary>
    internal async Task<bool> RegisterUiAsync(Guid sessionId, Guid? launchToken, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var session = RequireSession(sessionId);
            if (session.Process == _engine ||
                session.DesktopExit is not null ||
                processes.GetStatus(session.Process) != EngineProcessStatus.Alive)
            {
                return false;
            }
            await ReapDeadSessionsCoreAsync(ct).ConfigureAwait(false);
            // A window that is already registered succeeds again without saving anything.
            if (_uiWindows.Any(window => window.SessionId == sessionId)) return true;
            var reserved = launchToken is { } token && _windowLaunches.ContainsKey(token);
            if (_uiWindows.Count >= 2 || !reserved && _uiWindows.Count + _windowLaunches.Count >= 2)
                return false;

            var proposed = _uiWindows.Append(new EngineUiWindow(sessionId, session.Process)).ToArray();
            await _windowStore.SaveAsync(proposed, ct).ConfigureAwait(false);
            _uiWindows = proposed;
            _hadDesktopWindow = true;
            if (reserved) _windowLaunches.Remove(launchToken!.Value);
            return true;
        }
        finally { _gate.Release(); }
    }

    internal async Task<EngineWindowStatus> GetWindowStatusAsync(Guid sessionId, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            RequireSession(sessionId);
            await ReapDeadSessionsCoreAsync(ct).ConfigureAwait(false);
            return new EngineWindowStatus
            {
                OpenWindowCount = _uiWindows.Count,
                PendingLaunchCount = _windowLaunches.Count,
            };
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Only a registered, live window that has not released its views may reserve a launch, and
    /// only while windows plus launches come to fewer than two. The token expires after
    /// WindowLaunchLifetime.
    /// </summary>
    internal async Task<Guid?> TryReserveWindowLaunchAsync(Guid sessionId, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var session = RequireSession(sessionId);
            await ReapDeadSessionsCoreAsync(ct).ConfigureAwait(false);
            if (session.ViewsReleasedForExit ||
                processes.GetStatus(session.Process) != EngineProcessStatus.Alive ||
                !_uiWindows.Any(window => window.SessionId == sessionId) ||
                _uiWindows.Count + _windowLaunches.Count >= 2)
            {
                return null;
            }
            var token = Guid.NewGuid();
            _windowLaunches.Add(token, new PendingWindowLaunch(
                sessionId, _windowClock.GetUtcNow() + WindowLaunchLifetime));
            return token;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// A token that is unknown or already expired is ignored; a token issued by another session is
    /// rejected.
    /// </summary>
    internal async Task ReleaseWindowLaunchAsync(Guid sessionId, Guid launchToken, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            RequireSession(sessionId);
            await ReapDeadSessionsCoreAsync(ct).ConfigureAwait(false);
            if (_windowLaunches.TryGetValue(launchToken, out var launch))
            {
                if (launch.IssuerSessionId != sessionId)
                    throw new InvalidOperationException("The window launch reservation belongs to another session.");
                _windowLaunches.Remove(launchToken);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Removing the window also drops any launch reservations the session issued.
    /// </summary>
    internal async Task UnregisterUiAsync(Guid sessionId, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            RequireSession(sessionId);
            await RemoveDesktopWindowCoreAsync(sessionId, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Drops the caller's own view leases or direct work leases ahead of exit, keeping delegated
    /// and view-blocking work. Once the flag is set, repeated calls return immediately and new
    /// leases of that kind are refused.
    /// </summary>
    internal async Task ReleaseDesktopLeasesAsync(Guid sessionId, bool work, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var session = RequireSession(sessionId);
            if (work ? session.DirectWorkReleasedForExit : session.ViewsReleasedForExit) return;
            if (!_uiWindows.Any(window => window.SessionId == sessionId))
                throw new InvalidOperationException("The desktop is not registered.");

            var retained = _leases.Where(lease =>
                lease.SessionId != sessionId
                || lease.IsWork != work
                || lease.WorkProcess is not null
                || lease.BlocksViews).ToArray();
            if (retained.Length != _leases.Count)
            {
                await store.SaveAsync(retained, ct).ConfigureAwait(false);
                _leases = retained;
            }
            if (work) session.DirectWorkReleasedForExit = true;
            else session.ViewsReleasedForExit = true;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// A repeated call returns the status already stored. For an update exit, any other non-engine
    /// session or any pending launch blocks it. The exit is busy while the caller holds view leases
    /// or runs work in its own process. DrainStarted is true only when the last window exits.
    /// </summary>
    internal async Task<(EngineDesktopExitStatus Status, bool DrainStarted)> PrepareDesktopExitAsync(
        Guid sessionId,
        bool forUpdate,
        CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var session = RequireSession(sessionId);
            if (session.DesktopExit is { } existing) return (existing, false);
            await ReapDeadSessionsCoreAsync(ct).ConfigureAwait(false);
            if (_uiWindows.All(window => window.SessionId != sessionId))
                throw new InvalidOperationException("The desktop is not registered.");

            // For an update, other sessions count even if they have already exited; otherwise only
            // sessions that have not exited count.
            var others = _sessions.Values.Any(other =>
                other.Id != sessionId && other.Process != _engine && (forUpdate || other.DesktopExit is null));
            if (forUpdate && (others || _windowLaunches.Count > 0))
                return (EngineDesktopExitStatus.OtherWindowsOpen, false);

            if (_leases.Any(lease =>
                    lease.SessionId == sessionId && (!lease.IsWork || (lease.WorkProcess ?? lease.Process) == session.Process)))
            {
                return (EngineDesktopExitStatus.DesktopBusy, false);
            }

            await RemoveDesktopWindowCoreAsync(sessionId, ct).ConfigureAwait(false);
            // When no other windows remain the status is Exiting and new clients are turned away;
            // otherwise only this window closes.
            session.DesktopExit = others ? EngineDesktopExitStatus.WindowClosed : EngineDesktopExitStatus.Exiting;
            if (!others) _drainingForDesktopExit = true;
            return (session.DesktopExit.Value, !others);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The window list is saved only when the session actually had a window, while its launch
    /// reservations are always cleared.
    /// </summary>
    private async Task RemoveDesktopWindowCoreAsync(Guid sessionId, CancellationToken ct)
    {
        var retainedWindows = _uiWindows.Where(window => window.SessionId != sessionId).ToArray();
        if (retainedWindows.Length != _uiWindows.Count)
        {
            await _windowStore.SaveAsync(retainedWindows, ct).ConfigureAwait(false);
            _uiWindows = retainedWindows;
        }
        foreach (var token in _windowLaunches
                     .Where(item => item.Value.IssuerSessionId == sessionId)
                     .Select(item => item.Key).ToArray())
        {
            _windowLaunches.Remove(token);
        }
    }

    /// <summary>
    /// Launches are removed when their issuer is dead or their deadline has passed; windows are
    /// removed only for dead sessions.
    /// </summary>
    private async Task ReapDeadWindowsCoreAsync(IReadOnlySet<Guid> deadSessions, CancellationToken ct)
    {
        var now = _windowClock.GetUtcNow();
        foreach (var token in _windowLaunches
                     .Where(item => deadSessions.Contains(item.Value.IssuerSessionId) || item.Value.ExpiresAtUtc <= now)
                     .Select(item => item.Key).ToArray())
        {
            _windowLaunches.Remove(token);
        }

        var retained = _uiWindows.Where(window => !deadSessions.Contains(window.SessionId)).ToArray();
        if (retained.Length == _uiWindows.Count) return;
        await _windowStore.SaveAsync(retained, ct).ConfigureAwait(false);
        _uiWindows = retained;
    }

    /// <summary>
    /// Connections counts active attachments; the release flags record which kinds of lease the
    /// desktop has already given up for exit.
    /// </summary>
    private sealed class Session(Guid id, EngineProcessIdentity process)
    {
        internal Guid Id { get; } = id;
        internal EngineProcessIdentity Process { get; } = process;
        internal int Connections { get; set; }
        internal EngineDesktopExitStatus? DesktopExit { get; set; }
        internal bool ViewsReleasedForExit { get; set; }
        internal bool DirectWorkReleasedForExit { get; set; }
        internal bool ExpirationNotified { get; set; }
    }

    /// <summary>
    /// Descendants widens the scope to folders below it; Source marks scopes on the source side,
    /// where the source window's views are tolerated.
    /// </summary>
    private sealed record TransferScope(EngineCatalogIdentity Identity, bool Descendants, bool Source);

    /// <summary>
    /// Holds one transfer from creation to its end. The path fields are settable so
    /// FinishTransferState can clear them. The receiver fields and Scopes are filled in only when
    /// the grant is claimed.
    /// </summary>
    private sealed class TransferGrant(
        Guid id,
        Guid sourceSession,
        EngineProcessIdentity sourceProcess,
        string[] sources,
        Dictionary<string, string> sourceSpellings,
        EngineCatalogIdentity[] sourceIdentities,
        bool folders,
        DateTime expiresAtUtc)
    {
        internal Guid Id { get; } = id;
        internal Guid SourceSession { get; } = sourceSession;
        internal EngineProcessIdentity SourceProcess { get; } = sourceProcess;
        internal string[] Sources { get; set; } = sources;
        internal Dictionary<string, string> SourceSpellings { get; set; } = sourceSpellings;
        internal EngineCatalogIdentity[] SourceIdentities { get; set; } = sourceIdentities;
        internal bool Folders { get; } = folders;
        internal DateTime ExpiresAtUtc { get; } = expiresAtUtc;
        internal EngineTransferState State { get; set; }
        internal Guid ClaimId { get; set; }
        internal Guid ReceiverSession { get; set; }
        internal EngineProcessIdentity? ReceiverProcess { get; set; }
        internal string? Target { get; set; }
        internal bool Move { get; set; }
        internal TransferScope[] Scopes { get; set; } = [];
        internal EngineTransferCompletion Completion { get; set; } = new();
        internal DateTime? FinishedAtUtc { get; set; }
    }

    /// <summary>
    /// Records the session that issued a launch token and when that token stops counting toward the
    /// window limit.
    /// </summary>
    private sealed record PendingWindowLaunch(Guid IssuerSessionId, DateTimeOffset ExpiresAtUtc);
}
