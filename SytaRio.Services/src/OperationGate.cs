using System.Collections.Concurrent;
using System.Security.Cryptography;
using SytaRio.Core.Exceptions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Data.Connection;

namespace SytaRio.Services;

/// <summary>
/// The public face of the operation system. Owns one <see cref="OperationJournalStore"/> per
/// open catalog and is the only place that composes the journal, the promotion and the retained
/// bytes into a single started operation.
/// </summary>
public sealed class OperationGate : IOperationGate
{
    /// <summary>
    /// Finished operations whose custody is retained before the oldest retained copies are
    /// pruned. Links to versions survive; the copies behind them do not. The second bound, in
    /// bytes, is the budget <see cref="SytaRio.Data.CatalogSettingsStore"/> holds.
    /// </summary>
    private const int MaxRetainedOperations = 20;

    private static readonly AsyncLocal<IOperationScope?> AmbientScope = new();

    private readonly OperationLeaseStore? _leases;
    private readonly IFileVersionService? _versions;
    private readonly ICatalogRowRefresher? _rowRefresher;
    private readonly ConcurrentDictionary<string, OperationJournalStore> _stores =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The custody budget of each open catalog. Read from the catalog's own
    /// <c>catalog_settings</c> on first use rather than assumed, because a budget that quietly
    /// reverted to the default after a restart would be a limit the user chose and then lost
    /// without being told.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _custodyBudgets =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fires immediately before a promotion re-points a snapshot at the version store, with the
    /// path of the copy that has just been moved away from its custody row. Never set in
    /// production.
    /// </summary>
    internal static Action<string>? BeforeRepointingTheCustodySnapshotForTests;

    /// <summary>
    /// Fires after the promotion intent has been recorded and before the retained copy is moved
    /// into the version store. Arguments are the copy's custody path and the blob path it is
    /// about to be moved to. Never set in production.
    /// </summary>
    internal static Action<string, string>? BeforeMovingTheCustodyCopyForTests;

    /// <summary>
    /// Fires immediately before a published write is recorded as having no custody copy.
    /// Never set in production.
    /// </summary>
    internal static Action? BeforeRecordingAReleasedCopyForTests;

    public OperationGate(
        IApplicationStoragePathResolver? storagePaths = null,
        IFileVersionService? versions = null,
        ICatalogRowRefresher? rowRefresher = null)
    {
        _versions = versions;
        _rowRefresher = rowRefresher;
        // A gate without storage paths has no lease store. Operations still run and journal; only
        // cross-instance visibility is lost.
        if (storagePaths is null) return;
        try
        {
            var paths = storagePaths.ResolvePaths();
            _leases = new OperationLeaseStore(Path.Combine(paths.UserDataPath, "config.db"));
        }
        catch (Exception ex)
        {
            // Without the lease store the gate still works; only cross-instance visibility and
            // the next-launch reconciliation are lost. Say so rather than disabling silently.
            Serilog.Log.Warning(ex, "Could not resolve the operation lease store. Unfinished operations will not be discovered at the next launch.");
        }
    }

    /// <inheritdoc />
    public IOperationScope? Current => AmbientScope.Value;

    /// <inheritdoc />
    public IDisposable EnterScope(IOperationScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        var previous = AmbientScope.Value;
        AmbientScope.Value = scope;
        // Disposing the restorer puts back the scope that was current before. Nested scopes then
        // unwind in order within the same async flow.
        return new ScopeRestorer(previous);
    }

    /// <inheritdoc />
    public async Task<IOperationScope> BeginAsync(string catalogFolderPath, OperationPlan plan,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogFolderPath);
        ArgumentNullException.ThrowIfNull(plan);

        var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(catalogFolderPath);
        var store = GetStore(catalogFolderPath);
        var operation = await store.BeginOperationAsync(plan, ct).ConfigureAwait(false);

