/*
 * Holds the journal DDL as constant strings, each holding one table and its indexes. operations is
 * the parent: items and file snapshots reference operation_id and are deleted with it when SQLite
 * enforces foreign keys. Items point at one snapshot through version_reference, and snapshots
 * point back at their item through item_id without a foreign key. operation_item_relations
 * declares no foreign key, so its rows are not removed by that cascade. Every 0/1 flag column here
 * is limited to those values by a CHECK.
 */
namespace SytaRio.Data.Migrations;

/// <summary>
/// Frozen DDL for the local operation journal database.
/// These exact literals are the shape of a newly initialized journal
/// database.
/// </summary>
public static class JournalSchema
{
    /// <summary>
    /// undo_of_operation_id references another operation with no ON DELETE action. Under
    /// enforcement, an operation cannot be deleted while an undo row still names it. item_count,
    /// applied_count and failed_count start at 0. The status and planned_at_utc indexes serve
    /// listing by state and by time.
    /// </summary>
    public const string CreateOperationsTable = """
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
""";

    /// <summary>
    /// item_order is a required integer with no uniqueness constraint, so ordering within an
    /// operation depends on the values written. version_reference names a single snapshot and does
    /// not cascade, so under enforcement that snapshot must exist when the reference is set. The
    /// source_path index finds every item that touched a given file.
    /// </summary>
    public const string CreateOperationItemsTable = """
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
""";

    /// <summary>
    /// is_retained starts at 1 and release_reason is nullable, so a snapshot stays marked retained
    /// until a release is written. The item_id index serves finding all snapshots one item took
    /// custody of.
    /// </summary>
    public const string CreateOperationFileSnapshotsTable = """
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
CREATE INDEX IF NOT EXISTS idx_operation_file_snapshots_item_id ON operation_file_snapshots(item_id);
""";

    /// <summary>
    /// The three-part key holds one value_hash per item, table name and row key, so recording the
    /// same row twice for one item conflicts on the key.
    /// </summary>
    public const string CreateOperationItemRelationsTable = """
CREATE TABLE IF NOT EXISTS operation_item_relations (
    item_id TEXT NOT NULL,
    table_name TEXT NOT NULL,
    row_key TEXT NOT NULL,
    value_hash TEXT NOT NULL,
    PRIMARY KEY (item_id, table_name, row_key)
);
""";
}
