/*
 * Keeps a SQLite mirror of public portfolios in three tables: sources, sync runs per source, and
 * the assets seen for each source. Writes are passed as delegates to
 * SqliteWriteCoordinator.RunSerializedAsync, and each delegate opens its own connection with the
 * token it is given. Reads open a connection directly. Times are stored as round-trip UTC strings,
 * GUIDs as text, and the two 64-bit hashes as 8-byte big-endian blobs. The view
 * current_portfolio_assets shows only assets whose last_seen_run_id equals the source's
 * last_completed_run_id. So assets upserted under a run id become current only once
 * UpdateSourceSyncStateAsync records that run, and any asset not upserted in that run drops out of
 * the view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;

namespace SytaRio.Data.Repositories
{
    /// <summary>
    /// Implements IPortfolioMirrorStore for one database file. It holds no open connection between
    /// calls, so every public method opens and disposes its own connection.
    /// </summary>
    public sealed class PortfolioMirrorRepository : IPortfolioMirrorStore
    {
        /// <summary>
        /// Passed unchanged to the coordinator on every call. It is not checked here, so a bad path
        /// only fails when a connection is opened.
        /// </summary>
        private readonly string _databasePath;

        public PortfolioMirrorRepository(string databasePath)
        {
            _databasePath = databasePath;
        }

        /// <summary>
        /// Builds the schema in an idempotent way, and the other methods need it to have run
        /// because their SQL assumes these tables and the view exist. Tables and indexes use IF NOT
        /// EXISTS and survive repeated calls. The view is dropped and recreated each time, so its
        /// definition always matches this text. The whole script runs inside the coordinator
        /// callback and uses its writeCt.
        /// </summary>
        public async Task InitializeAsync(CancellationToken ct = default)
        {
            await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);
                await using (var command = connection.CreateCommand())
                {
                    // SQLite applies the ON DELETE CASCADE rules only on connections with
                    // foreign-key enforcement turned on, and nothing in this method turns it on.
                    // An existing portfolio_assets table is left as it is by CREATE TABLE IF NOT
                    // EXISTS, which is why the column check follows. Dropping the view first is
                    // needed because CREATE VIEW IF NOT EXISTS alone would keep an older
                    // definition.
                    command.CommandText = """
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
DROP VIEW IF EXISTS current_portfolio_assets;
CREATE VIEW IF NOT EXISTS current_portfolio_assets AS
SELECT a.*
FROM portfolio_assets a
JOIN portfolio_sources s ON s.source_id = a.source_id
WHERE s.last_completed_run_id IS NOT NULL
  AND a.last_seen_run_id = s.last_completed_run_id;
""";
                    // Runs the whole multi-statement script through one command before the column
                    // check. The check reads portfolio_assets, so it needs that table to exist
                    // first.
                    await command.ExecuteNonQueryAsync(writeCt);
                    // On a fresh database the CREATE above already made this column, so the check
                    // finds it and does nothing. On a table created without it, the column is
                    // added as nullable TEXT and existing rows get NULL.
                    await EnsureColumnExistsAsync(connection, "portfolio_assets", "preview_cache_relative_path", "TEXT", writeCt);
                }
            }, ct);
        }

        /// <summary>
        /// Returns null when no row matches. The id is compared as text produced by
        /// Guid.ToString(), which is the same form SaveSourceAsync writes. This read does not go
        /// through the coordinator.
        /// </summary>
        public async Task<PortfolioMirrorSourceRecord?> GetSourceByIdAsync(Guid sourceId, CancellationToken ct = default)
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, ct);
            var row = await connection.QueryFirstOrDefaultAsync<PortfolioMirrorSourceRow>(
                new CommandDefinition("""
SELECT
    source_id AS SourceId,
    provider_code AS ProviderCode,
    public_portfolio_url AS PublicPortfolioUrl,
    normalized_source_key AS NormalizedSourceKey,
    display_name AS DisplayName,
    author_handle AS AuthorHandle,
    author_external_id AS AuthorExternalId,
    fingerprint_profile AS FingerprintProfile,
    last_completed_run_id AS LastCompletedRunId,
    last_sync_started_utc AS LastSyncStartedUtc,
    last_sync_completed_utc AS LastSyncCompletedUtc,
    last_sync_status AS LastSyncStatus,
    asset_count_last_sync AS AssetCountLastSync,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM portfolio_sources
WHERE source_id = @SourceId
""", new { SourceId = sourceId.ToString() }, cancellationToken: ct));

            return row == null ? null : MapSource(row);
        }

        /// <summary>
        /// Both arguments are trimmed the same way SaveSourceAsync trims them before storing, so "
        /// abc " finds a row saved as "abc". A null or blank argument throws
        /// InvalidOperationException rather than returning null. Comparison is SQLite's default
        /// binary one, so letter case must match exactly.
        /// </summary>
        public async Task<PortfolioMirrorSourceRecord?> GetSourceByKeyAsync(string providerCode, string normalizedSourceKey, CancellationToken ct = default)
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, ct);
            var row = await connection.QueryFirstOrDefaultAsync<PortfolioMirrorSourceRow>(
                new CommandDefinition("""
SELECT
    source_id AS SourceId,
    provider_code AS ProviderCode,
    public_portfolio_url AS PublicPortfolioUrl,
    normalized_source_key AS NormalizedSourceKey,
    display_name AS DisplayName,
    author_handle AS AuthorHandle,
    author_external_id AS AuthorExternalId,
    fingerprint_profile AS FingerprintProfile,
    last_completed_run_id AS LastCompletedRunId,
    last_sync_started_utc AS LastSyncStartedUtc,
    last_sync_completed_utc AS LastSyncCompletedUtc,
    last_sync_status AS LastSyncStatus,
    asset_count_last_sync AS AssetCountLastSync,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM portfolio_sources
WHERE provider_code = @ProviderCode
  AND normalized_source_key = @NormalizedSourceKey
""", new
                {
                    ProviderCode = NormalizeRequired(providerCode),
                    NormalizedSourceKey = NormalizeRequired(normalizedSourceKey)
                }, cancellationToken: ct));

            return row == null ? null : MapSource(row);
        }

        /// <summary>
        /// Normalizes the caller's object in place, upserts it by source_id, and returns the same
        /// instance. The conflict clause targets only source_id. So a new id whose provider code
        /// and key are already held by another row fails the UNIQUE(provider_code,
        /// normalized_source_key) constraint instead of updating that row.
        /// </summary>
        public async Task<PortfolioMirrorSourceRecord> SaveSourceAsync(PortfolioMirrorSourceRecord source, CancellationToken ct = default)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            var now = DateTime.UtcNow;
            // An empty id is replaced with a fresh one before the write, so the caller reads the
            // new id from the returned object.
            source.SourceId = source.SourceId == Guid.Empty ? Guid.NewGuid() : source.SourceId;
            source.ProviderCode = NormalizeRequired(source.ProviderCode);
            source.PublicPortfolioUrl = NormalizeRequired(source.PublicPortfolioUrl);
            source.NormalizedSourceKey = NormalizeRequired(source.NormalizedSourceKey);
            source.FingerprintProfile = NormalizeRequired(source.FingerprintProfile);
            // ToUniversalTime treats a value of Unspecified kind as local time. For example, 10:00
            // Unspecified on a UTC+2 machine becomes 08:00 UTC. On an existing row the UPDATE
            // leaves created_utc untouched, so the stored value stays the first one even if this
            // object carries another.
            source.CreatedUtc = source.CreatedUtc == default ? now : source.CreatedUtc.ToUniversalTime();
            source.UpdatedUtc = now;
            source.DisplayName = NormalizeOptional(source.DisplayName);
            source.AuthorHandle = NormalizeOptional(source.AuthorHandle);
            source.AuthorExternalId = NormalizeOptional(source.AuthorExternalId);
            // Blank optional strings become null here, so the database never holds whitespace-only
            // values for these columns.
            source.LastSyncStatus = NormalizeOptional(source.LastSyncStatus);

            await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);
                // Every sync-state column is overwritten from the object on update. Saving an
                // object with a stale LastCompletedRunId therefore also changes which assets the
                // view reports as current.
                await connection.ExecuteAsync(new CommandDefinition("""
INSERT INTO portfolio_sources (
    source_id,
    provider_code,
    public_portfolio_url,
    normalized_source_key,
    display_name,
    author_handle,
    author_external_id,
    fingerprint_profile,
    last_completed_run_id,
    last_sync_started_utc,
    last_sync_completed_utc,
    last_sync_status,
    asset_count_last_sync,
    created_utc,
    updated_utc)
VALUES (
    @SourceId,
    @ProviderCode,
    @PublicPortfolioUrl,
    @NormalizedSourceKey,
    @DisplayName,
    @AuthorHandle,
    @AuthorExternalId,
    @FingerprintProfile,
    @LastCompletedRunId,
    @LastSyncStartedUtc,
    @LastSyncCompletedUtc,
    @LastSyncStatus,
    @AssetCountLastSync,
    @CreatedUtc,
    @UpdatedUtc)
ON CONFLICT(source_id) DO UPDATE SET
    provider_code = excluded.provider_code,
    public_portfolio_url = excluded.public_portfolio_url,
    normalized_source_key = excluded.normalized_source_key,
    display_name = excluded.display_name,
    author_handle = excluded.author_handle,
    author_external_id = excluded.author_external_id,
    fingerprint_profile = excluded.fingerprint_profile,
    last_completed_run_id = excluded.last_completed_run_id,
    last_sync_started_utc = excluded.last_sync_started_utc,
    last_sync_completed_utc = excluded.last_sync_completed_utc,
    last_sync_status = excluded.last_sync_status,
    asset_count_last_sync = excluded.asset_count_last_sync,
    updated_utc = excluded.updated_utc
""", new
                {
                    SourceId = source.SourceId.ToString(),
                    source.ProviderCode,
                    source.PublicPortfolioUrl,
                    source.NormalizedSourceKey,
                    source.DisplayName,
                    source.AuthorHandle,
                    source.AuthorExternalId,
                    source.FingerprintProfile,
                    LastCompletedRunId = source.LastCompletedRunId?.ToString(),
                    LastSyncStartedUtc = ToUtcString(source.LastSyncStartedUtc),
                    LastSyncCompletedUtc = ToUtcString(source.LastSyncCompletedUtc),
                    source.LastSyncStatus,
                    source.AssetCountLastSync,
                    CreatedUtc = ToUtcString(source.CreatedUtc),
                    UpdatedUtc = ToUtcString(source.UpdatedUtc)
                }, cancellationToken: writeCt));
            }, ct);

            // This is the same mutated instance that was passed in, now carrying its final id and
            // UTC timestamps.
            return source;
        }

        /// <summary>
        /// Upserts a run by run_id and returns the normalized instance. Because RunId is filled in
        /// on the object, a caller can save it once at start and again with the same object at
        /// completion. On that second save the UPDATE keeps the stored source_id and started_utc,
        /// and refreshes only completion, status, counts, error and version.
        /// </summary>
        public async Task<PortfolioMirrorSyncRunRecord> SaveSyncRunAsync(PortfolioMirrorSyncRunRecord run, CancellationToken ct = default)
        {
            if (run == null) throw new ArgumentNullException(nameof(run));
            // Only an empty id is rejected here. Whether the referenced source exists is left to
            // the foreign key, which SQLite checks only when enforcement is on for the connection.
            if (run.SourceId == Guid.Empty) throw new InvalidOperationException("SourceId is required.");
            run.RunId = run.RunId == Guid.Empty ? Guid.NewGuid() : run.RunId;
            run.RunStatus = NormalizeRequired(run.RunStatus);
            // A default start time means "now". Any other value is converted to UTC, with
            // Unspecified kind treated as local.
            run.StartedUtc = run.StartedUtc == default ? DateTime.UtcNow : run.StartedUtc.ToUniversalTime();
            // A null completion time stays null and is stored as SQL NULL through the nullable
            // ToUtcString overload.
            run.CompletedUtc = run.CompletedUtc?.ToUniversalTime();
            run.ErrorText = NormalizeOptional(run.ErrorText);
            run.ToolVersion = NormalizeOptional(run.ToolVersion);

            await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);
                await connection.ExecuteAsync(new CommandDefinition("""
INSERT INTO portfolio_sync_runs (
    run_id,
    source_id,
    started_utc,
    completed_utc,
    run_status,
    listed_count,
    fingerprinted_count,
    new_asset_count,
    updated_asset_count,
    missing_after_run_count,
    error_text,
    tool_version)
VALUES (
    @RunId,
    @SourceId,
    @StartedUtc,
    @CompletedUtc,
    @RunStatus,
    @ListedCount,
    @FingerprintedCount,
    @NewAssetCount,
    @UpdatedAssetCount,
    @MissingAfterRunCount,
    @ErrorText,
    @ToolVersion)
ON CONFLICT(run_id) DO UPDATE SET
    completed_utc = excluded.completed_utc,
    run_status = excluded.run_status,
    listed_count = excluded.listed_count,
    fingerprinted_count = excluded.fingerprinted_count,
    new_asset_count = excluded.new_asset_count,
    updated_asset_count = excluded.updated_asset_count,
    missing_after_run_count = excluded.missing_after_run_count,
    error_text = excluded.error_text,
    tool_version = excluded.tool_version
""", new
                {
                    RunId = run.RunId.ToString(),
                    SourceId = run.SourceId.ToString(),
                    StartedUtc = ToUtcString(run.StartedUtc),
                    CompletedUtc = ToUtcString(run.CompletedUtc),
                    run.RunStatus,
                    run.ListedCount,
                    run.FingerprintedCount,
                    run.NewAssetCount,
                    run.UpdatedAssetCount,
                    run.MissingAfterRunCount,
                    run.ErrorText,
                    run.ToolVersion
                }, cancellationToken: writeCt));
            }, ct);

            return run;
        }

        /// <summary>
        /// Changes only the sync-state columns and updated_utc, leaving identity fields alone. If
        /// no row has this id, the UPDATE affects nothing and no error is raised. Setting
        /// lastCompletedRunId switches which assets the view shows for the source, and passing null
        /// empties the view for it, because the view requires a non-null run id. The asset count is
        /// stored exactly as given and is not computed from the assets table.
        /// </summary>
        public async Task UpdateSourceSyncStateAsync(Guid sourceId, Guid? lastCompletedRunId, DateTime? lastSyncStartedUtc, DateTime? lastSyncCompletedUtc, string? lastSyncStatus, int assetCountLastSync, CancellationToken ct = default)
        {
            if (sourceId == Guid.Empty) throw new InvalidOperationException("SourceId is required.");

            await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);
                await connection.ExecuteAsync(new CommandDefinition("""
UPDATE portfolio_sources
SET last_completed_run_id = @LastCompletedRunId,
    last_sync_started_utc = @LastSyncStartedUtc,
    last_sync_completed_utc = @LastSyncCompletedUtc,
    last_sync_status = @LastSyncStatus,
    asset_count_last_sync = @AssetCountLastSync,
    updated_utc = @UpdatedUtc
WHERE source_id = @SourceId
""", new
                {
                    SourceId = sourceId.ToString(),
                    LastCompletedRunId = lastCompletedRunId?.ToString(),
                    LastSyncStartedUtc = ToUtcString(lastSyncStartedUtc),
                    LastSyncCompletedUtc = ToUtcString(lastSyncCompletedUtc),
                    LastSyncStatus = NormalizeOptional(lastSyncStatus),
                    AssetCountLastSync = assetCountLastSync,
                    UpdatedUtc = ToUtcString(DateTime.UtcNow)
                }, cancellationToken: writeCt));
            }, ct);
        }

        /// <summary>
        /// Validates and normalizes every asset before any database work. The Select runs inside
        /// ToList, so a blank key, URL or kind, or an empty run id, throws before anything is
        /// written. Assets are then matched to stored rows by key, so row ids and first-seen data
        /// survive. A null or empty list returns at once without opening a connection. Null entries
        /// are skipped. Each record is changed in place, including its SourceId, which is forced to
        /// the argument.
        /// </summary>
        public async Task UpsertAssetsAsync(Guid sourceId, IReadOnlyList<PortfolioMirrorAssetRecord> assets, CancellationToken ct = default)
        {
            if (sourceId == Guid.Empty) throw new InvalidOperationException("SourceId is required.");
            if (assets == null || assets.Count == 0) return;

            var normalizedAssets = assets.Where(asset => asset != null).Select(asset =>
            {
                asset.SourceId = sourceId;
                asset.SourceAssetKey = NormalizeRequired(asset.SourceAssetKey);
                asset.CanonicalUrl = NormalizeRequired(asset.CanonicalUrl);
                asset.SourceAssetId = NormalizeOptional(asset.SourceAssetId);
                asset.AssetKind = NormalizeRequired(asset.AssetKind);
                asset.PreviewUrl = NormalizeOptional(asset.PreviewUrl);
                asset.PreviewCacheRelativePath = NormalizeOptional(asset.PreviewCacheRelativePath);
                asset.FingerprintProfile = NormalizeOptional(asset.FingerprintProfile);
                // An explicit orientation wins. Otherwise it is derived from the preview size, so
                // a 1200x800 preview with no code gets "landscape".
                asset.OrientationCode = NormalizeOrientation(asset.OrientationCode, asset.PreviewWidth, asset.PreviewHeight);
                // DateTime.UtcNow is read separately for CreatedUtc and UpdatedUtc, so a new
                // asset's two stamps can differ by a few ticks.
                asset.CreatedUtc = asset.CreatedUtc == default ? DateTime.UtcNow : asset.CreatedUtc.ToUniversalTime();
                asset.UpdatedUtc = DateTime.UtcNow;
                // Missing first-seen and last-seen times fall back to the created and updated
                // stamps just set. For a new asset both therefore end up roughly "now".
                asset.FirstSeenUtc = asset.FirstSeenUtc == default ? asset.CreatedUtc : asset.FirstSeenUtc.ToUniversalTime();
                asset.LastSeenUtc = asset.LastSeenUtc == default ? asset.UpdatedUtc : asset.LastSeenUtc.ToUniversalTime();
                // Both run ids are required even for assets that already exist, although the
                // stored first-seen run id replaces this one further down.
                if (asset.FirstSeenRunId == Guid.Empty) throw new InvalidOperationException("FirstSeenRunId is required.");
                if (asset.LastSeenRunId == Guid.Empty) throw new InvalidOperationException("LastSeenRunId is required.");
                // The id given here is used only if no stored row has this key. Otherwise it is
                // replaced by the stored row's id.
                if (asset.AssetRowId == Guid.Empty) asset.AssetRowId = Guid.NewGuid();
                return asset;
            }).ToList();

            await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, writeCt);
                // Loads the stored identity and first-seen fields for just the keys in this batch.
                // Dapper expands the array into an IN list. Keys are deduplicated first, and the
                // UNIQUE(source_id, source_asset_key) constraint allows at most one stored row per
                // key, so ToDictionary meets no duplicates.
                var existingRows = (await connection.QueryAsync<ExistingAssetRow>(
                    new CommandDefinition("""
SELECT
    asset_row_id AS AssetRowId,
    source_asset_key AS SourceAssetKey,
    first_seen_run_id AS FirstSeenRunId,
    first_seen_utc AS FirstSeenUtc,
    created_utc AS CreatedUtc
FROM portfolio_assets
WHERE source_id = @SourceId
  AND source_asset_key IN @SourceAssetKeys
""", new
                    {
                        SourceId = sourceId.ToString(),
                        SourceAssetKeys = normalizedAssets.Select(asset => asset.SourceAssetKey).Distinct(StringComparer.Ordinal).ToArray()
                    }, cancellationToken: writeCt))).ToDictionary(row => row.SourceAssetKey, row => row, StringComparer.Ordinal);

                var rows = new List<PortfolioMirrorAssetWriteRow>(normalizedAssets.Count);
                foreach (var asset in normalizedAssets)
                {
                    // Matching is ordinal and case-sensitive here, like the UNIQUE(source_id,
                    // source_asset_key) constraint, which uses SQLite's default binary comparison.
                    // A key that differs from a stored one only by letter case is therefore
                    // written as a new asset with its own row id and first-seen values.
                    if (existingRows.TryGetValue(asset.SourceAssetKey, out var existing))
                    {
                        // Stored values replace the caller's, so a re-seen asset keeps its
                        // original row id, first-seen run, first-seen time and creation time. The
                        // caller's objects end up matching what the database holds.
                        asset.AssetRowId = Guid.Parse(existing.AssetRowId);
                        asset.FirstSeenRunId = Guid.Parse(existing.FirstSeenRunId);
                        asset.FirstSeenUtc = ParseUtcRequired(existing.FirstSeenUtc);
                        asset.CreatedUtc = ParseUtcRequired(existing.CreatedUtc);
                    }

                    // Builds one parameter object per asset. GUIDs become strings, hashes become
                    // 8-byte blobs, and times become round-trip UTC strings.
                    rows.Add(new PortfolioMirrorAssetWriteRow
                    {
                        AssetRowId = asset.AssetRowId.ToString(),
                        SourceId = asset.SourceId.ToString(),
                        SourceAssetKey = asset.SourceAssetKey,
                        SourceAssetId = asset.SourceAssetId,
                        AssetKind = asset.AssetKind,
                        CanonicalUrl = asset.CanonicalUrl,
                        PreviewUrl = asset.PreviewUrl,
                        PreviewCacheRelativePath = asset.PreviewCacheRelativePath,
                        PreviewWidth = asset.PreviewWidth,
                        PreviewHeight = asset.PreviewHeight,
                        OrientationCode = asset.OrientationCode,
                        DHash64Bytes = EncodeUInt64Blob(asset.DHash64),
                        PHash64Bytes = EncodeUInt64Blob(asset.PHash64),
                        FingerprintProfile = asset.FingerprintProfile,
                        FirstSeenRunId = asset.FirstSeenRunId.ToString(),
                        LastSeenRunId = asset.LastSeenRunId.ToString(),
                        FirstSeenUtc = ToUtcString(asset.FirstSeenUtc),
                        LastSeenUtc = ToUtcString(asset.LastSeenUtc),
                        CreatedUtc = ToUtcString(asset.CreatedUtc),
                        UpdatedUtc = ToUtcString(asset.UpdatedUtc)
                    });
                }

                // Dapper runs this statement once per element of rows. No explicit transaction is
                // opened here. The update leaves asset_row_id, source_id, first-seen fields and
                // created_utc as stored. If the batch holds two assets with the same key, the
                // second write updates the row made by the first, so the later item's fields win
                // while the first row id stays. Assets missing from the batch keep their older
                // last_seen_run_id and are never deleted here. They only leave the view once a
                // newer run is recorded as completed.
                await connection.ExecuteAsync(new CommandDefinition("""
INSERT INTO portfolio_assets (
    asset_row_id,
    source_id,
    source_asset_key,
    source_asset_id,
    asset_kind,
    canonical_url,
    preview_url,
    preview_cache_relative_path,
    preview_width,
    preview_height,
    orientation_code,
    dhash64,
    phash64,
    fingerprint_profile,
    first_seen_run_id,
    last_seen_run_id,
    first_seen_utc,
    last_seen_utc,
    created_utc,
    updated_utc)
VALUES (
    @AssetRowId,
    @SourceId,
    @SourceAssetKey,
    @SourceAssetId,
    @AssetKind,
    @CanonicalUrl,
    @PreviewUrl,
    @PreviewCacheRelativePath,
    @PreviewWidth,
    @PreviewHeight,
    @OrientationCode,
    @DHash64Bytes,
    @PHash64Bytes,
    @FingerprintProfile,
    @FirstSeenRunId,
    @LastSeenRunId,
    @FirstSeenUtc,
    @LastSeenUtc,
    @CreatedUtc,
    @UpdatedUtc)
ON CONFLICT(source_id, source_asset_key) DO UPDATE SET
    source_asset_id = excluded.source_asset_id,
    asset_kind = excluded.asset_kind,
    canonical_url = excluded.canonical_url,
    preview_url = excluded.preview_url,
    preview_cache_relative_path = excluded.preview_cache_relative_path,
    preview_width = excluded.preview_width,
    preview_height = excluded.preview_height,
    orientation_code = excluded.orientation_code,
    dhash64 = excluded.dhash64,
    phash64 = excluded.phash64,
    fingerprint_profile = excluded.fingerprint_profile,
    last_seen_run_id = excluded.last_seen_run_id,
    last_seen_utc = excluded.last_seen_utc,
    updated_utc = excluded.updated_utc
""", rows, cancellationToken: writeCt));
            }, ct);
        }

        /// <summary>
        /// Counts through the view, so a source with no completed run, or whose completed run
        /// touched no assets, gives 0.
        /// </summary>
        public async Task<int> GetCurrentAssetCountAsync(Guid sourceId, CancellationToken ct = default)
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, ct);
            return await connection.ExecuteScalarAsync<int>(new CommandDefinition("""
SELECT COUNT(1)
FROM current_portfolio_assets
WHERE source_id = @SourceId
""", new { SourceId = sourceId.ToString() }, cancellationToken: ct));
        }

        /// <summary>
        /// Pages through the view ordered by key using SQLite's binary comparison, so pages stay
        /// consistent between calls while the data does not change. Offset is clamped to at least 0
        /// and limit to at least 1. For example, offset -5 with limit 0 runs as OFFSET 0 LIMIT 1.
        /// </summary>
        public async Task<IReadOnlyList<PortfolioMirrorAssetRecord>> GetCurrentAssetsAsync(Guid sourceId, int offset = 0, int limit = 1000, CancellationToken ct = default)
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, ct);
            var rows = await connection.QueryAsync<PortfolioMirrorAssetRow>(
                new CommandDefinition("""
SELECT
    asset_row_id AS AssetRowId,
    source_id AS SourceId,
    source_asset_key AS SourceAssetKey,
    source_asset_id AS SourceAssetId,
    asset_kind AS AssetKind,
    canonical_url AS CanonicalUrl,
    preview_url AS PreviewUrl,
    preview_cache_relative_path AS PreviewCacheRelativePath,
    preview_width AS PreviewWidth,
    preview_height AS PreviewHeight,
    orientation_code AS OrientationCode,
    dhash64 AS DHash64Bytes,
    phash64 AS PHash64Bytes,
    fingerprint_profile AS FingerprintProfile,
    first_seen_run_id AS FirstSeenRunId,
    last_seen_run_id AS LastSeenRunId,
    first_seen_utc AS FirstSeenUtc,
    last_seen_utc AS LastSeenUtc,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM current_portfolio_assets
WHERE source_id = @SourceId
ORDER BY source_asset_key
LIMIT @Limit OFFSET @Offset
""", new { SourceId = sourceId.ToString(), Offset = Math.Max(0, offset), Limit = Math.Max(1, limit) }, cancellationToken: ct));
            // Each row is converted by MapAsset. A malformed stored GUID or timestamp throws there
            // and fails the whole page.
            return rows.Select(MapAsset).ToList();
        }

        /// <summary>
        /// Converts the stored text columns back into typed values. Required ids and timestamps
        /// throw if malformed, while a null or malformed last_completed_run_id quietly becomes
        /// null.
        /// </summary>
        private static PortfolioMirrorSourceRecord MapSource(PortfolioMirrorSourceRow row)
        {
            return new PortfolioMirrorSourceRecord
            {
                SourceId = Guid.Parse(row.SourceId),
                ProviderCode = row.ProviderCode,
                PublicPortfolioUrl = row.PublicPortfolioUrl,
                NormalizedSourceKey = row.NormalizedSourceKey,
                DisplayName = row.DisplayName,
                AuthorHandle = row.AuthorHandle,
                AuthorExternalId = row.AuthorExternalId,
                FingerprintProfile = row.FingerprintProfile,
                LastCompletedRunId = ParseGuidNullable(row.LastCompletedRunId),
                LastSyncStartedUtc = ParseUtcNullable(row.LastSyncStartedUtc),
                LastSyncCompletedUtc = ParseUtcNullable(row.LastSyncCompletedUtc),
                LastSyncStatus = row.LastSyncStatus,
                AssetCountLastSync = row.AssetCountLastSync,
                CreatedUtc = ParseUtcRequired(row.CreatedUtc),
                UpdatedUtc = ParseUtcRequired(row.UpdatedUtc)
            };
        }

        /// <summary>
        /// Mirrors MapSource for assets. Hash blobs that are missing or not exactly 8 bytes come
        /// back as null rather than throwing.
        /// </summary>
        private static PortfolioMirrorAssetRecord MapAsset(PortfolioMirrorAssetRow row)
        {
            return new PortfolioMirrorAssetRecord
            {
                AssetRowId = Guid.Parse(row.AssetRowId),
                SourceId = Guid.Parse(row.SourceId),
                SourceAssetKey = row.SourceAssetKey,
                SourceAssetId = row.SourceAssetId,
                AssetKind = row.AssetKind,
                CanonicalUrl = row.CanonicalUrl,
                PreviewUrl = row.PreviewUrl,
                PreviewCacheRelativePath = row.PreviewCacheRelativePath,
                PreviewWidth = row.PreviewWidth,
                PreviewHeight = row.PreviewHeight,
                OrientationCode = row.OrientationCode,
                DHash64 = DecodeUInt64Blob(row.DHash64Bytes),
                PHash64 = DecodeUInt64Blob(row.PHash64Bytes),
                FingerprintProfile = row.FingerprintProfile,
                FirstSeenRunId = Guid.Parse(row.FirstSeenRunId),
                LastSeenRunId = Guid.Parse(row.LastSeenRunId),
                FirstSeenUtc = ParseUtcRequired(row.FirstSeenUtc),
                LastSeenUtc = ParseUtcRequired(row.LastSeenUtc),
                CreatedUtc = ParseUtcRequired(row.CreatedUtc),
                UpdatedUtc = ParseUtcRequired(row.UpdatedUtc)
            };
        }

        /// <summary>
        /// Trims and rejects null, empty or whitespace-only input with InvalidOperationException.
        /// For example, "  x  " gives "x", and "   " throws. Callers rely on this both when writing
        /// and when looking up, so stored and queried forms agree.
        /// </summary>
        private static string NormalizeRequired(string? value)
        {
            var text = value?.Trim();
            if (string.IsNullOrWhiteSpace(text))
                throw new InvalidOperationException("Required value cannot be empty.");
            return text;
        }

        /// <summary>
        /// Trims, and turns null, empty or whitespace-only input into null, so these columns hold
        /// either real text or SQL NULL.
        /// </summary>
        private static string? NormalizeOptional(string? value)
        {
            var text = value?.Trim();
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        /// <summary>
        /// An explicit code is returned trimmed but with its case unchanged. Without one, a missing
        /// or non-positive width or height gives null. Otherwise equal sides give "square", a
        /// taller image gives "portrait" and a wider one "landscape". For example, 800x1200 gives
        /// portrait and 500x500 gives square.
        /// </summary>
        private static string? NormalizeOrientation(string? orientationCode, int? width, int? height)
        {
            var explicitCode = NormalizeOptional(orientationCode);
            if (!string.IsNullOrWhiteSpace(explicitCode))
                return explicitCode;
            if (width == null || height == null || width <= 0 || height <= 0)
                return null;
            if (width == height)
                return "square";
            return width < height ? "portrait" : "landscape";
        }

        /// <summary>
        /// Converts to UTC before formatting, with Unspecified kind treated as local. The "O"
        /// format of a UTC value ends in "Z" and always has seven fractional digits. Because of
        /// that fixed width, text order of stored times follows time order, which the started_utc
        /// DESC index and comparisons on these columns depend on.
        /// </summary>
        private static string ToUtcString(DateTime value)
        {
            return value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps nulls as SQL NULL instead of formatting a default date.
        /// </summary>
        private static string? ToUtcString(DateTime? value)
        {
            if (value == null) return null;
            return ToUtcString(value.Value);
        }

        /// <summary>
        /// AssumeUniversal affects only strings without an offset. Strings ending in "Z" carry
        /// their own offset. Either way the final ToUniversalTime returns a value of Utc kind.
        /// Malformed text throws FormatException.
        /// </summary>
        private static DateTime ParseUtcRequired(string value)
        {
            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime();
        }

        /// <summary>
        /// Null, empty or whitespace-only text maps to null instead of throwing.
        /// </summary>
        private static DateTime? ParseUtcNullable(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : ParseUtcRequired(value);
        }

        /// <summary>
        /// Null or unparseable text gives null rather than an exception.
        /// </summary>
        private static Guid? ParseGuidNullable(string? value)
        {
            return Guid.TryParse(value, out var parsed) ? parsed : null;
        }

        /// <summary>
        /// Always writes the 8 bytes most significant first, whatever the host's byte order. For
        /// example, 0x0102030405060708 is stored as bytes 01 02 03 04 05 06 07 08. SQLite compares
        /// blobs byte by byte, so blob order then matches numeric order.
        /// </summary>
        private static byte[]? EncodeUInt64Blob(ulong? value)
        {
            if (value == null) return null;
            var bytes = BitConverter.GetBytes(value.Value);
            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
            return bytes;
        }

        /// <summary>
        /// Null, empty or any length other than 8 decodes to null. The array is cloned before
        /// reversing so the row's own buffer is not changed.
        /// </summary>
        private static ulong? DecodeUInt64Blob(byte[]? value)
        {
            if (value == null || value.Length == 0) return null;
            if (value.Length != 8) return null;
            var copy = (byte[])value.Clone();
            if (BitConverter.IsLittleEndian) Array.Reverse(copy);
            return BitConverter.ToUInt64(copy, 0);
        }

        private static async Task EnsureColumnExistsAsync(Microsoft.Data.Sqlite.SqliteConnection connection, string tableName, string columnName, string columnType, CancellationToken ct)
        {
            await using var pragmaCmd = connection.CreateCommand();
            pragmaCmd.CommandText = $"PRAGMA table_info({tableName});";

            bool exists = false;
            await using (var reader = await pragmaCmd.ExecuteReaderAsync(ct))
            {
                while (await reader.ReadAsync(ct))
                {
                    var name = reader.GetString(1);
                    if (string.Equals(name, columnName, StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        break;
                    }
                }
            }

            if (!exists)
            {
                await using var alterCmd = connection.CreateCommand();
                alterCmd.CommandText = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnType};";
                await alterCmd.ExecuteNonQueryAsync(ct);
            }
        }

        /// <summary>
        /// Dapper target for source reads, filled through the column aliases in the SELECT. Ids and
        /// times stay as raw strings here and are parsed in MapSource.
        /// </summary>
        private sealed class PortfolioMirrorSourceRow
        {
            public required string SourceId { get; init; }
            public required string ProviderCode { get; init; }
            public required string PublicPortfolioUrl { get; init; }
            public required string NormalizedSourceKey { get; init; }
            public string? DisplayName { get; init; }
            public string? AuthorHandle { get; init; }
            public string? AuthorExternalId { get; init; }
            public required string FingerprintProfile { get; init; }
            public string? LastCompletedRunId { get; init; }
            public string? LastSyncStartedUtc { get; init; }
            public string? LastSyncCompletedUtc { get; init; }
            public string? LastSyncStatus { get; init; }
            public int AssetCountLastSync { get; init; }
            public required string CreatedUtc { get; init; }
            public required string UpdatedUtc { get; init; }
        }

        /// <summary>
        /// Holds only the stored fields that UpsertAssetsAsync copies back onto an incoming asset,
        /// keyed by SourceAssetKey.
        /// </summary>
        private sealed class ExistingAssetRow
        {
            public required string AssetRowId { get; init; }
            public required string SourceAssetKey { get; init; }
            public required string FirstSeenRunId { get; init; }
            public required string FirstSeenUtc { get; init; }
            public required string CreatedUtc { get; init; }
        }

        /// <summary>
        /// Parameter object for the asset upsert. Its property names match the @ placeholders, and
        /// the hashes are already encoded as blobs.
        /// </summary>
        private sealed class PortfolioMirrorAssetWriteRow
        {
            public required string AssetRowId { get; init; }
            public required string SourceId { get; init; }
            public required string SourceAssetKey { get; init; }
            public string? SourceAssetId { get; init; }
            public required string AssetKind { get; init; }
            public required string CanonicalUrl { get; init; }
            public string? PreviewUrl { get; init; }
            public string? PreviewCacheRelativePath { get; init; }
            public int? PreviewWidth { get; init; }
            public int? PreviewHeight { get; init; }
            public string? OrientationCode { get; init; }
            public byte[]? DHash64Bytes { get; init; }
            public byte[]? PHash64Bytes { get; init; }
            public string? FingerprintProfile { get; init; }
            public required string FirstSeenRunId { get; init; }
            public required string LastSeenRunId { get; init; }
            public required string FirstSeenUtc { get; init; }
            public required string LastSeenUtc { get; init; }
            public required string CreatedUtc { get; init; }
            public required string UpdatedUtc { get; init; }
        }

        /// <summary>
        /// Dapper target for reads from the view. It has the same shape as the write row, and blobs
        /// come back as byte arrays for DecodeUInt64Blob.
        /// </summary>
        private sealed class PortfolioMirrorAssetRow
        {
            public required string AssetRowId { get; init; }
            public required string SourceId { get; init; }
            public required string SourceAssetKey { get; init; }
            public string? SourceAssetId { get; init; }
            public required string AssetKind { get; init; }
            public required string CanonicalUrl { get; init; }
            public string? PreviewUrl { get; init; }
            public string? PreviewCacheRelativePath { get; init; }
            public int? PreviewWidth { get; init; }
            public int? PreviewHeight { get; init; }
            public string? OrientationCode { get; init; }
            public byte[]? DHash64Bytes { get; init; }
            public byte[]? PHash64Bytes { get; init; }
            public string? FingerprintProfile { get; init; }
            public required string FirstSeenRunId { get; init; }
            public required string LastSeenRunId { get; init; }
            public required string FirstSeenUtc { get; init; }
            public required string LastSeenUtc { get; init; }
            public required string CreatedUtc { get; init; }
            public required string UpdatedUtc { get; init; }
        }
    }
}
