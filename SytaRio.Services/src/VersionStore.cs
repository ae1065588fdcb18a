/*
 * Keeps a history of captured file versions in one SQLite table, where each version's content sits
 * either in a blob file named by blob_path or in inline bytes in blob_inline. InsertVersionAsync
 * creates the database if needed, while the query, rename, delete and release methods first check
 * ExistsOnDisk so that a store with no database file returns empty results instead of creating
 * one. After that check they call EnsureInitializedAsync, which builds the schema once per
 * instance. Writes run through SqliteWriteCoordinator.RunSerializedAsync on configured
 * connections, and most reads open their own connection through OpenReadConnectionAsync. A version
 * counts as retained only while is_retained is 1 and it still has a blob path or inline bytes, and
 * ReleaseVersionAsync ends both at once.
 */
using Dapper;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;

namespace SytaRio.Services;

/// <summary>
/// Durable file version store.
/// </summary>
internal sealed class VersionStore
{
    private const string VersionColumns = """
        version_id AS VersionId, relative_path AS RelativePath, version_kind AS VersionKind,
        capture_reason AS CaptureReason, blob_path AS BlobPath, blob_inline AS InlineContent,
        blob_size AS BlobSize,
        content_sha256 AS ContentSha256, original_size AS OriginalSize,
        original_modified_at_utc AS OriginalModifiedAtUtc, captured_at_utc AS CapturedAtUtc,
        is_retained AS IsRetained, release_reason AS ReleaseReason
        """;

    private readonly string _versionDatabasePath;
    /// <summary>
    /// Set only after the schema statements succeed. Once true, it also lets ExistsOnDisk skip the
    /// file check.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// A single slot, so at most one caller runs schema creation at a time while the others wait.
    /// </summary>
    private readonly SemaphoreSlim _initializeGate = new(1, 1);

    public VersionStore(string versionDatabasePath)
    {
        _versionDatabasePath = versionDatabasePath;
    }

    public string DatabasePath => _versionDatabasePath;

    /// <summary>
    /// True when the database has been initialized or already exists on disk.
    /// </summary>
    private bool ExistsOnDisk => _isInitialized || StorageAvailabilityHelper.FileExistsSafe(_versionDatabasePath);

