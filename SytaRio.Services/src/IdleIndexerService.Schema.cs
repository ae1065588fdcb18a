/*
 * Adds missing hash and timestamp columns to the files table, and reports whether a folder's
 * stored state records a successful scan.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Data;
using Microsoft.Data.Sqlite;
using Dapper;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace SytaRio.Services;

public sealed partial class IdleIndexerService : IIdleIndexerService, IDisposable
{
    /// <summary>
    /// Reads existing column names first and adds only absent ones, so repeated runs change
    /// nothing.
    /// </summary>
    private static async Task EnsureSchemaInternalAsync(SqliteConnection connection, CancellationToken ct)
    {
        var existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var pragmaCommand = connection.CreateCommand();
        pragmaCommand.CommandText = "PRAGMA table_info(files);";

        await using (var reader = await pragmaCommand.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                existingColumns.Add(reader.GetString(1));
            }
        }

        if (existingColumns.Count == 0)
        {
            return;
        }

        foreach (var column in new[] { "content_sha256", "pixel_sha256", "hashed_at_utc" })
        {
            if (existingColumns.Contains(column))
            {
                continue;
            }

            await using var alter = connection.CreateCommand();
            // Names come only from the fixed array, since SQLite cannot bind identifiers as
            // parameters.
            alter.CommandText = $"ALTER TABLE files ADD COLUMN {column} TEXT;";
            await alter.ExecuteNonQueryAsync(ct);
        }
    }

    public async Task<bool> HasCompletedBootstrapScanAsync(string folderPath, CancellationToken ct = default)
    {
        var states = await LoadStatesAsync(ct);
        // Paths match ignoring case; the first match wins, and no match returns false.
        var state = states.FirstOrDefault(item => string.Equals(item.FolderPath, folderPath, StringComparison.OrdinalIgnoreCase));
        return state?.LastSuccessUtc != null;
    }

}
