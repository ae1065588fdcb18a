using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;

namespace SytaRio.Data.Connection;

/// <summary>
/// Serialises writes per database file (one writer at a time in this process) and opens
/// connections with the settings every catalogue database expects.
/// </summary>
public static class SqliteWriteCoordinator
{
    /// <summary>
    /// Matches the busy_timeout of 5000 ms in ConfigurationSql; DefaultTimeout takes seconds, so it
    /// becomes 5000 / 1000 = 5.
    /// </summary>
    private const int BusyTimeoutMilliseconds = 5000;
    /// <summary>
    /// Counts the first attempt too, so with the delays below a call waits at most 50 + 100 + 150 +
    /// 200 = 500 ms before the fifth failure propagates.
    /// </summary>
    private const int LockGuardAttempts = 5;

    /// <summary>
    /// Gates are keyed by full path and compared case-insensitively on Windows, so "C:\Db\a.db" and
    /// "c:\db\A.DB" share one gate there. Entries are created on first use and kept for the life of
    /// the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    private static SemaphoreSlim GateFor(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // A relative path is resolved against the current directory first, so two spellings of the
        // same file share a gate. Under contention GetOrAdd keeps a single semaphore per key, so
        // every caller waits on the same one.
        return Gates.GetOrAdd(Path.GetFullPath(databasePath), _ => new SemaphoreSlim(1, 1));
    }

    /// <summary>Runs the write while no other write to the same database runs. Not re-entrant.</summary>
    public static async Task<T> RunSerializedAsync<T>(
        string databasePath,
        Func<CancellationToken, Task<T>> action,
        CancellationToken ct = default)
    {
        var gate = GateFor(databasePath);
        // If the wait is cancelled the gate was never taken, and because the try starts after this
        // line no Release runs.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // An action that calls RunSerializedAsync again for the same path waits on the gate it
            // already holds.
            return await action(ct).ConfigureAwait(false);
        }
        finally
        {
            // Releasing in finally means a throwing or cancelled action does not leave the file
            // closed to later writers.
            gate.Release();
        }
    }

    public static Task RunSerializedAsync(
        string databasePath,
        Func<CancellationToken, Task> action,
        CancellationToken ct = default)
        => RunSerializedAsync(databasePath, async token =>
        {
            // Turns an action with no result into the generic form; the true it returns is
            // discarded.
            await action(token).ConfigureAwait(false);
            return true;
        }, ct);

    /// <summary>
    /// These overloads drop the token given to the action, but ct still cancels the wait for the
    /// gate.
    /// </summary>
    public static Task<T> RunSerializedAsync<T>(string databasePath, Func<Task<T>> action, CancellationToken ct = default)
        => RunSerializedAsync(databasePath, _ => action(), ct);

    public static Task RunSerializedAsync(string databasePath, Func<Task> action, CancellationToken ct = default)
        => RunSerializedAsync(databasePath, _ => action(), ct);

    /// <summary>Opens (creating the file when missing) and configures a read-write connection.</summary>
    public static async Task<SqliteConnection> OpenConfiguredConnectionAsync(string databasePath, CancellationToken ct = default)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString());
        try
        {
            await connection.OpenAsync(ct).ConfigureAwait(false);
            await ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public static Task<SqliteConnection> OpenCatalogRegistryConnectionAsync(string registryDatabasePath, CancellationToken ct = default)
        => OpenConfiguredConnectionAsync(registryDatabasePath, ct);

    /// <summary>
    /// SQLite's foreign_keys setting lasts only for one connection, so every connection must run
    /// this. WAL lets readers continue while one writer holds the file, and busy_timeout makes
    /// SQLite wait for a lock before reporting busy.
    /// </summary>
    private const string ConfigurationSql =
        "PRAGMA busy_timeout=5000; PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA foreign_keys=ON;";

    public static async Task ConfigureConnectionAsync(SqliteConnection connection, CancellationToken ct = default)
    {
        connection.DefaultTimeout = BusyTimeoutMilliseconds / 1000;
        await using var command = connection.CreateCommand();
        command.CommandText = ConfigurationSql;
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronous twin of ConfigureConnectionAsync, used by
    /// SqliteConnectionFactory.CreateConnection; the two must stay in step.
    /// </summary>
    public static void ConfigureConnection(SqliteConnection connection)
    {
        connection.DefaultTimeout = BusyTimeoutMilliseconds / 1000;
        using var command = connection.CreateCommand();
        command.CommandText = ConfigurationSql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Opens a fresh connection and runs the action, retrying while the database is busy. A busy
    /// error means the statement did not take effect; a locked table is retried only for work that
    /// does not change the database.
    /// </summary>
    public static async Task<T> ExecuteWithLockGuardAsync<T>(
        Func<Task<SqliteConnection>> openConnection,
        Func<SqliteConnection, Task<T>> action,
        CancellationToken ct = default,
        bool mutatesSqliteState = false)
    {
        // The loop has no exit condition of its own: it ends by returning a result, or by an
        // exception the filter below does not catch. From attempt 5 the filter no longer matches,
        // and errors that are not SqliteException are never caught.
        for (var attempt = 1; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Each attempt opens and disposes its own connection, so a retry never reuses a
                // connection left in a failed state.
                await using var connection = await openConnection().ConfigureAwait(false);
                return await action(connection).ConfigureAwait(false);
            }
            catch (SqliteException ex) when (attempt < LockGuardAttempts
                && (ex.SqliteErrorCode == 5 || (!mutatesSqliteState && ex.SqliteErrorCode == 6)))
            {
                // The wait grows linearly, 50 ms times the attempt number. SQLite code 5
                // (SQLITE_BUSY) is always retried, while code 6 (SQLITE_LOCKED) is retried only
                // when mutatesSqliteState is false.
                await Task.Delay(50 * attempt, ct).ConfigureAwait(false);
            }
        }
    }
}
