/*
 * SQL text for the search.db SQLite file: one metadata row per file_id, an FTS5 index whose rows
 * share rowid with it, and triggers keeping the two paired. Run the meta script before the trigger
 * script, since the triggers attach to search_meta, and create search_fts before any row is
 * written.
 */
namespace SytaRio.Data.Migrations;

public static class SearchSchema
{
	public const string FileName = "search.db";

	/// <summary>
	/// The composite index follows the column order catalog_id, release_status, date_taken, so it
	/// serves a catalog filter, optionally narrowed by status and then a date range.
	/// </summary>
	public const string CreateSearchMetaTable = """
CREATE TABLE IF NOT EXISTS search_meta (
    file_id TEXT PRIMARY KEY,
    catalog_id TEXT NOT NULL,
    path TEXT NOT NULL,
    relative_path TEXT NOT NULL,
    filename TEXT NOT NULL,
    date_taken TEXT NULL,
    file_type TEXT NULL,
    release_status TEXT NULL,
    camera_model TEXT NULL,
    lens_model TEXT NULL,
    iso INTEGER NULL,
    thumbnail_guid TEXT NULL,
    thumbnail_hash TEXT NULL,
    thumbnail_modified TEXT NULL
);
CREATE INDEX IF NOT EXISTS idx_search_meta_catalog_id ON search_meta(catalog_id);
CREATE INDEX IF NOT EXISTS idx_search_meta_release_status ON search_meta(release_status);
CREATE INDEX IF NOT EXISTS idx_search_meta_date_taken ON search_meta(date_taken);
CREATE INDEX IF NOT EXISTS idx_search_meta_catalog_release_date ON search_meta(catalog_id, release_status, date_taken);
""";

	/// <summary>
	/// remove_diacritics 2 folds accents while tokenizing, so cafe matches café; file_id is stored
	/// but not searchable.
	/// </summary>
	public const string CreateSearchFtsTable = "CREATE VIRTUAL TABLE IF NOT EXISTS search_fts USING fts5(\n" +
		"    file_id UNINDEXED,\n" +
		"    filename,\n" +
		"    keywords,\n" +
		"    description,\n" +
		"    tokenize = 'unicode61 remove_diacritics 2'\n" +
		");";

	/// <summary>
	/// Inserts seed keywords and description with empty strings, and the update trigger fires only
	/// on file_id or filename changes, so these triggers never set those two text columns.
	/// </summary>
	public const string CreateSearchFtsSyncTriggers = """
CREATE TRIGGER IF NOT EXISTS trg_search_meta_ai
AFTER INSERT ON search_meta
BEGIN
    INSERT INTO search_fts (rowid, file_id, filename, keywords, description)
    VALUES (new.rowid, new.file_id, new.filename, '', '');
END;

CREATE TRIGGER IF NOT EXISTS trg_search_meta_au
AFTER UPDATE OF file_id, filename ON search_meta
BEGIN
    UPDATE search_fts
    SET file_id = new.file_id,
        filename = new.filename
    WHERE rowid = old.rowid;
END;

CREATE TRIGGER IF NOT EXISTS trg_search_meta_ad
AFTER DELETE ON search_meta
BEGIN
    DELETE FROM search_fts
    WHERE rowid = old.rowid;
END;
""";
}
