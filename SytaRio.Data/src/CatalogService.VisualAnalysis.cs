/*
 * Reads and writes per-file data kept in SQLite catalog databases: metadata edit drafts, visual
 * fingerprints, visual analysis results and portrait retouch analysis. It also tracks paths this
 * service is writing itself. Each public operation comes in two forms. One takes a file path and
 * resolves it to catalog references. The other takes a database path and a stored relative path.
 * Reads by file path try each reference in turn until one yields data; saves by file path use only
 * the first reference. Every database-level call takes the catalog work handle first, opens its
 * own connection, and creates any missing table or column before querying. Writes run inside
 * SqliteWriteCoordinator.RunSerializedAsync for the normalized database path.
 */
using System.Collections.Concurrent;
using Dapper;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Data;

public sealed partial class CatalogService : ICatalogService, IStoredHashInvalidation, IDisposable
{
    public async Task<StoredMetadataEditDraft?> GetMetadataEditDraftAsync(
        string catalogDatabasePath,
        string relativePath,
        CancellationToken ct = default)
    {
        var normalizedDatabasePath = Path.GetFullPath(catalogDatabasePath);
        // The work handle is taken before the relative path is checked, so even a blank path
        // briefly acquires and releases it; `await using` keeps it held until the method returns.
        await using var databaseAccess = await AcquireCatalogDatabaseWorkAsync(normalizedDatabasePath, ct).ConfigureAwait(false);

        var normalizedRelativePath = NormalizeStoredRelativePath(relativePath);
        // A path that normalizes to blank cannot match any files row, so the method returns "no
        // draft" without opening a connection.
        if (string.IsNullOrWhiteSpace(normalizedRelativePath))
        {
            return null;
        }

        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(normalizedDatabasePath, ct).ConfigureAwait(false);
        // The column is ensured on the read path as well, so selecting metadata_edit_draft does
        // not fail on a catalog created before the column was in use.
        await EnsureColumnExistsAsync(connection, "files", "metadata_edit_draft", "TEXT", ct).ConfigureAwait(false);

        const string sql = @"SELECT metadata_edit_draft FROM files WHERE relative_path = @RelativePath";
        // ExecuteScalarAsync yields null both when no files row matches and when the column is
        // NULL; the whitespace check below treats both as "no draft".
        var json = await connection.ExecuteScalarAsync<string?>(
            new CommandDefinition(
                sql,
                new { RelativePath = normalizedRelativePath },
                cancellationToken: ct)).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Only JsonException is caught, so a corrupt stored draft is logged and reported as absent
        // rather than breaking the caller; any other exception still propagates.
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<StoredMetadataEditDraft>(json);
        }
        catch (System.Text.Json.JsonException ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to parse stored metadata edit draft for relative path {RelativePath} in catalog database {DatabasePath}",
                normalizedRelativePath,
                normalizedDatabasePath);
            return null;
        }
    }

    public async Task SaveMetadataEditDraftAsync(
        string filePath,
        StoredMetadataEditDraft? draft,
        CancellationToken ct = default)
    {
        // A file can resolve to several catalog references; writes go to the first one only, while
        // the matching reads search all of them.
        var references = await ResolveCatalogFileReferencesAsync(filePath, ct).ConfigureAwait(false);
        if (references.Count == 0)
        {
            _logger.LogWarning(
                "Could not resolve catalog file reference while saving metadata edit draft for {FilePath}.",
                filePath);
            return;
        }

        var primaryReference = references[0];

        // A null draft passes straight through, so this overload also clears a stored draft.
        await SaveMetadataEditDraftAsync(primaryReference.DatabasePath, primaryReference.RelativePath, draft, ct).ConfigureAwait(false);
    }

    public async Task SaveMetadataEditDraftAsync(
        string catalogDatabasePath,
        string relativePath,
        StoredMetadataEditDraft? draft,
        CancellationToken ct = default)
    {
        var normalizedDatabasePath = Path.GetFullPath(catalogDatabasePath);
        await using var databaseAccess = await AcquireCatalogDatabaseWorkAsync(normalizedDatabasePath, ct).ConfigureAwait(false);

        var normalizedRelativePath = NormalizeStoredRelativePath(relativePath);
        if (string.IsNullOrWhiteSpace(normalizedRelativePath))
        {
            return;
        }

        // The flag is 1 only for a non-null draft with values; a null or empty draft stores 0 and
        // leaves json null, so both columns are cleared by the UPDATE.
        var shouldMarkDraft = draft is not null && draft.HasAnyValues;
        var draftFlag = shouldMarkDraft ? 1 : 0;

        // The ensure, read and update steps all run inside the serialized callback, using the
        // callback's own token writeCt for each database call.
        await SqliteWriteCoordinator.RunSerializedAsync(
            normalizedDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(normalizedDatabasePath, writeCt).ConfigureAwait(false);

                await EnsureColumnExistsAsync(connection, "files", "metadata_edit_draft", "TEXT", writeCt).ConfigureAwait(false);
                // Both columns must exist before the UPDATE below, which sets them together.
                await EnsureColumnExistsAsync(connection, "files", "metadata_draft", "INTEGER", writeCt).ConfigureAwait(false);

                string? json = null;
                // The same test as shouldMarkDraft, so json is non-null exactly when the flag is
                // 1.
                if (draft is not null && draft.HasAnyValues)
                {
                    // Reads the row's current metadata_hash inside the same serialized write, so a
                    // draft that carries no base hash is tied to the metadata stored at save time.
                    var persistedHash = await connection.ExecuteScalarAsync<string?>(
                        new CommandDefinition(
                            @"SELECT metadata_hash FROM files WHERE relative_path = @RelativePath",
                            new { RelativePath = normalizedRelativePath },
                            cancellationToken: writeCt)).ConfigureAwait(false);

                    // A fresh object is serialized, taking Version, SavedAtUtc and Fields from the
                    // caller. BaseMetadataHash comes from the draft when set and from the database
                    // otherwise.
                    var persistedDraft = new StoredMetadataEditDraft
                    {
                        Version = draft.Version,
                        SavedAtUtc = draft.SavedAtUtc,
                        BaseMetadataHash = draft.BaseMetadataHash ?? persistedHash,
                        Fields = draft.Fields
                    };

                    json = System.Text.Json.JsonSerializer.Serialize(persistedDraft);
                }

                // When no files row has this relative path, the UPDATE affects zero rows and the
                // method returns without error or log.
                const string sql = @"UPDATE files
SET metadata_edit_draft = @MetadataEditDraft,
    metadata_draft = @MetadataDraft
WHERE relative_path = @RelativePath";

                await connection.ExecuteAsync(
                    new CommandDefinition(
                        sql,
                        new
                        {
                            MetadataEditDraft = json,
                            MetadataDraft = draftFlag,
                            RelativePath = normalizedRelativePath
                        },
                        cancellationToken: writeCt)).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    public async Task RollbackMetadataDraftAsync(string filePath, CancellationToken ct = default)
    {
        // File-level work access is held across both steps below, so the sync and the draft clear
        // happen under the same handle.
        await using var directAccess = await CatalogWorkAccess
            .AcquireFilesAsync(new[] { filePath }, ct)
            .ConfigureAwait(false);

        // File watcher may have already removed the DB row while the edit was open.
        // Sync/ignore missing rows first, then clear any persisted draft.
        await SyncFileMetadataAsync(filePath, ct).ConfigureAwait(false);
        // Passing null makes the save write NULL into metadata_edit_draft and 0 into
        // metadata_draft.
        await SaveMetadataEditDraftAsync(filePath, null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Records a path on which the caller is about to perform a self-initiated
    /// write. Returns a scope; dispose it only after the write finishes so the
    /// grace window is measured from the end of the operation, not the start.
    /// </summary>
    public IDisposable BeginSelfWrite(string filePath)
    {
        // Entries are keyed by full path, so relative and absolute spellings of the same file
        // share one entry.
        var fullPath = Path.GetFullPath(filePath);
        // The one-hour expiry covers the write while it is still in progress; EndSelfWrite later
        // replaces it with a short expiry counted from the moment the write ends.
        _selfWriteExpiry[fullPath] = DateTime.UtcNow.AddHours(1);
        return new SelfWriteScope(this, fullPath);
    }

    public bool IsSelfWrite(string filePath)
    {
        // Blank input is rejected before Path.GetFullPath, which throws on an empty string.
        if (string.IsNullOrWhiteSpace(filePath)) return false;
        var fullPath = Path.GetFullPath(filePath);
        if (_selfWriteExpiry.TryGetValue(fullPath, out var expiry))
        {
            // The comparison is inclusive. If a write ends at time T with a two-second grace, the
            // path counts as a self-write up to and including T+2s.
            if (DateTime.UtcNow <= expiry) return true;
            // Expired entries are removed lazily when looked up, so the dictionary only shrinks
            // through this check.
            _selfWriteExpiry.TryRemove(fullPath, out _);
        }
        return false;
    }

    private void EndSelfWrite(string fullPath)
    {
        // Overwrites the in-progress expiry; if the same path is written again before this runs,
        // the newer write's entry is what gets replaced.
        _selfWriteExpiry[fullPath] = DateTime.UtcNow.Add(SelfWriteGrace);
    }

    public async Task<IReadOnlyList<VisualFingerprintRecord>> GetVisualFingerprintsAsync(
        string filePath,
        CancellationToken ct = default)
    {
        // References are tried in the order returned; the first database holding at least one
        // fingerprint wins, and later references are not queried.
        var references = await ResolveCatalogFileReferencesAsync(filePath, ct).ConfigureAwait(false);
        if (references.Count == 0)
        {
            _logger.LogWarning(
                "Could not resolve catalog file reference while reading visual fingerprints for {FilePath}.",
                filePath);
            return Array.Empty<VisualFingerprintRecord>();
        }

        foreach (var reference in references)
        {
            var fingerprints = await GetVisualFingerprintsAsync(
                reference.DatabasePath,
                reference.RelativePath,
                ct).ConfigureAwait(false);

            if (fingerprints.Count > 0)
            {
                return fingerprints;
            }
        }

        // Every reference returned an empty list (missing row, blank path, or only malformed
        // rows), so the result is empty rather than null.
        return Array.Empty<VisualFingerprintRecord>();
    }

    public async Task<IReadOnlyList<VisualFingerprintRecord>> GetVisualFingerprintsAsync(
        string catalogDatabasePath,
        string relativePath,
        CancellationToken ct = default)
    {
        var normalizedDatabasePath = Path.GetFullPath(catalogDatabasePath);
        await using var databaseAccess = await AcquireCatalogDatabaseWorkAsync(normalizedDatabasePath, ct).ConfigureAwait(false);

        var normalizedRelativePath = NormalizeStoredRelativePath(relativePath);
        if (string.IsNullOrWhiteSpace(normalizedRelativePath))
        {
            return Array.Empty<VisualFingerprintRecord>();
        }

        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(normalizedDatabasePath, ct).ConfigureAwait(false);
        // Creates the fingerprint table when absent, so a read on an older catalog returns an
        // empty list instead of failing.
        await EnsureVisualFingerprintsTableAsync(connection, ct).ConfigureAwait(false);

        // Fingerprints with a NULL timestamp sort first (0 before 1), then timed ones ascending,
        // then created_at_utc as a tiebreak; timestamps NULL, 500 and 100 come back as NULL, 100,
        // 500. The aliases must match VisualFingerprintRow's property names for Dapper to fill
        // them.
        const string sql = @"SELECT
    vf.fingerprint_id AS FingerprintId,
    vf.file_id AS FileId,
    vf.fingerprint_type AS FingerprintType,
    vf.fingerprint_profile AS FingerprintProfile,
    vf.timestamp_ms AS TimestampMs,
    vf.dhash64 AS DHash64Bytes,
    vf.phash64 AS PHash64Bytes,
    vf.source_width AS SourceWidth,
    vf.source_height AS SourceHeight,
    vf.created_at_utc AS CreatedAtUtcRaw
FROM visual_fingerprints vf
INNER JOIN files f ON f.file_id = vf.file_id
WHERE f.relative_path = @RelativePath
ORDER BY
    CASE WHEN vf.timestamp_ms IS NULL THEN 0 ELSE 1 END,
    vf.timestamp_ms,
    vf.created_at_utc";

        var rows = (await connection.QueryAsync<VisualFingerprintRow>(
            new CommandDefinition(
                sql,
                new { RelativePath = normalizedRelativePath },
                cancellationToken: ct)).ConfigureAwait(false)).ToList();

        var result = new List<VisualFingerprintRecord>(rows.Count);
        foreach (var row in rows)
        {
            // A malformed row is logged with its ids and skipped, so one bad row does not cancel
            // the rest of the read.
            if (!TryMapVisualFingerprintRow(row, out var fingerprint))
            {
                _logger.LogWarning(
                    "Skipping malformed visual fingerprint row for relative path {RelativePath} in catalog database {DatabasePath}. FingerprintId={FingerprintId}; FileId={FileId}",
                    normalizedRelativePath,
                    normalizedDatabasePath,
                    row.FingerprintId,
                    row.FileId);
                continue;
            }

            result.Add(fingerprint);
        }

        return result;
    }

    public async Task SaveVisualFingerprintsAsync(
        string filePath,
        IReadOnlyList<VisualFingerprintRecord> fingerprints,
        CancellationToken ct = default)
    {
        // Saving by file path writes only to the first resolved catalog, while
        // GetVisualFingerprintsAsync by file path searches every reference.
        var references = await ResolveCatalogFileReferencesAsync(filePath, ct).ConfigureAwait(false);
        if (references.Count == 0)
        {
            _logger.LogWarning(
                "Could not resolve catalog file reference while saving visual fingerprints for {FilePath}.",
                filePath);
            return;
        }

        var primaryReference = references[0];

        await SaveVisualFingerprintsAsync(
            primaryReference.DatabasePath,
            primaryReference.RelativePath,
            fingerprints,
            ct).ConfigureAwait(false);
    }

    public async Task SaveVisualFingerprintsAsync(
        string catalogDatabasePath,
        string relativePath,
        IReadOnlyList<VisualFingerprintRecord> fingerprints,
        CancellationToken ct = default)
    {
        var normalizedDatabasePath = Path.GetFullPath(catalogDatabasePath);
        await using var databaseAccess = await AcquireCatalogDatabaseWorkAsync(normalizedDatabasePath, ct).ConfigureAwait(false);

        var normalizedRelativePath = NormalizeStoredRelativePath(relativePath);
        if (string.IsNullOrWhiteSpace(normalizedRelativePath))
        {
            return;
        }

        // A null list is treated as empty, so the delete below still runs and the file ends with
        // no fingerprints.
        var normalizedFingerprints = fingerprints ?? Array.Empty<VisualFingerprintRecord>();

        await SqliteWriteCoordinator.RunSerializedAsync(
            normalizedDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(normalizedDatabasePath, writeCt).ConfigureAwait(false);
                await EnsureVisualFingerprintsTableAsync(connection, writeCt).ConfigureAwait(false);

                const string resolveFileIdSql = @"SELECT file_id FROM files WHERE relative_path = @RelativePath";
                // The files row must exist first; visual_fingerprints rows are attached by
                // file_id, not by relative path.
                var fileIdRaw = await connection.ExecuteScalarAsync<string?>(
                    new CommandDefinition(
                        resolveFileIdSql,
                        new { RelativePath = normalizedRelativePath },
                        cancellationToken: writeCt)).ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(fileIdRaw))
                {
                    _logger.LogWarning(
                        "Could not resolve file_id while saving visual fingerprints for relative path {RelativePath} in catalog database {DatabasePath}.",
                        normalizedRelativePath,
                        normalizedDatabasePath);
                    // Returning from the callback ends the serialized write before the delete, so
                    // any existing fingerprints stay untouched.
                    return;
                }

                // The save replaces rather than merges: every existing fingerprint for the file is
                // removed before the new list is inserted.
                const string deleteSql = @"DELETE FROM visual_fingerprints WHERE file_id = @FileId";
                await connection.ExecuteAsync(
                    new CommandDefinition(
                        deleteSql,
                        new { FileId = fileIdRaw },
                        cancellationToken: writeCt)).ConfigureAwait(false);

                const string insertSql = @"INSERT INTO visual_fingerprints (
    fingerprint_id,
    file_id,
    fingerprint_type,
    fingerprint_profile,
    timestamp_ms,
    dhash64,
    phash64,
    source_width,
    source_height,
    created_at_utc
)
VALUES (
    @FingerprintId,
    @FileId,
    @FingerprintType,
    @FingerprintProfile,
    @TimestampMs,
    @DHash64Bytes,
    @PHash64Bytes,
    @SourceWidth,
    @SourceHeight,
    @CreatedAtUtcRaw
)";

                // Rows are inserted one statement at a time in list order, and each is validated
                // just before its own insert.
                foreach (var fingerprint in normalizedFingerprints)
                {
                    VisualFingerprintValidator.Validate(fingerprint);

                    await connection.ExecuteAsync(
                        new CommandDefinition(
                            insertSql,
                            new
                            {
                                FingerprintId = fingerprint.FingerprintId ?? Guid.NewGuid().ToString(),
                                FileId = fileIdRaw,
                                FingerprintType = fingerprint.FingerprintType,
                                FingerprintProfile = fingerprint.FingerprintProfile,
                                fingerprint.TimestampMs,
                                DHash64Bytes = EncodeVisualHash(fingerprint.DHash64),
                                PHash64Bytes = EncodeVisualHash(fingerprint.PHash64),
                                fingerprint.SourceWidth,
                                fingerprint.SourceHeight,
                                CreatedAtUtcRaw = fingerprint.CreatedAtUtc.Kind == DateTimeKind.Utc
                                    ? fingerprint.CreatedAtUtc.ToString("O")
                                    : fingerprint.CreatedAtUtc.ToUniversalTime().ToString("O")
                            },
                            cancellationToken: writeCt)).ConfigureAwait(false);
                }
            },
            ct).ConfigureAwait(false);
    }

    public async Task<StoredVisualAnalysisRecord?> GetVisualAnalysisAsync(
        string filePath,
        CancellationToken ct = default)
    {
        // Returns the analysis from the first reference that has one; a reference with no stored
        // row, or one with blank fields, counts as a miss and the next is tried.
        var references = await ResolveCatalogFileReferencesAsync(filePath, ct).ConfigureAwait(false);
        if (references.Count == 0)
        {
            _logger.LogWarning(
                "Could not resolve catalog file reference while reading visual analysis for {FilePath}.",
                filePath);
            return null;
        }

        foreach (var reference in references)
        {
            var analysis = await GetVisualAnalysisAsync(
                reference.DatabasePath,
                reference.RelativePath,
                ct).ConfigureAwait(false);

            if (analysis is not null)
            {
                return analysis;
            }
        }

        return null;
    }

    public async Task<StoredVisualAnalysisRecord?> GetVisualAnalysisAsync(
        string catalogDatabasePath,
        string relativePath,
        CancellationToken ct = default)
    {
        var normalizedDatabasePath = Path.GetFullPath(catalogDatabasePath);
        await using var databaseAccess = await AcquireCatalogDatabaseWorkAsync(normalizedDatabasePath, ct).ConfigureAwait(false);

        var normalizedRelativePath = NormalizeStoredRelativePath(relativePath);
        if (string.IsNullOrWhiteSpace(normalizedRelativePath))
        {
            return null;
        }

        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(normalizedDatabasePath, ct).ConfigureAwait(false);
        // Creating the table on read lets a catalog without visual_analysis report "none" instead
        // of throwing.
        await EnsureVisualAnalysisTableAsync(connection, ct).ConfigureAwait(false);

        // LIMIT 1 keeps QuerySingleOrDefaultAsync from throwing should several rows exist for the
        // file; the save path deletes before inserting, so it leaves at most one row per file.
        const string sql = @"SELECT
    va.analysis_version AS AnalysisVersion,
    va.analysis_json AS AnalysisJson,
    va.created_utc AS CreatedUtcRaw
FROM visual_analysis va
INNER JOIN files f ON f.file_id = va.file_id
WHERE f.relative_path = @RelativePath
LIMIT 1";

        var row = await connection.QuerySingleOrDefaultAsync<VisualAnalysisRow?>(
            new CommandDefinition(
                sql,
                new { RelativePath = normalizedRelativePath },
                cancellationToken: ct)).ConfigureAwait(false);

        // A row with a blank version or blank JSON is treated the same as a missing row, matching
        // the save path, which never inserts such a row.
        if (row is null || string.IsNullOrWhiteSpace(row.AnalysisVersion) || string.IsNullOrWhiteSpace(row.AnalysisJson))
        {
            return null;
        }

        if (!TryParseStoredUtc(row.CreatedUtcRaw, out var createdUtc))
        {
            // An unparseable or missing timestamp is replaced by the current time, so the record
            // always carries a CreatedUtc.
            createdUtc = DateTime.UtcNow;
        }

        return new StoredVisualAnalysisRecord
        {
            AnalysisVersion = row.AnalysisVersion,
            AnalysisJson = row.AnalysisJson,
            CreatedUtc = createdUtc.Kind == DateTimeKind.Utc ? createdUtc : createdUtc.ToUniversalTime()
        };
    }

    public async Task SaveVisualAnalysisAsync(
        string filePath,
        StoredVisualAnalysisRecord? analysis,
        CancellationToken ct = default)
    {
        // Like the other saves by file path, only the first resolved catalog is written.
        var references = await ResolveCatalogFileReferencesAsync(filePath, ct).ConfigureAwait(false);
        if (references.Count == 0)
        {
            _logger.LogWarning(
                "Could not resolve catalog file reference while saving visual analysis for {FilePath}.",
                filePath);
            return;
        }

        var primaryReference = references[0];

        await SaveVisualAnalysisAsync(
            primaryReference.DatabasePath,
            primaryReference.RelativePath,
            analysis,
            ct).ConfigureAwait(false);
    }

    public async Task SaveVisualAnalysisAsync(
        string catalogDatabasePath,
        string relativePath,
        StoredVisualAnalysisRecord? analysis,
        CancellationToken ct = default)
    {
        var normalizedDatabasePath = Path.GetFullPath(catalogDatabasePath);
        await using var databaseAccess = await AcquireCatalogDatabaseWorkAsync(normalizedDatabasePath, ct).ConfigureAwait(false);

        var normalizedRelativePath = NormalizeStoredRelativePath(relativePath);
        if (string.IsNullOrWhiteSpace(normalizedRelativePath))
        {
            return;
        }

        await SqliteWriteCoordinator.RunSerializedAsync(
            normalizedDatabasePath,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(normalizedDatabasePath, writeCt).ConfigureAwait(false);
                await EnsureVisualAnalysisTableAsync(connection, writeCt).ConfigureAwait(false);

                const string resolveFileIdSql = @"SELECT file_id FROM files WHERE relative_path = @RelativePath";
                var fileIdRaw = await connection.ExecuteScalarAsync<string?>(
                    new CommandDefinition(
                        resolveFileIdSql,
                        new { RelativePath = normalizedRelativePath },
                        cancellationToken: writeCt)).ConfigureAwait(false);

                // Without a files row the callback exits before the delete, so an existing
                // analysis is kept.
                if (string.IsNullOrWhiteSpace(fileIdRaw))
                {
                    _logger.LogWarning(
                        "Could not resolve file_id while saving visual analysis for relative path {RelativePath} in catalog database {DatabasePath}.",
                        normalizedRelativePath,
                        normalizedDatabasePath);
                    return;
                }

                // The delete always runs before the validity check below, so a null analysis, or
                // one with blank version or JSON, clears the stored analysis and inserts nothing.
                const string deleteSql = @"DELETE FROM visual_analysis WHERE file_id = @FileId";
                await connection.ExecuteAsync(
                    new CommandDefinition(
                        deleteSql,
                        new { FileId = fileIdRaw },
                        cancellationToken: writeCt)).ConfigureAwait(false);

                if (analysis is null ||
                    string.IsNullOrWhiteSpace(analysis.AnalysisVersion) ||
                    string.IsNullOrWhiteSpace(analysis.AnalysisJson))
                {
                    return;
                }

                const string insertSql = @"INSERT INTO visual_analysis (
    analysis_id,
    file_id,
    analysis_version,
    analysis_json,
    created_utc
)
VALUES (
    @AnalysisId,
    @FileId,
    @AnalysisVersion,
    @AnalysisJson,
    @CreatedUtcRaw
)";

                await connection.ExecuteAsync(
                    new CommandDefinition(
                        insertSql,
                        new
                        {
                            AnalysisId = Guid.NewGuid().ToString(),
                            FileId = fileIdRaw,
                            analysis.AnalysisVersion,
                            analysis.AnalysisJson,
                            CreatedUtcRaw = (analysis.CreatedUtc == default ? DateTime.UtcNow : analysis.CreatedUtc).ToUniversalTime().ToString("O")
                        },
                        cancellationToken: writeCt)).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    public async Task<StoredPortraitRetouchAnalysisRecord?> GetPortraitRetouchAnalysisAsync(
        string filePath,
        CancellationToken ct = default)
    {
        // Searches the resolved references in order and returns the first non-null portrait
        // retouch analysis.
        var references = await ResolveCatalogFileReferencesAsync(filePath, ct).ConfigureAwait(false);
        if (references.Count == 0)
        {
            _logger.LogWarning(
                "Could not resolve catalog file reference while reading portrait retouch analysis for {FilePath}.",
                filePath);
            return null;
        }

        foreach (var reference in references)
        {
            var analysis = await GetPortraitRetouchAnalysisAsync(
                reference.DatabasePath,
                reference.RelativePath,
                ct).ConfigureAwait(false);

            if (analysis is not null)
            {
                return analysis;
            }
        }

        return null;
    }

    public async Task<StoredPortraitRetouchAnalysisRecord?> GetPortraitRetouchAnalysisAsync(
        string catalogDatabasePath,
        string relativePath,
        CancellationToken ct = default)
    {
        var normalizedDatabasePath = Path.GetFullPath(catalogDatabasePath);
        await using var databaseAccess = await AcquireCatalogDatabaseWorkAsync(normalizedDatabasePath, ct).ConfigureAwait(false);

        var normalizedRelativePath = NormalizeStoredRelativePath(relativePath);
        if (string.IsNullOrWhiteSpace(normalizedRelativePath))
        {
            return null;
        }

        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(normalizedDatabasePath, ct).ConfigureAwait(false);
        // Ensures portrait_retouch_analysis exists so reads on older catalogs return null rather
        // than failing.
        await EnsurePortraitRetouchAnalysisTableAsync(connection, ct).ConfigureAwait(false);

        // Besides the JSON, the table keeps the suggestion flag, candidate count and confidence in
        // their own columns, which this read maps directly onto the record.
        const string sql = @"SELECT
    pra.analysis_version AS AnalysisVersion,
    pra.analysis_json AS AnalysisJson,
    pra.retouch_suggested AS RetouchSuggested,
    pra.retouch_candidate_count AS RetouchCandidateCount,
    pra.retouch_confidence AS RetouchConfidence,
    pra.created_utc AS CreatedUtcRaw
FROM portrait_retouch_analysis pra
INNER JOIN files f ON f.file_id = pra.file_id
WHERE f.relative_path = @RelativePath
LIMIT 1";

        var row = await connection.QuerySingleOrDefaultAsync<PortraitRetouchAnalysisRow?>(
            new CommandDefinition(
                sql,
                new { RelativePath = normalizedRelativePath },
                cancellationToken: ct)).ConfigureAwait(false);

        // The same rule as the visual analysis read: blank version or blank JSON means no usable
        // record.
        if (row is null || string.IsNullOrWhiteSpace(row.AnalysisVersion) || string.IsNullOrWhiteSpace(row.AnalysisJson))
        {
            return null;
        }

        if (!TryParseStoredUtc(row.CreatedUtcRaw, out var createdUtc))
        {
            createdUtc = DateTime.UtcNow;
        }

        return new StoredPortraitRetouchAnalysisRecord
        {
            AnalysisVersion = row.AnalysisVersion,
            AnalysisJson = row.AnalysisJson,
            RetouchSuggested = row.RetouchSuggested != 0,
            RetouchCandidateCount = row.RetouchCandidateCount,
            RetouchConfidence = row.RetouchConfidence,
            CreatedUtc = createdUtc.Kind == DateTimeKind.Utc ? createdUtc : createdUtc.ToUniversalTime()
        };
    }

    public async Task SavePortraitRetouchAnalysisAsync(
        string filePath,
        StoredPortraitRetouchAnalysisRecord? analysis,
        CancellationToken ct = default)
    {
        // Writes go only to the first resolved catalog, while the read by file path searches every
        // reference.
        var references = await ResolveCatalogFileReferencesAsync(filePath, ct).ConfigureAwait(false);
        if (references.Count == 0)
        {
            _logger.LogWarning(
                "Could not resolve catalog file reference while saving portrait retouch analysis for {FilePath}.",
                filePath);
            return;
        }

        var primaryReference = references[0];

        // The analysis is passed through as given, including null, to the overload keyed by
        // database path and relative path.
        await SavePortraitRetouchAnalysisAsync(primaryReference.DatabasePath, primaryReference.RelativePath, analysis, ct).ConfigureAwait(false);
    }
}
