/*
 * Keeps the safe-write rules as rows of a safe_write_rules table in a SQLite file, one row per
 * folder path with an enabled flag, a volume id and a creation time. Reads open their own
 * connection and return an empty result when the file does not exist yet, so they never create it.
 * Writes go through RunAsync, which creates the folder, runs the work inside
 * SqliteWriteCoordinator.RunSerializedAsync for this file and creates the table first if needed.
 * Every match on path ignores casing, and subtree operations match rows by a character prefix
 * built by SafeWritePaths.SubtreePrefix.
 */
using Dapper;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;
using System.Data.Common;

namespace SytaRio.Services;

/// <summary>
/// The safe-write rule table, in the user's own settings database.
/// </summary>
internal sealed class SafeWriteRuleStore(string userSettingsDatabasePath)
{
    /// <summary>
    /// The column aliases match RuleRow's property names, which is how Dapper maps each result
    /// column onto a property.
    /// </summary>
    private const string RuleColumns =
        "path AS Path, " +
        "enabled AS Enabled, " +
        "volume_stable_id AS VolumeStableId, " +
        "created_utc AS CreatedAtUtc";

    private readonly string dbPath = userSettingsDatabasePath;

    public async Task<IReadOnlyList<SafeWriteRule>> GetAllAsync(CancellationToken ct = default)
    {
        // A missing file means no rules; opening a connection here would create an empty database
        // file.
        if (!File.Exists(dbPath))
            return [];

        await using SqliteConnection connection = new($"Data Source={dbPath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);
        await EnsureTableAsync(connection, ct).ConfigureAwait(false);

        IEnumerable<RuleRow> rows = await connection.QueryAsync<RuleRow>(new CommandDefinition(
            $"SELECT {RuleColumns} FROM safe_write_rules", cancellationToken: ct)).ConfigureAwait(false);

        // Enabled comes back as the stored integer, and anything other than 0 reads as true;
        // CreatedAtUtc is read into the row but not carried into the rule.
        return rows.Select(row => new SafeWriteRule
        {
            Path = row.Path,
            Enabled = row.Enabled != 0,
            VolumeStableId = row.VolumeStableId
        }).ToList();
    }

    public async Task SetAsync(string path, bool enabled, string? volumeStableId, CancellationToken ct = default)
    {
        await RunAsync(async (connection, writeCt) =>
        {
            // Stored paths may differ from this one only in casing, which the
            // binary primary key would not treat as a conflict.
            int updated = await connection.ExecuteAsync(new CommandDefinition(
                "UPDATE safe_write_rules SET enabled = @Enabled, volume_stable_id = @VolumeStableId\n" +
                "WHERE path = @Path COLLATE NOCASE",
                new { Path = path, Enabled = enabled ? 1 : 0, VolumeStableId = volumeStableId },
                cancellationToken: writeCt)).ConfigureAwait(false);
            // An update that hit at least one row, in any casing, is the whole job; created_utc
            // keeps the value from the first insert.
            if (updated > 0)
                return;

            // No row matched ignoring case, so a new row is inserted. ON CONFLICT covers only an
            // exact-text match on the primary key, since that key compares bytes. The timestamp is
            // written as round-trip ("O") UTC text, and only on insert.
            await connection.ExecuteAsync(new CommandDefinition(
                "INSERT INTO safe_write_rules (path, enabled, volume_stable_id, created_utc)\n" +
                "VALUES (@Path, @Enabled, @VolumeStableId, @CreatedAtUtc)\n" +
                "ON CONFLICT(path) DO UPDATE SET\n" +
                "    enabled = excluded.enabled,\n" +
                "    volume_stable_id = excluded.volume_stable_id",
                new
                {
                    Path = path,
                    Enabled = enabled ? 1 : 0,
                    VolumeStableId = volumeStableId,
                    CreatedAtUtc = DateTime.UtcNow.ToString("O")
                },
                cancellationToken: writeCt)).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes only the row for this exact path, ignoring casing; rules for folders below it stay.
    /// </summary>
    public async Task DeleteAsync(string path, CancellationToken ct = default)
    {
        await RunAsync(async (connection, writeCt) =>
        {
            await connection.ExecuteAsync(new CommandDefinition(
                // COLLATE NOCASE: SQLite's text comparisons are byte-wise and
                // the rule paths are Windows paths, where casing is not
                // significant.
                "DELETE FROM safe_write_rules WHERE path = @Path COLLATE NOCASE",
                new { Path = path },
                cancellationToken: writeCt)).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    public async Task DeleteSubtreeAsync(string path, CancellationToken ct = default)
    {
        // Every row whose first PrefixLength characters equal the prefix, ignoring casing, is
        // deleted; whether the folder's own row matches depends on the prefix SubtreePrefix
        // returns.
        string prefix = SafeWritePaths.SubtreePrefix(path);

        await RunAsync(async (connection, writeCt) =>
        {
            await connection.ExecuteAsync(new CommandDefinition(
                // SUBSTR and @PrefixLength, not LIKE: the path may contain
                // % or _ and LIKE would match those as wildcards.
                "DELETE FROM safe_write_rules " +
                "WHERE SUBSTR(path, 1, @PrefixLength) = @Prefix COLLATE NOCASE",
                new { Prefix = prefix, PrefixLength = prefix.Length },
                cancellationToken: writeCt)).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    public async Task<int> CountSubtreeAsync(string path, CancellationToken ct = default)
    {
        // Uses the same missing-file shortcut as GetAllAsync: 0 rules, without creating the
        // database.
        if (!File.Exists(dbPath))
            return 0;

        // Unlike in RenameSubtreeAsync, the path goes to SubtreePrefix here without being
        // normalized first.
        string prefix = SafeWritePaths.SubtreePrefix(path);

        await using SqliteConnection connection = new($"Data Source={dbPath}");
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);
        await EnsureTableAsync(connection, ct).ConfigureAwait(false);

        // COUNT(*) comes back from SQLite as a 64-bit integer and is converted to int here.
        return await connection.ExecuteScalarAsync<int>(new CommandDefinition(
            // SUBSTR and @PrefixLength, not LIKE: the path may contain
            // % or _ and LIKE would match those as wildcards.
            "SELECT COUNT(*) FROM safe_write_rules " +
            "WHERE SUBSTR(path, 1, @PrefixLength) = @Prefix COLLATE NOCASE",
            new { Prefix = prefix, PrefixLength = prefix.Length },
            cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task RenameSubtreeAsync(string oldPath, string newPath, CancellationToken ct = default)
    {
        string oldNormalized = SafeWritePaths.Normalize(oldPath);
        string newNormalized = SafeWritePaths.Normalize(newPath);

        // Nothing to move when either path is empty or the two differ only
        // in casing: every lookup ignores casing already.
        if (oldNormalized.Length == 0 || newNormalized.Length == 0 ||
            string.Equals(oldNormalized, newNormalized, StringComparison.OrdinalIgnoreCase))
            return;

        // Rows under the old folder are found by this prefix; the new prefix replaces exactly this
        // many leading characters of each matching path.
        string prefix = SafeWritePaths.SubtreePrefix(oldNormalized);

        await RunAsync(async (connection, writeCt) =>
        {
            // Both updates share one transaction, so the folder's row and every row under it move
            // together. If anything throws before the commit, disposing the uncommitted
            // transaction rolls both back. Microsoft.Data.Sqlite also requires each command to
            // carry the open transaction, hence the transaction argument on both.
            await using DbTransaction transaction = await connection.BeginTransactionAsync(writeCt)
                .ConfigureAwait(false);

            await connection.ExecuteAsync(new CommandDefinition(
                // COLLATE NOCASE for the same reason as DeleteAsync: a path
                // recorded under one casing must still be found when the
                // folder is acted on under another.
                "UPDATE safe_write_rules SET path = @NewPath " +
                "WHERE path = @OldPath COLLATE NOCASE",
                new { NewPath = newNormalized, OldPath = oldNormalized },
                transaction: transaction, cancellationToken: writeCt)).ConfigureAwait(false);

            // Exact: SUBSTR and @PrefixLength, not LIKE — see DeleteSubtreeAsync
            await connection.ExecuteAsync(new CommandDefinition(
                "UPDATE safe_write_rules\n" +
                "SET path = @NewPrefix || SUBSTR(path, @PrefixLength + 1)\n" +
                "WHERE SUBSTR(path, 1, @PrefixLength) = @Prefix COLLATE NOCASE",
                new
                {
                    NewPrefix = SafeWritePaths.SubtreePrefix(newNormalized),
                    PrefixLength = prefix.Length,
                    Prefix = prefix
                },
                transaction: transaction, cancellationToken: writeCt)).ConfigureAwait(false);

            await transaction.CommitAsync(writeCt).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    private async Task RunAsync(
        Func<SqliteConnection, CancellationToken, Task> action,
        CancellationToken ct)
    {
        // Creates the settings folder on a fresh install, since SQLite creates a missing file but
        // not missing directories.
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);

        // The connection is opened inside the callback, so it exists only while the coordinator
        // runs this write and is disposed before the callback returns.
        await SqliteWriteCoordinator.RunSerializedAsync(dbPath, async writeCt =>
        {
            // Opened inside the gate.
            await using SqliteConnection connection =
                await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(dbPath, writeCt)
                    .ConfigureAwait(false);

            // Every write ensures the table first, so the statements in action can assume it
            // exists.
            await EnsureTableAsync(connection, writeCt).ConfigureAwait(false);
            await action(connection, writeCt).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    // Created on demand so the first remembered decision has a table to land
    // in on a fresh install.
    private static async Task EnsureTableAsync(SqliteConnection connection, CancellationToken ct)
    {
        // path is a TEXT primary key with SQLite's default binary collation, so two casings of one
        // path could both be stored; that is why SetAsync updates with COLLATE NOCASE before
        // inserting. The CHECK holds enabled to 0 or 1, matching the 1 : 0 the writers bind.
        const string DDL =
            "CREATE TABLE IF NOT EXISTS safe_write_rules (\n" +
            "    path TEXT PRIMARY KEY,\n" +
            "    enabled INTEGER NOT NULL DEFAULT 0 CHECK (enabled IN (0, 1)),\n" +
            "    volume_stable_id TEXT,\n" +
            "    created_utc TEXT NOT NULL\n" +
            ");\n" +
            "CREATE INDEX IF NOT EXISTS idx_safe_write_rules_volume_stable_id ON safe_write_rules(volume_stable_id);";

        // Both statements use IF NOT EXISTS, so running this on every connection has no effect
        // after the first time.
        await connection.ExecuteAsync(new CommandDefinition(DDL, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    private sealed class RuleRow
    {
        public string Path { get; set; } = string.Empty;
        public string CreatedAtUtc { get; set; } = string.Empty;
        /// <summary>
        /// An int because SQLite stores the flag as an integer; GetAllAsync turns it into a bool.
        /// </summary>
        public int Enabled { get; set; }
        public string? VolumeStableId { get; set; }
    }
}
