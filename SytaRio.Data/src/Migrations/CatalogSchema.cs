/*
 * Keeps the base photo catalog DDL as constant strings, each holding one table plus its indexes.
 * files is the hub: fingerprint, visual analysis and retouch analysis rows reference file_id and
 * are deleted with it when SQLite enforces foreign keys. file_filter_index and catalog_settings
 * stand alone.
 */
namespace SytaRio.Data.Migrations;

/// <summary>
/// Frozen DDL for the base photo catalog database.
/// Tables are created with <c>IF NOT EXISTS</c> and indexes with
/// <c>IF NOT EXISTS</c> so creation is idempotent.
/// </summary>
public static class CatalogSchema
{
    /// <summary>
    /// relative_path is UNIQUE, so a path maps to one file_id. content_sha256, pixel_sha256 and
    /// hashed_at_utc are nullable, so a file row can be written before its content is hashed.
    /// </summary>
    public const string CreateFilesTable = """
CREATE TABLE IF NOT EXISTS files (
    file_id TEXT PRIMARY KEY,
    relative_path TEXT NOT NULL UNIQUE,
    size INTEGER NOT NULL,
    modified TEXT NOT NULL,
    indexed_at TEXT,
    source_fingerprint TEXT,
    thumbnail_guid TEXT,
    thumbnail_hash TEXT,
    thumbnail_modified TEXT,
    exif_json TEXT,
    iptc_json TEXT,
    app_metadata_json TEXT,
    ai_metadata TEXT,
    metadata_hash TEXT,
    custom_order INTEGER,
    content_sha256 TEXT,
    pixel_sha256 TEXT,
    hashed_at_utc TEXT
);
CREATE INDEX IF NOT EXISTS idx_files_relative_path ON files(relative_path);
""";

    /// <summary>
    /// Key-value store in which setting_key is the primary key, so each key holds one value, and
    /// that value may be NULL.
    /// </summary>
    public const string CreateCatalogSettingsTable = """
CREATE TABLE IF NOT EXISTS catalog_settings (
    setting_key TEXT PRIMARY KEY,
    setting_value TEXT
);
""";

    /// <summary>
    /// file_id is not unique, so a file can hold many fingerprints, told apart by type, profile and
    /// timestamp_ms. The (file_id, type, timestamp_ms) index serves per-file lookups in time order,
    /// and the (type, timestamp_ms) index serves scans of one type across files.
    /// </summary>
    public const string CreateVisualFingerprintsTable = """
CREATE TABLE IF NOT EXISTS visual_fingerprints (
    fingerprint_id TEXT PRIMARY KEY,
    file_id TEXT NOT NULL,
    fingerprint_type TEXT NOT NULL,
    fingerprint_profile TEXT NOT NULL,
    timestamp_ms INTEGER,
    dhash64 BLOB,
    phash64 BLOB,
    source_width INTEGER,
    source_height INTEGER,
    created_at_utc TEXT NOT NULL,
    FOREIGN KEY(file_id) REFERENCES files(file_id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS idx_visual_fingerprints_file_id ON visual_fingerprints(file_id);
CREATE INDEX IF NOT EXISTS idx_visual_fingerprints_type_timestamp ON visual_fingerprints(fingerprint_type, timestamp_ms);
CREATE INDEX IF NOT EXISTS idx_visual_fingerprints_file_type_timestamp ON visual_fingerprints(file_id, fingerprint_type, timestamp_ms);
""";

    /// <summary>
    /// file_id is UNIQUE, so each file has at most one visual analysis, and storing a new result
    /// must update or replace the existing row.
    /// </summary>
    public const string CreateVisualAnalysisTable = """
CREATE TABLE IF NOT EXISTS visual_analysis (
    analysis_id TEXT PRIMARY KEY,
    file_id TEXT NOT NULL UNIQUE,
    analysis_version TEXT NOT NULL,
    analysis_json TEXT NOT NULL,
    created_utc TEXT NOT NULL,
    FOREIGN KEY(file_id) REFERENCES files(file_id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS idx_visual_analysis_file_id ON visual_analysis(file_id);
CREATE INDEX IF NOT EXISTS idx_visual_analysis_created_utc ON visual_analysis(created_utc);
""";

    /// <summary>
    /// Also one row per file through the UNIQUE file_id. retouch_suggested is indexed so suggested
    /// files can be listed without reading analysis_json.
    /// </summary>
    public const string CreatePortraitRetouchAnalysisTable = """
CREATE TABLE IF NOT EXISTS portrait_retouch_analysis (
    analysis_id TEXT PRIMARY KEY,
    file_id TEXT NOT NULL UNIQUE,
    analysis_version TEXT NOT NULL,
    retouch_suggested INTEGER NOT NULL,
    retouch_candidate_count INTEGER NOT NULL,
    retouch_confidence REAL NOT NULL,
    analysis_json TEXT NOT NULL,
    created_utc TEXT NOT NULL,
    FOREIGN KEY(file_id) REFERENCES files(file_id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS idx_portrait_retouch_analysis_file_id ON portrait_retouch_analysis(file_id);
CREATE INDEX IF NOT EXISTS idx_portrait_retouch_analysis_suggested ON portrait_retouch_analysis(retouch_suggested);
CREATE INDEX IF NOT EXISTS idx_portrait_retouch_analysis_created_utc ON portrait_retouch_analysis(created_utc);
""";

    /// <summary>
    /// Keyed by relative_path with no foreign key to files, so deleting a file row leaves its
    /// filter row behind. Each filter column has its own index, with camera and lens under NOCASE
    /// so case-insensitive comparisons can use them.
    /// </summary>
    public const string CreateFileFilterIndexTable = """
CREATE TABLE IF NOT EXISTS file_filter_index (
    relative_path TEXT PRIMARY KEY,
    file_type TEXT,
    date_taken TEXT,
    camera_model TEXT,
    lens_model TEXT,
    iso INTEGER,
    submission_readiness TEXT,
    source_metadata_hash TEXT,
    source_readiness_code TEXT,
    updated_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_file_filter_index_file_type ON file_filter_index(file_type);
CREATE INDEX IF NOT EXISTS idx_file_filter_index_date_taken ON file_filter_index(date_taken);
CREATE INDEX IF NOT EXISTS idx_file_filter_index_camera_model ON file_filter_index(camera_model COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS idx_file_filter_index_lens_model ON file_filter_index(lens_model COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS idx_file_filter_index_iso ON file_filter_index(iso);
CREATE INDEX IF NOT EXISTS idx_file_filter_index_submission_readiness ON file_filter_index(submission_readiness);
""";
}
