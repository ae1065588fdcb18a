using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SytaRio.Services;

/// <summary>
/// One undoable step in a journaled operation.
///
/// Holds the item's lease, which owns the custody, and any operation this entry opened itself; disposing releases the lease first and then
/// completes and disposes that operation.
///
/// <para>
/// Journaling is advisory and must never stop the work it describes, which is why every update here is suppressed when it fails; the file operation's
/// own result is what the callers report. The one failure that must not be swallowed is
/// <see cref="UnapprovedWriteException"/>: it means this write belongs to an operation that requires an approved composition and could not be
/// recorded against it, so raising it is not a journal problem but a refusal to carry out the write.
/// <see cref="OpenAsync"/> keeps that refusal separate from every journal problem it handles.
/// </para>
/// </summary>
internal sealed class OperationJournalEntry : IAsyncDisposable
{
    /// <summary>
    /// How this write was journaled, and so whether it can be undone afterwards.
    /// </summary>
    public enum JournalProtection
    {
        /// <summary>No journaling was in use, so there is nothing to undo.</summary>
        NotJournaled,
        /// <summary>Journaled and undoable as part of an operation.</summary>
        Protected,
        /// <summary>
        /// The batch in progress did not plan this write, so it was journaled into an operation of its own: undoing the batch leaves this file
        /// changed. The write was nonetheless carried out.
        /// </summary>
        LostGrouping,
        /// <summary>An operation was open, but this item could not be claimed inside it, so this write cannot be undone.</summary>
        LostUndo,
        /// <summary>No operation could be opened at all, so this write was not recorded anywhere.</summary>
        Unrecorded
    }

    private readonly IOperationScope? _ownedScope;
    private readonly IOperationItemLease? _lease;
    private bool _outcomeReported;

    private OperationJournalEntry(IOperationScope? ownedScope, IOperationItemLease? lease, JournalProtection protection)
    {
        _ownedScope = ownedScope;
        _lease = lease;
        Protection = protection;
    }

    /// <summary>An entry that journals nothing; every report method is a no-op on it.</summary>
    public static OperationJournalEntry None => new(null, null, JournalProtection.NotJournaled);

    /// <summary>How this write is journaled.</summary>
    public JournalProtection Protection { get; }

    /// <summary>The write custody for this step, or <c>null</c> when nothing was journaled.</summary>
    public IFileWriteCustody? Custody
    {
        get
        {
            IFileWriteCustody? custody = _lease?.Custody;
            return custody is null ? null : WrapCustodyForTests?.Invoke(custody) ?? custody;
        }
    }

    /// <summary>
    /// Opens (or joins) an operation for this path and claims one item in it.
    ///
    /// <para>
    /// When an operation of the same origin is already open this tries to claim the path inside it. If the batch did not plan the path, the write is
    /// refused when that operation requires an approved composition for it; otherwise it is journaled into an operation of its own and reported as
    /// <see cref="JournalProtection.LostGrouping"/>.
    /// </para>
    /// <para>
    /// Any other failure to journal is logged and never blocks the write; the returned entry then reports
    /// <see cref="JournalProtection.LostUndo"/> or <see cref="JournalProtection.Unrecorded"/>.
    /// </para>
    /// </summary>
    public static async Task<OperationJournalEntry> OpenAsync(
        IOperationGate gate,
        string catalogFolderPath,
        OperationPlan plan,
        string claimPath,
        CancellationToken ct)
    {
        if (gate is null)
        {
            return None;
        }

        IOperationScope? ownedScope = null;
        bool joinedBatchButNotPlanned = false;
        bool anOperationExists = false;
        try
        {
            IOperationScope? ambient = gate.Current;
            if (ambient is not null && ambient.Operation.Origin == plan.Origin)
            {
                anOperationExists = true;

                // Join the open operation when it planned this path; otherwise the write is journaled on its own below.
                IOperationItemLease? joined = await ambient.ClaimForPathAsync(claimPath, ct).ConfigureAwait(false);
                if (joined is not null)
                {
                    return new OperationJournalEntry(ownedScope: null, lease: joined, JournalProtection.Protected);
                }

                RefuseIfItCannotBeCheckedHere(ambient, claimPath);
                joinedBatchButNotPlanned = true;
                Log.Warning(
                    "The batch in progress did not plan '{ClaimPath}', so it is being journaled on its own. Undoing the batch will not undo this write.",
                    claimPath);
            }

            ownedScope = await gate.BeginAsync(catalogFolderPath, plan, ct).ConfigureAwait(false);
            anOperationExists = true;

            IOperationItemLease? lease = await ownedScope.ClaimNextAsync(ct).ConfigureAwait(false);
            if (lease is null)
            {
                // No item could be claimed in the operation just opened. A write that needs an approved composition is refused here;
                // any other write proceeds with nothing to undo from, and the opened operation stays with this entry.
                RefuseIfItCannotBeCheckedHere(gate.Current, claimPath);
                Log.Warning(
                    "An operation was opened for '{ClaimPath}' but no item could be claimed inside it, so the write proceeds with nothing to undo from.",
                    claimPath);
                return new OperationJournalEntry(ownedScope, lease: null, JournalProtection.LostUndo);
            }

            return new OperationJournalEntry(
                ownedScope,
                lease,
                joinedBatchButNotPlanned
                    ? JournalProtection.LostGrouping
                    : JournalProtection.Protected);
        }
        catch (Exception ex) when (ex is not UnapprovedWriteException)
        {
            // Deliberately not UnapprovedWriteException: that refusal must reach the caller exactly as raised, not be filed as a journal failure.
            //
            // Any other failure must not block the write. A write that requires an approved composition is still refused, and a half-opened
            // operation is disposed so it is not left open with nothing in it.
            RefuseIfItCannotBeCheckedHere(gate.Current, claimPath);

            JournalProtection protection = anOperationExists
                ? JournalProtection.LostUndo
                : JournalProtection.Unrecorded;
            Log.Warning(
                ex,
                protection == JournalProtection.LostUndo
                    ? "An operation was opened for '{ClaimPath}' but claiming an item in it failed. The write proceeds with nothing to undo from."
                    : "Could not journal the operation for '{ClaimPath}'. The write proceeds without undo.",
                claimPath);

            if (ownedScope is not null)
            {
                try
                {
                    await ownedScope.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception disposeEx)
                {
                    Log.Debug(disposeEx, "Failed to dispose a half-opened operation scope.");
                }
            }

            return new OperationJournalEntry(null, null, protection);
        }
    }

