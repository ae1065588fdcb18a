/*
 * Holds SQLite scripts as string constants, each creating one table with its indexes, plus two
 * database file names; nothing in this class ties a script to either file. Tables and indexes are
 * created with IF NOT EXISTS, and default rows are inserted only when the table is empty, so a
 * script can run again on an existing database without error. For the same reason, a changed
 * column list does not alter a table that already exists. Two scripts keep a single-row state
 * table, and attribution items cascade from their job.
 */
namespace SytaRio.Data.Migrations;

public static class LibrarySchema
{
    public const string CatalogRegistryFileName = "catalog_registry.db";
    public const string SettingsFileName = "config.db";

    /// <summary>
    /// folder_path is indexed but not unique, so two catalog rows may name the same folder;
    /// last_scan is the only nullable column.
    /// </summary>
    public const string CreateCatalogsTable = """
CREATE TABLE IF NOT EXISTS catalogs (
    catalog_id TEXT PRIMARY KEY,
    folder_path TEXT NOT NULL,
    db_path TEXT NOT NULL,
    last_scan TEXT
);
CREATE INDEX IF NOT EXISTS idx_catalogs_folder_path ON catalogs(folder_path);
""";

    public const string CreateAppSettingsTable = """
CREATE TABLE IF NOT EXISTS app_settings (
    setting_key TEXT PRIMARY KEY,
    setting_value TEXT
);
""";

    /// <summary>
    /// One row per catalog_id; the index on search_index_state finds catalogs in a given state
    /// without a full scan.
    /// </summary>
    public const string CreateCatalogSearchStateTable = """
CREATE TABLE IF NOT EXISTS catalog_search_state (
    catalog_id TEXT PRIMARY KEY,
    search_index_version INTEGER NOT NULL,
    search_index_state TEXT NOT NULL,
    last_built_utc TEXT NULL
);
CREATE INDEX IF NOT EXISTS idx_catalog_search_state_state ON catalog_search_state(search_index_state);
""";

    /// <summary>
    /// Keeps exactly one row. The guarded INSERT adds a default (0, NULL) row only when the table
    /// is empty. The DELETE then removes every row except the one the LIMIT 1 subquery returns
    /// first. Example: on an empty table one row is inserted and none deleted; with three rows
    /// nothing is inserted and two are deleted. After this script, the table can be read or updated
    /// without a WHERE clause.
    /// </summary>
    public const string CreateSearchRebuildStateTable = """
CREATE TABLE IF NOT EXISTS search_rebuild_state (
    rebuild_all_active INTEGER NOT NULL DEFAULT 0 CHECK (rebuild_all_active IN (0, 1)),
    started_utc TEXT NULL
);
INSERT INTO search_rebuild_state (rebuild_all_active, started_utc)
SELECT 0, NULL
WHERE NOT EXISTS (SELECT 1 FROM search_rebuild_state);
DELETE FROM search_rebuild_state
WHERE rowid NOT IN (SELECT rowid FROM search_rebuild_state LIMIT 1);
""";

    /// <summary>
    /// Same single-row pattern as the rebuild state, but serialized_queue is seeded as the text
    /// '[]' rather than NULL, so a new row already holds an empty JSON array.
    /// </summary>
    public const string CreateDiscoveryStateTable = """
CREATE TABLE IF NOT EXISTS discovery_state (
    last_run_utc TEXT NULL,
    current_path TEXT NULL,
    serialized_queue TEXT NULL,
    is_running INTEGER NOT NULL DEFAULT 0 CHECK (is_running IN (0, 1))
);
INSERT INTO discovery_state (last_run_utc, current_path, serialized_queue, is_running)
SELECT NULL, NULL, '[]', 0
WHERE NOT EXISTS (SELECT 1 FROM discovery_state);
DELETE FROM discovery_state
WHERE rowid NOT IN (SELECT rowid FROM discovery_state LIMIT 1);
""";

    public const string CreateExcludedFoldersTable = """
CREATE TABLE IF NOT EXISTS excluded_folders (
    path TEXT PRIMARY KEY,
    created_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_excluded_folders_created_utc ON excluded_folders(created_utc);
""";

    /// <summary>
    /// When an insert leaves them out, target_count becomes 40, requires_moderation 1, ai_mode
    /// 'Balanced' and image_count 0.
    /// </summary>
    public const string CreateAttributionJobsTable = """
CREATE TABLE IF NOT EXISTS attribution_jobs (
    job_id TEXT PRIMARY KEY,
    mode TEXT NOT NULL,
    settings_json TEXT NOT NULL,
    status TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NULL,
    started_at_utc TEXT NULL,
    completed_at_utc TEXT NULL,
    error_message TEXT NULL,
    target_count INTEGER NOT NULL DEFAULT 40,
    requires_moderation INTEGER NOT NULL DEFAULT 1 CHECK (requires_moderation IN (0, 1)),
    user_hint TEXT NULL,
    style_id TEXT NULL,
    ai_mode TEXT NOT NULL DEFAULT 'Balanced',
    image_count INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS idx_attribution_jobs_status ON attribution_jobs(status);
CREATE INDEX IF NOT EXISTS idx_attribution_jobs_created_at_utc ON attribution_jobs(created_at_utc);
""";

