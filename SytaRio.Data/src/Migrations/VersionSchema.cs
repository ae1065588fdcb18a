/*
 * SQL text for the versions.db SQLite file, which records captured versions of files keyed by
 * relative path.
 */
namespace SytaRio.Data.Migrations;

public static class VersionSchema
{
	public const string FileName = "versions.db";

	/// <summary>
	/// Content may sit in blob_path or blob_inline, both nullable; is_retained defaults to 1, its
	/// CHECK rejects any value but 0 or 1, and its index supports listing retained versions.
	/// </summary>
	public const string CreateFileVersionsTable = """
CREATE TABLE IF NOT EXISTS file_versions (
    version_id TEXT PRIMARY KEY,
    relative_path TEXT NOT NULL,
    version_kind TEXT NOT NULL,
    capture_reason TEXT NOT NULL,
    blob_path TEXT,
    blob_inline BLOB,
    blob_size INTEGER,
    content_sha256 TEXT,
    original_size INTEGER,
    original_modified_at_utc TEXT,
    captured_at_utc TEXT NOT NULL,
    is_retained INTEGER NOT NULL DEFAULT 1 CHECK (is_retained IN (0, 1)),
    release_reason TEXT
);
CREATE INDEX IF NOT EXISTS idx_file_versions_relative_path ON file_versions(relative_path);
CREATE INDEX IF NOT EXISTS idx_file_versions_captured_at_utc ON file_versions(captured_at_utc);
CREATE INDEX IF NOT EXISTS idx_file_versions_is_retained ON file_versions(is_retained);
""";
}
