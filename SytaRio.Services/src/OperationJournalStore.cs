/*
 * Keeps a durable journal of planned and executed file and metadata operations in a SQLite
 * database at the path given to the constructor, using four tables: operations, operation_items,
 * operation_file_snapshots and operation_item_relations. EnsureInitializedAsync creates the tables
 * and adds later columns once per instance, and every public method awaits it before touching the
 * database. A caller starts with BeginOperationAsync, which seals and stores the plan. It then
 * claims items one at a time (Planned to Applying), records target paths, custody snapshots and
 * publication receipts, and closes with CompleteOperationAsync, CancelUntouchedMoveAsync or
 * AcceptCurrentStateAsync. Writes run inside SqliteWriteCoordinator.RunSerializedAsync on a
 * connection it opens, while reads open a plain connection and apply the coordinator's settings to
 * it. Custody helpers release snapshot rows and delete their copies, either all at once or by
 * retention limits.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Dapper;
using Microsoft.Data.Sqlite;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;

namespace SytaRio.Services;
/// <summary>
/// Records file and metadata operations as durable journal rows in their own SQLite
/// database, separate from the main library database.
/// </summary>
internal sealed class OperationJournalStore
{
    // Bound a single journaled value; the raw value may be an arbitrarily large metadata payload.
    private const int MaxStoredValueBytes = 4096;
    /// <summary>
    /// Byte limit for the new value of a MetadataEdit item, chosen in LimitFor. Every old value and
    /// every other new value uses the 4096-byte limit above. Both limits are UTF-8 byte counts, not
    /// character counts, because that is how TruncateValue measures them.
    /// </summary>
    private const int MaxStoredNewValueBytes = 65536;

    // A persisted error is capped: a single exception can carry its own diagnostics inline,
    // and keeping all of it would only grow the journal.
    private const int MaxStoredErrorLength = 1000;

    /// <summary>
    /// Column list for the operations table, each column aliased to the matching OperationRow
    /// property name so Dapper maps it by name. Any column added here also needs a property on
    /// OperationRow and a line in MapOperation, or it is read and then dropped. verify_hashes is
    /// aliased to VerifyContentHashes, so the property name differs from the column's words.
    /// </summary>
    private const string OperationColumns =
        "operation_id AS OperationId, kind AS Kind, status AS Status, scope_root AS ScopeRoot,\n" +
        "item_count AS ItemCount, applied_count AS AppliedCount, failed_count AS FailedCount,\n" +
        "origin AS Origin, app_edition AS AppEdition, machine_name AS MachineName,\n" +
        "process_id AS ProcessId, is_undoable AS IsUndoable, verify_hashes AS VerifyContentHashes,\n" +
        "undo_of_operation_id AS UndoOfOperationId,\n" +
        "error_message AS ErrorMessage, verification_note AS VerificationNote, planned_at_utc AS PlannedAtUtc,\n" +
        "started_at_utc AS StartedAtUtc, completed_at_utc AS CompletedAtUtc,\n" +
        "relations_observed_at_utc AS RelationsObservedAtUtc, canon_version AS CanonVersion,\n" +
        "plan_sha256 AS PlanSha256";

    /// <summary>
    /// Column list for operation_items, aliased to OperationItemRow. It is shared by the three
    /// claim queries, CompleteOperationAsync, GetItemsAsync and AcceptCurrentStateAsync, so a
    /// column added here reaches all of them at once.
    /// </summary>
    private const string OperationItemColumns =
        "item_id AS ItemId, operation_id AS OperationId, item_order AS ItemOrder, file_id AS FileId,\n" +
        "catalog_root AS CatalogRoot, relative_path AS RelativePath, source_path AS SourcePath,\n" +
        "target_path AS TargetPath, planned_target_path AS PlannedTargetPath,\n" +
        "change_kind AS ChangeKind, field_section AS FieldSection,\n" +
        "field_key AS FieldKey, old_value AS OldValue, new_value AS NewValue,\n" +
        "old_value_truncated AS OldValueTruncated, new_value_truncated AS NewValueTruncated,\n" +
        "old_value_sha256 AS OldValueSha256, new_value_sha256 AS NewValueSha256,\n" +
        "version_reference AS VersionReference, status AS Status, error_message AS ErrorMessage";

    /// <summary>
    /// Column list for operation_file_snapshots, aliased to OperationFileSnapshotRow. It names
    /// publication_state, the published_* columns and promoting_to_path, which the CREATE TABLE
    /// below does not declare. Those columns come only from EnsureSchemaUpgradesAsync, so any query
    /// using this list depends on initialization having run first.
    /// </summary>
    private const string OperationFileSnapshotColumns =
        "snapshot_id AS SnapshotId, operation_id AS OperationId, source_path AS SourcePath,\n" +
        "item_id AS ItemId, version_kind AS VersionKind, custody_path AS CustodyPath, original_size AS OriginalSize,\n" +
        "original_modified_at_utc AS OriginalModifiedAtUtc, content_sha256 AS ContentSha256,\n" +
        "pixel_sha256 AS PixelSha256, publication_state AS PublicationState, published_sha256 AS PublishedSha256,\n" +
        "published_size AS PublishedSize, published_modified_at_utc AS PublishedModifiedAtUtc,\n" +
        "published_absence AS PublishedAbsence,\n" +
        "promoting_to_path AS PromotingToPath,\n" +
        "is_retained AS IsRetained, release_reason AS ReleaseReason,\n" +
        "created_at_utc AS CreatedAtUtc";

    /// <summary>
    /// Caps an error text at MaxStoredErrorLength characters. It keeps the head of the text and
    /// replaces the rest with a note giving the full length, so the result is exactly the cap.
    /// Example: a 5000-character message gets the 28-character suffix "... (5000 characters in
    /// all)", so its first 972 characters are kept and the stored text is 1000 long. A null text,
    /// or one of 1000 characters or fewer, passes through unchanged.
    /// </summary>
    private static string? ShortError(string? errorMessage)
    {
        if (errorMessage is null || errorMessage.Length <= MaxStoredErrorLength)
        {
            return errorMessage;
        }

        var suffix = $"... ({errorMessage.Length} characters in all)";
        // The suffix grows by one character for each extra digit in the length, and the kept
        // prefix shrinks to match, so the total stays at the cap.
        return errorMessage[..(MaxStoredErrorLength - suffix.Length)] + suffix;
    }

    /// <summary>
    /// Path of the journal's database file. Initialization creates the folder that contains it, so
    /// the path is expected to include a directory part.
    /// </summary>
    private readonly string _journalDatabasePath;
    /// <summary>
    /// Becomes true only after the tables and schema upgrades have finished. A failed attempt
    /// leaves it false, so the next call tries again.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Admits one initializer at a time. Together with the flag it forms a check, lock, check
    /// sequence, so concurrent first calls run the schema script only once.
    /// </summary>
    private readonly SemaphoreSlim _initializeGate = new(1, 1);

    /// <summary>
    /// Only stores the path. Nothing touches the disk until the first method call runs
    /// EnsureInitializedAsync.
    /// </summary>
    public OperationJournalStore(string journalDatabasePath)
    {
        _journalDatabasePath = journalDatabasePath;
    }

    /// <summary>
    /// Opens the journal database, configured the same way as every other store,
    /// then creates the journal tables and applies any schema upgrades.
    /// </summary>
    public async Task EnsureInitializedAsync(CancellationToken ct = default)
    {
        // Fast path that skips the gate once an earlier call has finished initializing.
        if (_isInitialized)
        {
            return;
        }

        // The wait honours ct. A cancelled caller throws here before it holds the gate, so the
        // finally block below never releases a gate it did not take.
        await _initializeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again under the gate. A caller that waited while another caller initialized
            // returns here instead of running the schema script a second time.
            if (_isInitialized)
            {
                return;
            }

            // Creates the journal's folder first, so the database file can be created inside it
            // when the connection opens.
            Directory.CreateDirectory(Path.GetDirectoryName(_journalDatabasePath)!);

            // Full schema for a new journal. Each statement uses IF NOT EXISTS, so the script also
            // runs without error against an existing journal. An existing table keeps its current
            // shape, which is why columns it may lack are added separately by
            // EnsureSchemaUpgradesAsync. operation_item_relations is keyed by item, table and row
            // key, and has no foreign key to operation_items.
            const string createTablesSql = """
                                           CREATE TABLE IF NOT EXISTS operations (
                                               operation_id TEXT PRIMARY KEY,
                                               kind TEXT NOT NULL,
                                               status TEXT NOT NULL,
                                               scope_root TEXT,
                                               item_count INTEGER NOT NULL DEFAULT 0,
                                               applied_count INTEGER NOT NULL DEFAULT 0,
                                               failed_count INTEGER NOT NULL DEFAULT 0,
                                               origin TEXT NOT NULL,
                                               app_edition TEXT,
                                               machine_name TEXT,
                                               process_id INTEGER,
                                               is_undoable INTEGER NOT NULL DEFAULT 1 CHECK (is_undoable IN (0, 1)),
                                               -- Hash every file before writing it and check the hash at completion. Off by
                                               -- default because it reads every target in full; the acceptance drill turns it on.
                                               verify_hashes INTEGER NOT NULL DEFAULT 0 CHECK (verify_hashes IN (0, 1)),
                                               undo_of_operation_id TEXT,
                                               error_message TEXT,
                                               -- One line about what checking the finished batch found. Separate from
                                               -- error_message because an operation can both fail and fail to verify.
                                               verification_note TEXT,
                                               -- The field canon this operation was planned under. Verification compares
                                               -- fields only when it matches the canon the running build carries; a plan made under an
                                               -- older one is reported as unjudged rather than judged by rules it never saw.
                                               canon_version INTEGER,
                                               -- One digest over what this operation was asked to do, written once here and
                                               -- never updated. Recomputed from the rows before completion judges them and before a
                                               -- resume replays them: a mismatch says the manifest changed since it was recorded.
                                               plan_sha256 TEXT,
                                               planned_at_utc TEXT NOT NULL,
                                               started_at_utc TEXT,
                                               completed_at_utc TEXT,
                                               FOREIGN KEY(undo_of_operation_id) REFERENCES operations(operation_id)
                                           );
                                           CREATE INDEX IF NOT EXISTS idx_operations_status ON operations(status);
                                           CREATE INDEX IF NOT EXISTS idx_operations_planned_at_utc ON operations(planned_at_utc);
                                           CREATE TABLE IF NOT EXISTS operation_items (
                                               item_id TEXT PRIMARY KEY,
                                               operation_id TEXT NOT NULL,
                                               item_order INTEGER NOT NULL,
                                               file_id TEXT,
                                               catalog_root TEXT,
                                               relative_path TEXT,
                                               source_path TEXT,
                                               -- Where the file ended up: execution updates this, which is why it cannot be sealed.
                                               target_path TEXT,
                                               -- Where the item was ASKED to put the file, written once and never updated.
                                               -- Sealed, and at completion an applied item with one must be there and match.
                                               planned_target_path TEXT,
                                               change_kind TEXT NOT NULL,
                                               field_section TEXT,
                                               field_key TEXT,
                                               old_value TEXT,
                                               new_value TEXT,
                                               old_value_truncated INTEGER NOT NULL DEFAULT 0 CHECK (old_value_truncated IN (0, 1)),
                                               new_value_truncated INTEGER NOT NULL DEFAULT 0 CHECK (new_value_truncated IN (0, 1)),
                                               -- Digests of the WHOLE values, taken before truncation. The seal covers
                                               -- these rather than the stored text, so that changing the length values are kept at does
                                               -- not invalidate every seal written before the change.
                                               old_value_sha256 TEXT,
                                               new_value_sha256 TEXT,
                                               version_reference TEXT,
                                               status TEXT NOT NULL,
                                               error_message TEXT,
                                               FOREIGN KEY(operation_id) REFERENCES operations(operation_id) ON DELETE CASCADE,
                                               FOREIGN KEY(version_reference) REFERENCES operation_file_snapshots(snapshot_id)
                                           );
                                           CREATE INDEX IF NOT EXISTS idx_operation_items_operation_id ON operation_items(operation_id);
                                           CREATE INDEX IF NOT EXISTS idx_operation_items_status ON operation_items(status);
                                           CREATE INDEX IF NOT EXISTS idx_operation_items_source_path ON operation_items(source_path);
                                           CREATE TABLE IF NOT EXISTS operation_file_snapshots (
                                               snapshot_id TEXT PRIMARY KEY,
                                               operation_id TEXT NOT NULL,
                                               -- Which item took custody of this file. One item can touch several files - restoring a
                                               -- baseline onto a master with two competing sidecars overwrites one and deletes the other
                                               -- - and operation_items.version_reference holds only one snapshot id, so without this the
                                               -- rows for the rest were written, retained, and pointed at by nothing.
                                               item_id TEXT,
                                               source_path TEXT NOT NULL,
                                               version_kind TEXT NOT NULL,
                                               custody_path TEXT,
                                               original_size INTEGER,
                                               original_modified_at_utc TEXT,
                                               content_sha256 TEXT,
                                               pixel_sha256 TEXT,
                                               is_retained INTEGER NOT NULL DEFAULT 1 CHECK (is_retained IN (0, 1)),
                                               release_reason TEXT,
                                               created_at_utc TEXT NOT NULL,
                                               FOREIGN KEY(operation_id) REFERENCES operations(operation_id) ON DELETE CASCADE
                                           );
                                           CREATE INDEX IF NOT EXISTS idx_operation_file_snapshots_operation_id ON operation_file_snapshots(operation_id);
                                           CREATE INDEX IF NOT EXISTS idx_operation_file_snapshots_source_path ON operation_file_snapshots(source_path);
                                           CREATE TABLE IF NOT EXISTS operation_item_relations (
                                               item_id TEXT NOT NULL,
                                               table_name TEXT NOT NULL,
                                               row_key TEXT NOT NULL,
                                               value_hash TEXT NOT NULL,
                                               PRIMARY KEY (item_id, table_name, row_key)
                                           );
                                           """;

            // The schema script runs through the same write coordinator as every other write, on a
            // connection the coordinator opens and configures for the journal path.
            await SqliteWriteCoordinator.RunSerializedAsync(
                    _journalDatabasePath,
                    async writeCt =>
                    {
                        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                                _journalDatabasePath, writeCt)
                            .ConfigureAwait(false);
                        await using var command = connection.CreateCommand();
                        command.CommandText = createTablesSql;
                        // One command runs the whole multi-statement script in order: the
                        // operations table and its indexes first, then items, snapshots and
                        // relations.
                        await command.ExecuteNonQueryAsync(writeCt).ConfigureAwait(false);
                        // Upgrades must follow the CREATE statements, because ALTER TABLE and the
                        // item_id index need the tables to exist.
                        await EnsureSchemaUpgradesAsync(connection, writeCt).ConfigureAwait(false);
                    },
                    ct)
                .ConfigureAwait(false);
            // Reached only when the delegate completed. If it throws, this is skipped and the next
            // call repeats the whole sequence, which works because every step checks before it
            // creates.
            _isInitialized = true;
        }
        finally
        {
            // Released on success, on the early return and on failure alike, so one failed
            // initialization does not block later callers.
            _initializeGate.Release();
        }
    }

    /// <summary>
    /// Writes the plan's own state into a new operations row and one
    /// operation_items row per item, all in one transaction, and returns the
    /// operation-level record.
    /// </summary>
    public async Task<OperationRecord> BeginOperationAsync(OperationPlan plan, CancellationToken ct = default)
    {
        // A null plan is rejected before any database work.
        ArgumentNullException.ThrowIfNull(plan);

        // Initialization comes first, so the tables and every upgraded column exist before the
        // inserts below.
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        var operationId = Guid.NewGuid();
        // The id and planned time are fixed once, outside the write delegate, so the stored
        // planned_at_utc and the returned PlannedAtUtc hold the same value.
        var now = DateTime.UtcNow;
        // Digest the whole value before it is truncated for storage: the seal then covers
        // the value the plan intended regardless of how much of it the journal keeps.
        var sealedValues = plan.Items.Select(item =>
        {
            // Old values always use the 4096-byte limit, whatever the change kind.
            var (storedOld, oldTruncated) = TruncateValue(item.OldValue, MaxStoredValueBytes);

            // A metadata edit keeps more of its new value than other kinds of change
            var limit = LimitFor(item);
            // Example: a MetadataEdit new value of 70,000 UTF-8 bytes is cut to at most 65,536
            // bytes and flagged as truncated. The same value on any other kind of item would be
            // cut to at most 4,096 bytes.
            var (storedNew, newTruncated) = TruncateValue(item.NewValue, limit);
            // The new value's digest comes from the plan's NewValueSha256 when the plan supplies
            // one, and is otherwise computed from the full NewValue. The old value's digest is
            // always computed here from the full OldValue.
            return (OldSha: OperationPlanSeal.DigestValue(item.OldValue),
                     NewSha: item.NewValueSha256 ?? OperationPlanSeal.DigestValue(item.NewValue),
                     OldText: storedOld, NewText: storedNew,
                     OldTruncated: oldTruncated, NewTruncated: newTruncated);
        }).ToList();
        // One digest over the header and every item in plan order. The index ties each sealed item
        // to its sealedValues entry, so both lists must come from the same plan.Items sequence.
        // The header's CanonVersion of 1 matches the value written to the row and to the returned
        // record, so changing one of those three literals means changing all three.
        // PlannedTargetPath is sealed from item.TargetPath, which is also the value stored in
        // planned_target_path.
        var planSha256 = OperationPlanSeal.Compute(
            new OperationPlanSeal.Header
            {
                Kind = plan.Kind,
                Origin = plan.Origin,
                ScopeRoot = plan.ScopeRoot,
                UndoOfOperationId = plan.UndoOfOperationId,
                VerifyContentHashes = plan.VerifyContentHashes,
                CanonVersion = 1,
            },
            plan.Items.Select((item, index) => new OperationPlanSeal.Item
            {
                ChangeKind = item.ChangeKind,
                SourcePath = item.SourcePath,
                PlannedTargetPath = item.TargetPath,
                FieldSection = item.FieldSection,
                FieldKey = item.FieldKey,
                FileId = item.FileId,
                OldValueSha256 = sealedValues[index].OldSha,
                NewValueSha256 = sealedValues[index].NewSha,
                StoredOldValue = sealedValues[index].OldText,
                StoredNewValue = sealedValues[index].NewText,
                OldValueTruncated = sealedValues[index].OldTruncated,
                NewValueTruncated = sealedValues[index].NewTruncated,
            }).ToList());

        // Everything inside runs in one transaction. If any insert throws, the transaction is
        // disposed without a commit, so neither the operation row nor any of its items is kept.
        return await SqliteWriteCoordinator.RunSerializedAsync(
                _journalDatabasePath,
                async writeCt =>
                {
                    await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                            _journalDatabasePath, writeCt)
                        .ConfigureAwait(false);
                    // BeginTransactionAsync is typed as DbTransaction. The cast recovers the
                    // SQLite transaction, which is then passed to each Dapper call so the
                    // statements join it.
                    await using var transaction =
                        (SqliteTransaction)await connection.BeginTransactionAsync(writeCt).ConfigureAwait(false);

                    // applied_count and failed_count start at 0, and error_message and both
                    // timestamps start as NULL. ClaimRowAsync fills started_at_utc, and
                    // CompleteOperationAsync fills the counts and completed_at_utc.
                    const string insertOperationSql = """
                                                      INSERT INTO operations (
                                                          operation_id, kind, status, scope_root, item_count, applied_count, failed_count,
                                                          origin, app_edition, machine_name, process_id, is_undoable, undo_of_operation_id,
                                                          error_message, planned_at_utc, started_at_utc, completed_at_utc, verify_hashes,
                                                          canon_version, plan_sha256
                                                      )
                                                      VALUES (
                                                          @OperationId, @Kind, @Status, @ScopeRoot, @ItemCount, 0, 0,
                                                          @Origin, @AppEdition, @MachineName, @ProcessId, @IsUndoable, @UndoOfOperationId,
                                                          NULL, @PlannedAtUtc, NULL, NULL, @VerifyContentHashes,
                                                          @CanonVersion, @PlanSha256
                                                      )
                                                      """;

                    // Kind is stored as given, while Status and Origin are stored by their enum
                    // names, which MapOperation parses back with Enum.Parse. Timestamps use the
                    // round-trip "O" format, read back with RoundtripKind. AppEdition is written
                    // as NULL here.
                    await connection.ExecuteAsync(insertOperationSql, new
                    {
                        OperationId = operationId.ToString(),
                        plan.Kind,
                        Status = OperationStatus.Planned.ToString(),
                        plan.ScopeRoot,
                        ItemCount = plan.Items.Count,
                        Origin = plan.Origin.ToString(),
                        AppEdition = (string?)null,
                        MachineName = Environment.MachineName,
                        ProcessId = Environment.ProcessId,
                        IsUndoable = plan.IsUndoable ? 1 : 0,
                        VerifyContentHashes = plan.VerifyContentHashes ? 1 : 0,
                        UndoOfOperationId = plan.UndoOfOperationId?.ToString(),
                        PlannedAtUtc = now.ToString("O"),
                        CanonVersion = 1,
                        PlanSha256 = planSha256,
                    }, transaction).ConfigureAwait(false);

                    // version_reference and error_message start as NULL. CreateSnapshotAsync fills
                    // the first and SetItemStatusAsync the second.
                    const string insertItemSql = """
                                                 INSERT INTO operation_items (
                                                     item_id, operation_id, item_order, file_id, catalog_root, relative_path,
                                                     source_path, target_path, planned_target_path, change_kind, field_section, field_key,
                                                     old_value, new_value, old_value_truncated, new_value_truncated,
                                                     old_value_sha256, new_value_sha256,
                                                     version_reference, status, error_message
                                                 )
                                                 VALUES (
                                                     @ItemId, @OperationId, @ItemOrder, @FileId, @CatalogRoot, @RelativePath,
                                                     @SourcePath, @TargetPath, @PlannedTargetPath, @ChangeKind, @FieldSection, @FieldKey,
                                                     @OldValue, @NewValue, @OldValueTruncated, @NewValueTruncated,
                                                     @OldValueSha256, @NewValueSha256,
                                                     NULL, @Status, NULL
                                                 )
                                                 """;

                    // item_order is the plan index. The claim queries sort by it, so items are
                    // handed out in plan order.
                    for (var index = 0; index < plan.Items.Count; index++)
                    {
                        var item = plan.Items[index];
                        var seal = sealedValues[index];

                        // Each item gets a fresh id that appears only in the row, so callers learn
                        // item ids by claiming or listing items. target_path and
                        // planned_target_path both start as the plan's target, but only
                        // target_path is changed later, by SetItemTargetPathAsync.
                        await connection.ExecuteAsync(insertItemSql, new
                        {
                            ItemId = Guid.NewGuid().ToString(),
                            OperationId = operationId.ToString(),
                            ItemOrder = index,
                            FileId = item.FileId?.ToString(),
                            item.CatalogRoot,
                            item.RelativePath,
                            item.SourcePath,
                            item.TargetPath,
                            PlannedTargetPath = item.TargetPath,
                            item.ChangeKind,
                            item.FieldSection,
                            item.FieldKey,
                            OldValue = seal.OldText,
                            NewValue = seal.NewText,
                            OldValueTruncated = seal.OldTruncated ? 1 : 0,
                            NewValueTruncated = seal.NewTruncated ? 1 : 0,
                            OldValueSha256 = sealedValues[index].OldSha,
                            NewValueSha256 = sealedValues[index].NewSha,
                            Status = OperationItemStatus.Planned.ToString(),
                        }, transaction).ConfigureAwait(false);
                    }

                    // The commit comes before the record is built, so the record describes rows
                    // that are already stored.
                    await transaction.CommitAsync(writeCt).ConfigureAwait(false);

                    // Built from the values just inserted rather than read back from the database.
                    // VerificationNote and RelationsObservedAtUtc are left unset, matching their
                    // NULL columns.
                    return new OperationRecord
                    {
                        OperationId = operationId,
                        Kind = plan.Kind,
                        CanonVersion = 1,
                        PlanSha256 = planSha256,
                        Status = OperationStatus.Planned,
                        ScopeRoot = plan.ScopeRoot,
                        ItemCount = plan.Items.Count,
                        AppliedCount = 0,
                        FailedCount = 0,
                        Origin = plan.Origin,
                        AppEdition = null,
                        MachineName = Environment.MachineName,
                        ProcessId = Environment.ProcessId,
                        IsUndoable = plan.IsUndoable,
                        VerifyContentHashes = plan.VerifyContentHashes,
                        UndoOfOperationId = plan.UndoOfOperationId,
                        ErrorMessage = null,
                        PlannedAtUtc = now,
                        StartedAtUtc = null,
                        CompletedAtUtc = null,
                    };
                },
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Hands the next PLANNED item of an operation to a caller as an atomic conditional
    /// status transition. Claim state lives on the item row itself, so the answer does
    /// not depend on which connection a reader happened to open.
    /// </summary>
    public async Task<OperationItemRecord?> ClaimNextPlannedItemAsync(
        Guid operationId,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        // The select and the status change run in one transaction on one connection inside the
        // coordinator, so the row that is chosen is the row that is marked Applying.
        return await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);
                await using var transaction = (SqliteTransaction)await connection
                    .BeginTransactionAsync(writeCt)
                    .ConfigureAwait(false);

                // Picks the Planned row of this operation with the lowest item_order, one per
                // call. Example: if items 0 and 1 are Applied and items 2 and 3 are Planned, item
                // 2 is returned and becomes Applying, so the next call returns item 3.
                const string sql = $"""
                                   SELECT {OperationItemColumns} FROM operation_items
                                   WHERE operation_id = @OperationId AND status = @PlannedStatus
                                   ORDER BY item_order
                                   LIMIT 1
                                   """;

                // No row means nothing is left to claim. ClaimRowAsync then rolls back and the
                // method returns null.
                var row = await connection.QueryFirstOrDefaultAsync<OperationItemRow>(
                    new CommandDefinition(sql,
                        new
                        {
                            OperationId = operationId.ToString(), PlannedStatus = OperationItemStatus.Planned.ToString()
                        },
                        transaction, cancellationToken: writeCt)).ConfigureAwait(false);

                // The transaction passes to ClaimRowAsync, which commits it or rolls it back.
                return await ClaimRowAsync(connection, transaction, row, writeCt)
                    .ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Hands one SPECIFIC item to a caller, as the same atomic transition
    /// <see cref="ClaimNextPlannedItemAsync"/> performs. The item may be planned or already
    /// applying, so a caller that holds a receipt for an item can finish that item.
    /// <c>null</c> when the item is neither planned nor applying.
    /// </summary>
    public async Task<OperationItemRecord?> ClaimItemAsync(
        Guid operationId,
        Guid itemId,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        return await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);
                await using var transaction = (SqliteTransaction)await connection
                    .BeginTransactionAsync(writeCt)
                    .ConfigureAwait(false);

                // Accepts Applying as well as Planned, so an item that was already claimed can be
                // claimed again and finished. Any other status, or an item id that belongs to a
                // different operation, yields null.
                const string sql = $"""
                                   SELECT {OperationItemColumns} FROM operation_items
                                   WHERE operation_id = @OperationId AND item_id = @ItemId
                                     AND status IN (@PlannedStatus, @ApplyingStatus)
                                   """;

                var row = await connection.QueryFirstOrDefaultAsync<OperationItemRow>(
                    new CommandDefinition(sql, new
                    {
                        OperationId = operationId.ToString(),
                        ItemId = itemId.ToString(),
                        PlannedStatus = OperationItemStatus.Planned.ToString(),
                        ApplyingStatus = OperationItemStatus.Applying.ToString()
                    }, transaction, cancellationToken: writeCt)).ConfigureAwait(false);

                // Claiming an item that is already Applying rewrites the same status and leaves
                // the operation's start time as it was.
                return await ClaimRowAsync(connection, transaction, row, writeCt)
                    .ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Hands the first planned item whose source path matches to the caller, as the same
    /// atomic transition <see cref="ClaimNextPlannedItemAsync"/> performs.
    /// </summary>
    public async Task<OperationItemRecord?> ClaimItemForPathAsync(
        Guid operationId,
        string sourcePath,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        return await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);
                await using var transaction = (SqliteTransaction)await connection
                    .BeginTransactionAsync(writeCt)
                    .ConfigureAwait(false);

                // source_path is compared with plain SQL equality, which in SQLite's default
                // collation is case-sensitive, so the path must match the stored text exactly.
                // When several Planned items share the path, the one with the lowest item_order
                // wins.
                const string sql = $"""
                                   SELECT {OperationItemColumns} FROM operation_items
                                   WHERE operation_id = @OperationId AND source_path = @SourcePath AND status = @PlannedStatus
                                   ORDER BY item_order
                                   LIMIT 1
                                   """;

                var row = await connection.QueryFirstOrDefaultAsync<OperationItemRow>(
                    new CommandDefinition(sql,
                        new
                        {
                            OperationId = operationId.ToString(),
                            SourcePath = sourcePath,
                            PlannedStatus = OperationItemStatus.Planned.ToString(),
                        },
                        transaction, cancellationToken: writeCt)).ConfigureAwait(false);

                // Same finishing step as the other claim methods.
                return await ClaimRowAsync(connection, transaction, row, writeCt)
                    .ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared second half of the three claim methods. Given the row they selected inside their
    /// transaction, it marks the item Applying and, if the operation is still Planned, moves the
    /// operation to Running with a start time, then commits. It ends the transaction with a
    /// rollback when there is no row and a commit otherwise, so callers must not commit or roll
    /// back themselves.
    /// </summary>
    private static async Task<OperationItemRecord?> ClaimRowAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OperationItemRow? row,
        CancellationToken ct)
    {
        if (row is null)
        {
            // Ends the read-only transaction explicitly before the caller disposes the connection.
            await transaction.RollbackAsync(ct).ConfigureAwait(false);
            return null;
        }

        // The update matches on item_id alone, because the status filter already ran in the
        // caller's select within this same transaction.
        await connection.ExecuteAsync(
            "UPDATE operation_items SET status = @ApplyingStatus WHERE item_id = @ItemId",
            new { ApplyingStatus = OperationItemStatus.Applying.ToString(), row.ItemId },
            transaction).ConfigureAwait(false);
        // Only the first claim of an operation changes it. The status filter leaves Running,
        // NeedsAttention and later states untouched, and COALESCE keeps any start time already
        // written.
        await connection.ExecuteAsync(
            """
            UPDATE operations
            SET status = @RunningStatus, started_at_utc = COALESCE(started_at_utc, @StartedAtUtc)
            WHERE operation_id = @OperationId AND status = @PlannedStatus
            """, new
            {
                RunningStatus = OperationStatus.Running.ToString(),
                StartedAtUtc = DateTime.UtcNow.ToString("O"),
                row.OperationId,
                PlannedStatus = OperationStatus.Planned.ToString()
            }, transaction).ConfigureAwait(false);
        await transaction.CommitAsync(ct).ConfigureAwait(false);
        // The row was read before the update, so its status is set in memory to match what was
        // just committed.
        row.Status = OperationItemStatus.Applying.ToString();
        return MapItem(row);
    }

    /// <summary>
    /// Updates one item's status and error message, capping the stored error.
    /// </summary>
    public async Task SetItemStatusAsync(
        Guid itemId,
        OperationItemStatus status,
        string? errorMessage = null,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        // A single UPDATE with no explicit transaction. An unknown item id updates nothing and
        // raises no error.
        await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);

                const string updateSql = """
                                         UPDATE operation_items SET status = @Status, error_message = @ErrorMessage WHERE item_id = @ItemId
                                         """;

                // The error column is always overwritten, so passing a null errorMessage clears
                // any earlier error on the item. A long error is shortened by ShortError to at
                // most 1000 characters.
                await connection.ExecuteAsync(updateSql, new
                {
                    Status = status.ToString(), ErrorMessage = ShortError(errorMessage), ItemId = itemId.ToString()
                }).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Records where a live operation has actually put an item's file.
    /// </summary>
    public async Task SetItemTargetPathAsync(Guid itemId, string targetPath, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        // Changes only target_path. planned_target_path keeps the plan's value, so the two columns
        // can differ after this call.
        await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);

                const string updateSql = """
                                         UPDATE operation_items SET target_path = @TargetPath WHERE item_id = @ItemId
                                         """;

                await connection.ExecuteAsync(updateSql, new { TargetPath = targetPath, ItemId = itemId.ToString() })
                    .ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts a retained custody snapshot row for an item and points the item's
    /// version_reference at it, in one transaction.
    /// </summary>
    public async Task<Guid> CreateSnapshotAsync(
        Guid snapshotId,
        Guid operationId,
        Guid itemId,
        string sourcePath,
        FileVersionKind versionKind,
        string? custodyPath,
        long? originalSize,
        DateTime? originalModifiedAtUtc,
        string? contentSha256 = null,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        // The creation time is taken once, before the write, and stored as the row's
        // created_at_utc.
        var now = DateTime.UtcNow;

        // The snapshot insert and the item update commit together: either both are stored or
        // neither is.
        await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);
                await using var transaction =
                    (SqliteTransaction)await connection.BeginTransactionAsync(writeCt).ConfigureAwait(false);

                // Always inserted as retained, with no release reason and no pixel hash. The
                // publication columns stay at their column defaults until
                // MarkSnapshotPublicationAsync or MarkSnapshotPublishedAsync sets them.
                const string insertCustodySql = """
                                                INSERT INTO operation_file_snapshots (
                                                    snapshot_id, operation_id, item_id, source_path, version_kind, custody_path,
                                                    original_size, original_modified_at_utc, content_sha256, pixel_sha256,
                                                    is_retained, release_reason, created_at_utc
                                                )
                                                VALUES (
                                                    @SnapshotId, @OperationId, @ItemId, @SourcePath, @VersionKind, @CustodyPath,
                                                    @OriginalSize, @OriginalModifiedAtUtc, @ContentSha256, NULL,
                                                    1, NULL, @CreatedAtUtc
                                                )
                                                """;

                await connection.ExecuteAsync(insertCustodySql, new
                {
                    SnapshotId = snapshotId.ToString(),
                    OperationId = operationId.ToString(),
                    ItemId = itemId.ToString(),
                    SourcePath = sourcePath,
                    VersionKind = versionKind.ToString(),
                    CustodyPath = custodyPath,
                    OriginalSize = originalSize,
                    OriginalModifiedAtUtc = originalModifiedAtUtc?.ToString("O"),
                    ContentSha256 = contentSha256,
                    CreatedAtUtc = now.ToString("O"),
                }, transaction).ConfigureAwait(false);

                // version_reference holds one id, so a second snapshot for the same item replaces
                // the pointer. The earlier snapshot stays reachable through its own item_id, which
                // GetSnapshotsForItemAsync queries.
                const string updateItemSql = """
                                             UPDATE operation_items SET version_reference = @SnapshotId WHERE item_id = @ItemId
                                             """;

                await connection.ExecuteAsync(updateItemSql, new
                {
                    SnapshotId = snapshotId.ToString(), ItemId = itemId.ToString()
                }, transaction).ConfigureAwait(false);

                await transaction.CommitAsync(writeCt).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);

        // Returns the id the caller supplied. This method never generates a snapshot id.
        return snapshotId;
    }

    /// <summary>
    /// Returns every snapshot row created for the specified operation.
    /// </summary>
    public async Task<IReadOnlyList<OperationFileSnapshotRecord>> GetSnapshotsForOperationAsync(
        Guid operationId,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        // Reads open their own connection instead of going through RunSerializedAsync, then apply
        // the coordinator's connection settings before querying.
        await using SqliteConnection connection = new($"Data Source={_journalDatabasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);

        // Filters on operation_id only, so locator rows from CreateLocatorSnapshotAsync and
        // released rows come back alongside retained custody rows. There is no ORDER BY, so the
        // order is whatever SQLite returns.
        const string sql =
            "SELECT " + OperationFileSnapshotColumns + " FROM operation_file_snapshots WHERE operation_id = @OperationId";

        var rows = await connection.QueryAsync<OperationFileSnapshotRow>(
                new CommandDefinition(sql, new { OperationId = operationId.ToString() }, cancellationToken: ct))
            .ConfigureAwait(false);

        var list = new List<OperationFileSnapshotRecord>();
        list.AddRange(rows.Select(MapSnapshot));

        return list;
    }

    /// <summary>
    /// Returns every custody snapshot this item created, oldest first. Several can exist
    /// for a single item - restoring a baseline onto a master with two competing sidecars
    /// overwrites one and deletes the other, both of which must survive.
    /// </summary>
    public async Task<IReadOnlyList<OperationFileSnapshotRecord>> GetSnapshotsForItemAsync(
        Guid itemId,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        await using SqliteConnection connection = new($"Data Source={_journalDatabasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);

        // created_at_utc is a UTC "O"-format string, which sorts chronologically as text. rowid
        // breaks ties between rows written with the same timestamp, keeping insertion order.
        const string sql =
            "SELECT " + OperationFileSnapshotColumns +
            " FROM operation_file_snapshots WHERE item_id = @ItemId ORDER BY created_at_utc, rowid";

        var rows = await connection.QueryAsync<OperationFileSnapshotRow>(
                new CommandDefinition(sql, new { ItemId = itemId.ToString() }, cancellationToken: ct))
            .ConfigureAwait(false);

        return rows.Select(MapSnapshot).ToList();
    }

    /// <summary>
    /// Loads a snapshot row by id, or null when not found.
    /// </summary>
    public async Task<OperationFileSnapshotRecord?> GetSnapshotAsync(
        Guid snapshotId,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        await using SqliteConnection connection = new($"Data Source={_journalDatabasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);

        const string sql =
            "SELECT " + OperationFileSnapshotColumns + " FROM operation_file_snapshots WHERE snapshot_id = @SnapshotId";

        var row = await connection.QueryFirstOrDefaultAsync<OperationFileSnapshotRow>(
                new CommandDefinition(sql, new { SnapshotId = snapshotId.ToString() }, cancellationToken: ct))
            .ConfigureAwait(false);

        // Returns null when no row has that snapshot id.
        return row is null ? null : MapSnapshot(row);
    }

    /// <summary>
    /// Derives the operation's final status from its items' current statuses and an optional
    /// verification report, then stores the counts, completion time and verification summary and
    /// returns the row read back. Nothing stops a second call: each call recounts the items and
    /// overwrites the earlier result.
    /// </summary>
    public async Task<OperationRecord> CompleteOperationAsync(
        Guid operationId,
        BatchVerificationReport? verification = null,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        return await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);

                // Reads every item without a status filter. Items still Planned or Applying count
                // toward none of the three totals.
                const string itemsSql =
                    "SELECT " + OperationItemColumns + " FROM operation_items WHERE operation_id = @OperationId";

                var itemRows = (await connection
                        .QueryAsync<OperationItemRow>(
                            new CommandDefinition(itemsSql, new { OperationId = operationId.ToString() },
                                cancellationToken: writeCt))
                        .ConfigureAwait(false))
                    .ToList();

                var appliedCount = itemRows.Count(row => row.Status == OperationItemStatus.Applied.ToString());
                var skippedCount = itemRows.Count(row => row.Status == OperationItemStatus.Skipped.ToString());
                var failedCount = itemRows.Count(row => row.Status == OperationItemStatus.Failed.ToString());

                // With no failures the result is Completed. With failures and at least one applied
                // or skipped item it is CompletedWithErrors, and with failures and none applied or
                // skipped it is Failed. Example: 3 Applied and 1 Failed gives CompletedWithErrors,
                // while 0 Applied, 0 Skipped and 2 Failed gives Failed.
                var terminalStatus = failedCount == 0
                    ? OperationStatus.Completed
                    : appliedCount > 0 || skippedCount > 0
                        ? OperationStatus.CompletedWithErrors
                        : OperationStatus.Failed;

                // Verification never fails the work - the files are already changed - but a batch
                // that cannot be confirmed is not "complete" either. Required checks
                // that did not run count against it as well.
                var nextStatus = verification is not null
                                 && terminalStatus != OperationStatus.Failed
                                 && (!verification.IsConsistent
                                     || (verification.Ran && verification.RequiredChecksNotRun > 0))
                    ? OperationStatus.CompletedWithVerificationIssues
                    : terminalStatus;

                // applied_count and failed_count are overwritten with the recounted values.
                // Skipped items affect only the status choice and have no column of their own.
                const string updateSql = """
                                         UPDATE operations
                                         SET status = @Status, applied_count = @AppliedCount, failed_count = @FailedCount,
                                             completed_at_utc = @CompletedAtUtc, verification_note = @VerificationNote
                                         WHERE operation_id = @OperationId
                                         """;

                // VerificationNote is NULL when no report was passed, which also clears any
                // earlier note. A report that is consistent, with all its required checks run,
                // still leaves its summary here.
                await connection.ExecuteAsync(updateSql, new
                {
                    Status = nextStatus.ToString(),
                    AppliedCount = appliedCount,
                    FailedCount = failedCount,
                    CompletedAtUtc = DateTime.UtcNow.ToString("O"),
                    VerificationNote = verification?.Summarize(),
                    OperationId = operationId.ToString(),
                }).ConfigureAwait(false);

                // The row is read back on the same connection, so the caller gets the stored row,
                // including fields this method did not set. An unknown operation id ends at this
                // throw: the UPDATE matches no row and the read finds none.
                return await GetOperationCoreAsync(connection, operationId, writeCt).ConfigureAwait(false)
                       ?? throw new InvalidOperationException(
                           $"Operation '{operationId}' was completed but could not be re-read from the journal.");
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the persisted operation summary row for operationId or null when no matching row is found.
    /// </summary>
    public async Task<OperationRecord?> GetOperationAsync(
        Guid operationId,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await using SqliteConnection connection = new($"Data Source={_journalDatabasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);
        // Same lookup that CompleteOperationAsync uses, here on a fresh read connection.
        return await GetOperationCoreAsync(connection, operationId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes an already open connection so that CompleteOperationAsync can read the row back inside
    /// its own write delegate. Returns null for an unknown id.
    /// </summary>
    private static async Task<OperationRecord?> GetOperationCoreAsync(
        SqliteConnection connection,
        Guid operationId,
        CancellationToken ct)
    {
        const string sql =
            "SELECT " + OperationColumns + " FROM operations WHERE operation_id = @OperationId";

        var row = await connection
            .QueryFirstOrDefaultAsync<OperationRow>(
                new CommandDefinition(sql, new { OperationId = operationId.ToString() }, cancellationToken: ct))
            .ConfigureAwait(false);

        return row is null ? null : MapOperation(row);
    }

    /// <summary>
    /// Lists operations still in Planned, Running, RollingBack or NeedsAttention, oldest planned
    /// first.
    /// </summary>
    public async Task<IReadOnlyList<OperationRecord>> GetUnfinishedOperationsAsync(CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        await using SqliteConnection connection = new($"Data Source={_journalDatabasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);

        // The enum names exactly as stored. Dapper expands the array into the IN list of the
        // query.
        var statuses = new[]
        {
            OperationStatus.Planned.ToString(),
            OperationStatus.Running.ToString(),
            OperationStatus.RollingBack.ToString(),
            OperationStatus.NeedsAttention.ToString()
        };

        // planned_at_utc is an "O"-format string, so sorting it as text gives the order operations
        // were planned.
        const string sql =
            "SELECT " + OperationColumns + " FROM operations WHERE status IN @Statuses ORDER BY planned_at_utc";

        var rows = await connection.QueryAsync<OperationRow>(
                new CommandDefinition(sql, new { Statuses = statuses }, cancellationToken: ct))
            .ConfigureAwait(false);

        return rows.Select(MapOperation).ToList();
    }

    /// <summary>
    /// Returns the most recently planned operations first, at most limit rows.
    /// </summary>
    public async Task<IReadOnlyList<OperationRecord>> GetHistoryAsync(int limit, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        await using SqliteConnection connection = new($"Data Source={_journalDatabasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);

        // limit is passed as a parameter. SQLite treats a negative LIMIT as no limit.
        const string sql =
            "SELECT " + OperationColumns + " FROM operations ORDER BY planned_at_utc DESC LIMIT @Limit";

        var rows = await connection
            .QueryAsync<OperationRow>(new CommandDefinition(sql, new { Limit = limit }, cancellationToken: ct))
            .ConfigureAwait(false);

        return rows.Select(MapOperation).ToList();
    }

    /// <summary>
    /// Records a file this operation created where nothing existed before: a snapshot of
    /// kind BeforeAbsent that holds no custody copy and is marked published with the
    /// receipt's state.
    /// </summary>
    public async Task CreateLocatorSnapshotAsync(
        Guid operationId,
        Guid itemId,
        string createdPath,
        PublicationReceipt receipt,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        // A single INSERT with no transaction. The item's version_reference is not changed, so
        // this row is found only by operation_id or item_id.
        await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);

                // custody_path and the original-file fields are NULL and is_retained is 0. The
                // custody queries require a retained row with a custody path, so release and
                // pruning never pick this row, and GetCopyPathsTheJournalNamesAsync does not list
                // it.
                const string sql =
                    """
                    INSERT INTO operation_file_snapshots (
                        snapshot_id, operation_id, item_id, source_path, version_kind, custody_path,
                        original_size, original_modified_at_utc, content_sha256, pixel_sha256,
                        is_retained, release_reason, created_at_utc,
                        publication_state, published_sha256, published_size, published_modified_at_utc
                    )
                    VALUES (
                        @SnapshotId, @OperationId, @ItemId, @SourcePath, @VersionKind, NULL,
                        NULL, NULL, NULL, NULL,
                        0, @ReleaseReason, @CreatedAtUtc,
                        @State, @PublishedSha256, @PublishedSize, @PublishedModifiedAtUtc
                    )
                    """;

                // A new snapshot id is generated here and is not returned. The row is marked
                // Published with the receipt's hash, size and time, converted to the round-trip
                // format.
                await connection.ExecuteAsync(sql, new
                {
                    SnapshotId = Guid.NewGuid().ToString(),
                    OperationId = operationId.ToString(),
                    ItemId = itemId.ToString(),
                    SourcePath = createdPath,
                    VersionKind = FileVersionKind.BeforeAbsent.ToString(),
                    ReleaseReason = "created by this operation; there was nothing before it to restore",
                    CreatedAtUtc = DateTime.UtcNow.ToString("O"),
                    State = PublicationState.Published.ToString(),
                    receipt.PublishedSha256,
                    receipt.PublishedSize,
                    PublishedModifiedAtUtc = receipt.PublishedModifiedAtUtc.ToString("O"),
                }).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Records relation observations in the SAME transaction as the stamp that publishes them:
    /// a journal that says it was observed but holds no rows is the failure
    /// the stamp exists to rule out, and the alternative is rows that exist with no stamp,
    /// which reads as a crash.
    /// </summary>
    public async Task RecordItemRelationsAsync(
        Guid operationId,
        IReadOnlyList<OperationItemRelationRecord> relations,
        DateTime observedAtUtc,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        // The stamp and the relation rows share one write delegate and one transaction.
        await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);

                // OR REPLACE: a resumed operation re-records the same item without erroring.
                const string insertSql = """
                                         INSERT OR REPLACE INTO operation_item_relations (item_id, table_name, row_key, value_hash)
                                         VALUES (@ItemId, @TableName, @RowKey, @ValueHash)
                                         """;
                // The transaction starts once the statement text is ready and covers every insert
                // plus the stamp update.
                await using var transaction =
                    (SqliteTransaction)await connection.BeginTransactionAsync(writeCt).ConfigureAwait(false);
                // An empty list inserts nothing but still runs the stamp update below.
                foreach (var relation in relations)
                {
                    // Rows are keyed by item, table and row key. A repeated key keeps only the
                    // latest value_hash.
                    await connection.ExecuteAsync(insertSql, new
                    {
                        ItemId = relation.ItemId.ToString(),
                        relation.TableName,
                        relation.RowKey,
                        relation.ValueHash,
                    }, transaction).ConfigureAwait(false);
                }

                // The observation stamp, recorded in the same transaction as the
                // observation itself - so a crash leaves the operation distinguishable:
                // rows present with no stamp was interrupted, stamp present with zero
                // rows is a genuine empty observation.
                await connection.ExecuteAsync(
                    "UPDATE operations SET relations_observed_at_utc = @ObservedAtUtc WHERE operation_id = @OperationId",
                    new
                    {
                        ObservedAtUtc = observedAtUtc.ToString("O"),
                        OperationId = operationId.ToString(),
                    }, transaction).ConfigureAwait(false);
                // Nothing is stored until this commit: neither the relation rows nor the stamp.
                await transaction.CommitAsync(writeCt).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Relation rows carry no operation id, so they are reached by joining on operation_items. A
    /// relation row whose item has no row in operation_items is not returned.
    /// </summary>
    public async Task<IReadOnlyList<OperationItemRelationRecord>> GetItemRelationsAsync(
        Guid operationId,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        await using var connection = new SqliteConnection(
            $"Data Source={_journalDatabasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);

        const string sql = """
                           SELECT r.item_id AS ItemId, r.table_name AS TableName, r.row_key AS RowKey, r.value_hash AS ValueHash
                           FROM operation_item_relations r
                           JOIN operation_items i ON i.item_id = r.item_id
                           WHERE i.operation_id = @OperationId
                           """;

        var rows = await connection.QueryAsync<OperationItemRelationRow>(
                new CommandDefinition(sql, new { OperationId = operationId.ToString() },
                    cancellationToken: ct))
            .ConfigureAwait(false);

        // Guid.Parse throws if a stored item_id is not a GUID. RecordItemRelationsAsync always
        // writes GUID strings.
        return rows.Select(row => new OperationItemRelationRecord
        {
            ItemId = Guid.Parse(row.ItemId),
            TableName = row.TableName,
            RowKey = row.RowKey,
            ValueHash = row.ValueHash,
        }).ToList();
    }

    /// <summary>
    /// Returns all items of one operation in plan order, mapped with MapItem.
    /// </summary>
    public async Task<IReadOnlyList<OperationItemRecord>> GetItemsAsync(
        Guid operationId,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        await using SqliteConnection connection = new($"Data Source={_journalDatabasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);

        const string sql =
            "SELECT " + OperationItemColumns +
            " FROM operation_items WHERE operation_id = @OperationId ORDER BY item_order";

        var rows = await connection.QueryAsync<OperationItemRow>(
                new CommandDefinition(sql, new { OperationId = operationId.ToString() }, cancellationToken: ct))
            .ConfigureAwait(false);

        return rows.Select(MapItem).ToList();
    }

    /// <summary>
    /// Cancels an active file move only while everything it recorded is still intent:
    /// every row is a planned move with no target path and no snapshot, and no custody
    /// record exists for the operation. Items and operation are then marked rolled back
    /// without touching any file.
    /// </summary>
    public async Task<OperationRecord> CancelUntouchedMoveAsync(
        Guid operationId,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        // Every check and update shares one transaction, so the rows the checks examined are the
        // rows that get marked.
        return await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);
                await using var transaction = (SqliteTransaction)await connection
                    .BeginTransactionAsync(writeCt)
                    .ConfigureAwait(false);

                var parameters = new { OperationId = operationId.ToString() };
                const string operationSql =
                    "SELECT " + OperationColumns + " FROM operations WHERE operation_id=@OperationId";
                // An unknown operation id throws here instead of returning null.
                var operation = await connection.QueryFirstOrDefaultAsync<OperationRow>(
                    new CommandDefinition(operationSql, parameters, transaction,
                        cancellationToken: writeCt))
                    .ConfigureAwait(false)
                    ?? throw new InvalidOperationException("This operation is no longer in the journal.");
                // The stored status string is compared directly with the enum names. Any status
                // other than these three, such as Completed or RollingBack, is refused.
                if (operation.Status is not ("Planned" or "Running" or "NeedsAttention"))
                {
                    throw new InvalidOperationException("This operation is no longer an untouched pending move.");
                }
                // Only operations whose stored kind is exactly "FileMove" can be cancelled here.
                if (operation.Kind != "FileMove")
                {
                    throw new InvalidOperationException("Only an untouched file move can be cancelled without accessing files.");
                }

                // Counts every item that is not a Planned Move with no target path and no snapshot
                // pointer, and a single such row blocks the cancel. Example: ten Planned moves
                // where one already has a target_path gives a count of 1, and the method throws.
                const string unsafeRowsSql = """
                                             SELECT COUNT(*) FROM operation_items
                                             WHERE operation_id=@OperationId AND
                                                 (status <> 'Planned' OR change_kind <> 'Move' OR target_path IS NOT NULL OR version_reference IS NOT NULL)
                                             """;
                var unsafeRows = await connection.ExecuteScalarAsync<long>(
                    new CommandDefinition(unsafeRowsSql, parameters, transaction,
                        cancellationToken: writeCt))
                .ConfigureAwait(false);
                // Finds snapshots tied to the operation either directly or through any of its
                // items. A snapshot with another operation_id still blocks the cancel if its
                // item_id belongs to this operation.
                const string snapshotSql = """
                                            SELECT COUNT(*) FROM operation_file_snapshots
                                            WHERE operation_id=@OperationId OR item_id IN
                                                (SELECT item_id FROM operation_items WHERE operation_id=@OperationId)
                                            """;
                var snapshots = await connection.ExecuteScalarAsync<long>(
                    new CommandDefinition(snapshotSql, parameters, transaction,
                        cancellationToken: writeCt))
                    .ConfigureAwait(false);
                // Both counts must be zero. Otherwise the transaction is disposed without a commit
                // and nothing changes.
                if (unsafeRows != 0 || snapshots != 0)
                {
                    throw new InvalidOperationException("This move has claimed rows or custody records and cannot be cancelled without restoring files.");
                }

                // Items and the operation get the literal status 'RolledBack', which must match
                // the enum names that MapItem and MapOperation parse. error_message is cleared on
                // every item.
                const string itemsSql = "UPDATE operation_items SET status='RolledBack', error_message=NULL WHERE operation_id=@OperationId";
                await connection.ExecuteAsync(new CommandDefinition(itemsSql, parameters, transaction, cancellationToken: writeCt)).ConfigureAwait(false);
                const string operationUpdateSql = "UPDATE operations SET status='RolledBack', completed_at_utc=@CompletedAt WHERE operation_id=@OperationId";
                await connection.ExecuteAsync(new CommandDefinition(
                        operationUpdateSql,
                        new { OperationId = parameters.OperationId, CompletedAt = DateTime.UtcNow.ToString("O") },
                        transaction, cancellationToken: writeCt))
                    .ConfigureAwait(false);
                // Read back inside the transaction before the commit, so the returned record
                // reflects this call's update.
                const string readSql =
                    "SELECT " + OperationColumns + " FROM operations WHERE operation_id=@OperationId";
                var completed = await connection.QuerySingleAsync<OperationRow>(
                    new CommandDefinition(readSql, parameters, transaction,
                        cancellationToken: writeCt))
                    .ConfigureAwait(false);
                await transaction.CommitAsync(writeCt).ConfigureAwait(false);
                return MapOperation(completed);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Closes an active file move only when every item still matches the exact preview
    /// state the human approved. This is deliberately not rollback or undo: external
    /// drift is accepted as current state, and no file is read or changed.
    /// </summary>
    public async Task<OperationRecord> AcceptCurrentStateAsync(
        OperationRecoveryProposal approved,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(approved);
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        return await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);
                await using var transaction = (SqliteTransaction)await connection
                    .BeginTransactionAsync(writeCt)
                    .ConfigureAwait(false);

                // The operation id comes from the approved proposal. The rest of the proposal is
                // checked below against what the journal holds now.
                var parameters = new { OperationId = approved.Operation.OperationId.ToString() };
                const string operationSql =
                    "SELECT " + OperationColumns + " FROM operations WHERE operation_id=@OperationId";
                var operationRow = await connection.QueryFirstOrDefaultAsync<OperationRow>(
                        new CommandDefinition(operationSql, parameters, transaction,
                            cancellationToken: writeCt))
                    .ConfigureAwait(false)
                    ?? throw new InvalidOperationException("This operation is no longer in the journal.");
                // Mapped to a record first, so the status check and the seal comparison work on
                // typed values rather than raw strings.
                var operation = MapOperation(operationRow);
                if (operation.Status is not (OperationStatus.Planned or OperationStatus.Running
                    or OperationStatus.NeedsAttention))
                {
                    throw new InvalidOperationException("This operation is no longer a blocked pending move.");
                }

                const string itemSql =
                    "SELECT " + OperationItemColumns +
                    " FROM operation_items WHERE operation_id=@OperationId ORDER BY item_order";
                var items = (await connection.QueryAsync<OperationItemRow>(
                        new CommandDefinition(itemSql, parameters, transaction,
                            cancellationToken: writeCt))
                    .ConfigureAwait(false)).Select(MapItem).ToList();
                // Approved items keyed by item id. ToDictionary throws if the proposal lists the
                // same item twice.
                var expected = approved.Items.ToDictionary(item => item.Item.ItemId, item => item.Item);
                // Throws unless every condition holds. The operation is a FileMove with the
                // approved status and as many items as were approved, with at least one Applied
                // and at least one still Planned. Every item is a Move with no snapshot pointer,
                // is Planned or Applied, and appears in the proposal with the same status and
                // target path. The plan digest computed from the journal must also equal the one
                // computed from the approved records. Example: an item that is Applied in the
                // journal but Planned in the proposal fails the per-item check.
                if (operation.Kind != "FileMove"
                    || operation.Status != approved.Operation.Status
                    || items.Count != expected.Count
                    || !items.Any(item => item.Status == OperationItemStatus.Applied)
                    || !items.Any(item => item.Status == OperationItemStatus.Planned)
                    || items.Any(item => item.ChangeKind != "Move" || item.VersionReference is not null
                        || item.Status is not (OperationItemStatus.Planned or OperationItemStatus.Applied)
                        || !expected.TryGetValue(item.ItemId, out var approvedItem)
                        || approvedItem.Status != item.Status || approvedItem.TargetPath != item.TargetPath)
                    || !string.Equals(
                        OperationPlanSeal.ComputeFromJournal(operation, items),
                        OperationPlanSeal.ComputeFromJournal(approved.Operation, approved.Items.Select(item => item.Item).ToList()),
                        StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("This move changed after its current state was approved.");
                }

                // Same custody test as the cancel path. Any snapshot tied to the operation or to
                // one of its items refuses the close.
                const string custodySql =
                    """
                    SELECT COUNT(*) FROM operation_file_snapshots
                    WHERE operation_id=@OperationId OR item_id IN
                        (SELECT item_id FROM operation_items WHERE operation_id=@OperationId)
                    """;
                var custody = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                        custodySql, parameters, transaction, cancellationToken: writeCt))
                    .ConfigureAwait(false);
                if (custody != 0)
                {
                    throw new InvalidOperationException(
                        "This move has custody records and cannot be closed by manual acceptance.");
                }

                // Only items still Planned become Skipped, each with the acknowledgment as its
                // error_message. Applied items keep their status.
                const string skipSql =
                    "UPDATE operation_items SET status='Skipped', error_message=@Acknowledgment WHERE operation_id=@OperationId AND status='Planned'";
                // Counted from the rows read before the update. Every Planned item becomes Skipped
                // below, so skippedCount is the number of items that update changes.
                var appliedCount = items.Count(item => item.Status == OperationItemStatus.Applied);
                var skippedCount = items.Count(item => item.Status == OperationItemStatus.Planned);
                await connection.ExecuteAsync(new CommandDefinition(skipSql,
                    new
                    {
                        OperationId = parameters.OperationId,
                        Acknowledgment =
                            "Manually accepted the observed destination state; this item was not proved applied. No file was changed by this decision."
                    }, transaction, cancellationToken: writeCt)).ConfigureAwait(false);
                // The operation closes as CompletedWithErrors with failed_count 0 and is_undoable
                // 0, and its note repeats both counts. Example: 3 applied and 2 planned items give
                // applied_count 3 and a note naming 3 previously applied and 2 unresolved items
                // skipped.
                const string completeSql =
                    "UPDATE operations SET status='CompletedWithErrors', applied_count=@AppliedCount, failed_count=0, is_undoable=0,\n" +
                    "    completed_at_utc=@CompletedAt, verification_note=@VerificationNote WHERE operation_id=@OperationId";
                await connection.ExecuteAsync(new CommandDefinition(completeSql,
                    new
                    {
                        OperationId = parameters.OperationId,
                        AppliedCount = appliedCount,
                        CompletedAt = DateTime.UtcNow.ToString("O"),
                        VerificationNote =
                            $"Manual acceptance of current destination state: {appliedCount} previously applied; "
                            + $"{skippedCount} unresolved items skipped, not proved applied. No files were changed or restored by this decision.",
                    }, transaction, cancellationToken: writeCt)).ConfigureAwait(false);
                // Read back inside the transaction, then committed, so the returned record is the
                // stored result.
                const string readSql =
                    "SELECT " + OperationColumns + " FROM operations WHERE operation_id=@OperationId";
                var completed = await connection.QuerySingleAsync<OperationRow>(
                    new CommandDefinition(readSql, parameters, transaction,
                        cancellationToken: writeCt))
                    .ConfigureAwait(false);
                await transaction.CommitAsync(writeCt).ConfigureAwait(false);
                return MapOperation(completed);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Overwrites the status with no check on the current status and no change to any timestamp or
    /// count. An unknown id changes nothing.
    /// </summary>
    public async Task MarkOperationStatusAsync(
        Guid operationId,
        OperationStatus status,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);

                const string updateSql = "UPDATE operations SET status = @Status WHERE operation_id = @OperationId";

                await connection.ExecuteAsync(updateSql,
                    new { Status = status.ToString(), OperationId = operationId.ToString() }).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Clears the is_undoable flag for an operation.
    /// </summary>
    public async Task ClearUndoableFlagAsync(Guid operationId, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        // A single UPDATE. An unknown id changes nothing, and an operation already not undoable
        // stays that way.
        await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);

                const string updateSql = "UPDATE operations SET is_undoable = 0 WHERE operation_id = @OperationId";

                await connection.ExecuteAsync(updateSql, new { OperationId = operationId.ToString() })
                    .ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Repoints a snapshot's custody path at its retained version-store blob, marks it as
    /// a version-store snapshot and clears any recorded promotion intent.
    /// </summary>
    public async Task PromoteSnapshotToVersionStoreAsync(
        Guid snapshotId,
        string blobPath,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);
                // The new custody path is recorded in the same statement that clears
                // promoting_to_path, so once this runs the row no longer appears in
                // GetInterruptedPromotionsAsync.
                await connection.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE operation_file_snapshots
                    SET custody_path = @BlobPath, version_kind = @VersionKind, promoting_to_path = NULL
                    WHERE snapshot_id = @SnapshotId
                    """,
                    new
                    {
                        BlobPath = blobPath,
                        VersionKind = FileVersionKind.VersionStore.ToString(),
                        SnapshotId = snapshotId.ToString(),
                    }, cancellationToken: writeCt)).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Records the destination a snapshot is about to be promoted to BEFORE the file moves
    /// there, so a crash mid-promotion can be told apart from one that never started.
    /// </summary>
    public async Task RecordPromotionIntentAsync(
        Guid snapshotId,
        string blobPath,
        CancellationToken ct = default)
    {
        // A null, empty or whitespace path is refused before any database work, because a non-null
        // promoting_to_path is what marks a promotion as started.
        ArgumentException.ThrowIfNullOrWhiteSpace(blobPath);
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);
                // Overwrites any earlier intent for the same snapshot. The custody path is not
                // changed until PromoteSnapshotToVersionStoreAsync runs.
                await connection.ExecuteAsync(new CommandDefinition(
                    "UPDATE operation_file_snapshots SET promoting_to_path = @BlobPath WHERE snapshot_id = @SnapshotId",
                    new
                    {
                        BlobPath = blobPath,
                        SnapshotId = snapshotId.ToString(),
                    }, cancellationToken: writeCt)).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Clears a recorded promotion intent, so the promotion is no longer taken for an
    /// interrupted one.
    /// </summary>
    public async Task AbandonPromotionIntentAsync(Guid snapshotId, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);
                // Sets the intent to NULL without touching custody_path or version_kind.
                await connection.ExecuteAsync(new CommandDefinition(
                    "UPDATE operation_file_snapshots SET promoting_to_path = NULL WHERE snapshot_id = @SnapshotId",
                    new { SnapshotId = snapshotId.ToString() }, cancellationToken: writeCt)).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns every custody path and promotion destination that some retained snapshot
    /// row still names, across all operations.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetCopyPathsTheJournalNamesAsync(
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        await using SqliteConnection connection = new($"Data Source={_journalDatabasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);

        // UNION merges both columns into one list without duplicates, so a path named both as
        // custody and as a promotion destination appears once. Rows that are no longer retained
        // are excluded.
        const string sql =
            """
            SELECT custody_path FROM operation_file_snapshots WHERE custody_path IS NOT NULL AND is_retained = 1
            UNION
            SELECT promoting_to_path FROM operation_file_snapshots WHERE promoting_to_path IS NOT NULL AND is_retained = 1
            """;
        var rows = await connection.QueryAsync<string>(new CommandDefinition(sql, cancellationToken: ct))
            .ConfigureAwait(false);
        var list = new List<string>();
        // Drops empty and whitespace-only paths, which the SQL filter on NULL lets through.
        list.AddRange(rows
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!));
        return list;
    }

    /// <summary>
    /// Returns every snapshot with a recorded promotion destination, retained or not.
    /// PromoteSnapshotToVersionStoreAsync and AbandonPromotionIntentAsync both clear the
    /// destination, so the rows left are promotions that were neither finished nor abandoned.
    /// </summary>
    public async Task<IReadOnlyList<OperationFileSnapshotRecord>> GetInterruptedPromotionsAsync(
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        await using SqliteConnection connection = new($"Data Source={_journalDatabasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);

        const string sql =
            "SELECT " + OperationFileSnapshotColumns +
            " FROM operation_file_snapshots WHERE promoting_to_path IS NOT NULL";
        var rows = await connection.QueryAsync<OperationFileSnapshotRow>(
                new CommandDefinition(sql, cancellationToken: ct))
            .ConfigureAwait(false);

        var list = new List<OperationFileSnapshotRecord>();
        list.AddRange(rows.Select(MapSnapshot));
        return list;
    }

    /// <summary>
    /// Sets a snapshot's publication state.
    /// </summary>
    public async Task MarkSnapshotPublicationAsync(
        Guid snapshotId,
        PublicationState state,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);

                // Only the state changes. The published hash, size, time and absence flag keep
                // whatever values they had.
                const string sql =
                    "UPDATE operation_file_snapshots SET publication_state = @State WHERE snapshot_id = @SnapshotId";

                await connection.ExecuteAsync(new CommandDefinition(sql, new
                {
                    State = state.ToString(),
                    SnapshotId = snapshotId.ToString(),
                }, cancellationToken: writeCt)).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks a snapshot published with the receipt's details, updates its content hash when
    /// one is given, and releases it when a release reason is given, in one statement.
    /// </summary>
    public async Task MarkSnapshotPublishedAsync(
        Guid snapshotId,
        PublicationReceipt receipt,
        string custodySha256,
        string? custodyReleaseReason = null,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);

                // content_sha256 is replaced only when a non-null custody hash is passed. A
                // non-null release reason both records the reason and sets is_retained to 0, while
                // a null reason leaves retention and any earlier reason as they were. Example:
                // passing a reason turns a row with is_retained 1 into one with is_retained 0 in
                // the same statement that records publication.
                const string sql =
                    "UPDATE operation_file_snapshots\n" +
                    "SET publication_state = @State,\n" +
                    "    published_sha256 = @PublishedSha256,\n" +
                    "    published_size = @PublishedSize,\n" +
                    "    published_modified_at_utc = @PublishedModifiedAtUtc,\n" +
                    "    published_absence = @PublishedAbsence,\n" +
                    "    content_sha256 = COALESCE(@CustodySha256, content_sha256),\n" +
                    "    is_retained = CASE WHEN @ReleaseReason IS NULL THEN is_retained ELSE 0 END,\n" +
                    "    release_reason = COALESCE(@ReleaseReason, release_reason)\n" +
                    "WHERE snapshot_id = @SnapshotId";

                // published_absence is 1 when the receipt says the file was removed, and 0
                // otherwise.
                await connection.ExecuteAsync(new CommandDefinition(sql, new
                {
                    State = PublicationState.Published.ToString(),
                    receipt.PublishedSha256,
                    receipt.PublishedSize,
                    PublishedModifiedAtUtc = receipt.PublishedModifiedAtUtc.ToString("O"),
                    PublishedAbsence = receipt.RemovedTheFile ? 1 : 0,
                    CustodySha256 = custodySha256,
                    ReleaseReason = custodyReleaseReason,
                    SnapshotId = snapshotId.ToString(),
                }, cancellationToken: writeCt)).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Records a release reason on a snapshot while keeping it retained.
    /// </summary>
    public async Task RetainSnapshotWithoutUndoAsync(
        Guid snapshotId,
        string reason,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);

                // Sets the reason without touching is_retained, so the snapshot still counts as
                // custody for pruning, for ReleaseAllCustodyAsync and for
                // GetCopyPathsTheJournalNamesAsync.
                const string sql =
                    "UPDATE operation_file_snapshots SET release_reason = @Reason WHERE snapshot_id = @SnapshotId";

                await connection.ExecuteAsync(sql, new
                {
                    Reason = reason,
                    SnapshotId = snapshotId.ToString(),
                }).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks a snapshot as no longer retained, with the reason, so that its row does not
    /// read as though a backup exists.
    /// </summary>
    public async Task ReleaseSnapshotAsync(Guid snapshotId, string reason, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);

                // Only the row changes; the custody copy stays on disk. Because is_retained
                // becomes 0, no custody query here names that copy again.
                const string sql =
                    "UPDATE operation_file_snapshots SET is_retained = 0, release_reason = @Reason WHERE snapshot_id = @SnapshotId";

                await connection.ExecuteAsync(sql, new
                {
                    Reason = reason,
                    SnapshotId = snapshotId.ToString(),
                }).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Releases EVERY custody copy the journal holds, marks every operation as no longer
    /// undoable, deletes the copies and returns how many bytes were freed.
    /// </summary>
    public async Task<long> ReleaseAllCustodyAsync(string reason, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        // The retained custody rows are read before any row is released. The release below clears
        // is_retained, so this list is the only record of which copies to delete.
        List<CustodySnapshotRow> rows;
        await using (var connection = new SqliteConnection($"Data Source={_journalDatabasePath}"))
        {
            await connection.OpenAsync(ct).ConfigureAwait(false);
            await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);
            const string sql =
                """
                SELECT snapshot_id AS SnapshotId, operation_id AS OperationId,
                       custody_path AS CustodyPath, original_size AS OriginalSize
                FROM operation_file_snapshots
                WHERE is_retained = 1 AND custody_path IS NOT NULL
                """;
            var found = await connection.QueryAsync<CustodySnapshotRow>(
                new CommandDefinition(sql, cancellationToken: ct)).ConfigureAwait(false);
            rows = found.ToList();
        }

        // Both updates commit together, before any file is deleted.
        await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);
                await using var transaction =
                    (SqliteTransaction)await connection.BeginTransactionAsync(writeCt).ConfigureAwait(false);
                // Releases every retained row with the same reason, including retained rows with
                // no custody path.
                const string sql =
                    """
                    UPDATE operation_file_snapshots
                    SET is_retained = 0, release_reason = @Reason
                    WHERE is_retained = 1
                    """;
                await connection.ExecuteAsync(
                    new CommandDefinition(sql, new { Reason = reason }, transaction, cancellationToken: writeCt))
                    .ConfigureAwait(false);
                // Release the rows first, THEN delete: a row claiming custody that nothing
                // backs is worse than a copy that nothing claims.
                const string updateOperationsSql = "UPDATE operations SET is_undoable = 0";
                // Every operation in the journal loses its undoable flag, not only the operations
                // whose snapshots were just released.
                await connection.ExecuteAsync(
                    new CommandDefinition(updateOperationsSql, transaction: transaction, cancellationToken: writeCt))
                    .ConfigureAwait(false);
                await transaction.CommitAsync(writeCt).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);

        // freed adds up the measured sizes of the files actually deleted. Copies that are already
        // gone add nothing.
        long freed = 0;
        foreach (var row in rows)
        {
            if (string.IsNullOrWhiteSpace(row.CustodyPath))
            {
                continue;
            }

            try
            {
                var info = new FileInfo(row.CustodyPath);
                if (!info.Exists)
                {
                    continue;
                }

                // Count what the copy actually measures, not what the row recorded.
                var actual = info.Length;
                // If the deletion throws, the catch below skips the rest for that copy: its size
                // is not added and its folder is not checked.
                File.Delete(row.CustodyPath);
                freed += actual;
                // Removes the copy's folder only when it is now empty.
                TryRemoveEmptyDirectory(Path.GetDirectoryName(row.CustodyPath));
            }
            catch (Exception)
            {
            }
        }

        return freed;
    }

    /// <summary>
    /// Releases old retained snapshots once the local retention limits are exceeded.
    /// </summary>
    public async Task PruneCustodyAsync(
        int keepOperations,
        long maxRetainedBytes,
        Guid? protectedOperationId,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        await using var connection = new SqliteConnection($"Data Source={_journalDatabasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);

        // The version store's blobs are kept by what references them rather than by these
        // age/size caps - pruning one here would delete it out from under every snapshot
        // that was deduplicated onto it.
        const string selectSql =
            "SELECT s.snapshot_id AS SnapshotId, s.operation_id AS OperationId,\n" +
            "       s.custody_path AS CustodyPath, s.original_size AS OriginalSize\n" +
            "FROM operation_file_snapshots s\n" +
            "JOIN operations o ON o.operation_id = s.operation_id\n" +
            "WHERE s.is_retained = 1 AND s.custody_path IS NOT NULL\n" +
            "  AND s.version_kind <> @VersionStoreKind\n" +
            "ORDER BY o.planned_at_utc DESC, s.created_at_utc DESC";

        // Rows come newest operation first and, within an operation, newest snapshot first, so the
        // loop below keeps the most recent work. Version-store rows are excluded by the filter.
        var rows = (await connection.QueryAsync<CustodySnapshotRow>(new CommandDefinition(
                    selectSql,
                    new { VersionStoreKind = FileVersionKind.VersionStore.ToString() },
                    cancellationToken: ct))
                .ConfigureAwait(false))
            .ToList();

        if (rows.Count == 0)
        {
            return;
        }

        var protectedId = protectedOperationId?.ToString();
        // Operation ids are compared case-insensitively, the same way the protected id is matched
        // below.
        var retainedOperations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long retainedBytes = 0;
        var toPrune = new List<CustodySnapshotRow>();

        // A single greedy pass in that order. Example: with keepOperations 2 and maxRetainedBytes
        // 100, rows of 60, 30 and 20 bytes from three operations keep the first two (90 bytes).
        // The third is pruned because a third operation exceeds the count and 110 bytes exceeds
        // the cap.
        foreach (var row in rows)
        {
            var isProtected = protectedId is not null
                              && string.Equals(row.OperationId, protectedId, StringComparison.OrdinalIgnoreCase);

            // A row from an already kept operation still has to fit under the byte cap, so one
            // operation can be partly kept and partly pruned.
            var okByOps = retainedOperations.Contains(row.OperationId) || retainedOperations.Count < keepOperations;
            // A row with no recorded size counts as zero bytes for both the check and the running
            // total.
            var okBySize = retainedBytes + (row.OriginalSize ?? 0) <= maxRetainedBytes;

            // A protected row is kept past both limits, and its bytes and operation still count
            // toward those limits for later rows.
            if (isProtected || (okByOps && okBySize))
            {
                retainedOperations.Add(row.OperationId);
                retainedBytes += row.OriginalSize ?? 0;
            }
            else
            {
                toPrune.Add(row);
            }
        }

        if (toPrune.Count == 0)
        {
            return;
        }

        var releasedSnapshotIds = new List<string>(toPrune.Count);
        var touchedOperationIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Files are deleted before any row is released. A row is released only if its file is gone
        // afterwards, whether it was deleted here or had already disappeared.
        foreach (var row in toPrune)
        {
            try
            {
                if (File.Exists(row.CustodyPath))
                {
                    File.Delete(row.CustodyPath);
                }
            }
            catch (Exception)
            {
            }

            if (!File.Exists(row.CustodyPath))
            {
                releasedSnapshotIds.Add(row.SnapshotId);
                touchedOperationIds.Add(row.OperationId);
                TryRemoveEmptyDirectory(Path.GetDirectoryName(row.CustodyPath));
            }
        }

        // If no file was removed, nothing is written to the journal.
        if (releasedSnapshotIds.Count == 0)
        {
            return;
        }

        await SqliteWriteCoordinator.RunSerializedAsync(
            _journalDatabasePath,
            async writeCt =>
            {
                await using var writeConnection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                        _journalDatabasePath, writeCt)
                    .ConfigureAwait(false);
                await using var transaction = (SqliteTransaction)await writeConnection
                    .BeginTransactionAsync(writeCt)
                    .ConfigureAwait(false);

                // Every pruned row gets the release reason 'RetentionPruned'. Dapper expands the
                // id list into the IN clause.
                const string updateSnapshotsSql =
                    "UPDATE operation_file_snapshots SET is_retained = 0, release_reason = 'RetentionPruned' WHERE snapshot_id IN @SnapshotIds";

                await writeConnection.ExecuteAsync(updateSnapshotsSql, new { SnapshotIds = releasedSnapshotIds },
                    transaction).ConfigureAwait(false);

                // Runs after the snapshot update in the same transaction, so the rows just pruned
                // already count as released. A touched operation keeps is_undoable while it still
                // has a retained snapshot whose publication state is NULL or anything other than
                // Refused. Example: an operation with one pruned copy and one retained unpublished
                // copy stays undoable.
                const string updateOperationsSql =
                    "UPDATE operations SET is_undoable = 0\n" +
                    "WHERE operation_id IN @OperationIds\n" +
                    "  AND NOT EXISTS (\n" +
                    "      SELECT 1 FROM operation_file_snapshots s\n" +
                    "      WHERE s.operation_id = operations.operation_id\n" +
                    "        AND s.is_retained = 1\n" +
                    "        AND (s.publication_state IS NULL OR s.publication_state <> @RefusedState))";

                await writeConnection.ExecuteAsync(updateOperationsSql, new
                {
                    OperationIds = touchedOperationIds.ToList(),
                    RefusedState = PublicationState.Refused.ToString()
                }, transaction).ConfigureAwait(false);

                await transaction.CommitAsync(writeCt).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes a folder only when it exists and holds no entries, and swallows any failure, so
    /// callers can call it after each file deletion without checking first.
    /// </summary>
    private static void TryRemoveEmptyDirectory(string? directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            return;
        }

        try
        {
            if (Directory.Exists(directoryPath) && !Directory.EnumerateFileSystemEntries(directoryPath).Any())
            {
                Directory.Delete(directoryPath);
            }
        }
        catch (Exception)
        {
        }
    }

    // A metadata edit keeps more of its new value than other kinds of change
    private static int LimitFor(OperationItemPlan item)
        => string.Equals(item.ChangeKind, "MetadataEdit", StringComparison.Ordinal)
            ? MaxStoredNewValueBytes
            : MaxStoredValueBytes;

    /// <summary>
    /// Returns the value unchanged when its UTF-8 size fits the limit. Otherwise it returns the
    /// longest whole-rune prefix that fits, flagged as truncated. Null stays null and is never
    /// flagged. Example: with a 4-byte limit, "aé€" (1, 2 and 3 bytes) keeps "aé" at 3 bytes,
    /// because adding the 3-byte euro sign would make 6.
    /// </summary>
    private static (string? Value, bool Truncated) TruncateValue(string? value, int limitBytes)
    {
        if (value is null)
        {
            return (null, false);
        }

        // The whole string is measured first, so the rune loop runs only for values that must be
        // cut.
        if (Encoding.UTF8.GetByteCount(value) <= limitBytes)
        {
            return (value, false);
        }

        // Cut on a rune boundary so the stored value stays valid, well-formed UTF-16:
        // a blind substring could split a surrogate pair.
        var builder = new StringBuilder(value.Length);
        var usedBytes = 0;
        // Stops at the first rune that does not fit instead of skipping past it, so the result is
        // always a prefix of the value.
        foreach (var rune in value.EnumerateRunes())
        {
            var runeBytes = Encoding.UTF8.GetBytes(rune.ToString());
            if (usedBytes + runeBytes.Length > limitBytes)
            {
                break;
            }

            builder.Append(rune.ToString());
            usedBytes += runeBytes.Length;
        }

        return (builder.ToString(), true);
    }

    /// <summary>
    /// Adds each column an existing table may lack, one call per column. Every call does nothing
    /// when the column already exists, so the whole method runs on every initialization.
    /// </summary>
    private static async Task EnsureSchemaUpgradesAsync(SqliteConnection connection, CancellationToken ct)
    {
        // error_message and verify_hashes already appear in the CREATE TABLE, so in a new journal
        // these calls find the column and return.
        await EnsureColumnAsync(connection, "operations", "error_message", "TEXT NULL", ct).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "operation_file_snapshots", "item_id", "TEXT NULL", ct)
            .ConfigureAwait(false);
        await EnsureColumnAsync(connection, "operations", "verification_note", "TEXT NULL", ct).ConfigureAwait(false);
        // A NOT NULL column added with ALTER TABLE needs a non-null default, which SQLite applies
        // to the rows already in the table.
        await EnsureColumnAsync(connection, "operations", "verify_hashes", "INTEGER NOT NULL DEFAULT 0", ct)
            .ConfigureAwait(false);
        await EnsureColumnAsync(connection, "operation_file_snapshots", "publication_state", "TEXT NULL", ct)
            .ConfigureAwait(false);
        await EnsureColumnAsync(connection, "operation_file_snapshots", "published_sha256", "TEXT NULL", ct)
            .ConfigureAwait(false);
        await EnsureColumnAsync(connection, "operation_file_snapshots", "published_size", "INTEGER NULL", ct)
            .ConfigureAwait(false);
        await EnsureColumnAsync(connection, "operation_file_snapshots", "published_modified_at_utc", "TEXT NULL", ct)
            .ConfigureAwait(false);
        await EnsureColumnAsync(connection, "operation_file_snapshots", "published_absence", "INTEGER NOT NULL DEFAULT 0",
            ct).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "operation_file_snapshots", "promoting_to_path", "TEXT NULL", ct)
            .ConfigureAwait(false);
        // The item_id index is created only after item_id is known to exist on the snapshots
        // table.
        await connection.ExecuteAsync(new CommandDefinition(
            "CREATE INDEX IF NOT EXISTS idx_operation_file_snapshots_item_id ON operation_file_snapshots(item_id)",
            cancellationToken: ct)).ConfigureAwait(false);

        await EnsureColumnAsync(connection, "operations", "relations_observed_at_utc", "TEXT NULL", ct)
            .ConfigureAwait(false);
        await EnsureColumnAsync(connection, "operations", "canon_version", "INTEGER NULL", ct).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "operations", "plan_sha256", "TEXT NULL", ct).ConfigureAwait(false);
        await EnsureColumnAsync(connection, "operation_items", "planned_target_path", "TEXT NULL", ct)
            .ConfigureAwait(false);
        await EnsureColumnAsync(connection, "operation_items", "old_value_sha256", "TEXT NULL", ct)
            .ConfigureAwait(false);
        await EnsureColumnAsync(connection, "operation_items", "new_value_sha256", "TEXT NULL", ct)
            .ConfigureAwait(false);
    }

    internal static async Task EnsureColumnAsync(
        SqliteConnection connection,
        string tableName,
        string columnName,
        string definition,
        CancellationToken ct)
    {
        var pragmaSql = "PRAGMA table_info(" + tableName + ")";

        var columns = (await connection.QueryAsync<TableInfoRow>(
                new CommandDefinition(pragmaSql, cancellationToken: ct))
            .ConfigureAwait(false))
            .Select(row => row.Name)
            .ToList();

        if (columns.Any(name => string.Equals(name, columnName, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // The definition string supplies the type and any NOT NULL, DEFAULT or NULL clause exactly
        // as written by the caller.
        var alterSql = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {definition}";
        await connection.ExecuteAsync(new CommandDefinition(alterSql, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Parses the stored strings back into typed values: ids with Guid.Parse, Status and Origin
    /// with Enum.Parse, and times as round-trip strings that keep their UTC kind. A value that does
    /// not parse throws and fails the whole read.
    /// </summary>
    private static OperationRecord MapOperation(OperationRow row)
    {
        return new OperationRecord
        {
            OperationId = Guid.Parse(row.OperationId),
            Kind = row.Kind,
            Status = Enum.Parse<OperationStatus>(row.Status),
            ScopeRoot = row.ScopeRoot,
            ItemCount = row.ItemCount,
            AppliedCount = row.AppliedCount,
            FailedCount = row.FailedCount,
            Origin = Enum.Parse<OperationOrigin>(row.Origin),
            AppEdition = row.AppEdition,
            MachineName = row.MachineName,
            ProcessId = row.ProcessId,
            IsUndoable = row.IsUndoable != 0,
            VerifyContentHashes = row.VerifyContentHashes != 0,
            UndoOfOperationId = row.UndoOfOperationId is null ? null : Guid.Parse(row.UndoOfOperationId),
            ErrorMessage = row.ErrorMessage,
            VerificationNote = row.VerificationNote,
            RelationsObservedAtUtc = row.RelationsObservedAtUtc is null
                ? null
                : DateTime.Parse(row.RelationsObservedAtUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind),
            CanonVersion = row.CanonVersion,
            PlanSha256 = row.PlanSha256,
            PlannedAtUtc = DateTime.Parse(row.PlannedAtUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind),
            StartedAtUtc = row.StartedAtUtc is null
                ? null
                : DateTime.Parse(row.StartedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            CompletedAtUtc = row.CompletedAtUtc is null
                ? null
                : DateTime.Parse(row.CompletedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        };
    }

    /// <summary>
    /// Nullable GUID columns become null instead of being parsed. Status must be an
    /// OperationItemStatus name, and the 0 or 1 truncation flags become booleans.
    /// </summary>
    private static OperationItemRecord MapItem(OperationItemRow row)
    {
        return new OperationItemRecord
        {
            ItemId = Guid.Parse(row.ItemId),
            OperationId = Guid.Parse(row.OperationId),
            FileId = row.FileId is null ? null : Guid.Parse(row.FileId),
            CatalogRoot = row.CatalogRoot,
            RelativePath = row.RelativePath,
            SourcePath = row.SourcePath,
            TargetPath = row.TargetPath,
            PlannedTargetPath = row.PlannedTargetPath,
            ChangeKind = row.ChangeKind,
            FieldSection = row.FieldSection,
            FieldKey = row.FieldKey,
            OldValue = row.OldValue,
            NewValue = row.NewValue,
            OldValueTruncated = row.OldValueTruncated != 0,
            NewValueTruncated = row.NewValueTruncated != 0,
            OldValueSha256 = row.OldValueSha256,
            NewValueSha256 = row.NewValueSha256,
            VersionReference = row.VersionReference is null ? null : Guid.Parse(row.VersionReference),
            Status = Enum.Parse<OperationItemStatus>(row.Status),
            ErrorMessage = row.ErrorMessage,
        };
    }

    /// <summary>
    /// publication_state stays null on the record until one of the publication methods sets it.
    /// published_absence and is_retained turn from 0 or 1 into booleans.
    /// </summary>
    private static OperationFileSnapshotRecord MapSnapshot(OperationFileSnapshotRow row)
    {
        return new OperationFileSnapshotRecord
        {
            SnapshotId = Guid.Parse(row.SnapshotId),
            OperationId = Guid.Parse(row.OperationId),
            ItemId = row.ItemId is null ? null : Guid.Parse(row.ItemId),
            SourcePath = row.SourcePath,
            VersionKind = Enum.Parse<FileVersionKind>(row.VersionKind),
            CustodyPath = row.CustodyPath,
            OriginalSize = row.OriginalSize,
            OriginalModifiedAtUtc = row.OriginalModifiedAtUtc is null
                ? null
                : DateTime.Parse(row.OriginalModifiedAtUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind),
            ContentSha256 = row.ContentSha256,
            PixelSha256 = row.PixelSha256,
            PublicationState = row.PublicationState is null
                ? null
                : Enum.Parse<PublicationState>(row.PublicationState),
            PublishedSha256 = row.PublishedSha256,
            PublishedSize = row.PublishedSize,
            PublishedModifiedAtUtc = row.PublishedModifiedAtUtc is null
                ? null
                : DateTime.Parse(row.PublishedModifiedAtUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind),
            PublishedAbsence = row.PublishedAbsence != 0,
            PromotingToPath = row.PromotingToPath,
            IsRetained = row.IsRetained != 0,
            ReleaseReason = row.ReleaseReason,
            CreatedAtUtc = DateTime.Parse(row.CreatedAtUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind),
        };
    }

    /// <summary>
    /// Flat Dapper target for OperationColumns, holding the raw stored text and integers. Only
    /// MapOperation turns it into an OperationRecord.
    /// </summary>
    private sealed class OperationRow
    {
        public string OperationId { get; set; } = string.Empty;

        public string Kind { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public string? ScopeRoot { get; set; }

        public int ItemCount { get; set; }

        public int AppliedCount { get; set; }

        public int FailedCount { get; set; }

        public string Origin { get; set; } = string.Empty;

        public string? AppEdition { get; set; }

        public string? MachineName { get; set; }

        public int? ProcessId { get; set; }

        /// <summary>
        /// 0 or 1 as stored, limited by the column's CHECK constraint.
        /// </summary>
        public int IsUndoable { get; set; }

        public int VerifyContentHashes { get; set; }

        public string? UndoOfOperationId { get; set; }

        public string? ErrorMessage { get; set; }

        public string? VerificationNote { get; set; }

        public string PlannedAtUtc { get; set; } = string.Empty;

        public string? StartedAtUtc { get; set; }

        public string? CompletedAtUtc { get; set; }

        public string? RelationsObservedAtUtc { get; set; }

        /// <summary>
        /// Nullable because the upgrade step adds the column without a default.
        /// </summary>
        public int? CanonVersion { get; set; }

        public string? PlanSha256 { get; set; }
    }

    /// <summary>
    /// Dapper target for the relations join, with each property matching one alias in that query.
    /// </summary>
    private sealed class OperationItemRelationRow
    {
        public string ItemId { get; set; } = string.Empty;

        public string TableName { get; set; } = string.Empty;

        public string RowKey { get; set; } = string.Empty;

        public string ValueHash { get; set; } = string.Empty;
    }

    /// <summary>
    /// Dapper target for OperationItemColumns. Status is a plain settable string, so ClaimRowAsync
    /// can set it after its update.
    /// </summary>
    private sealed class OperationItemRow
    {
        public string ItemId { get; set; } = string.Empty;

        public string OperationId { get; set; } = string.Empty;

        public int ItemOrder { get; set; }

        public string? FileId { get; set; }

        public string? CatalogRoot { get; set; }

        public string? RelativePath { get; set; }

        public string? SourcePath { get; set; }

        public string? TargetPath { get; set; }

        public string? PlannedTargetPath { get; set; }

        public string ChangeKind { get; set; } = string.Empty;

        public string? FieldSection { get; set; }

        public string? FieldKey { get; set; }

        public string? OldValue { get; set; }

        public string? NewValue { get; set; }

        public int OldValueTruncated { get; set; }

        public int NewValueTruncated { get; set; }

        public string? OldValueSha256 { get; set; }

        public string? NewValueSha256 { get; set; }

        public string? VersionReference { get; set; }

        public string Status { get; set; } = string.Empty;

        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// Dapper target for OperationFileSnapshotColumns. The publication fields are nullable because
    /// the upgrade step adds them as NULL columns.
    /// </summary>
    private sealed class OperationFileSnapshotRow
    {
        public string SnapshotId { get; set; } = string.Empty;

        public string OperationId { get; set; } = string.Empty;

        public string? ItemId { get; set; }

        public string SourcePath { get; set; } = string.Empty;

        public string VersionKind { get; set; } = string.Empty;

        public string? CustodyPath { get; set; }

        public long? OriginalSize { get; set; }

        public string? OriginalModifiedAtUtc { get; set; }

        public string? ContentSha256 { get; set; }

        public string? PixelSha256 { get; set; }

        public string? PublicationState { get; set; }

        public string? PublishedSha256 { get; set; }

        public long? PublishedSize { get; set; }

        public string? PublishedModifiedAtUtc { get; set; }

        public int PublishedAbsence { get; set; }

        public string? PromotingToPath { get; set; }

        public int IsRetained { get; set; }

        public string? ReleaseReason { get; set; }

        public string CreatedAtUtc { get; set; } = string.Empty;
    }

    /// <summary>
    /// Holds only the four columns that the release and pruning queries select. CustodyPath is
    /// nullable to match the column, even though those queries filter out NULL paths.
    /// </summary>
    private sealed class CustodySnapshotRow
    {
        public string SnapshotId { get; set; } = string.Empty;

        public string OperationId { get; set; } = string.Empty;

        public string? CustodyPath { get; set; }

        public long? OriginalSize { get; set; }
    }

    private sealed class TableInfoRow
    {
        public string Name { get; set; } = string.Empty;
    }
}