    /// <summary>
    /// Sets the target path of the managed file a restore will delete under this custody. Only call this when the target was absent beforehand.
    /// </summary>
    public async Task SetTargetPathAsync(string targetPath, CancellationToken ct = default)
    {
        if (_lease is null)
        {
            return;
        }

        await SuppressAsync(() => _lease.SetTargetPathAsync(targetPath, ct)).ConfigureAwait(false);
    }

    /// <summary>Records that this item's write was skipped, with <paramref name="reason"/> as the reason.</summary>
    public async Task SkippedAsync(string reason, CancellationToken ct = default)
    {
        if (_lease is null || _outcomeReported)
        {
            return;
        }

        _outcomeReported = true;
        await SuppressAsync(() => _lease.SkippedAsync(reason, ct)).ConfigureAwait(false);
    }

    /// <summary>Records that the write completed and produced the output this item intended.</summary>
    public async Task AppliedAsync(CancellationToken ct = default)
    {
        if (_lease is null || _outcomeReported)
        {
            return;
        }

        _outcomeReported = true;
        await SuppressAsync(() => _lease.AppliedAsync(ct)).ConfigureAwait(false);
    }

    /// <summary>Records that the write ran and failed on its own terms, with <paramref name="errorMessage"/> as the reason.</summary>
    public async Task FailedAsync(string errorMessage, CancellationToken ct = default)
    {
        if (_lease is null || _outcomeReported)
        {
            return;
        }

        _outcomeReported = true;
        await SuppressAsync(() => _lease.FailedAsync(errorMessage, ct)).ConfigureAwait(false);
    }

    /// <summary>Releases custody first, then completes and disposes any operation this entry opened itself.</summary>
    public async ValueTask DisposeAsync()
    {
        if (_lease is not null)
        {
            await SuppressAsync(async () =>
            {
                await _lease.DisposeAsync().ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        if (_ownedScope is not null)
        {
            await SuppressAsync(() => _ownedScope.CompleteAsync()).ConfigureAwait(false);
            await SuppressAsync(async () =>
            {
                await _ownedScope.DisposeAsync().ConfigureAwait(false);
            }).ConfigureAwait(false);
        }
    }

    private static async Task SuppressAsync(Func<Task> action)
    {
        try
        {
            await action().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "A journal update failed and was ignored so the file operation's own result is preserved.");
        }
    }

    private static void RefuseIfItCannotBeCheckedHere(IOperationScope? scope, string claimPath)
    {
        // Only a write that the open operation requires to carry an approved composition is refused; every other write proceeds.
        if (scope is null || !scope.RequiresApprovedComposition(claimPath))
        {
            return;
        }

        throw new UnapprovedWriteException(
            "'" + System.IO.Path.GetFileName(claimPath) + "' was authorised for a particular revision and this write could not be recorded against it, " +
            "so it was not carried out: nothing would have checked what it published.");
    }

    /// <summary>
    /// Intercepts the custody this entry hands out, so a test can fault its disposal and exercise the failure path.
    /// </summary>
    internal static Func<IFileWriteCustody, IFileWriteCustody>? WrapCustodyForTests;
}
