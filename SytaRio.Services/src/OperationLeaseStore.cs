/*
 * Keeps a table of running operations in a SQLite database at the path given to the constructor,
 * so operations that are still open can be listed later. Writes from OpenAsync and CloseAsync go
 * through RunAsync, which passes the work to SqliteWriteCoordinator.RunSerializedAsync keyed by
 * the database path and creates the table before running it. GetOpenAsync reads on its own
 * connection, returns an empty list when the file is missing, and turns the stored text back into
 * Guid and DateTime values. Rows are keyed by the operation id as text.
 */
using System.Runtime.CompilerServices;
using Dapper;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;

namespace SytaRio.Services;

internal sealed class OperationLeaseStore
{
    /// <summary>
    /// Aliases match the LeaseRow property names so Dapper can map by name; the SELECT in
    /// GetOpenAsync uses them.
    /// </summary>
    private const string LeaseColumns = """
        operation_id AS OperationId, catalog_folder_path AS CatalogFolderPath,
        journal_db_path AS JournalDatabasePath, kind AS Kind, status AS Status,
        process_id AS ProcessId, opened_at_utc AS OpenedAtUtc, heartbeat_at_utc AS HeartbeatAtUtc
        """;
    private string databasePath;

    public OperationLeaseStore(string userSettingsDatabasePath)
    {
        databasePath = userSettingsDatabasePath;
    }

    public async Task OpenAsync(Guid operationId, string catalogFolderPath, string journalDatabasePath, string kind, CancellationToken ct = default)
    {
        // Round-trip "O" text is taken once, so on insert opened_at_utc and heartbeat_at_utc hold
        // the same value; GetOpenAsync parses it back with RoundtripKind.
        string now = DateTime.UtcNow.ToString("O");
        await RunAsync(
            async (connection, writeCt) =>
            {
                // If the id already exists, only heartbeat_at_utc changes; path, kind, status,
                // process id and opened time keep their first values.
                await connection.ExecuteAsync(
                    new CommandDefinition(
                        """
                        INSERT INTO operation_leases (
                            operation_id, catalog_folder_path, journal_db_path, kind, status,
                            process_id, opened_at_utc, heartbeat_at_utc)
                        VALUES (@OperationId, @CatalogFolderPath, @JournalDatabasePath, @Kind, @Status,
                            @ProcessId, @Now, @Now)
                        ON CONFLICT(operation_id) DO UPDATE SET heartbeat_at_utc = excluded.heartbeat_at_utc
                        """,
                        new
                        {
                            OperationId = operationId.ToString(),
                            CatalogFolderPath = catalogFolderPath,
                            JournalDatabasePath = journalDatabasePath,
                            Kind = kind,
                            Status = "Running",
                            ProcessId = Environment.ProcessId,
                            Now = now
                        },
                        cancellationToken: writeCt)).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    public async Task CloseAsync(Guid operationId, CancellationToken ct = default)
    {
        await RunAsync(
            async (connection, writeCt) =>
            {
                // An id with no row deletes nothing and raises no error, so closing twice is
                // harmless.
                await connection.ExecuteAsync(
                    new CommandDefinition(
                        "DELETE FROM operation_leases WHERE operation_id = @OperationId",
                        new { OperationId = operationId.ToString() },
                        cancellationToken: writeCt)).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<OperationLeaseRecord>> GetOpenAsync(CancellationToken ct = default)
    {
        // Opening a Microsoft.Data.Sqlite connection to a missing file would create it by default,
        // so a missing file is reported as no leases instead.
        if (!File.Exists(databasePath))
        {
            return Array.Empty<OperationLeaseRecord>();
        }

        await using SqliteConnection connection = new("Data Source=" + databasePath);
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await SqliteWriteCoordinator.ConfigureConnectionAsync(connection, ct).ConfigureAwait(false);
        // The table is also created on reads, so a database file that exists without this table
        // yields an empty result rather than an error.
        await EnsureTableAsync(connection, ct).ConfigureAwait(false);

        IEnumerable<LeaseRow> rows = await connection.QueryAsync<LeaseRow>(
            new CommandDefinition(
                "SELECT " + LeaseColumns + " FROM operation_leases ORDER BY opened_at_utc",
                cancellationToken: ct))
            .ConfigureAwait(false);
        // Status and HeartbeatAtUtc are read but not copied into the record; Guid.Parse throws if
        // a stored id is not a valid Guid.
        return rows.Select(static row => new OperationLeaseRecord
            {
                OperationId = Guid.Parse(row.OperationId),
                CatalogFolderPath = row.CatalogFolderPath,
                JournalDatabasePath = row.JournalDatabasePath,
                Kind = row.Kind,
                ProcessId = row.ProcessId,
                OpenedAtUtc = DateTime.Parse(row.OpenedAtUtc, null, System.Globalization.DateTimeStyles.RoundtripKind)
            })
            .ToList();
    }

    /// <summary>
    /// Every write opens a fresh configured connection inside the coordinator call, ensures the
    /// table, then runs the given action with the coordinator's token.
    /// </summary>
    private async Task RunAsync(Func<SqliteConnection, CancellationToken, Task> action, CancellationToken ct)
    {
        // Creates the parent folder so the first write can create the database file.
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        await SqliteWriteCoordinator.RunSerializedAsync(
            databasePath,
            async writeCt =>
            {
                await using SqliteConnection connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, writeCt).ConfigureAwait(false);
                await EnsureTableAsync(connection, writeCt).ConfigureAwait(false);
                await action(connection, writeCt).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses IF NOT EXISTS, so it can run on every connection; it also adds an index on status.
    /// </summary>
    private static async Task EnsureTableAsync(SqliteConnection connection, CancellationToken ct)
    {
        await connection.ExecuteAsync(
            new CommandDefinition(
                """
                CREATE TABLE IF NOT EXISTS operation_leases (
                    operation_id TEXT PRIMARY KEY,
                    catalog_folder_path TEXT NOT NULL,
                    journal_db_path TEXT NOT NULL,
                    kind TEXT NOT NULL,
                    status TEXT NOT NULL,
                    process_id INTEGER NOT NULL,
                    opened_at_utc TEXT NOT NULL,
                    heartbeat_at_utc TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_operation_leases_status ON operation_leases(status);
                """,
                cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Holds the raw column text before conversion; the empty-string defaults keep properties
    /// non-null.
    /// </summary>
    private sealed class LeaseRow
    {
        public string OperationId { get; set; } = string.Empty;

        public string CatalogFolderPath { get; set; } = string.Empty;

        public string JournalDatabasePath { get; set; } = string.Empty;

        public string Kind { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public int ProcessId { get; set; }

        public string OpenedAtUtc { get; set; } = string.Empty;

        public string HeartbeatAtUtc { get; set; } = string.Empty;
    }
}