    /// <summary>
    /// Each item repeats its catalog's folder and database paths, so it can be processed without a
    /// join to catalogs. ON DELETE CASCADE removes a job's items with the job, but SQLite enforces
    /// it only when foreign keys are turned on for the connection. The (job_id, queue_order) index
    /// serves reading a job's items in queue order.
    /// </summary>
    public const string CreateAttributionItemsTable = """
CREATE TABLE IF NOT EXISTS attribution_items (
    item_id TEXT PRIMARY KEY,
    job_id TEXT NOT NULL,
    file_id TEXT NOT NULL,
    catalog_id TEXT NOT NULL,
    catalog_folder_path TEXT NOT NULL,
    catalog_db_path TEXT NOT NULL,
    file_path TEXT NOT NULL,
    relative_path TEXT NOT NULL,
    queue_order INTEGER NOT NULL,
    status TEXT NOT NULL,
    result_json TEXT NULL,
    ai_result_json TEXT NULL,
    error TEXT NULL,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NULL,
    started_at_utc TEXT NULL,
    completed_at_utc TEXT NULL,
    confidence TEXT NULL,
    requires_review INTEGER NOT NULL DEFAULT 0 CHECK (requires_review IN (0, 1)),
    FOREIGN KEY (job_id) REFERENCES attribution_jobs(job_id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS idx_attribution_items_job_id ON attribution_items(job_id);
CREATE INDEX IF NOT EXISTS idx_attribution_items_status ON attribution_items(status);
CREATE INDEX IF NOT EXISTS idx_attribution_items_job_status ON attribution_items(job_id, status);
CREATE INDEX IF NOT EXISTS idx_attribution_items_queue_order ON attribution_items(job_id, queue_order);
""";

    public const string CreateOperationLeasesTable = """
CREATE TABLE IF NOT EXISTS operation_leases (
    operation_id TEXT PRIMARY KEY,
    catalog_folder_path TEXT NOT NULL,
    journal_db_path TEXT NOT NULL,
    kind TEXT NOT NULL,
    status TEXT NOT NULL,
    process_id INTEGER NOT NULL,
    opened_at_utc TEXT NOT NULL,
    heartbeat_at_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_operation_leases_status ON operation_leases(status);
""";

    /// <summary>
    /// enabled defaults to 0, so a rule inserted without it is off; the CHECK rejects any value
    /// other than 0 or 1.
    /// </summary>
    public const string CreateSafeWriteRulesTable = """
CREATE TABLE IF NOT EXISTS safe_write_rules (
    path TEXT PRIMARY KEY,
    enabled INTEGER NOT NULL DEFAULT 0 CHECK (enabled IN (0, 1)),
    volume_stable_id TEXT,
    created_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_safe_write_rules_volume_stable_id ON safe_write_rules(volume_stable_id);
""";

    public const string CreateIdleIndexerDeviceMapsTable = """
CREATE TABLE IF NOT EXISTS idle_index_device_maps (
    device_key TEXT PRIMARY KEY,
    root_path TEXT NOT NULL,
    drive_type TEXT NOT NULL,
    state TEXT NOT NULL,
    last_seen_utc TEXT,
    last_map_started_utc TEXT,
    last_map_completed_utc TEXT,
    map_expiry_utc TEXT,
    last_completed_path TEXT,
    current_generation_id TEXT,
    frontier_json TEXT,
    last_error TEXT
);
CREATE INDEX IF NOT EXISTS idx_idle_index_device_maps_root_path ON idle_index_device_maps(root_path);
""";

    /// <summary>
    /// The last index is partial: it holds only rows with has_catalog = 1 or state 'Candidate'.
    /// SQLite uses it only for queries whose WHERE clause implies that same condition.
    /// </summary>
    public const string CreateIdleIndexerFolderMapsTable = """
CREATE TABLE IF NOT EXISTS idle_index_folder_maps (
    folder_path TEXT PRIMARY KEY,
    device_key TEXT NOT NULL,
    parent_path TEXT,
    state TEXT NOT NULL,
    last_seen_utc TEXT,
    last_index_check_utc TEXT,
    next_probe_utc TEXT,
    image_file_count INTEGER NOT NULL DEFAULT 0,
    other_file_count INTEGER NOT NULL DEFAULT 0,
    subfolder_count INTEGER NOT NULL DEFAULT 0,
    has_catalog INTEGER NOT NULL DEFAULT 0,
    generation_id TEXT,
    last_error TEXT
);
CREATE INDEX IF NOT EXISTS idx_idle_index_folder_maps_device_key ON idle_index_folder_maps(device_key);
CREATE INDEX IF NOT EXISTS idx_idle_index_folder_maps_next_probe_utc ON idle_index_folder_maps(next_probe_utc);
CREATE INDEX IF NOT EXISTS idx_idle_index_folder_maps_due_candidates ON idle_index_folder_maps(next_probe_utc)
    WHERE has_catalog = 1 OR state = 'Candidate';
""";
}
