/*
 * Reads the rows that the six tables in Tables hold for a set of file ids and gives each row a
 * content fingerprint, so two observations can be compared row by row. The path overload opens the
 * database read-only and passes the connection to the connection overload. That overload walks
 * every listed table that exists, querying it in chunks of ids inside one deferred transaction.
 * For each row it builds a text key from every column, hashes it with SHA-256 and returns it with
 * the parsed file id, table name and first-column value.
 */
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SytaRio.Services;

internal static class RelationalObservation
{
    /// <summary>
    /// Table names are appended straight into the SQL because identifiers cannot be bound as
    /// parameters, so this list is the only source of table names.
    /// </summary>
    public static readonly string[] Tables =
        {
            "release_image_person_links",
            "release_image_property_links",
            "image_release_overrides",
            "release_assignment_images",
            "image_release_validation",
            "image_stock_states"
        };

    /// <summary>
    /// Caps the number of bound parameters in one IN list; 1,200 ids run as chunks of 500, 500 and
    /// 200 at offsets 0, 500 and 1000.
    /// </summary>
    private const int ChunkSize = 500;

    public sealed record Row(Guid FileId, string Table, string RowKey, string ValueHash);

    public static async Task<IReadOnlyList<Row>?> ObserveAsync(
        string databasePath,
        IReadOnlyList<Guid> fileIds,
        CancellationToken ct)
    {
        // A missing file yields null rather than an empty list, so callers can tell "no database"
        // from "no matching rows".
        if (!Data.StorageAvailabilityHelper.FileExistsSafe(databasePath))
            return null;

        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString();

        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);
        return await ObserveAsync(connection, fileIds, ct).ConfigureAwait(false);
    }

    public static async Task<IReadOnlyList<Row>> ObserveAsync(
        SqliteConnection connection,
        IReadOnlyList<Guid> fileIds,
        CancellationToken ct)
    {
        var rows = new List<Row>();
        // Returning before opening a transaction avoids building an empty IN () list, which is not
        // valid SQL.
        if (fileIds.Count == 0)
            return rows;

        // Ids are bound as Guid.ToString() text and duplicates are dropped so an id is not bound
        // twice.
        var ids = fileIds.Select(id => id.ToString()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // All reads run in one transaction so every table and chunk is read against the same
        // database state; it is committed only after the last read.
        await using var transaction = connection.BeginTransaction(deferred: true);
        foreach (var table in Tables)
        {
            // A database that lacks one of the tables still yields rows from the others.
            if (!await TableExistsAsync(connection, transaction, table, ct).ConfigureAwait(false))
                continue;

            for (var offset = 0; offset < ids.Count; offset += ChunkSize)
            {
                var chunk = ids.Skip(offset).Take(ChunkSize).ToList();
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                var sql = new StringBuilder("SELECT * FROM ").Append(table).Append(" WHERE file_id IN (");
                for (var i = 0; i < chunk.Count; i++)
                {
                    if (i > 0)
                        sql.Append(',');
                    sql.Append("@p").Append(i);
                    command.Parameters.AddWithValue("@p" + i, chunk[i]);
                }

                sql.Append(')');
                command.CommandText = sql.ToString();
                await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
                var fileIdOrdinal = reader.GetOrdinal("file_id");
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    // Rows whose file_id is null or not a valid Guid are skipped rather than
                    // failing the whole observation.
                    if (!Guid.TryParse(reader.IsDBNull(fileIdOrdinal) ? null : reader.GetString(fileIdOrdinal), out var fileId))
                        continue;
                    // Each column is written as name=length:value; so values cannot run together.
                    // Column x holding "ab" gives "x=2:ab;", a NULL gives "x=null;" and the text
                    // "null" gives "x=4:null;", so the two stay distinct.
                    var rowKey = new StringBuilder();
                    for (var field = 0; field < reader.FieldCount; field++)
                    {
                        rowKey.Append(reader.GetName(field)).Append('=');
                        if (reader.IsDBNull(field))
                        {
                            rowKey.Append("null");
                        }
                        else
                        {
                            var value = reader.GetValue(field).ToString() ?? string.Empty;
                            rowKey.Append(value.Length).Append(':').Append(value);
                        }
                        rowKey.Append(';');
                    }

                    // The first column's text, or empty when it is NULL, becomes the row key
                    // reported alongside the hash.
                    var primaryText = reader.IsDBNull(0) ? string.Empty : reader.GetValue(0).ToString() ?? string.Empty;
                    var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rowKey.ToString()))).ToLowerInvariant();
                    rows.Add(new Row(fileId, table, primaryText, hash));
                }
            }
        }

        await transaction.CommitAsync(ct).ConfigureAwait(false);
        return rows;
    }

    private static async Task<bool> TableExistsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string table,
        CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @Name";
        command.Parameters.AddWithValue("@Name", table);
        var value = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // sqlite_master lists schema objects; a count above zero means a table of that exact name
        // exists.
        return Convert.ToInt64(value ?? 0L) > 0L;
    }
}
