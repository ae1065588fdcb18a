using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Dapper;
using Microsoft.Data.Sqlite;

namespace SytaRio.Data;

public sealed partial class LibraryService : ILibraryService
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>
    /// Windows path comparison is case-insensitive, but still ordinal. This keeps
    /// folder enumeration strings stable across user profiles and locales.
    /// </summary>
    private static readonly StringComparer IndexedFolderComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private static DateTime? ParseUtc(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Text without an offset is read as local time and then converted; text with Z or an
        // offset ends up as the same UTC instant. Unparsable text throws rather than returning
        // null.
        return DateTime.Parse(value).ToUniversalTime();
    }

    /// <summary>
    /// Converts persisted indexing text back into the managed search lifecycle.
    /// </summary>
    private static CatalogSearchIndexState ParseSearchIndexState(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "stale" => CatalogSearchIndexState.Stale,
        "queued" => CatalogSearchIndexState.Stale,
        "building" => CatalogSearchIndexState.Building,
        "ready" => CatalogSearchIndexState.Ready,
        _ => CatalogSearchIndexState.NotBuilt,
    };

    /// <summary>
    /// Writes stable lowercase wire values so events can cross process/settings boundaries.
    /// </summary>
    private static string ToSearchIndexStateValue(CatalogSearchIndexState state) => state switch
    {
        CatalogSearchIndexState.Stale => "stale",
        CatalogSearchIndexState.Building => "building",
        CatalogSearchIndexState.Ready => "ready",
        _ => "not_built",
    };

    /// <summary>Replaces an exact path or a complete descendant path prefix.</summary>
    private static string ReplacePathPrefix(string path, string oldPrefix, string newPrefix)
    {
        // This comparison ignores case on every platform, unlike IndexedFolderComparer. An exact
        // match returns newPrefix as given.
        if (string.Equals(path, oldPrefix, StringComparison.OrdinalIgnoreCase)) return newPrefix;
        // Matching on old prefix plus separator keeps C:\Photos from rewriting C:\Photos2.
        // Example: path C:\A\x.jpg, old C:\A, new D:\B gives D:\B plus \x.jpg, that is D:\B\x.jpg.
        var childPrefix = oldPrefix + Path.DirectorySeparatorChar;
        return path.StartsWith(childPrefix, StringComparison.OrdinalIgnoreCase)
            ? newPrefix + path[oldPrefix.Length..]
            : path;
    }

    /// <summary>Adds a column to a table when the table does not have it yet.</summary>
    private static async Task EnsureColumnExistsAsync(
        SqliteConnection connection, string tableName, string columnName, string columnType, CancellationToken ct)
    {
        await using var pragmaCmd = connection.CreateCommand();
        pragmaCmd.CommandText = "PRAGMA table_info(" + QuoteIdentifier(tableName) + ");";
        var exists = false;
        await using (var reader = await pragmaCmd.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                // SQLite column names are case-insensitive, so the match is too. Column 1 of
                // table_info is the name.
                if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                {
                    exists = true;
                    break;
                }
            }
        }
        if (exists) return;

        await using var alterCmd = connection.CreateCommand();
        alterCmd.CommandText = $"ALTER TABLE {QuoteIdentifier(tableName)} ADD COLUMN {QuoteIdentifier(columnName)} {columnType};";
        await alterCmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Embedded quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    private static string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Enumerates the exact folders indexed by every resolvable catalog.
    /// This is the service-owned source of truth for folder browsing, Random Folder,
    /// and folder-scoped AI; the UI simply renders the result.
    /// </summary>
    public Task<IReadOnlyList<string>> GetIndexedImageFolderPathsAsync(CancellationToken ct = default)
        => Task.Run(() => ReadIndexedImageFolderPathsAsync(ct), ct);

    private async Task<IReadOnlyList<string>> ReadIndexedImageFolderPathsAsync(CancellationToken ct)
    {
        var catalogs = await GetCatalogsAsync(ct).ConfigureAwait(false);
        // Keep the catalog id with its root. The same folder can be indexed by
        // more than one library instance; deduplicating only after projection must
        // not lose the mapping needed to consult its search projection.
        var roots = new Dictionary<Guid, string>();
        foreach (var catalog in catalogs)
        {
            // Checked before and after canonicalization, because either the stored path or its
            // canonical form may name a managed sidecar.
            if (CatalogStoragePathResolver.IsManagedSidecarPath(catalog.FolderPath)) continue;
            var root = DuplicateImageResourceExclusions.GetCanonicalPath(catalog.FolderPath);
            if (root is null || CatalogStoragePathResolver.IsManagedSidecarPath(root)) continue;
            roots[catalog.CatalogId] = root;
        }
        // With no usable roots, neither the settings nor the search database is opened.
        if (roots.Count == 0) return [];

        var ready = await ReadReadySearchCatalogIdsAsync(ct).ConfigureAwait(false);
        var projection = new Dictionary<Guid, HashSet<string>>();
        // Every image row in a catalog may indirectly name its containing folder.
        // Cache normalization because many files share the same parent in one catalog.
        var canonicalFolders = new Dictionary<string, string?>(IndexedFolderComparer);
        // Null results are cached too, so rejected directories are not canonicalized again for
        // later files.
        string? CanonicalFolder(string imagePath)
        {
            var directory = Path.GetDirectoryName(imagePath);
            if (directory is null) return null;
            if (!canonicalFolders.TryGetValue(directory, out var canonical))
            {
                canonical = CatalogStoragePathResolver.IsManagedSidecarPath(directory)
                    ? null : DuplicateImageResourceExclusions.GetCanonicalPath(directory);
                if (canonical is not null && CatalogStoragePathResolver.IsManagedSidecarPath(canonical))
                    canonical = null;
                canonicalFolders[directory] = canonical;
            }
            return canonical;
        }
        var projectionComplete = await ReadImageFolderProjectionAsync(roots, projection, CanonicalFolder, ct)
            .ConfigureAwait(false);

        var result = new HashSet<string>(IndexedFolderComparer);
        foreach (var catalog in catalogs)
        {
            // Checked per catalog because each fallback scan opens another database.
            ct.ThrowIfCancellationRequested();
            if (!roots.TryGetValue(catalog.CatalogId, out var root)) continue;

            projection.TryGetValue(catalog.CatalogId, out var projected);
            // A Ready search index is the service-owned folder inventory. Skip the
            // redundant source-catalog scan and its relative-path normalization.
            var folders = projectionComplete && ready.Contains(catalog.CatalogId) && projected is not null
                ? projected
                : await ReadCatalogImageFoldersAsync(catalog, CanonicalFolder, ct).ConfigureAwait(false)
                    ?? projected;
            // Folder rows are image folders only. A catalog that is temporarily
            // unavailable may still expose its root as a placeholder, preserving
            // the folder picker contract until discovery retries and succeeds.
            if (folders is not null) result.UnionWith(folders);
            else result.Add(root);
        }
        // Sorted with the same comparer as the set, so on Windows the order ignores case.
        return result.OrderBy(path => path, IndexedFolderComparer).ToArray();
    }

    /// <summary>
    /// Retrieves the catalogs whose search projection is Ready at the current
    /// index version and has been built at least once.
    /// </summary>
    private async Task<HashSet<Guid>> ReadReadySearchCatalogIdsAsync(CancellationToken ct)
    {
        var ready = new HashSet<Guid>();
        try
        {
            // On any inventory failure the set is emptied, so every catalog falls back to scanning
            // its own database.
            await using var connection = CreateFolderInventoryConnection(_sharedSettingsDatabasePath);
            await connection.OpenAsync(ct).ConfigureAwait(false);

            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT catalog_id FROM catalog_search_state\n"
                + "WHERE search_index_state = 'ready' AND search_index_version = $version AND last_built_utc IS NOT NULL";
            // Rows at any other index version are not treated as Ready.
            command.Parameters.AddWithValue("$version", 1);

            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                ct.ThrowIfCancellationRequested();
                // Null ids and ids that are not valid GUIDs are ignored rather than failing the
                // read.
                if (!reader.IsDBNull(0) && Guid.TryParse(reader.GetString(0), out var catalogId))
                    ready.Add(catalogId);
            }
        }
        catch (Exception ex) when (IsFolderInventoryUnavailable(ex))
        {
            // A damaged inventory must not prevent folder browsing. The source-catalog
            // projection remains authoritative for every folder not Ready projected.
            ready.Clear();
        }
        return ready;
    }

    /// <summary>
    /// Populates the supplied projection with the image folders the search index
    /// records under each known catalog root. Returns false when the index cannot be read.
    /// </summary>
    private async Task<bool> ReadImageFolderProjectionAsync(
        IReadOnlyDictionary<Guid, string> roots,
        Dictionary<Guid, HashSet<string>> projection,
        Func<string, string?> canonicalFolder,
        CancellationToken ct)
    {
        // On failure the projection may already hold sets filled by earlier rows; returning false
        // stops them being trusted as complete, though they can still serve as the fallback for a
        // catalog whose own scan fails.
        try
        {
            await using var connection = CreateFolderInventoryConnection(_searchDatabasePath);
            await connection.OpenAsync(ct).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT catalog_id, path FROM search_meta";
            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                ct.ThrowIfCancellationRequested();
                if (reader.IsDBNull(0) || reader.IsDBNull(1)
                    || !Guid.TryParse(reader.GetString(0), out var catalogId)
                    || !roots.TryGetValue(catalogId, out string? root)) continue;

                var imagePath = reader.GetString(1);
                // Relative paths in search_meta are skipped here; only catalog file rows are
                // resolved against a folder.
                if (!Path.IsPathFullyQualified(imagePath)) continue;
                var folder = canonicalFolder(imagePath);
                // Folders that canonicalize outside the catalog root are dropped, so one catalog
                // cannot add another tree's folders.
                if (folder is null || !IsIndexedFolderWithin(root, folder)) continue;

                // The set is created before the image filter, so a catalog whose in-root rows are
                // all non-image gets an empty, non-null set: it contributes no folders and no root
                // placeholder.
                if (!projection.TryGetValue(catalogId, out var folders))
                    projection[catalogId] = folders = new HashSet<string>(IndexedFolderComparer);
                if (IsIndexedImagePath(imagePath)) folders.Add(folder);
            }
            return true;
        }
        catch (Exception ex) when (IsFolderInventoryUnavailable(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// Reads one catalog database independently. Relative source paths are
    /// resolved against the catalog's own folder.
    /// </summary>
    private static async Task<HashSet<string>?> ReadCatalogImageFoldersAsync(
        LibraryCatalog catalog, Func<string, string?> canonicalFolder, CancellationToken ct)
    {
        try
        {
            await using var connection = CreateFolderInventoryConnection(catalog.DbPath);
            await connection.OpenAsync(ct).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT relative_path FROM files";
            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            var folders = new HashSet<string>(IndexedFolderComparer);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                ct.ThrowIfCancellationRequested();
                if (reader.IsDBNull(0)) continue;
                var relativePath = reader.GetString(0);
                // The image check runs first, so video and unsupported rows are never resolved.
                // Rows whose path cannot be resolved are skipped.
                if (!IsIndexedImagePath(relativePath)
                    || !DuplicateImageCatalogReader.TryResolvePath(catalog.FolderPath, relativePath, out var fullPath))
                    continue;
                var folder = canonicalFolder(fullPath);
                if (folder is not null) folders.Add(folder);
            }
            return folders;
        }
        catch (Exception ex) when (IsFolderInventoryUnavailable(ex))
        {
            // Null means the catalog could not be read, which is kept apart from an empty set
            // meaning it has no image folders.
            return null;
        }
    }

    /// <summary>
    /// Opens a read-only connection with pooling disabled for direct metadata reads.
    /// </summary>
    private static SqliteConnection CreateFolderInventoryConnection(string path)
    {
        // Read-only mode will not create a missing file, and with pooling off the file is released
        // when the connection is disposed.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        };
        return new SqliteConnection(builder.ToString());
    }

    private static bool IsIndexedFolderWithin(string root, string folder)
    {
        if (IndexedFolderComparer.Equals(root, folder)) return true;
        // A root that already ends in a separator, such as C:\, is used as is, so the prefix never
        // becomes C:\\.
        var rootPrefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        return folder.StartsWith(rootPrefix, OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// The folder tree represents photo folders. Video catalog rows reuse the same
    /// table, so folder discovery deliberately ignores video paths.
    /// </summary>
    private static bool IsIndexedImagePath(string path)
        => MediaFileSupport.IsPreviewableImagePath(path) && !MediaFileSupport.IsVideoPath(path);

    /// <summary>
    /// Exceptions outside this list, including OperationCanceledException, propagate to the caller.
    /// </summary>
    private static bool IsFolderInventoryUnavailable(Exception exception)
        => exception is SqliteException or IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException;

    /// <summary>Reads the column names of the search_meta table.</summary>
    internal static async Task<HashSet<string>> ReadSearchMetaColumnsAsync(SqliteConnection db, CancellationToken token)
    {
        await using var pragma = db.CreateCommand();
        pragma.CommandText = "PRAGMA table_info(search_meta);";
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await pragma.ExecuteReaderAsync(token).ConfigureAwait(false);
        while (await reader.ReadAsync(token).ConfigureAwait(false))
        {
            if (!reader.IsDBNull(1)) columns.Add(reader.GetString(1));
        }
        return columns;
    }

    private sealed class CatalogMoveRow
    {
        public string CatalogId { get; set; } = "";

        public string MoveId { get; set; } = "";

        public string VolumeId { get; set; } = "";
        public string RelativePath { get; set; } = "";
        public string SourceDbPath { get; set; } = "";

        public CatalogStoragePreference Destination { get; set; }
    }

    sealed class IdleIndexerDeviceMapDto {
        public string DeviceKey { get; set; } = string.Empty; public string RootPath { get; set; } = string.Empty;
        public string DriveType { get; set; } = string.Empty; public string State { get; set; } = "NotStarted";
        public string? LastSeenUtc { get; set; }
        public string? LastMapStartedUtc { get; set; }
        public string? LastMapCompletedUtc { get; set; }
        public string? MapExpiryUtc { get; set; }
        public string? LastCompletedPath { get; set; }
        public string? CurrentGenerationId { get; set; }
        public string? FrontierJson { get; set; }
        public string? LastError { get; set; }
    }
    sealed class IdleIndexerFolderMapDto {
        public string FolderPath { get; set; } = string.Empty; public string DeviceKey { get; set; } = string.Empty;
        public string? ParentPath { get; set; }
        public string State { get; set; } = "Mapped";
        public string? LastSeenUtc { get; set; }
        public string? LastIndexCheckUtc { get; set; }
        public string? NextProbeUtc { get; set; }
        public int ImageFileCount { get; set; }
        public int OtherFileCount { get; set; }
        public int SubfolderCount { get; set; }
        public int HasCatalog { get; set; }
        public string? GenerationId { get; set; }
        public string? LastError { get; set; }
    }

    /// <summary>JSON DTO for portable catalog deserialization — not a view type.</summary>
    private class LibraryCatalogDto
    {
        public string CatalogId { get; set; } = string.Empty;
        public string FolderPath { get; set; } = string.Empty;
        public string DbPath { get; set; } = string.Empty;
        public string? LastScan { get; set; }
        public string? VolumeId { get; set; }
    }

    /// <summary>JSON DTO for settings.db — not a view type.</summary>
    private sealed class AppSettingValueDto
    {
        public string? SettingValue { get; set; }
    }

    /// <summary>DB row DTO for a catalog storage entry with its Destination preference.</summary>
    private sealed class StorageCatalogRow : LibraryCatalogDto
    {
        public string? RelativePath { get; set; }
        public CatalogStoragePreference? Destination { get; set; }
    }

    private sealed class CatalogSearchStateDto
    {
        public string CatalogId { get; set; } = string.Empty;
        public string SearchIndexState { get; set; } = string.Empty;
        public int SearchIndexVersion { get; set; }
        public string? LastBuiltUtc { get; set; }
    }

    private sealed class SearchIncompleteCatalogDto
    {
        public string? VolumeId { get; set; }
        public string CatalogId { get; set; } = string.Empty;
        public string FolderPath { get; set; } = string.Empty;
        public string SearchIndexState { get; set; } = string.Empty;
    }

    private sealed class DiscoveryStateDto
    {
        public string? LastRunUtc { get; set; }
        public string? CurrentPath { get; set; }
        public string? SerializedQueue { get; set; }
        public int IsRunning { get; set; }
    }

    private sealed class SearchRebuildStateDto
    {
        public int RebuildAllActive { get; set; }
        public string? StartedUtc { get; set; }
    }

    private sealed class ExcludedFolderDto
    {
        public string Path { get; set; } = string.Empty;
        public string CreatedUtc { get; set; } = string.Empty;
    }
}
