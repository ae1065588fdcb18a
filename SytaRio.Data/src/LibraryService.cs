/*
 * Supports relocating a catalog directory and opening this service's settings and registry
 * databases. CopyMoveTree copies a catalog tree, copying top-level SQLite files through the backup
 * API and leaving out their WAL, shared-memory and journal side files. ValidateMovedTree checks
 * the copy against the source by file presence, by size, and by an integrity check for databases.
 * CheckAndRebaseHistory looks at the journal and version databases in the copied tree, blocks the
 * move while operations still need recovery, and either rewrites or only checks retained-version
 * paths so they point under the target. Every tree helper refuses reparse points, so a link can't
 * pull outside files into a copy, check or delete.
 */
using Dapper;
using SytaRio.Core.Interfaces;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;

namespace SytaRio.Data;

public sealed partial class LibraryService : ILibraryService
{
    /// <summary>
    /// True only for paths strictly beneath root: trailing separators are trimmed and exactly one
    /// is added back, so for root "/v/cat", "/v/cat/a" matches but "/v/cat" itself and
    /// "/v/catalog/a" do not. Matching ignores case only on Windows.
    /// </summary>
    private static bool IsWithin(
        string root,
        string path) =>
        path.StartsWith(
            Path.TrimEndingDirectorySeparator(root) +
                Path.DirectorySeparatorChar,
            OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);