        // The relational rows are observed now, before anything of this operation has moved.
        await TryObserveRelationsAsync(store, operation.OperationId, plan, catalogRoot, ct)
            .ConfigureAwait(false);
        // The lease is opened after the journal row exists, so a lease found at the next launch
        // always names an operation the journal knows.
        await TryOpenLeaseAsync(operation, catalogRoot, ct).ConfigureAwait(false);
        var budget = await ResolveCustodyBudgetAsync(catalogRoot, ct).ConfigureAwait(false);
        // The lease is released through this callback when the scope completes. A scope that is
        // never completed keeps its lease open, and the operation shows as unfinished.
        return new OperationScope(store, operation, releaseLease: () => TryCloseLeaseAsync(operation.OperationId), versions: _versions, custodyBudgetBytes: budget, catalogRoot: catalogRoot);
    }

    /// <summary>
    /// Records the relational rows that name each node an operation is about to move.
    /// <para>
    /// Only items that expect their relations to stay unchanged are observed. Best-effort: if
    /// the rows cannot be read, the operation goes ahead without them and the failure is
    /// logged. Cancellation is not swallowed.
    /// </para>
    /// </summary>
    private static async Task TryObserveRelationsAsync(OperationJournalStore store,
        Guid operationId, OperationPlan plan, string catalogRoot, CancellationToken ct)
    {
        // Only items tied to a catalog file can have relational rows, so a plan without any skips
        // the journal read.
        if (!plan.Items.Any(item => item.FileId is not null)) return;

        try
        {
            var items = await store.GetItemsAsync(operationId, ct).ConfigureAwait(false);

            var expecting = items.Where(BatchVerifier.ExpectsRelationsUnchanged).ToList();
            if (expecting.Count == 0) return;
            var databasePath = CatalogStoragePathResolver.ResolveDatabasePath(catalogRoot);
            var observedAt = DateTime.UtcNow;
            var rows = await RelationalObservation.ObserveAsync(
                databasePath,
                expecting.Select(item => item.FileId!.Value).Distinct().ToList(), ct)
                .ConfigureAwait(false);
            if (rows is null)
            {
                Serilog.Log.Warning(
                    "The catalog at {CatalogRoot} could not be read for operation {OperationId}; its relational rows are not observed.",
                    catalogRoot, operationId);
                return;
            }

            var itemsByFile = expecting.ToLookup(item => item.FileId!.Value);
            // Several items may share one FileId, so each observed row is recorded against every
            // item that names that file.
            var recorded = rows.SelectMany(row =>
                itemsByFile[row.FileId].Select(item => new OperationItemRelationRecord
                {
                    ItemId = item.ItemId,
                    TableName = row.Table,
                    RowKey = row.RowKey,
                    ValueHash = row.ValueHash,
                })).ToList();
            // Recorded even when empty: "observed, and found unchanged" is an answer.
            await store.RecordItemRelationsAsync(operationId, recorded, observedAt, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Re-thrown so BeginAsync's caller hears the cancellation.
            throw;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex,
                "The relational rows behind operation {OperationId} could not be observed at the start.", operationId);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<OperationLeaseRecord>> GetOpenLeasesAsync(CancellationToken ct = default)
        => _leases is null ? [] : await _leases.GetOpenAsync(ct).ConfigureAwait(false);

    /// <inheritdoc />
    public async Task ReleaseLeaseAsync(Guid operationId, CancellationToken ct = default)
    {
        if (_leases is null) return;
        await _leases.CloseAsync(operationId, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IOperationScope> ResumeAsync(
        string catalogFolderPath,
        Guid operationId,
        IReadOnlyList<Guid> resumableItemIds,
        CancellationToken ct = default)
    {
        var store = GetStore(catalogFolderPath);
        var operation = await store.GetOperationAsync(operationId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Operation '{operationId}' is not in this catalog's journal.");

        // Only the selected undone items return to Planned; everything else stays exactly as
        // the prior attempt recorded it.
        foreach (var itemId in resumableItemIds)
            await store.SetItemStatusAsync(itemId, OperationItemStatus.Planned, ct: ct).ConfigureAwait(false);
        var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(catalogFolderPath);
        await TryOpenLeaseAsync(operation, catalogRoot, ct).ConfigureAwait(false);
        var budget = await ResolveCustodyBudgetAsync(catalogRoot, ct).ConfigureAwait(false);
        return new OperationScope(store, operation, releaseLease: () => TryCloseLeaseAsync(operationId), versions: _versions, custodyBudgetBytes: budget, catalogRoot: catalogRoot);
    }

    private async Task TryOpenLeaseAsync(OperationRecord operation, string catalogRoot, CancellationToken ct)
    {
        if (_leases is null) return;
        try
        {
            var journalPath = CatalogStoragePathResolver.ResolveJournalDatabasePath(catalogRoot);
            await _leases.OpenAsync(operation.OperationId, catalogRoot, journalPath, operation.Kind, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not record the lease for operation {OperationId}.", operation.OperationId);
        }
    }

    private async Task TryCloseLeaseAsync(Guid operationId)
    {
        if (_leases is null) return;
        try { await _leases.CloseAsync(operationId).ConfigureAwait(false); }
        catch (Exception ex)
        {
            // A lease left open is only cosmetic here: the operation is listed as unfinished at
            // the next launch and can be dismissed then.
            Serilog.Log.Warning(ex, "Could not release the lease for operation {OperationId}. It will surface as unfinished at the next launch.", operationId);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<OperationRecord>> GetUnfinishedAsync(string catalogFolderPath,
        CancellationToken ct = default)
        => await GetStore(catalogFolderPath).GetUnfinishedOperationsAsync(ct).ConfigureAwait(false);

    /// <inheritdoc />
    /// <remarks>
    /// Must run once when a catalog opens, before anything else writes through a scope or
    /// promotes into the version store. Running it twice is harmless: a repaired intent is
    /// cleared, so its second pass finds nothing to repair.
    /// </remarks>
    public async Task<int> FinishInterruptedPromotionsAsync(string catalogFolderPath,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogFolderPath);
        var store = GetStore(catalogFolderPath);

        var interrupted = await store.GetInterruptedPromotionsAsync(ct).ConfigureAwait(false);
        var repaired = 0;
        foreach (var snapshot in interrupted)
        {
            ct.ThrowIfCancellationRequested();
            var blobPath = snapshot.PromotingToPath;
            // A row missing either path has no move to finish, so it is skipped and its intent
            // stays in place.
            if (string.IsNullOrWhiteSpace(blobPath) || string.IsNullOrWhiteSpace(snapshot.CustodyPath))
                continue;

            // Both checks are taken up front, and the four combinations below cover every outcome
            // of a move that was interrupted somewhere between intent, move and repoint.
            var blobArrived = File.Exists(blobPath);
            var custodyRemains = File.Exists(snapshot.CustodyPath);
            try
            {
                // Each branch below depends on the pair of existence checks just taken. A file
                // that appears or vanishes between those checks and the branch is settled again on
                // the next launch, because an intent is only cleared by these branches.
                if (blobArrived && !custodyRemains)
                {
                    // The move landed and the repoint did not. Finish repointing at the copy
                    // that is actually there.
                    await store.PromoteSnapshotToVersionStoreAsync(snapshot.SnapshotId, blobPath, ct).ConfigureAwait(false);
                    Serilog.Log.Information(
                        "Finished the interrupted promotion of '{SourcePath}': the journal now names the version store copy at '{BlobPath}'.",
                        snapshot.SourcePath, blobPath);
                    repaired++;
                }
                else if (!blobArrived && custodyRemains)
                {
                    // The journal row landed, the move never ran. The bytes have not been
                    // touched - clear the intent and leave the custody row naming them.
                    await store.AbandonPromotionIntentAsync(snapshot.SnapshotId, ct).ConfigureAwait(false);
                    repaired++;
                }
                else if (blobArrived && custodyRemains)
                {
                    // Both ends hold a file, so existence alone cannot say which is the replaced
                    // revision. The recorded hash decides.
                    if (await SettleATwoCopyPromotionAsync(store, snapshot, blobPath, ct).ConfigureAwait(false))
                        repaired++;
                }
                else
                {
                    // Neither end has the revision the journal recorded. Release the row rather
                    // than leave it pointing at a path that does not exist, and say why.
                    var reason =
                        $"The kept copy was being moved into the version store and is at neither end of that move ('{snapshot.CustodyPath}', '{blobPath}').";
                    // The row is released before the intent is cleared. If the second call fails,
                    // the next pass finds a released row with an intent and lands in this same
                    // branch again.
                    await store.ReleaseSnapshotAsync(snapshot.SnapshotId, reason, ct).ConfigureAwait(false);
                    await store.AbandonPromotionIntentAsync(snapshot.SnapshotId, ct).ConfigureAwait(false);
                    Serilog.Log.Warning(
                        "The kept copy of '{SourcePath}' is at neither end of an interrupted promotion. Undo can no longer use it.",
                        snapshot.SourcePath);
                    repaired++;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Could not finish the interrupted promotion of '{SourcePath}'.", snapshot.SourcePath);
            }
        }

        return repaired;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Scoped to one catalog's journal, on its own connection, and read-only: safe to call
    /// while an operation is writing through a scope of its own.
    /// </remarks>
    public async Task<IReadOnlySet<string>> GetCopiesTheJournalNamesAsync(
        string catalogFolderPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogFolderPath);
        var copies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in await GetStore(catalogFolderPath).GetCopyPathsTheJournalNamesAsync(ct).ConfigureAwait(false))
        {
            // A recorded path that no longer resolves cannot be one of these copies.
            try { copies.Add(Path.GetFullPath(path)); }
            catch (Exception)
            {
            }
        }
        return copies;
    }

    /// <summary>
    /// Settles an interrupted promotion when the file exists at BOTH ends: either the rename
    /// ran and the repoint did not, or the source was re-copied onto the target while the
    /// rename was in flight.
    /// <para>
    /// The recorded hash is the whole of what settles it: the promotion finishes only when the
    /// blob is the recorded revision. Otherwise the intent is cleared and the journal keeps
    /// naming the copy it already names.
    /// </para>
    /// </summary>
    private static async Task<bool> SettleATwoCopyPromotionAsync(OperationJournalStore store,
        OperationFileSnapshotRecord snapshot, string blobPath, CancellationToken ct)
    {
        // Without the hash there is nothing to tell the two copies apart; the journal keeps the
        // path it already names rather than guessing.
        if (string.IsNullOrWhiteSpace(snapshot.ContentSha256))
        {
            await store.AbandonPromotionIntentAsync(snapshot.SnapshotId, ct).ConfigureAwait(false);
            Serilog.Log.Warning(
                "An interrupted promotion of '{SourcePath}' has a copy at both ends and no recorded hash to tell them apart. The journal keeps the one it already names.",
                snapshot.SourcePath);
            return true;
        }

        var custodyIsTheRecordedRevision = await MatchesAsync(snapshot.CustodyPath, snapshot.ContentSha256, ct)
            .ConfigureAwait(false);
        // The custody copy is tested first. A match means the move never took these bytes, so the
        // row already names the right file and only the intent needs clearing.
        if (custodyIsTheRecordedRevision == true)
        {
            await store.AbandonPromotionIntentAsync(snapshot.SnapshotId, ct).ConfigureAwait(false);
            return true;
        }

        var blobIsTheRecordedRevision = await MatchesAsync(blobPath, snapshot.ContentSha256, ct).ConfigureAwait(false);
        // A null from MatchesAsync (unreadable) is not treated as a match. Such a file falls
        // through to abandoning the intent, the conservative outcome.
        if (blobIsTheRecordedRevision == true)
        {
            // The move landed, the repoint did not, and whatever is on the source is a
            // different file that merely shares the name.
            await store.PromoteSnapshotToVersionStoreAsync(snapshot.SnapshotId, blobPath, ct).ConfigureAwait(false);
            Serilog.Log.Information(
                "Finished the interrupted promotion of '{SourcePath}' by the recorded hash: the copy at '{BlobPath}' is the revision that was replaced.",
                snapshot.SourcePath, blobPath);
            return true;
        }

        // Neither end is the recorded revision. The custody row keeps what it keeps.
        await store.AbandonPromotionIntentAsync(snapshot.SnapshotId, ct).ConfigureAwait(false);
        Serilog.Log.Warning(
            "An interrupted promotion of '{SourcePath}' has a file at both ends and neither is the revision the journal recorded. The row keeps naming '{CustodyPath}'.",
            snapshot.SourcePath, snapshot.CustodyPath);
        // Returns true because the intent is cleared either way, so the count of repaired
        // promotions includes this case.
        return true;
    }

    /// <summary>
    /// Whether the file at <paramref name="path"/> holds the given revision - <c>null</c> when
    /// it cannot be read.
    /// </summary>
    private static async Task<bool?> MatchesAsync(string path, string expectedSha256, CancellationToken ct)
    {
        try
        {
            var sha256 = await GuardedPublication.HashFileAsync(path, ct).ConfigureAwait(false);
            return string.Equals(sha256, expectedSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<OperationRecord>> GetHistoryAsync(string catalogFolderPath, int limit = 50,
        CancellationToken ct = default)
        => await GetStore(catalogFolderPath).GetHistoryAsync(limit, ct).ConfigureAwait(false);

    /// <inheritdoc />
    public async Task<IReadOnlyList<OperationItemRecord>> GetItemsAsync(string catalogFolderPath,
        Guid operationId, CancellationToken ct = default)
        => await GetStore(catalogFolderPath).GetItemsAsync(operationId, ct).ConfigureAwait(false);

    /// <inheritdoc />
    public async Task<OperationRecord?> GetOperationAsync(string catalogFolderPath, Guid operationId,
        CancellationToken ct = default)
        => await GetStore(catalogFolderPath).GetOperationAsync(operationId, ct).ConfigureAwait(false);

    /// <inheritdoc />
    /// <remarks>
    /// Nothing here begins an operation or reserves custody, and reading it has no consequence,
    /// so an operation found unfinished can be inspected any number of times before being
    /// applied or cancelled.
    /// </remarks>
    public async Task<IReadOnlyList<OperationRecoveryProposal>> BuildRecoveryPlanAsync(
        string catalogFolderPath, CancellationToken ct = default)
    {
        var store = GetStore(catalogFolderPath);
        var unfinished = await store.GetUnfinishedOperationsAsync(ct).ConfigureAwait(false);
        var proposals = new List<OperationRecoveryProposal>();
        foreach (var operation in unfinished)
        {
            var items = await store.GetItemsAsync(operation.OperationId, ct).ConfigureAwait(false);
            var itemProposals = new List<OperationItemRecoveryProposal>();
            foreach (var item in items)
            {
                itemProposals.Add(await ClassifyItemAsync(store, operation.Status, item, ct).ConfigureAwait(false));
            }

            // Custody is counted only for FileMove operations. Other kinds report no recorded
            // custody at the operation level.
            var snapshots = operation.Kind == "FileMove"
                ? (await store.GetSnapshotsForOperationAsync(operation.OperationId, ct).ConfigureAwait(false)).Count
                : 0;
            proposals.Add(new OperationRecoveryProposal
            {
                Operation = operation,
                Items = itemProposals,
                HasRecordedCustody = snapshots > 0,
            });
        }

        return proposals;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<OperationItemRecoveryProposal>> ReclassifyAsync(
        string catalogFolderPath, Guid operationId, IReadOnlyList<Guid> itemIds, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(itemIds);
        var store = GetStore(catalogFolderPath);
        var operation = await store.GetOperationAsync(operationId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Operation '{operationId}' is not in this catalog's journal.");
        // Ids that are not items of this operation are ignored rather than rejected.
        var wanted = itemIds.ToHashSet();
        // Operation order, as the service returns it, so the result comes back in the same
        // order as BuildRecoveryPlanAsync's own items.
        var items = await store.GetItemsAsync(operationId, ct).ConfigureAwait(false);
        var results = new List<OperationItemRecoveryProposal>();
        foreach (var item in items.Where(candidate => wanted.Contains(candidate.ItemId)))
            results.Add(await ClassifyItemAsync(store, operation.Status, item, ct, fixRevision: true).ConfigureAwait(false));
        return results;
    }

    private static async Task<OperationItemRecoveryProposal> ClassifyItemAsync(OperationJournalStore store,
        OperationStatus operationStatus, OperationItemRecord item, CancellationToken ct, bool fixRevision = false)
    {
        // During an interrupted undo, an item's status describes undo progress, not the original
        // write, so the forward-write rules below do not apply.
        if (operationStatus == OperationStatus.RollingBack)
        {
            // An undo was interrupted. Items it already put back, or recorded as not
            // restorable, need nothing more; items that never touched the file have nothing to
            // put back; everything else is still waiting for the undo.
            return item.Status switch
            {
                OperationItemStatus.Reverted => Propose(item,
                    OperationItemRecoveryAction.NoActionRequired, "Already put back before the undo was interrupted."),
                OperationItemStatus.UndoFailed => Propose(item,
                    OperationItemRecoveryAction.NoActionRequired, "Could not be put back; recorded as such before the undo was interrupted."),
                OperationItemStatus.Planned or OperationItemStatus.Skipped =>
                    Propose(item, OperationItemRecoveryAction.NoActionRequired, "Never touched the file - nothing to put back."),
                _ => Propose(item, OperationItemRecoveryAction.NeedsPuttingBack, "The undo was interrupted before this item was put back.")
            };
        }

        var isRelocation = FileTransferOperationPlan.IsRelocation(item.ChangeKind);
        // Custody for a relocation is reported so the caller knows a copy exists. Classification
        // itself uses only existence at the source and target.
        var hasRecordedCustody = isRelocation &&
            (item.VersionReference is not null ||
             (await store.GetSnapshotsForItemAsync(item.ItemId, ct).ConfigureAwait(false)).Count > 0);

        // A Planned item with no snapshot and no version reference was never claimed. Nothing on
        // disk can differ, so no further check is needed.
        if (item.Status == OperationItemStatus.Planned)
        {
            hasRecordedCustody = hasRecordedCustody || item.VersionReference is not null ||
                (await store.GetSnapshotsForItemAsync(item.ItemId, ct).ConfigureAwait(false)).Count > 0;
            if (!hasRecordedCustody)
                return Propose(item, OperationItemRecoveryAction.NoActionRequired,
                    "Not yet claimed - nothing was touched.");
        }

        // Only Planned, Applying and Failed can be mid-write. Other statuses already record a
        // final outcome.
        if (item.Status is not (OperationItemStatus.Planned or OperationItemStatus.Applying or OperationItemStatus.Failed))
            return Propose(item, OperationItemRecoveryAction.NoActionRequired, $"Already terminal ({item.Status}).")
                with { HasRecordedCustody = hasRecordedCustody };

        if (isRelocation)
            return ClassifyRelocation(item) with { HasRecordedCustody = hasRecordedCustody };

        if (item.VersionReference is not { } versionReference)
            return Propose(item, OperationItemRecoveryAction.NeedsManualReview,
                "Interrupted mid-write with no custody snapshot to compare against.");

        var snapshot = await store.GetSnapshotAsync(versionReference, ct).ConfigureAwait(false);
        // Without the snapshot or the file there is nothing to compare, so the item is left for
        // manual review rather than guessed.
        if (snapshot is null || !File.Exists(snapshot.SourcePath))
            return Propose(item, OperationItemRecoveryAction.NeedsManualReview,
                "Interrupted mid-write and the source file or its snapshot could not be inspected.");

        // Hash-first when a digest was recorded - independent of file timing, unlike the
        // structural comparison below.
        if (!string.IsNullOrEmpty(snapshot.ContentSha256))
        {
            try
            {
                var currentSha256 = await GuardedPublication.HashFileAsync(snapshot.SourcePath, ct).ConfigureAwait(false);
                // Equal hashes mean the file is still the pre-write revision. Any difference,
                // including a partial write, proposes putting it back.
                return string.Equals(currentSha256, snapshot.ContentSha256, StringComparison.OrdinalIgnoreCase)
                    ? new OperationItemRecoveryProposal
                    {
                        Item = item,
                        Action = OperationItemRecoveryAction.NoActionRequired,
                        Reason = "The file still holds the revision recorded before the write - the write never landed.",
                        ObservedSha256 = currentSha256,
                        ObservedPath = snapshot.SourcePath,
                    }
                    : new OperationItemRecoveryProposal
                    {
                        Item = item,
                        Action = OperationItemRecoveryAction.NeedsPuttingBack,
                        Reason = "The file no longer holds the revision recorded before the write - the write may have landed. A retained snapshot is available to roll back to.",
                        ObservedSha256 = currentSha256,
                        ObservedPath = snapshot.SourcePath,
                    };
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return Propose(item, OperationItemRecoveryAction.NeedsManualReview,
                    $"Interrupted mid-write and the file could not be read to compare it: {ex.Message}");
            }
        }

        // Last-resort comparison when no digest was recorded: size and modified time, read once
        // here and read again after the hash when the revision a replay is held to must be fixed.
        var fileInfo = new FileInfo(snapshot.SourcePath);
        bool unchanged;
        try
        {
            // The two-second tolerance allows for coarse timestamp resolution. For example, an
            // original time of 10:00:00.4 against 10:00:01.9 differs by 1.5 s and counts as
            // unchanged.
            unchanged = snapshot.OriginalSize == fileInfo.Length &&
                        snapshot.OriginalModifiedAtUtc is { } original &&
                        Math.Abs((original - fileInfo.LastWriteTimeUtc).TotalSeconds) < 2;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Propose(item, OperationItemRecoveryAction.NeedsManualReview,
                $"Interrupted mid-write and the file could not be inspected to compare it: {ex.Message}",
                ObservedPath: snapshot.SourcePath);
        }

        if (!unchanged)
        {
            return Propose(item, OperationItemRecoveryAction.NeedsPuttingBack,
                "File size or modified time changed - the write may have landed. A retained snapshot is available to roll back to.",
                ObservedPath: snapshot.SourcePath);
        }

        // A plain plan proposal stops here. Only ReclassifyAsync asks for a settled hash to hold a
        // replay to.
        if (!fixRevision)
        {
            return Propose(item, OperationItemRecoveryAction.NoActionRequired,
                "File size and modified time still match the pre-write snapshot - the write never landed.",
                ObservedPath: snapshot.SourcePath);
        }

        string settledSha256;
        bool changedWhileRead;
        try
        {
            settledSha256 = await GuardedPublication.HashFileAsync(snapshot.SourcePath, ct).ConfigureAwait(false);
            var settledFileInfo = new FileInfo(snapshot.SourcePath);
            // Size and time are read again after hashing. If either moved, the hash may mix two
            // revisions and cannot be the one a replay is held to.
            changedWhileRead = settledFileInfo.Length != fileInfo.Length ||
                               settledFileInfo.LastWriteTimeUtc != fileInfo.LastWriteTimeUtc;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Propose(item, OperationItemRecoveryAction.NeedsManualReview,
                $"The file could not be read to fix the revision a replay would be held to: {ex.Message}",
                ObservedPath: snapshot.SourcePath);
        }

        if (changedWhileRead)
        {
            return Propose(item, OperationItemRecoveryAction.NeedsPuttingBack,
                "The file changed while it was being read, so what a replay would be held to could not be established.",
                ObservedPath: snapshot.SourcePath);
        }

        return Propose(item, OperationItemRecoveryAction.NoActionRequired,
            "File size and modified time still match the pre-write snapshot - the write never landed.",
            ObservedPath: snapshot.SourcePath, ObservedSha256: settledSha256);
    }

    /// <summary>
    /// Compares each path of a half-finished move against the journal's recorded endpoints.
    /// <para>
    /// Never hashes: a move's window spans a rename, which moves no bytes, so the question
    /// "where did the file go" needs only "is it at the source" and "is it at the target".
    /// </para>
    /// </summary>
    private static OperationItemRecoveryProposal ClassifyRelocation(OperationItemRecord item)
    {
        var atSource = item.SourcePath is not null && File.Exists(item.SourcePath);
        var atTarget = item.TargetPath is not null && File.Exists(item.TargetPath);
        // A move with no target recorded never got as far as choosing a destination, so the file
        // is treated as still at its source.
        if (item.TargetPath is null || (atSource && !atTarget))
            return Propose(item, OperationItemRecoveryAction.NoActionRequired,
                "The file was never moved - it is still where it started.");
        if (atTarget && !atSource)
            return Propose(item, OperationItemRecoveryAction.NoActionRequired,
                "The file is already at its destination; only the catalog bookkeeping may be unfinished.");
        // Both paths holding a file cannot be told apart without hashing, so the item is left to
        // the user.
        if (atSource)
            return Propose(item, OperationItemRecoveryAction.NeedsManualReview,
                "The file exists at BOTH paths - a copy that landed, or a move that was interrupted between the two.");
        return Propose(item, OperationItemRecoveryAction.NeedsManualReview,
            "The file is at neither path any more.");
    }

    private static OperationItemRecoveryProposal Propose(OperationItemRecord item,
        OperationItemRecoveryAction action, string reason, string? ObservedPath = null, string? ObservedSha256 = null)
        => new()
        {
            Item = item,
            Action = action,
            Reason = reason,
            ObservedPath = ObservedPath,
            ObservedSha256 = ObservedSha256,
        };

    /// <inheritdoc />
    public async Task<OperationRecord> CancelUntouchedMoveAsync(string catalogFolderPath, Guid operationId,
        CancellationToken ct = default)
    {
        var operation = await GetStore(catalogFolderPath).CancelUntouchedMoveAsync(operationId, ct).ConfigureAwait(false);
        await TryCloseLeaseAsync(operationId).ConfigureAwait(false);
        return operation;
    }

    /// <inheritdoc />
    public async Task<OperationRecord> AcceptCurrentStateAsync(string catalogFolderPath,
        OperationRecoveryProposal approved, CancellationToken ct = default)
    {
        var operation = await GetStore(catalogFolderPath).AcceptCurrentStateAsync(approved, ct).ConfigureAwait(false);
        await TryCloseLeaseAsync(approved.Operation.OperationId).ConfigureAwait(false);
        return operation;
    }

    /// <inheritdoc />
    public async Task<OperationRecord> RollBackAsync(string catalogFolderPath, Guid operationId,
        CancellationToken ct = default)
    {
        var store = GetStore(catalogFolderPath);
        var operation = await store.GetOperationAsync(operationId, ct).ConfigureAwait(false);
        // An earlier undo of this operation was interrupted: every item it may have reached has
        // its catalog rows refreshed, whatever this pass finds.
        var resumingAnUndo = operation?.Status == OperationStatus.RollingBack;

        var items = await store.GetItemsAsync(operationId, ct).ConfigureAwait(false);
        var anyFailure = false;
        var restoredPaths = new List<string>();

        // The status is set before any file is touched. A crash mid-rollback is then classified as
        // an interrupted undo, and a second RollBackAsync knows it is resuming.
        await store.MarkOperationStatusAsync(operationId, OperationStatus.RollingBack, ct).ConfigureAwait(false);

        // In plan order, one item at a time.
        foreach (var item in items)
        {
            // Reverted items are not restored again. Their paths are still collected so the
            // catalog rows follow if an earlier pass was interrupted before refreshing them.
            if (item.Status == OperationItemStatus.Reverted)
            {
                // Already put back before an interruption: only its catalog rows follow again.
                foreach (var reverted in await store.GetSnapshotsForItemAsync(item.ItemId, ct).ConfigureAwait(false))
                    restoredPaths.Add(reverted.SourcePath);
                if (!string.IsNullOrEmpty(item.SourcePath)) restoredPaths.Add(item.SourcePath);
                if (!string.IsNullOrEmpty(item.TargetPath)) restoredPaths.Add(item.TargetPath);
                continue;
            }

            var snapshots = await store.GetSnapshotsForItemAsync(item.ItemId, ct).ConfigureAwait(false);
            // A Planned item with a snapshot or version reference was claimed far enough to take
            // custody, so it counts as touched even though its status never advanced.
            var wasTouched = item.Status is OperationItemStatus.Applying or OperationItemStatus.Applied
                                 or OperationItemStatus.Failed or OperationItemStatus.UndoFailed
                             || (item.Status == OperationItemStatus.Planned &&
                                 (snapshots.Count > 0 || item.VersionReference is not null));

            // Some items name their snapshot only through VersionReference. That single snapshot
            // is used when no snapshot is linked to the item.
            if (snapshots.Count == 0 && item.VersionReference is { } versionReference)
            {
                var referenced = await store.GetSnapshotAsync(versionReference, ct).ConfigureAwait(false);
                if (referenced is not null)
                    snapshots = [referenced];
            }

            if (snapshots.Count == 0)
            {
                if (wasTouched)
                {
                    anyFailure = true;
                    await store.SetItemStatusAsync(item.ItemId, OperationItemStatus.UndoFailed,
                        "No custody snapshot was recorded for this item - it cannot be restored.", ct).ConfigureAwait(false);
                }
                else
                {
                    // Never touched the file: nothing to put back.
                    await store.SetItemStatusAsync(item.ItemId, OperationItemStatus.Reverted, ct: ct).ConfigureAwait(false);
                }

                continue;
            }

            // Snapshots whose publication never happened, and records of files the operation
            // created, hold nothing to put back.
            var candidates = snapshots
                .Where(candidate => candidate.PublicationState != PublicationState.NotStarted)
                .Where(candidate => candidate.VersionKind != FileVersionKind.Locator)
                .ToList();
            // When resuming an undo, or after an earlier UndoFailed, rows are refreshed even if
            // nothing is restored now. The interrupted pass may have changed the files already.
            var refreshRegardless = item.Status == OperationItemStatus.UndoFailed || (resumingAnUndo && wasTouched);
            var refused = false;
            string? refusal = null;
            var restored = new List<string>();

            foreach (var snapshot in candidates)
            {
                var restoringATransfer = FileTransferOperationPlan.ArrivesAsItself(item.ChangeKind);
                var (outcome, outcomeDetail) = await RestoreSnapshotAsync(snapshot, restoringATransfer, ct).ConfigureAwait(false);
                if (outcome is RestoreOutcome.Restored or RestoreOutcome.AlreadyRestored)
                {
                    restored.Add(snapshot.SourcePath);
                }
                else if (outcome == RestoreOutcome.Refused)
                {
                    refused = true;
                    refusal ??= outcomeDetail;
                }
            }

            // A refusal on an untouched item is not counted as a failure, since there was nothing
            // of its write to put back.
            if (refused && wasTouched)
            {
                anyFailure = true;
                await store.SetItemStatusAsync(item.ItemId, OperationItemStatus.UndoFailed, refusal, ct).ConfigureAwait(false);
            }
            else if (restored.Count > 0)
            {
                await store.SetItemStatusAsync(item.ItemId, OperationItemStatus.Reverted, ct: ct).ConfigureAwait(false);
            }

            if (restored.Count > 0 || refreshRegardless)
            {
                restoredPaths.AddRange(restored);
                if (refreshRegardless)
                    restoredPaths.AddRange(snapshots.Select(candidate => candidate.SourcePath));
                if (!string.IsNullOrEmpty(item.SourcePath)) restoredPaths.Add(item.SourcePath);
                if (!string.IsNullOrEmpty(item.TargetPath)) restoredPaths.Add(item.TargetPath);
            }
        }

        // Only now - every copy has been put back - do the catalog rows follow that work.
        await RefreshCatalogRowsAsync(restoredPaths, ct).ConfigureAwait(false);

        // A single item that could not be put back makes the whole operation RollbackFailed. The items
        // that were restored stay Reverted.
        await store.MarkOperationStatusAsync(operationId,
            anyFailure ? OperationStatus.RollbackFailed : OperationStatus.Undone, ct).ConfigureAwait(false);
        await TryCloseLeaseAsync(operationId).ConfigureAwait(false);
        return await store.GetOperationAsync(operationId, ct).ConfigureAwait(false)
               ?? throw new InvalidOperationException($"Operation '{operationId}' was rolled back but could not be re-read from the journal.");
    }

    private static async Task<string?> FirstSnapshotPathAsync(OperationJournalStore store,
        OperationItemRecord item, CancellationToken ct)
        => (await store.GetSnapshotsForItemAsync(item.ItemId, ct).ConfigureAwait(false))
            .FirstOrDefault()?.SourcePath;

    private async Task RefreshCatalogRowsAsync(IReadOnlyList<string> restoredPaths, CancellationToken ct)
    {
        // Paths are deduplicated case-insensitively, because a rollback collects the same file
        // through its snapshots, source and target.
        if (restoredPaths.Count == 0) return;
        // No refresher wired: the rows are left for the catalog's own reconciliation.
        if (_rowRefresher is null) return;
        foreach (var path in restoredPaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                await _rowRefresher.RefreshAsync(path, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not a result: swallowing it would let RollBackAsync mark the
                // whole operation finished with the rest of its rows never attended to.
                throw;
            }
            catch (Exception ex)
            {
                // Not fatal: the file has been put back; only its catalog row lags behind.
                Serilog.Log.Warning(ex, "Rolled back '{Path}' but could not refresh its catalog row.", path);
            }
        }
    }

    private enum RestoreOutcome { Restored, AlreadyRestored, Refused }

    /// <summary>
    /// Puts one retained revision back. Verifies the stored copy first: a retained revision
    /// that is incomplete would be worse than the modified file it was meant to restore.
    /// </summary>
    private static async Task<(RestoreOutcome Outcome, string? Detail)> RestoreSnapshotAsync(
        OperationFileSnapshotRecord snapshot, bool restoringATransfer, CancellationToken ct)
    {
        // Nothing here may throw except cancellation: a failure to put one revision back is
        // reported as Refused, and reaches the item's own outcome.
        try
        {
            if (snapshot is null ||
                !snapshot.IsRetained ||
                snapshot.CustodyPath is null ||
                !File.Exists(snapshot.CustodyPath))
            {
                return (RestoreOutcome.Refused, snapshot.ReleaseReason ??
                    "The custody copy for this item is no longer available - it cannot be restored.");
            }

            var custodySize = new FileInfo(snapshot.CustodyPath).Length;
            // The size check is cheap and catches truncated copies before any hashing. For
            // example, a 3,000,000-byte original with a 1,048,576-byte copy is refused here.
            if (snapshot.OriginalSize is { } expectedSize && custodySize != expectedSize)
                return (RestoreOutcome.Refused,
                    $"The custody copy is incomplete ({custodySize:N0} of {expectedSize:N0} bytes) - restoring from it would damage the file it was meant to protect.");

            // A guarded write is restored only through the checks on its receipt.
            if (snapshot.PublicationState is not null)
                return await RestoreGuardedAsync(snapshot, restoringATransfer, ct).ConfigureAwait(false);

            // Unguarded snapshots have no receipt to check against, so the copy overwrites the
            // source directly once it exists and is the right size.
            File.Copy(snapshot.CustodyPath, snapshot.SourcePath, overwrite: true);
            return (RestoreOutcome.Restored, null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not a refusal: RollBackAsync must stop rather than finish the run.
            throw;
        }
        catch (Exception ex)
        {
            // Any I/O failure becomes a refusal so that one bad item marks itself UndoFailed and
            // the rollback carries on with the rest.
            return (RestoreOutcome.Refused,
                $"The file or its custody copy could not be read to check it: {ex.Message}");
        }
    }

    private static async Task<(RestoreOutcome, string?)> RestoreGuardedAsync(
        OperationFileSnapshotRecord snapshot, bool restoringATransfer, CancellationToken ct)
    {
        // "Publication cannot be confirmed" and "not published" are different answers.
        if (snapshot.PublicationState == PublicationState.Unknown)
        {
            return (RestoreOutcome.Refused,
                "The outcome of this write was never recorded, so what is at the file now cannot be told from what was published - not restoring over it.");
        }

        if (snapshot.PublicationState == PublicationState.NotStarted)
        {
            // Nothing was published here, so there is nothing of this write to undo; the reason
            // already recorded is the thing to say.
            return (RestoreOutcome.Refused, snapshot.ReleaseReason is { Length: > 0 } reason
                ? $"This write published nothing, so there is nothing to undo: {reason}"
                : "This write published nothing, so there is nothing to undo.");
        }

        // Both hashes are needed: ContentSha256 checks the custody copy and what counts as already
        // restored, and PublishedSha256 proves nobody edited the file since.
        if (string.IsNullOrEmpty(snapshot.ContentSha256) || string.IsNullOrEmpty(snapshot.PublishedSha256))
        {
            return (RestoreOutcome.Refused,
                "The receipt for this write is incomplete, so the restore cannot be checked - not restoring over it.");
        }

        var custodyContent = await GuardedPublication.HashFileAsync(snapshot.CustodyPath!, ct).ConfigureAwait(false);
        // A custody copy whose hash differs from the one recorded when it was taken would not
        // restore the original, so it is refused even though its size matched.
        if (!string.Equals(custodyContent, snapshot.ContentSha256, StringComparison.OrdinalIgnoreCase))
        {
            return (RestoreOutcome.Refused,
                "The custody copy does not match the digest recorded when it was taken - restoring from it would not restore the original.");
        }

        // A write that published absence is undone by putting the removed file back.
        if (snapshot.PublishedAbsence)
            return await PutBackWhatWasRemovedAsync(snapshot, ct).ConfigureAwait(false);

        // A missing file is not the published revision, so nothing is recreated over the gap.
        if (!File.Exists(snapshot.SourcePath))
        {
            return (RestoreOutcome.Refused,
                "The file is no longer there. Absence is not the revision that was published, so nothing is put in its place.");
        }

        var current = await GuardedPublication.HashFileAsync(snapshot.SourcePath, ct).ConfigureAwait(false);
        // The file already holds the pre-write revision, so there is nothing to copy. This also
        // makes a repeated rollback a no-op.
        if (string.Equals(current, snapshot.ContentSha256, StringComparison.OrdinalIgnoreCase))
            return (RestoreOutcome.AlreadyRestored, null);

        // What is at the path must be what a successful publication left there - otherwise
        // somebody has edited the file since, and undoing now would destroy their work.
        if (!string.Equals(current, snapshot.PublishedSha256, StringComparison.OrdinalIgnoreCase))
        {
            return (RestoreOutcome.Refused,
                "The file has changed since it was published - somebody edited it after this write - and undoing over that would destroy their work.");
        }

        // A transfer is put back without replacing what is at the path.
        var allowDestinationRemoval = !restoringATransfer;
        var staged = SafeWriteScratch.CreateWritePath(snapshot.SourcePath);
        var restored = false;
        var moveMayHaveRun = false;
        try
        {
            // The copy goes to a staged path first, so publication can check hashes and swap it in
            // whole. A reader never sees a partial file at the source.
            File.Copy(snapshot.CustodyPath!, staged, overwrite: false);
            try
            {
                await GuardedPublication.PublishAsync(staged, snapshot.SourcePath, expectedTargetSha256: snapshot.PublishedSha256,
                    snapshot.ContentSha256, carryTheReplacedFilesIdentity: allowDestinationRemoval, ct).ConfigureAwait(false);
            }
            catch (PublicationMoveException)
            {
                moveMayHaveRun = true;
                throw;
            }

            restored = true;
            return (RestoreOutcome.Restored, null);
        }
        finally
        {
            // When the move may have run, the staged file may be the only copy of the bytes:
            // keep it and say where.
            if (restored || !moveMayHaveRun)
                SafeWriteScratch.TryDelete(staged);
            else
                Serilog.Log.Warning(
                    "Undoing '{SourcePath}' failed after the replacement may have run, so the copy being put back is kept at '{StagePath}'.",
                    snapshot.SourcePath, staged);
        }
    }

    private static async Task<(RestoreOutcome, string?)> PutBackWhatWasRemovedAsync(OperationFileSnapshotRecord snapshot, CancellationToken ct)
    {
        if (File.Exists(snapshot.SourcePath))
        {
            var sha256 = await GuardedPublication.HashFileAsync(snapshot.SourcePath, ct).ConfigureAwait(false);
            // Something at the path means absence was already undone, or something new arrived.
            // Only the exact recorded revision counts as restored; anything else is refused so it
            // is not destroyed.
            return string.Equals(sha256, snapshot.ContentSha256, StringComparison.OrdinalIgnoreCase)
                ? (RestoreOutcome.AlreadyRestored, null)
                : (RestoreOutcome.Refused,
                    "Something else is at that path now, and this write left it empty - putting the copy back would destroy whatever arrived since.");
        }

        // Temp + rename: a reader must never see a half-copied file at the source. The staged
        // copy is removed once the rename has taken it.
        var staged = SafeWriteScratch.CreateWritePath(snapshot.SourcePath);
        var restored = false;
        var moveMayHaveRun = false;
        try
        {
            File.Copy(snapshot.CustodyPath!, staged, overwrite: false);
            try
            {
                // expectedTargetSha256 is null because the path was
                // empty when checked. A file arriving in between is not overwritten.
                await GuardedPublication.PublishAsync(staged, snapshot.SourcePath, expectedTargetSha256: null,
                    snapshot.ContentSha256, carryTheReplacedFilesIdentity: false, ct).ConfigureAwait(false);
            }
            catch (PublicationMoveException)
            {
                moveMayHaveRun = true;
                throw;
            }

            restored = true;
            return (RestoreOutcome.Restored, null);
        }
        finally
        {
            if (restored || !moveMayHaveRun)
            {
                SafeWriteScratch.TryDelete(staged);
            }
            else
            {
                Serilog.Log.Warning(
                    "Putting '{SourcePath}' back failed after the creation may have run, so the copy being put back is kept at '{StagePath}'.",
                    snapshot.SourcePath, staged);
            }
        }
    }

    private async Task<long> ResolveCustodyBudgetAsync(string catalogFolderPath, CancellationToken ct)
    {
        var catalogRoot = CatalogStoragePathResolver.ResolveCatalogRootForPath(catalogFolderPath);
        // The budget is cached per catalog root. A changed setting takes effect only after
        // InvalidateCustodyBudget.
        if (_custodyBudgets.TryGetValue(catalogRoot, out var cached)) return cached;

        long budget;
        try
        {
            budget = await CatalogSettingsStore
                .GetUndoHistoryBytesAsync(CatalogStoragePathResolver.ResolveDatabasePath(catalogRoot), ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Could not read the undo-history budget for '{CatalogRoot}'; using the default.", catalogRoot);
            // The fallback is 2 GiB: 2 × 1024 × 1024 × 1024 = 2,147,483,648 bytes. It is cached
            // like a read value, so a failed read is not retried until invalidated.
            budget = 2L * 1024 * 1024 * 1024;
        }
        _custodyBudgets[catalogRoot] = budget;
        return budget;
    }

    /// <summary>
    /// Forgets a catalog's cached custody budget so the next operation re-reads it. Called when
    /// the user changes the setting, so the change governs the very next operation.
    /// </summary>
    public void InvalidateCustodyBudget(string catalogFolderPath)
        => _custodyBudgets.TryRemove(CatalogStoragePathResolver.ResolveCatalogRootForPath(catalogFolderPath), out _);

    private OperationJournalStore GetStore(string catalogFolderPath)
    {
        var journalPath = CatalogStoragePathResolver.ResolveJournalDatabasePath(
            CatalogStoragePathResolver.ResolveCatalogRootForPath(catalogFolderPath), true);
        // Normalising to a full path means different spellings of one catalog share one store and
        // its journal connection.
        var key = Path.GetFullPath(journalPath);
        return _stores.GetOrAdd(key, path => new OperationJournalStore(path));
    }

    private sealed class ScopeRestorer : IDisposable
    {
        private readonly IOperationScope? _previous;
        public ScopeRestorer(IOperationScope? previous) => _previous = previous;
        public void Dispose() => AmbientScope.Value = _previous;
    }

    /// <summary>
    /// Every revision an operation has been approved to write, so everything that writes
    /// during an operation can be asked what it is allowed to write. Keyed by item rather than
    /// by path: two items may name one file.
    /// </summary>
    private sealed class AuthorisedRevisions
    {
        private readonly Dictionary<Guid, (string Path, string Sha256)> _byItem = new();
        private readonly HashSet<string> _claimedAs = new(StringComparer.OrdinalIgnoreCase);

        public void Require(Guid itemId, string sourcePath, string sha256, string? claimedAs)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
            ArgumentException.ThrowIfNullOrWhiteSpace(sha256);
            lock (_byItem)
            {
                // A later Require for the same item replaces its earlier approval. Claimed paths
                // only accumulate.
                _byItem[itemId] = (Path.GetFullPath(sourcePath), sha256);
                if (!string.IsNullOrWhiteSpace(claimedAs))
                    _claimedAs.Add(Path.GetFullPath(claimedAs));
            }
        }

        public bool Covers(string sourcePath)
        {
            var key = Path.GetFullPath(sourcePath);
            lock (_byItem)
            {
                // A path counts as covered if any item approved it or it was claimed as a new
                // name, so writes to either path must go through the checks.
                return _claimedAs.Contains(key) ||
                       _byItem.Values.Any(approved => string.Equals(approved.Path, key, StringComparison.OrdinalIgnoreCase));
            }
        }

        public void Check(Guid itemId, string sourcePath, string composedAgainstSha256)
        {
            lock (_byItem)
            {
                // Items with no approval are not checked here. Only approved compositions are held
                // to their path and revision.
                if (!_byItem.TryGetValue(itemId, out var approved)) return;

                var fullPath = Path.GetFullPath(sourcePath);
                if (!string.Equals(approved.Path, fullPath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"this write was authorised for '{Path.GetFileName(approved.Path)}' and went to " +
                        $"'{Path.GetFileName(sourcePath)}' instead, so it was not carried out: the file it would " +
                        "have changed is not the one that was approved.");
                }

                if (!string.Equals(approved.Sha256, composedAgainstSha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"'{Path.GetFileName(sourcePath)}' changed after this write was authorised, so it was not carried out: what was approved was a different revision of the file.");
                }
            }
        }

        public void CheckCreation(Guid itemId, string sourcePath)
        {
            lock (_byItem)
            {
                // Any approval for the item means an existing file was expected, so creating a new
                // one is refused outright.
                if (!_byItem.TryGetValue(itemId, out var approved)) return;

                throw new InvalidOperationException(
                    $"this write was approved as a change to '{Path.GetFileName(approved.Path)}', which is not there " +
                    $"now, so creating '{Path.GetFileName(sourcePath)}' was not carried out: creating a file is a " +
                    "different thing from the change that was approved.");
            }
        }

        public void Published(Guid itemId, string sourcePath, string? publishedSha256)
        {
            // With no published hash, there is no new revision to move the approvals on to, so
            // they stay as they were.
            if (string.IsNullOrEmpty(publishedSha256)) return;

            var fullPath = Path.GetFullPath(sourcePath);
            lock (_byItem)
            {
                // Every approval of the file now names the revision that was just published.
                foreach (var entry in _byItem.ToList())
                {
                    if (string.Equals(entry.Value.Path, fullPath, StringComparison.OrdinalIgnoreCase))
                        _byItem[entry.Key] = (entry.Value.Path, publishedSha256);
                }
            }
        }
    }

    private sealed class OperationScope : IOperationScope, IAsyncDisposable
    {
        private readonly OperationJournalStore _store;
        private readonly Func<Task> _releaseLease;
        private readonly IFileVersionService? _versions;
        private readonly long _custodyBudgetBytes;
        private readonly string _catalogRoot;
        private readonly AuthorisedRevisions _authorised;

        public OperationScope(OperationJournalStore store, OperationRecord operation, Func<Task> releaseLease,
            IFileVersionService? versions, long custodyBudgetBytes, string catalogRoot)
        {
            _store = store;
            _releaseLease = releaseLease;
            _versions = versions;
            _custodyBudgetBytes = custodyBudgetBytes;
            _catalogRoot = catalogRoot;
            OperationId = operation.OperationId;
            Operation = operation;
            _authorised = new AuthorisedRevisions();
        }

        public Guid OperationId { get; }

        public OperationRecord Operation { get; }

        public void RequireCompositionAgainst(Guid itemId, string sourcePath, string sha256, string? claimedAs = null)
            => _authorised.Require(itemId, sourcePath, sha256, claimedAs);

        public bool RequiresApprovedComposition(string sourcePath)
            => !string.IsNullOrWhiteSpace(sourcePath) && _authorised.Covers(sourcePath);

        public Task RefuseItemAsync(Guid itemId, string reason, CancellationToken ct = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(reason);
            return _store.SetItemStatusAsync(itemId, OperationItemStatus.Failed, reason, ct);
        }

        public async Task<IOperationItemLease?> ClaimNextAsync(CancellationToken ct = default)
        {
            var item = await _store.ClaimNextPlannedItemAsync(OperationId, ct).ConfigureAwait(false);
            return item is null ? null : new OperationItemLease(_store, item, _versions, Operation.VerifyContentHashes, _authorised);
        }

        public async Task<IOperationItemLease?> ClaimForPathAsync(string sourcePath, CancellationToken ct = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
            var item = await _store.ClaimItemForPathAsync(OperationId, sourcePath, ct).ConfigureAwait(false);
            return item is null ? null : new OperationItemLease(_store, item, _versions, Operation.VerifyContentHashes, _authorised);
        }

        public async Task<IOperationItemLease?> ClaimItemAsync(Guid itemId, CancellationToken ct = default)
        {
            var item = await _store.ClaimItemAsync(OperationId, itemId, ct).ConfigureAwait(false);
            return item is null ? null : new OperationItemLease(_store, item, _versions, Operation.VerifyContentHashes, _authorised);
        }

        public async Task<OperationRecord> CompleteAsync(CancellationToken ct = default)
        {
            // Verification failures other than cancellation become a NotRun report, so completion
            // is never blocked by a failed verification.
            var report = await VerifyAsync(ct).ConfigureAwait(false);
            var completed = await _store.CompleteOperationAsync(OperationId, report, ct).ConfigureAwait(false);
            // Pruning runs after the operation is recorded complete, and passes this operation's
            // id.
            await _store.PruneCustodyAsync(MaxRetainedOperations, _custodyBudgetBytes, OperationId, ct).ConfigureAwait(false);
            await _releaseLease().ConfigureAwait(false);
            return completed;
        }

        private async Task<BatchVerificationReport> VerifyAsync(CancellationToken ct)
        {
            try
            {
                var items = await _store.GetItemsAsync(OperationId, ct).ConfigureAwait(false);
                var snapshots = await _store.GetSnapshotsForOperationAsync(OperationId, ct).ConfigureAwait(false);
                var operation = await _store.GetOperationAsync(OperationId, ct).ConfigureAwait(false);
                // Relations are compared only when they were observed at the start.
                var relations = operation?.RelationsObservedAtUtc is null
                    ? null
                    : await _store.GetItemRelationsAsync(OperationId, ct).ConfigureAwait(false);
                return await new BatchVerifier(_catalogRoot)
                    .VerifyAsync(items, snapshots, relations, operation, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "The batch verification for operation {OperationId} could not run.", OperationId);
                // The report carries the exception type and message so the completed record says
                // why verification was skipped.
                return BatchVerificationReport.NotRun($"{ex.GetType().Name}: {ex.Message}");
            }
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class OperationItemLease : IOperationItemLease, IAsyncDisposable, IFileWriteCustody
    {
        private readonly OperationJournalStore _store;
        private readonly IFileVersionService? _versions;
        private readonly bool _hashBeforeWriting;
        private readonly AuthorisedRevisions? _authorisedRevisions;
        private bool _outcomeReported;
        private readonly Dictionary<string, FileCustodyGrant> _reservedGrants;

        public OperationItemLease(OperationJournalStore store, OperationItemRecord item, IFileVersionService? versions,
            bool hashBeforeWriting, AuthorisedRevisions? authorisedRevisions = null)
        {
            _store = store;
            _versions = versions;
            _hashBeforeWriting = hashBeforeWriting;
            _authorisedRevisions = authorisedRevisions;
            _reservedGrants = new Dictionary<string, FileCustodyGrant>(StringComparer.OrdinalIgnoreCase);
            Item = item;
        }

        public OperationItemRecord Item { get; }

        public IFileWriteCustody Custody => this;

        public async Task<FileCustodyGrant?> TakeCustodyAsync(string sourcePath, CancellationToken ct = default)
        {
            var grant = await ReserveCustodyCoreAsync(sourcePath, ct).ConfigureAwait(false);
            if (grant is null) return null;
            try
            {
                // The custody path has a fresh GUID name, so overwrite only matters if a file was
                // left at that exact path.
                File.Copy(sourcePath, grant.CustodyPath, overwrite: true);
                return grant;
            }
            catch (Exception)
            {
                // A copy that failed midway is not trusted. The row is released and the operation
                // marked not undoable rather than left naming a partial file.
                await DowngradeToNoCustodyAsync(grant.SnapshotId, "The custody copy could not be written.", ct).ConfigureAwait(false);
                return null;
            }
        }

        private async Task<FileCustodyGrant?> ReserveCustodyCoreAsync(string sourcePath, CancellationToken ct,
            (long Size, string Sha256)? composedAgainst = null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
            // A guarded write may target a path that does not exist yet. Its size and hash come
            // from composedAgainst, so existence is only required for unguarded custody.
            if (composedAgainst is null && !File.Exists(sourcePath)) return null;

            var fileInfo = new FileInfo(sourcePath);
            var snapshotId = Guid.NewGuid();
            string? custodyPath = null;
            var versionKind = FileVersionKind.None;
            try
            {
                var directory = Path.GetDirectoryName(sourcePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    var custodyDirectory = Path.Combine(
                        CatalogStoragePathResolver.ResolveSidecarDirectory(directory, true),
                        "operations", Item.OperationId.ToString("N"));
                    Directory.CreateDirectory(custodyDirectory);
                    custodyPath = Path.Combine(custodyDirectory, $"{snapshotId:N}{Path.GetExtension(sourcePath)}");
                    versionKind = FileVersionKind.CustodyCopy;
                }
            }
            catch (Exception)
            {
                custodyPath = null;
                versionKind = FileVersionKind.None;
            }

            await _store.CreateSnapshotAsync(snapshotId, Item.OperationId, Item.ItemId, sourcePath, versionKind, custodyPath,
                composedAgainst?.Size ?? fileInfo.Length,
                fileInfo.Exists ? fileInfo.LastWriteTimeUtc : null,
                composedAgainst?.Sha256 ?? HashBeforeTheWrite(sourcePath), ct).ConfigureAwait(false);

            // The snapshot row is written even without a copy, so the journal still records the
            // before-size, time and hash. Only undo for the whole operation is given up.
            if (versionKind == FileVersionKind.None)
            {
                // No copy could be placed: the operation can no longer be undone as a whole.
                await _store.ClearUndoableFlagAsync(Item.OperationId, ct).ConfigureAwait(false);
                return null;
            }

            return new FileCustodyGrant { SnapshotId = snapshotId, CustodyPath = custodyPath! };
        }

        private string? HashBeforeTheWrite(string sourcePath)
        {
            if (!_hashBeforeWriting) return null;
            try
            {
                using var stream = File.OpenRead(sourcePath);
                return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "The before-hash of '{SourcePath}' could not be taken; completion will report it as not proven.", sourcePath);
                return null;
            }
        }

        private async Task DowngradeToNoCustodyAsync(Guid snapshotId, string reason, CancellationToken ct)
        {
            await _store.ReleaseSnapshotAsync(snapshotId, reason, ct).ConfigureAwait(false);
            await _store.ClearUndoableFlagAsync(Item.OperationId, ct).ConfigureAwait(false);
        }

        async Task<string?> IFileWriteCustody.RequestCustodyPathAsync(string sourcePath, CancellationToken ct)
        {
            var grant = await ReserveCustodyCoreAsync(sourcePath, ct).ConfigureAwait(false);
            if (grant is null) return null;
            _reservedGrants[sourcePath] = grant;
            return grant.CustodyPath;
        }

        async Task IFileWriteCustody.ConfirmCustodyAsync(string sourcePath, CancellationToken ct)
        {
            // Only paths reserved through this lease have a grant. Confirming anything else does
            // nothing.
            if (!_reservedGrants.TryGetValue(sourcePath, out var grant)) return;
            if (!File.Exists(grant.CustodyPath))
            {
                await DowngradeToNoCustodyAsync(grant.SnapshotId, "The custody copy was reserved but never written.", ct).ConfigureAwait(false);
                return;
            }

            await TryPromoteToVersionStoreAsync(sourcePath, grant, ct).ConfigureAwait(false);
        }

        async Task<string?> IFileWriteCustody.RequestGuardedCustodyPathAsync(string sourcePath, long composedAgainstSize,
            string composedAgainstSha256, CancellationToken ct)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(composedAgainstSha256);
            // The check runs before any snapshot row is created. A write aimed at the wrong file
            // or a stale revision then throws without leaving a reservation behind.
            _authorisedRevisions?.Check(Item.ItemId, sourcePath, composedAgainstSha256);
            var grant = await ReserveCustodyCoreAsync(sourcePath, ct, (composedAgainstSize, composedAgainstSha256)).ConfigureAwait(false);
            if (grant is null) return null;
            _reservedGrants[sourcePath] = grant;
            // Unknown is set right after the reservation. If a crash comes before the outcome is
            // confirmed, RestoreGuardedAsync refuses to restore over a write whose result was
            // never recorded.
            await _store.MarkSnapshotPublicationAsync(grant.SnapshotId, PublicationState.Unknown, ct).ConfigureAwait(false);
            return grant.CustodyPath;
        }

        async Task<CustodyOutcome> IFileWriteCustody.ConfirmCustodyAsync(string sourcePath, PublicationReceipt receipt,
            string? custodySha256, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(receipt);
            // The approved revision moves forward before any early return, so a second write to
            // the same file in this operation is checked against what was just published.
            _authorisedRevisions?.Published(Item.ItemId, sourcePath, receipt.PublishedSha256);
            if (!_reservedGrants.TryGetValue(sourcePath, out var grant))
                return CustodyOutcome.NothingWasHeld;

            // The receipt may name a different path than custody was reserved for. The reserved
            // copy then says nothing about what was replaced, so the write is recorded as having
            // no custody.
            if (!string.Equals(receipt.PublishedPath, sourcePath, StringComparison.OrdinalIgnoreCase))
            {
                await RecordPublishedWithoutCustodyAsync(grant, receipt,
                    "The receipt names a different file than custody was taken of.", ct).ConfigureAwait(false);
                return new CustodyOutcome(CustodyVerdict.PublishedWithoutTheCopy, null);
            }

            if (!File.Exists(grant.CustodyPath))
            {
                await RecordPublishedWithoutCustodyAsync(grant, receipt,
                    "The custody copy was reserved but never written.", ct).ConfigureAwait(false);
                return new CustodyOutcome(CustodyVerdict.PublishedWithoutTheCopy, null);
            }

            // A publication that created the file replaced nothing. Any custody copy taken
            // beforehand is therefore of something else and cannot back an undo.
            if (receipt.CreatedTheFile)
            {
                await RecordPublishedWithoutCustodyAsync(grant, receipt,
                    "The publication found nothing at the target, yet custody of a file there was taken - the copy is not of what was replaced.",
                    ct).ConfigureAwait(false);
                return new CustodyOutcome(CustodyVerdict.PublishedWithoutTheCopy, grant.CustodyPath);
            }

            custodySha256 ??= await GuardedPublication.HashFileAsync(grant.CustodyPath, ct).ConfigureAwait(false);
            // The custody copy must equal what the publication saw at the target. Otherwise the
            // copy is of a different revision, and restoring it would not undo this write.
            if (!string.Equals(custodySha256, receipt.ObservedTargetSha256, StringComparison.OrdinalIgnoreCase))
            {
                await RecordPublishedWithoutCustodyAsync(grant, receipt,
                    "The publication succeeded, but the retained copy is not the revision that was replaced - undo would not restore what was there.",
                    ct).ConfigureAwait(false);
                return new CustodyOutcome(CustodyVerdict.PublishedWithoutTheCopy, grant.CustodyPath);
            }

            // The snapshot is marked published with its verified hash before promotion, so a
            // promotion interrupted after this point still carries the hash that
            // SettleATwoCopyPromotionAsync relies on.
            await _store.MarkSnapshotPublishedAsync(grant.SnapshotId, receipt, custodySha256, null, ct).ConfigureAwait(false);
            var (promoted, whereTheCopyIs) = await TryPromoteToVersionStoreAsync(sourcePath, grant, ct).ConfigureAwait(false);
            if (!promoted)
            {
                try
                {
                    // Promotion failed and the copy could not be put back, so the journal's
                    // custody path no longer holds the bytes. Recording no custody stops undo from
                    // trusting a missing path.
                    await RecordPublishedWithoutCustodyAsync(grant, receipt,
                        "The retained copy was moved into the version store and the journal could not be repointed at it.",
                        ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex,
                        "Could not record that the copy of '{SourcePath}' is no longer in custody. The bytes are at '{BlobPath}'; the journal's row still names where they were.",
                        sourcePath, whereTheCopyIs);
                }

                return new CustodyOutcome(CustodyVerdict.PublishedWithoutTheCopy, whereTheCopyIs);
            }

            return new CustodyOutcome(CustodyVerdict.TheCopyIsKept, whereTheCopyIs);
        }

        private async Task RecordPublishedWithoutCustodyAsync(FileCustodyGrant grant, PublicationReceipt receipt,
            string reason, CancellationToken ct)
        {
            BeforeRecordingAReleasedCopyForTests?.Invoke();
            await _store.MarkSnapshotPublishedAsync(grant.SnapshotId, receipt, null, reason, ct).ConfigureAwait(false);
            await _store.ClearUndoableFlagAsync(Item.OperationId, ct).ConfigureAwait(false);
        }

        void IFileWriteCustody.RefuseCreatingSomethingApprovedAsExisting(string createdPath)
            => _authorisedRevisions?.CheckCreation(Item.ItemId, createdPath);

        async Task IFileWriteCustody.RecordCreatedAsync(string createdPath, PublicationReceipt receipt, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(receipt);
            await _store.CreateLocatorSnapshotAsync(Item.OperationId, Item.ItemId, createdPath, receipt, ct).ConfigureAwait(false);
        }

        async Task IFileWriteCustody.RefusePublicationAsync(string sourcePath, string reason, bool keepCopy, CancellationToken ct)
        {
            // Only a reserved grant can be refused. The publication state is set to NotStarted
            // first, so rollback skips this snapshot whether or not the copy is kept.
            if (!_reservedGrants.TryGetValue(sourcePath, out var grant)) return;
            await _store.MarkSnapshotPublicationAsync(grant.SnapshotId, PublicationState.NotStarted, ct).ConfigureAwait(false);
            if (keepCopy)
            {
                await _store.RetainSnapshotWithoutUndoAsync(grant.SnapshotId, reason, ct).ConfigureAwait(false);
                return;
            }

            await _store.ReleaseSnapshotAsync(grant.SnapshotId, reason, ct).ConfigureAwait(false);
            // Deleted after the release is recorded, so a crash in between leaves an orphan file
            // rather than a row naming a missing copy.
            SafeWriteScratch.TryDelete(grant.CustodyPath);
        }

        /// <summary>
        /// Moves the retained copy into the version store and repoints the journal at it. When
        /// the repoint fails the copy is moved back; only when that fails too does the result
        /// report that the journal no longer names where the bytes are.
        /// </summary>
        private async Task<(bool Recorded, string WhereTheCopyIs)> TryPromoteToVersionStoreAsync(string sourcePath,
            FileCustodyGrant grant, CancellationToken ct)
        {
            // Without a version service the copy stays in custody. That still counts as recorded,
            // so the caller reports it as kept.
            if (_versions is null) return (true, grant.CustodyPath);

            string? blobPath;
            try
            {
                blobPath = await _versions.ReserveFullFileVersionPathAsync(sourcePath, ct).ConfigureAwait(false);
                // A null reservation means the version store declined. The custody copy stays
                // where the journal names it, and undo is unaffected.
                if (blobPath is null) return (true, grant.CustodyPath);
                await _store.RecordPromotionIntentAsync(grant.SnapshotId, blobPath, ct).ConfigureAwait(false);
                BeforeMovingTheCustodyCopyForTests?.Invoke(grant.CustodyPath, blobPath);
                // The intent row is written before the move so that a crash between move and
                // repoint leaves a record FinishInterruptedPromotionsAsync can act on. With the
                // move first, a crash would leave bytes in the version store that no journal row
                // names.
                File.Move(grant.CustodyPath, blobPath, overwrite: true);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Could not keep a full-file version of '{SourcePath}'. The edit stands and undo is unaffected.", sourcePath);
                return (true, grant.CustodyPath);
            }

            try
            {
                BeforeRepointingTheCustodySnapshotForTests?.Invoke(grant.CustodyPath);
                // A failure here leaves the copy in the version store with the row still naming
                // its custody path. The catch below either moves it back or reports where the
                // bytes now are.
                await _store.PromoteSnapshotToVersionStoreAsync(grant.SnapshotId, blobPath, ct).ConfigureAwait(false);
            }
            catch (Exception repointFailure)
            {
                try
                {
                    // Moving the copy back keeps the journal's existing custody row true. Only
                    // when this move also fails is the result false, because then the bytes sit at
                    // a path the journal does not name.
                    File.Move(blobPath, grant.CustodyPath, overwrite: true);
                    try
                    {
                        await _store.AbandonPromotionIntentAsync(grant.SnapshotId, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Warning(ex, "Could not take back the promotion intent for '{SourcePath}' after putting the copy back. Recovery will clear it.", sourcePath);
                    }

                    Serilog.Log.Warning(repointFailure, "Could not repoint the journal at the kept version of '{SourcePath}'. The copy is back where the journal says it is.", sourcePath);
                    return (true, grant.CustodyPath);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex,
                        "The kept copy of '{SourcePath}' was moved to '{BlobPath}' and the journal could be neither repointed at it nor pointed back. Undo cannot use it; the bytes are at that path.",
                        sourcePath, blobPath);
                    return (false, blobPath);
                }
            }

            try
            {
                // Recording the version is done last and only logged on failure. By now the
                // journal already names the blob, so undo does not depend on this step.
                await _versions.RecordReservedVersionAsync(sourcePath, blobPath, FileVersionCaptureReason.BeforeOperation, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Could not record the full-file version of '{SourcePath}'. The bytes are kept and undo is unaffected.", sourcePath);
            }

            return (true, blobPath);
        }

        public Task SetTargetPathAsync(string targetPath, CancellationToken ct = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
            return _store.SetItemTargetPathAsync(Item.ItemId, targetPath, ct);
        }

        public Task AppliedAsync(CancellationToken ct = default)
        {
            _outcomeReported = true;
            return _store.SetItemStatusAsync(Item.ItemId, OperationItemStatus.Applied, null, ct);
        }

        public Task FailedAsync(string errorMessage, CancellationToken ct = default)
        {
            _outcomeReported = true;
            return _store.SetItemStatusAsync(Item.ItemId, OperationItemStatus.Failed, errorMessage, ct);
        }

        public Task SkippedAsync(string reason, CancellationToken ct = default)
        {
            _outcomeReported = true;
            return _store.SetItemStatusAsync(Item.ItemId, OperationItemStatus.Skipped, reason, ct);
        }

        public async ValueTask DisposeAsync()
        {
            // A lease disposed without Applied, Failed or Skipped is recorded as Failed. Recovery
            // then treats the item as touched, not as untouched Planned work.
            if (!_outcomeReported)
            {
                await _store.SetItemStatusAsync(Item.ItemId, OperationItemStatus.Failed,
                    "Lease disposed without a reported outcome.").ConfigureAwait(false);
            }
        }
    }
}