    /// <summary>
    /// Creates the parent directory, the file_versions table and its three indexes. Every statement
    /// uses IF NOT EXISTS, so running it against an existing database changes nothing.
    /// </summary>
    public async Task EnsureInitializedAsync(CancellationToken ct = default)
    {
        // Fast path that avoids taking the gate once initialization has succeeded.
        if (_isInitialized)
            return;

        await _initializeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checks again under the gate, because another caller may have finished initializing
            // while this one was waiting.
            if (_isInitialized)
                return;

            // SQLite will not create missing folders, so the directory must exist before the first
            // connection opens the file.
            Directory.CreateDirectory(Path.GetDirectoryName(_versionDatabasePath)!);

            await SqliteWriteCoordinator.RunSerializedAsync(_versionDatabasePath, async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                    _versionDatabasePath, writeCt).ConfigureAwait(false);
                using var command = connection.CreateCommand();
                // The CHECK constraint limits is_retained to 0 or 1, which InsertVersionAsync
                // keeps by mapping the bool. captured_at_utc is stored as text, so ORDER BY on it
                // compares strings.
                command.CommandText = """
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
                await command.ExecuteNonQueryAsync(writeCt).ConfigureAwait(false);
            }, ct).ConfigureAwait(false);

            // If any step above throws, the flag stays false and the finally block still frees the
            // gate, so the next call retries the whole setup.
            _isInitialized = true;
        }
        finally
        {
            _initializeGate.Release();
        }
    }

    /// <summary>
    /// Stores one version row. A VersionId that is already present breaks the primary key and makes
    /// the insert throw.
    /// </summary>
    public async Task InsertVersionAsync(FileVersionRecord record, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        await SqliteWriteCoordinator.RunSerializedAsync(_versionDatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                _versionDatabasePath, writeCt).ConfigureAwait(false);
            // Enums are stored by name through ToString, which MapVersion parses back with
            // Enum.TryParse. Timestamps use the round-trip "O" format, which ParseUtc reads with
            // RoundtripKind. The bool becomes 1 or 0 to satisfy the CHECK constraint.
            await connection.ExecuteAsync(new CommandDefinition("""
                INSERT INTO file_versions (
                    version_id, relative_path, version_kind, capture_reason, blob_path, blob_inline,
                    blob_size, content_sha256, original_size, original_modified_at_utc, captured_at_utc,
                    is_retained, release_reason
                )
                VALUES (
                    @VersionId, @RelativePath, @VersionKind, @CaptureReason, @BlobPath, @InlineContent,
                    @BlobSize,
                    @ContentSha256, @OriginalSize, @OriginalModifiedAtUtc, @CapturedAtUtc,
                    @IsRetained, @ReleaseReason
                )
                """, new
            {
                VersionId = record.VersionId.ToString(),
                record.RelativePath,
                VersionKind = record.Content.ToString(),
                CaptureReason = record.CaptureReason.ToString(),
                record.BlobPath,
                record.InlineContent,
                record.BlobSize,
                record.ContentSha256,
                record.OriginalSize,
                OriginalModifiedAtUtc = record.OriginalModifiedAtUtc?.ToString("O"),
                CapturedAtUtc = record.CapturedAtUtc.ToString("O"),
                IsRetained = record.IsRetained ? 1 : 0,
                record.ReleaseReason
            }, cancellationToken: writeCt)).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    public async Task<int> RenamePathAsync(string fromRelativePath, string toRelativePath, CancellationToken ct = default)
    {
        // A missing database simply means no versions exist yet; there is nothing to repoint and the
        // rename must not be failed over bookkeeping. Returning 0 keeps rename non-fatal.
        if (!ExistsOnDisk)
            return 0;

        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        // Returns the number of rows moved. If rows already exist under the target path, both
        // histories end up under that one path afterwards.
        return await SqliteWriteCoordinator.RunSerializedAsync(_versionDatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                _versionDatabasePath, writeCt).ConfigureAwait(false);
            return await connection.ExecuteAsync(new CommandDefinition(
                "UPDATE file_versions SET relative_path = @To WHERE relative_path = @From",
                new { From = fromRelativePath, To = toRelativePath },
                cancellationToken: writeCt)).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists each path that has at least one retained version with content. Null or blank paths are
    /// dropped after the query runs.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetRetainedPathsAsync(CancellationToken ct = default)
    {
        if (!ExistsOnDisk)
            return Array.Empty<string>();

        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        using var connection = await OpenReadConnectionAsync(ct).ConfigureAwait(false);
        return (await connection.QueryAsync<string>(new CommandDefinition("""
            SELECT DISTINCT relative_path
            FROM file_versions
            WHERE is_retained = 1 AND (blob_path IS NOT NULL OR blob_inline IS NOT NULL)
            """, cancellationToken: ct)).ConfigureAwait(false))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToList();
    }

    /// <summary>
    /// Collects every blob_path still recorded on any row, retained or not. Released rows have
    /// their blob_path set to NULL, so they add nothing.
    /// </summary>
    public async Task<IReadOnlySet<string>> GetReferencedBlobPathsAsync(CancellationToken ct = default)
    {
        if (!ExistsOnDisk)
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        using var connection = await OpenReadConnectionAsync(ct).ConfigureAwait(false);
        var paths = await connection.QueryAsync<string>(new CommandDefinition("""
            SELECT blob_path FROM file_versions WHERE blob_path IS NOT NULL
            """, cancellationToken: ct)).ConfigureAwait(false);
        // Paths are normalized to full paths and compared without regard to case, so two spellings
        // of the same file count as one entry.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path))
                continue;
            // A stored path that Path.GetFullPath rejects is skipped rather than failing the whole
            // set.
            try { result.Add(Path.GetFullPath(path)); } catch (Exception) {}
        }
        return result;
    }

    /// <summary>
    /// Removes the rows only. This method deletes no blob files or folders.
    /// </summary>
    public async Task<int> DeletePathAsync(string relativePath, CancellationToken ct = default)
    {
        // Missing database: nothing to remove. Keeps delete non-fatal, matching the rename path.
        if (!ExistsOnDisk)
            return 0;

        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        return await SqliteWriteCoordinator.RunSerializedAsync(_versionDatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                _versionDatabasePath, writeCt).ConfigureAwait(false);
            return await connection.ExecuteAsync(new CommandDefinition(
                "DELETE FROM file_versions WHERE relative_path = @RelativePath",
                new { RelativePath = relativePath },
                cancellationToken: writeCt)).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    public async Task<int> DeleteVersionsAsync(
        IReadOnlyCollection<Guid> versionIds,
        CancellationToken ct = default)
    {
        // An empty id list returns 0 before any connection or schema work happens.
        if (!ExistsOnDisk || versionIds.Count == 0)
            return 0;

        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        var ids = versionIds.Select(id => id.ToString()).ToArray();

        return await SqliteWriteCoordinator.RunSerializedAsync(_versionDatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                _versionDatabasePath, writeCt).ConfigureAwait(false);
            // Dapper expands the string array into one parameter per id inside the IN list. For
            // example, three Guids become three bound values.
            return await connection.ExecuteAsync(new CommandDefinition(
                "DELETE FROM file_versions WHERE version_id IN @VersionIds",
                new { VersionIds = ids },
                cancellationToken: writeCt)).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reports which of the given ids have a row. Stored ids that fail Guid.TryParse are left out
    /// instead of throwing.
    /// </summary>
    public async Task<IReadOnlySet<Guid>> GetExistingVersionIdsAsync(
        IReadOnlyCollection<Guid> versionIds,
        CancellationToken ct = default)
    {
        if (!ExistsOnDisk || versionIds.Count == 0)
            return new HashSet<Guid>();

        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        var ids = versionIds.Select(id => id.ToString()).ToArray();
        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
            _versionDatabasePath, ct).ConfigureAwait(false);
        var values = await connection.QueryAsync<string>(new CommandDefinition(
            "SELECT version_id FROM file_versions WHERE version_id IN @VersionIds",
            new { VersionIds = ids },
            cancellationToken: ct)).ConfigureAwait(false);
        return values
            .Select(value => Guid.TryParse(value, out var parsed) ? parsed : (Guid?)null)
            .Where(parsed => parsed is not null)
            .Select(parsed => parsed!.Value)
            .ToHashSet();
    }

    /// <summary>
    /// Returns every version for one exact path, newest first by captured_at_utc text. This
    /// includes released rows whose blob columns are NULL.
    /// </summary>
    public async Task<IReadOnlyList<FileVersionRecord>> GetVersionsAsync(string relativePath, CancellationToken ct = default)
    {
        if (!ExistsOnDisk)
            return Array.Empty<FileVersionRecord>();

        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        using var connection = await OpenReadConnectionAsync(ct).ConfigureAwait(false);
        var rows = await connection.QueryAsync<FileVersionRow>(new CommandDefinition("""
            SELECT version_id AS VersionId, relative_path AS RelativePath, version_kind AS VersionKind,
            capture_reason AS CaptureReason, blob_path AS BlobPath, blob_inline AS InlineContent,
            blob_size AS BlobSize,
            content_sha256 AS ContentSha256, original_size AS OriginalSize,
            original_modified_at_utc AS OriginalModifiedAtUtc, captured_at_utc AS CapturedAtUtc,
            is_retained AS IsRetained, release_reason AS ReleaseReason FROM file_versions WHERE relative_path = @RelativePath ORDER BY captured_at_utc DESC
            """, new { RelativePath = relativePath }, cancellationToken: ct)).ConfigureAwait(false);
        // MapVersion throws if a stored version_id is not a valid Guid.
        return rows.Select(MapVersion).ToList();
    }

    /// <summary>
    /// Picks the newest retained version with content for the path. When content is given, it also
    /// filters on the stored enum name.
    /// </summary>
    public async Task<FileVersionRecord?> GetLatestRetainedVersionAsync(
        string relativePath,
        FileVersionContent? content = null,
        CancellationToken ct = default)
    {
        if (!ExistsOnDisk)
            return null;

        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        using var connection = await OpenReadConnectionAsync(ct).ConfigureAwait(false);
        // When content is null, @VersionKind binds as NULL and the first OR branch turns the kind
        // filter off.
        var row = await connection.QueryFirstOrDefaultAsync<FileVersionRow>(new CommandDefinition("""
            SELECT version_id AS VersionId, relative_path AS RelativePath, version_kind AS VersionKind,
            capture_reason AS CaptureReason, blob_path AS BlobPath, blob_inline AS InlineContent,
            blob_size AS BlobSize,
            content_sha256 AS ContentSha256, original_size AS OriginalSize,
            original_modified_at_utc AS OriginalModifiedAtUtc, captured_at_utc AS CapturedAtUtc,
            is_retained AS IsRetained, release_reason AS ReleaseReason FROM file_versions
            WHERE relative_path = @RelativePath
              AND is_retained = 1
              AND (blob_path IS NOT NULL OR blob_inline IS NOT NULL)
              AND (@VersionKind IS NULL OR version_kind = @VersionKind)
            ORDER BY captured_at_utc DESC
            LIMIT 1
            """, new
            {
                RelativePath = relativePath,
                VersionKind = content?.ToString()
            }, cancellationToken: ct)).ConfigureAwait(false);
        return row is null ? null : MapVersion(row);
    }

    /// <summary>
    /// True only when a retained version with content of that kind exists. A released row for the
    /// same path and kind does not count.
    /// </summary>
    public async Task<bool> HasVersionAsync(
        string relativePath,
        FileVersionContent content,
        CancellationToken ct = default)
    {
        return await GetLatestRetainedVersionAsync(relativePath, content, ct).ConfigureAwait(false) is not null;
    }

    /// <summary>
    /// Returns the distinct relative paths of all retained versions that lie directly inside the
    /// given folder, so callers can bound work to one folder instead of scanning the whole
    /// version history.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetPathsWithVersionsInFolderAsync(
        string relativeFolder,
        CancellationToken ct = default)
    {
        if (!ExistsOnDisk)
            return Array.Empty<string>();

        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        // Backslashes become forward slashes and edge slashes are trimmed. For example,
        // "docs\sub\" becomes "docs/sub/" with length 9. An empty or null folder gives an empty
        // prefix.
        var prefix = string.IsNullOrEmpty(relativeFolder)
            ? string.Empty
            : relativeFolder.Replace('\\', '/').Trim('/') + "/";

        using var connection = await OpenReadConnectionAsync(ct).ConfigureAwait(false);
        // With the prefix "docs/sub/", LIKE matches "docs/sub/a.txt", and SUBSTR from position 10
        // leaves "a.txt", which has no slash, so the path is kept. For "docs/sub/x/b.txt" the
        // remainder is "x/b.txt", which contains a slash, so it is excluded. With an empty prefix,
        // only paths without any slash remain.
        var paths = await connection.QueryAsync<string>(new CommandDefinition(
            """
            SELECT DISTINCT relative_path
            FROM file_versions
            WHERE is_retained = 1
              AND (blob_path IS NOT NULL OR blob_inline IS NOT NULL)
              AND relative_path LIKE @Prefix ESCAPE '\'
              AND INSTR(SUBSTR(relative_path, @PrefixLength + 1), '/') = 0
            """,
            new { Prefix = EscapeLike(prefix) + "%", PrefixLength = prefix.Length },
            cancellationToken: ct)).ConfigureAwait(false);

        return [.. paths];
    }

    /// <summary>
    /// Escapes the backslash first, then % and _, so the backslash escapes added next are not
    /// doubled. For example, "my_dir/" becomes "my\_dir/", and the underscore matches only itself
    /// under ESCAPE '\'.
    /// </summary>
    private static string EscapeLike(string value)
        => value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    /// <summary>
    /// One aggregate query with no GROUP BY returns a single row. CoveredFiles counts distinct
    /// paths across all rows, including released ones.
    /// </summary>
    public async Task<FileVersionStoreUsage> GetUsageAsync(CancellationToken ct = default)
    {
        if (!ExistsOnDisk)
            return new FileVersionStoreUsage();

        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        using var connection = await OpenReadConnectionAsync(ct).ConfigureAwait(false);
        // The CASE expressions use the same retained test as the other queries. COALESCE makes a
        // retained row with a NULL blob_size add 0 bytes.
        var row = await connection.QueryFirstOrDefaultAsync<UsageRow>(new CommandDefinition("""
            SELECT COUNT(*) AS TotalVersions,
                   SUM(CASE WHEN is_retained = 1 AND (blob_path IS NOT NULL OR blob_inline IS NOT NULL) THEN 1 ELSE 0 END) AS RetainedVersions,
                   SUM(CASE WHEN is_retained = 1 AND (blob_path IS NOT NULL OR blob_inline IS NOT NULL) THEN COALESCE(blob_size, 0) ELSE 0 END) AS RetainedBytes,
                   COUNT(DISTINCT relative_path) AS CoveredFiles
            FROM file_versions
            """, cancellationToken: ct)).ConfigureAwait(false);

        return new FileVersionStoreUsage
        {
            TotalVersions = row?.TotalVersions ?? 0,
            RetainedVersions = row?.RetainedVersions ?? 0,
            RetainedBytes = row?.RetainedBytes ?? 0,
            CoveredFiles = row?.CoveredFiles ?? 0
        };
    }

    /// <summary>
    /// Returns false only when a blob file still exists after the delete attempt, and then the row
    /// is left unchanged. With no database file it returns true, because there is nothing to
    /// release.
    /// </summary>
    public async Task<bool> ReleaseVersionAsync(Guid versionId, string? reason, CancellationToken ct = default)
    {
        if (!ExistsOnDisk)
            return true;

        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        // The read connection is disposed before the write starts, so the two connections are
        // never open together here.
        using (var connection = await OpenReadConnectionAsync(ct).ConfigureAwait(false))
        {
            var blobPath = await connection.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT blob_path FROM file_versions WHERE version_id = @VersionId",
                new { VersionId = versionId.ToString() }, cancellationToken: ct)).ConfigureAwait(false);
            // The file is deleted before the row is updated. If the file survives, the row keeps
            // its blob_path, so the blob stays referenced and the release can be tried again.
            if (!TryDeleteBlob(blobPath))
                return false;
        }

        await SqliteWriteCoordinator.RunSerializedAsync(_versionDatabasePath, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_versionDatabasePath, writeCt).ConfigureAwait(false);
            // Clears both content columns and the size, so the row stops counting as retained in
            // every query in this class. Its path and metadata stay in place.
            await connection.ExecuteAsync(new CommandDefinition("""
                UPDATE file_versions
                SET is_retained = 0, blob_path = NULL, blob_inline = NULL, blob_size = NULL,
                    release_reason = @Reason
                WHERE version_id = @VersionId
                """, new { Reason = reason, VersionId = versionId.ToString() }, cancellationToken: writeCt)).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Any delete exception is swallowed, and success is then judged by whether the file still
    /// exists. A null or blank path returns true, because there is no file to delete.
    /// </summary>
    private static bool TryDeleteBlob(string? blobPath)
    {
        if (string.IsNullOrWhiteSpace(blobPath))
            return true;
        try
        {
            if (File.Exists(blobPath))
                File.Delete(blobPath);
        }
        catch (Exception)
        {
        }

        if (File.Exists(blobPath))
            return false;

        // Runs only after the file is gone, so the blob's own folder can be removed if it is now
        // empty.
        TryRemoveEmptyDirectory(Path.GetDirectoryName(blobPath));
        return true;
    }

    /// <summary>
    /// Deletes the folder only when it exists and has no entries. Any failure, such as a race with
    /// a new file, is ignored.
    /// </summary>
    private static void TryRemoveEmptyDirectory(string? directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
            return;
        try
        {
            if (Directory.Exists(directoryPath)
                && !Directory.EnumerateFileSystemEntries(directoryPath).Any())
            {
                Directory.Delete(directoryPath);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The caller owns the returned connection and must dispose it. It gets the same
    /// ConfigureConnectionAsync setup that the coordinator applies.
    /// </summary>
    private async Task<SqliteConnection> OpenReadConnectionAsync(CancellationToken ct)
    {
        var connection = new SqliteConnection($"Data Source={_versionDatabasePath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// Turns stored text back into typed values. An unknown kind becomes Image, an unknown reason
    /// becomes Save, and an unparsable capture time becomes the current UTC time.
    /// </summary>
    private static FileVersionRecord MapVersion(FileVersionRow row)
        => new()
        {
            VersionId = Guid.Parse(row.VersionId),
            RelativePath = row.RelativePath,
            Content = Enum.TryParse<FileVersionContent>(row.VersionKind, out var content) ? content : FileVersionContent.Image,
            CaptureReason = Enum.TryParse<FileVersionCaptureReason>(row.CaptureReason, out var reason) ? reason : FileVersionCaptureReason.Save,
            BlobPath = row.BlobPath,
            InlineContent = row.InlineContent,
            BlobSize = row.BlobSize,
            ContentSha256 = row.ContentSha256,
            OriginalSize = row.OriginalSize,
            OriginalModifiedAtUtc = ParseUtc(row.OriginalModifiedAtUtc),
            CapturedAtUtc = ParseUtc(row.CapturedAtUtc) ?? DateTime.UtcNow,
            IsRetained = row.IsRetained != 0,
            ReleaseReason = row.ReleaseReason
        };

    /// <summary>
    /// RoundtripKind keeps the Kind that the "O" format wrote, such as Utc for a trailing "Z". Null
    /// or malformed text returns null.
    /// </summary>
    private static DateTime? ParseUtc(string? value)
        => DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : null;

    /// <summary>
    /// Property names match the SQL column aliases, so Dapper can bind columns by name.
    /// </summary>
    private sealed record FileVersionRow
    {
        public string VersionId { get; init; } = string.Empty;
        public string RelativePath { get; init; } = string.Empty;
        public string VersionKind { get; init; } = string.Empty;
        public string CaptureReason { get; init; } = string.Empty;
        public string? BlobPath { get; init; }
        public byte[]? InlineContent { get; init; }
        public long? BlobSize { get; init; }
        public string? ContentSha256 { get; init; }
        public long? OriginalSize { get; init; }
        public string? OriginalModifiedAtUtc { get; init; }
        public string CapturedAtUtc { get; init; } = string.Empty;
        /// <summary>
        /// SQLite returns INTEGER values as 64-bit numbers, and MapVersion treats any value other
        /// than 0 as retained.
        /// </summary>
        public long IsRetained { get; init; }
        public string? ReleaseReason { get; init; }
    }

    /// <summary>
    /// Holds the aliased columns of the single row returned by the usage query in GetUsageAsync.
    /// </summary>
    private sealed record UsageRow
    {
        public int TotalVersions { get; init; }
        public int RetainedVersions { get; init; }
        public long RetainedBytes { get; init; }
        public int CoveredFiles { get; init; }
    }
}
