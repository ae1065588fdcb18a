/*
 * Defines the SQLite schema of a separate mirror database: sources, their sync runs and the assets
 * those runs saw. All rows are keyed by text ids and cascade from the source row. Each asset
 * records the first and last run that saw it. The view narrows the assets to those seen in their
 * source's latest completed run.
 */
namespace SytaRio.Data.Migrations;

public static class PortfolioMirrorSchema
{
    public const string FileName = "portfolio-mirror.db";

    /// <summary>
    /// A source is unique per (provider_code, normalized_source_key), so adding the same normalized
    /// key twice for one provider fails.
    /// </summary>
    public const string CreatePortfolioSourcesTable = """
CREATE TABLE IF NOT EXISTS portfolio_sources (
    source_id TEXT PRIMARY KEY,
    provider_code TEXT NOT NULL,
    public_portfolio_url TEXT NOT NULL,
    normalized_source_key TEXT NOT NULL,
    display_name TEXT NULL,
    author_handle TEXT NULL,
    author_external_id TEXT NULL,
    fingerprint_profile TEXT NOT NULL,
    last_completed_run_id TEXT NULL,
    last_sync_started_utc TEXT NULL,
    last_sync_completed_utc TEXT NULL,
    last_sync_status TEXT NULL,
    asset_count_last_sync INTEGER NOT NULL DEFAULT 0,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    UNIQUE(provider_code, normalized_source_key)
);
CREATE INDEX IF NOT EXISTS idx_portfolio_sources_provider_key
    ON portfolio_sources(provider_code, normalized_source_key);
""";

    /// <summary>
    /// started_utc is indexed descending within source_id, which matches fetching a source's most
    /// recent runs first.
    /// </summary>
    public const string CreatePortfolioSyncRunsTable = """
CREATE TABLE IF NOT EXISTS portfolio_sync_runs (
    run_id TEXT PRIMARY KEY,
    source_id TEXT NOT NULL,
    started_utc TEXT NOT NULL,
    completed_utc TEXT NULL,
    run_status TEXT NOT NULL,
    listed_count INTEGER NOT NULL DEFAULT 0,
    fingerprinted_count INTEGER NOT NULL DEFAULT 0,
    new_asset_count INTEGER NOT NULL DEFAULT 0,
    updated_asset_count INTEGER NOT NULL DEFAULT 0,
    missing_after_run_count INTEGER NOT NULL DEFAULT 0,
    error_text TEXT NULL,
    tool_version TEXT NULL,
    FOREIGN KEY(source_id) REFERENCES portfolio_sources(source_id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS idx_portfolio_sync_runs_source_started
    ON portfolio_sync_runs(source_id, started_utc DESC);
""";

    /// <summary>
    /// (source_id, source_asset_key) is unique, so each asset occurs once per source, and a later
    /// run has to update the existing row and its last_seen fields rather than insert a new one.
    /// </summary>
    public const string CreatePortfolioAssetsTable = """
CREATE TABLE IF NOT EXISTS portfolio_assets (
    asset_row_id TEXT PRIMARY KEY,
    source_id TEXT NOT NULL,
    source_asset_key TEXT NOT NULL,
    source_asset_id TEXT NULL,
    asset_kind TEXT NOT NULL DEFAULT 'image',
    canonical_url TEXT NOT NULL,
    preview_url TEXT NULL,
    preview_cache_relative_path TEXT NULL,
    preview_width INTEGER NULL,
    preview_height INTEGER NULL,
    orientation_code TEXT NULL,
    dhash64 BLOB NULL,
    phash64 BLOB NULL,
    fingerprint_profile TEXT NULL,
    first_seen_run_id TEXT NOT NULL,
    last_seen_run_id TEXT NOT NULL,
    first_seen_utc TEXT NOT NULL,
    last_seen_utc TEXT NOT NULL,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    FOREIGN KEY(source_id) REFERENCES portfolio_sources(source_id) ON DELETE CASCADE,
    UNIQUE(source_id, source_asset_key)
);
CREATE INDEX IF NOT EXISTS idx_portfolio_assets_source_last_seen
    ON portfolio_assets(source_id, last_seen_run_id);
CREATE INDEX IF NOT EXISTS idx_portfolio_assets_source_orientation
    ON portfolio_assets(source_id, orientation_code);
""";

    /// <summary>
    /// Example: if a source's last_completed_run_id is R2, an asset whose last_seen_run_id is R1 is
    /// left out and one with R2 is shown. A source with no completed run contributes no rows.
    /// </summary>
    public const string CreateCurrentPortfolioAssetsView = """
CREATE VIEW IF NOT EXISTS current_portfolio_assets AS
SELECT a.*
FROM portfolio_assets a
JOIN portfolio_sources s ON s.source_id = a.source_id
WHERE s.last_completed_run_id IS NOT NULL
  AND a.last_seen_run_id = s.last_completed_run_id;
""";
}