    /// <summary>
    /// Paths that don't exist pass silently; an existing file or directory with the ReparsePoint
    /// attribute (a symbolic link or junction) stops the whole move with an IOException.
    /// </summary>
    private static void EnsureMovePathIsOrdinary(string path)
    {
        if ((Directory.Exists(path) || File.Exists(path)) &&
            (File.GetAttributes(path) &
                FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException(
                "Catalog move paths cannot contain symbolic links.");
        }
    }

    /// <summary>
    /// databaseDirectory is honoured only at the top level, because the recursive call drops it, so
    /// database files in subdirectories are copied byte for byte and transient names there are
    /// kept.
    /// </summary>
    private static void CopyMoveTree(
        string source,
        string destination,
        CancellationToken ct,
        bool databaseDirectory = false)
    {
        ct.ThrowIfCancellationRequested();
        EnsureMovePathIsOrdinary(source);
        Directory.CreateDirectory(destination);

        foreach (string file in Directory.EnumerateFiles(source))
        {
            ct.ThrowIfCancellationRequested();
            EnsureMovePathIsOrdinary(file);
            string name = Path.GetFileName(file);
            if (databaseDirectory && IsMoveTransient(name))
                continue;
            string target = Path.Combine(destination, name);
            if (databaseDirectory &&
                Path.GetExtension(file).Equals(
                    ".db",
                    StringComparison.OrdinalIgnoreCase))
            {
                // A committed SQLite database is copied through the online backup API rather than
                // as raw bytes, so the target gets a consistent snapshot that includes content
                // still held in the WAL, which is why the side files are skipped above.
                using var sourceDatabase =
                    OpenMoveDatabase(file, SqliteOpenMode.ReadOnly);
                using var targetDatabase =
                    OpenMoveDatabase(target, SqliteOpenMode.ReadWriteCreate);
                sourceDatabase.BackupDatabase(targetDatabase);
            }
            else
            {
                // File.Copy without overwrite throws if the target already exists, so copying into
                // a non-empty destination fails.
                File.Copy(file, target);
            }
        }

        foreach (string directory in Directory.EnumerateDirectories(source))
        {
            // Each nested call checks its own source for reparse points before it creates anything
            // at the destination.
            CopyMoveTree(
                directory,
                Path.Combine(destination, Path.GetFileName(directory)),
                ct);
        }
    }

    private static bool IsMoveTransient(string name) =>
        name.Equals(
            ".sytario-removable-owner",
            StringComparison.Ordinal) ||
        name.EndsWith(".db-wal", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith(".db-shm", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith(".db-journal", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Pooling is off so that disposing the connection really closes the file and later copy, check
    /// or delete steps find no handle still open. If Open fails, the connection is disposed before
    /// the exception is rethrown; on success the caller owns it.
    /// </summary>
    private static SqliteConnection OpenMoveDatabase(
        string path,
        SqliteOpenMode mode)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
            Pooling = false,
            DefaultTimeout = 5
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The walk follows the source, so extra entries in the target go unnoticed, and only missing
    /// or differing items fail. Top-level databases are checked with quick_check instead of by
    /// size, because a backup copy need not match its source byte for byte.
    /// </summary>
    private static void ValidateMovedTree(
        string source,
        string target,
        CancellationToken ct,
        bool databaseDirectory = false)
    {
        EnsureMovePathIsOrdinary(source);
        EnsureMovePathIsOrdinary(target);
        foreach (string entry in
            Directory.EnumerateFileSystemEntries(source))
        {
            ct.ThrowIfCancellationRequested();
            EnsureMovePathIsOrdinary(entry);
            string name = Path.GetFileName(entry);
            if (databaseDirectory && IsMoveTransient(name))
                continue;
            string destination = Path.Combine(target, name);
            EnsureMovePathIsOrdinary(destination);
            if (Directory.Exists(entry))
            {
                // Subdirectories are checked without databaseDirectory, which matches how
                // CopyMoveTree copied them.
                ValidateMovedTree(
                    entry,
                    destination,
                    ct);
            }
            else
            {
                if (!File.Exists(destination))
                    throw new IOException("An item is missing from the copied catalog.");
                if (databaseDirectory &&
                    Path.GetExtension(name).Equals(
                        ".db",
                        StringComparison.OrdinalIgnoreCase))
                {
                    using var database =
                        OpenMoveDatabase(
                            destination,
                            SqliteOpenMode.ReadOnly);
                    if (database.ExecuteScalar<string>(
                            "PRAGMA quick_check") != "ok")
                    {
                        throw new IOException(
                            "A copied catalog database failed the integrity check.");
                    }
                }
                else if (new FileInfo(entry).Length !=
                         new FileInfo(destination).Length)
                {
                    throw new IOException(
                        "A copied catalog file has the wrong size.");
                }
            }
        }
    }

    /// <summary>
    /// With rebase false nothing is written: the databases open read-only, and each retained path
    /// must already lie under target. With rebase true, matching rows are rewritten to point under
    /// target.
    /// </summary>
    private static void CheckAndRebaseHistory(
        string staged,
        string source,
        string recordedSource,
        string target,
        bool rebase)
    {
        void RebaseHistoryColumn(
            SqliteConnection database,
            string table,
            string column)
        {
            foreach (var version in database.Query<(long RowId, string Path)>(
                $"SELECT rowid, {column} FROM {table} " +
                $"WHERE is_retained=1 AND {column} IS NOT NULL"))
            {
                // A relative stored path can't be resolved against any root, so it stops the move
                // instead of being skipped.
                if (!Path.IsPathFullyQualified(version.Path))
                {
                    throw new IOException(
                        "A retained version has an invalid path.");
                }

                string path = Path.GetFullPath(version.Path);
                // Target is tested first, so when roots are nested (for example, target inside
                // source) the deepest relevant root owns the path. Paths under none of the three
                // roots are left untouched and unchecked.
                string? owning_root =
                    IsWithin(target, path)
                        ? target
                        : IsWithin(source, path)
                            ? source
                            : IsWithin(recordedSource, path)
                                ? recordedSource
                                : null;
                if (owning_root is null)
                    continue;
                // Example: with source "/v/cat" and the stored path "/v/cat/blobs/x", relative is
                // "blobs/x", staged/blobs/x must exist, and the row becomes target/blobs/x.
                string relative = Path.GetRelativePath(owning_root, path);
                if (!File.Exists(Path.Combine(staged, relative)))
                {
                    throw new IOException(
                        "A retained version is missing from the copied catalog.");
                }
                if (rebase)
                {
                    database.Execute(
                        $"UPDATE {table} SET {column}=@Path " +
                        "WHERE rowid=@RowId",
                    new
                    {
                        Path = Path.Combine(target, relative),
                        version.RowId
                    });
                }
                else
                {
                    // In check mode, any owning root that SameCatalogPath does not match to target
                    // means the row still refers to an old location.
                    if (!SameCatalogPath(owning_root, target)) {
                        throw new IOException(
                            "A retained version still points at the previous catalog location.");
                    }
                }
            }
        }

        string journal = Path.Combine(staged, "journal.db");
        if (File.Exists(journal))
        {
            using var database =
                OpenMoveDatabase(
                    journal,
                    rebase
                        ? SqliteOpenMode.ReadWrite
                        : SqliteOpenMode.ReadOnly);
            // Any operation in one of these unfinished states blocks the move, whichever mode is
            // used.
            if (database.ExecuteScalar<int>(
                    "SELECT EXISTS(" +
                    "SELECT 1 FROM operations WHERE status IN " +
                    "('Planned','Running','RollingBack','NeedsAttention','RollbackFailed'))") != 0)
            {
                throw new IOException(
                    "The catalog has an operation that still needs recovery.");
            }

            // When source and recordedSource differ, any operation history at all blocks the move,
            // even finished history.
            if (!SameCatalogPath(source, recordedSource) &&
                database.ExecuteScalar<int>(
                    "SELECT EXISTS(SELECT 1 FROM operations)") != 0)
            {
                throw new IOException(
                    "Connect the volume at its previous location to move its operation history.");
            }

            RebaseHistoryColumn(
                database,
                "operation_file_snapshots",
                "custody_path");
            if (database.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM pragma_table_info" +
                    "('operation_file_snapshots') WHERE name=" +
                    "'promoting_to_path'") != 0)
            {
                RebaseHistoryColumn(
                    database,
                    "operation_file_snapshots",
                    "promoting_to_path");
            }
        }

        // Retained blobs listed in versions.db go through the same ownership, existence and rebase
        // rules as the journal snapshots.
        string versions = Path.Combine(staged, "versions.db");
        if (File.Exists(versions))
        {
            using var database =
                OpenMoveDatabase(
                    versions,
                    rebase
                        ? SqliteOpenMode.ReadWrite
                        : SqliteOpenMode.ReadOnly);
            RebaseHistoryColumn(database, "file_versions", "blob_path");
        }
    }

    /// <summary>
    /// Deletes bottom-up with a non-recursive Directory.Delete, which needs each directory to be
    /// empty by then. A reparse point anywhere stops the walk, which can leave the tree partly
    /// deleted.
    /// </summary>
    private static void DeleteMoveTree(string path)
    {
        EnsureMovePathIsOrdinary(path);
        foreach (string entry in Directory.EnumerateFileSystemEntries(path))
        {
            EnsureMovePathIsOrdinary(entry);
            if (Directory.Exists(entry))
                DeleteMoveTree(entry);
            else
                File.Delete(entry);
        }

        Directory.Delete(path);
    }

    /// <summary>
    /// Only stores the paths and builds plain "Data Source=" connection strings; nothing is opened
    /// or checked here. The search database is kept only as a path.
    /// </summary>
    public LibraryService(
        string catalogRegistryPath,
        string sharedSettingsDatabasePath,
        string userSettingsDatabasePath,
        string searchDatabasePath)
    {
        _catalogRegistryPath = catalogRegistryPath;
        _catalogRegistryConnectionString = $"Data Source={catalogRegistryPath}";
        _sharedSettingsDatabasePath = sharedSettingsDatabasePath;
        _sharedSettingsConnectionString = $"Data Source={sharedSettingsDatabasePath}";
        _userSettingsDatabasePath = userSettingsDatabasePath;
        _userSettingsConnectionString = $"Data Source={userSettingsDatabasePath}";
        _searchDatabasePath = searchDatabasePath;
    }

    /// <summary>
    /// Opens the connection and then applies SqliteWriteCoordinator's per-connection configuration
    /// before returning it; the caller owns and must dispose the result.
    /// </summary>
    private static async Task<SqliteConnection> OpenConfiguredConnectionAsync(
        string connectionString,
        CancellationToken ct = default)
    {
        var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(ct);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct);
        return connection;
    }

    private Task<SqliteConnection> OpenCatalogRegistryConnectionAsync(
        CancellationToken ct = default) =>
        OpenConfiguredConnectionAsync(
            _catalogRegistryConnectionString,
            ct);

    private Task<SqliteConnection> OpenSharedSettingsConnectionAsync(
        CancellationToken ct = default) =>
        OpenConfiguredConnectionAsync(_sharedSettingsConnectionString, ct);
}
