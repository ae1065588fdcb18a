/*
 * Saving serializes the result to JSON and, under SqliteWriteCoordinator's per-path serialization,
 * checks or creates the schema, upserts the row by run id and prunes old rows in one transaction.
 * Loading opens its own read-only, unpooled connection outside the coordinator. It returns null
 * when the file is missing, the schema version is not 1, no row exists or the JSON does not parse.
 */
using System.Globalization;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;

namespace SytaRio.Data.Repositories;

/// <summary>
/// Stores the most recent duplicate image search results in a SQLite database and keeps the last five.
/// </summary>
public sealed class DuplicateImageReportStore : IDuplicateImageReportStore
{
    /// <summary>
    /// Saving rejects only versions above this, while loading rejects any other value, including 0
    /// for a file that never got the schema.
    /// </summary>
    private const int SchemaVersion = 1;
    private readonly string _databasePath;

    public DuplicateImageReportStore(string databasePath)
    {
        _databasePath = databasePath;
    }

    public async Task SaveAsync(DuplicateImageSearchResult result, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        var json = JsonSerializer.Serialize(result);
        // SQLite can create the database file but not missing parent folders, so the folder is
        // made first.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_databasePath))!);

        await SqliteWriteCoordinator.RunSerializedAsync(_databasePath, async token =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(_databasePath, token);
            await EnsureSchemaAsync(connection, token);
            // Insert and prune commit together; if anything throws before the commit, disposing
            // the transaction rolls both back.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(token);
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Saving an existing run id again refreshes its timestamp, making it the newest. Rowid
            // breaks timestamp ties, so with six distinct runs the oldest is deleted.
            command.CommandText = """
                INSERT INTO duplicate_reports(run_id, saved_at_utc, report_json)
                VALUES(@RunId, @SavedAt, @Json)
                ON CONFLICT(run_id) DO UPDATE SET saved_at_utc=excluded.saved_at_utc, report_json=excluded.report_json;
                DELETE FROM duplicate_reports WHERE run_id NOT IN
                    (SELECT run_id FROM duplicate_reports ORDER BY saved_at_utc DESC, rowid DESC LIMIT 5);
                """;
            command.Parameters.AddWithValue("@RunId", result.RunId.ToString());
            // The fixed-width round-trip UTC format sorts as text in time order, which the ORDER
            // BY clauses depend on.
            command.Parameters.AddWithValue("@SavedAt", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@Json", json);
            await command.ExecuteNonQueryAsync(token);
            await transaction.CommitAsync(token);
        }, ct);
    }

    public async Task<DuplicateImageSearchResult?> LoadLatestAsync(CancellationToken ct = default)
    {
        // Checked first because a read-only connection would fail on a missing file rather than
        // create it.
        if (!File.Exists(_databasePath))
        {
            return null;
        }

        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString());
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        if (Convert.ToInt32(await command.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) != SchemaVersion)
        {
            return null;
        }

        command.CommandText = "SELECT report_json FROM duplicate_reports ORDER BY saved_at_utc DESC, rowid DESC LIMIT 1;";
        // An empty table gives a null scalar, which fails the string pattern.
        if (await command.ExecuteScalarAsync(ct) is not string json || string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Corrupt JSON is treated as if no report had been saved.
        try { return JsonSerializer.Deserialize<DuplicateImageSearchResult>(json); }
        catch (JsonException) { return null; }
    }

    private static async Task EnsureSchemaAsync(SqliteConnection connection, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        if (Convert.ToInt32(await command.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) > SchemaVersion)
        {
            throw new InvalidOperationException("The duplicate report database uses a newer schema.");
        }

        command.CommandText = """
            CREATE TABLE IF NOT EXISTS duplicate_reports (
                run_id TEXT PRIMARY KEY,
                saved_at_utc TEXT NOT NULL,
                report_json TEXT NOT NULL
            );
            PRAGMA user_version=1;
            """;
        await command.ExecuteNonQueryAsync(ct);
    }
}
