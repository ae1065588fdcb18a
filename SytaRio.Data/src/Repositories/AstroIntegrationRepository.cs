/*
 * Stores integration records in a SQLite table. A few fields are copied into columns for lookup
 * and ordering, and the full record is kept as JSON in record_json, which is the only thing the
 * read methods return. Writes run through SqliteWriteCoordinator.RunSerializedAsync. Reads open a
 * configured connection without that coordinator. Every method that touches the database first
 * creates the table and indexes if they are missing, and unreadable JSON comes back as null
 * instead of an exception.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Dapper;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;

namespace SytaRio.Data.Repositories;

public sealed class AstroIntegrationRepository
{
    /// <summary>
    /// These options are shared by the upsert, both database reads and the sidecar reader. Enums
    /// are stored as names, so changing these options changes the stored JSON that existing rows
    /// must still parse.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>
    /// On a repeated integration_id, every column is overwritten from the new values, so the latest
    /// write replaces the whole row.
    /// </summary>
    private const string UpsertSql = """
    INSERT INTO astro_integrations (
        integration_id, session_key, reference_relative_path, method,
        frame_count, integration_seconds, width, height,
        rejected_sample_count, contributing_sample_count, uncovered_pixel_count,
        outputs, started_utc, completed_utc, sytario_version, record_json)
    VALUES (
        @IntegrationId, @SessionKey, @ReferenceRelativePath, @Method,
        @FrameCount, @IntegrationSeconds, @Width, @Height,
        @RejectedSampleCount, @ContributingSampleCount, @UncoveredPixelCount,
        @Outputs, @StartedUtc, @CompletedUtc, @SytaRioVersion, @RecordJson)
    ON CONFLICT(integration_id) DO UPDATE SET
        session_key = excluded.session_key,
        reference_relative_path = excluded.reference_relative_path,
        method = excluded.method,
        frame_count = excluded.frame_count,
        integration_seconds = excluded.integration_seconds,
        width = excluded.width,
        height = excluded.height,
        rejected_sample_count = excluded.rejected_sample_count,
        contributing_sample_count = excluded.contributing_sample_count,
        uncovered_pixel_count = excluded.uncovered_pixel_count,
        outputs = excluded.outputs,
        started_utc = excluded.started_utc,
        completed_utc = excluded.completed_utc,
        sytario_version = excluded.sytario_version,
        record_json = excluded.record_json
    """;

    public async Task<int> UpsertAsync(string databasePath, AstroIntegrationRecord record,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentNullException.ThrowIfNull(record);
        // Normalizing first means the coordinator and the connection both receive the same full
        // path.
        var normalized = Path.GetFullPath(databasePath);
        return await SqliteWriteCoordinator.RunSerializedAsync(normalized, async writeCt =>
        {
            await using var connection =
                await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(normalized, writeCt)
                    .ConfigureAwait(false);
            // The table check runs inside the serialized section, before the upsert that depends
            // on it.
            await EnsureTablesAsync(connection, writeCt).ConfigureAwait(false);
            // Returns the affected-row count from Dapper. A blank SessionKey is stored as NULL,
            // which no session_key = @SessionKey lookup matches. Outputs are newline-joined, so
            // ["a","b"] becomes "a\nb" and an empty list becomes "". An unset CompletedUtc stays
            // NULL, while an unset StartedUtc is replaced by the current time in Timestamp.
            return await connection.ExecuteAsync(new CommandDefinition(UpsertSql,
                new
                {
                    IntegrationId = record.IntegrationId.ToString("D"),
                    SessionKey = string.IsNullOrWhiteSpace(record.SessionKey) ? null : record.SessionKey,
                    record.ReferenceRelativePath,
                    Method = record.Options.Method.ToString(),
                    FrameCount = record.IncludedFrameCount,
                    record.IntegrationSeconds,
                    record.Width,
                    record.Height,
                    record.RejectedSampleCount,
                    record.ContributingSampleCount,
                    record.UncoveredPixelCount,
                    Outputs = string.Join("\n", record.Outputs),
                    StartedUtc = Timestamp(record.StartedUtc),
                    CompletedUtc = record.CompletedUtc == default ? null : Timestamp(record.CompletedUtc),
                    record.SytaRioVersion,
                    RecordJson = JsonSerializer.Serialize(record, JsonOptions)
                },
                cancellationToken: writeCt)).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null both when no row matches and when the stored JSON cannot be parsed.
    /// </summary>
    public async Task<AstroIntegrationRecord?> GetAsync(string databasePath, Guid integrationId,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        await using var connection =
            await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(Path.GetFullPath(databasePath),
                ct).ConfigureAwait(false);
        await EnsureTablesAsync(connection, ct).ConfigureAwait(false);
        // The id uses the same "D" format as the upsert, so both sides produce identical key text.
        var json = await connection.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
            "SELECT record_json FROM astro_integrations WHERE integration_id = @Id",
            new { Id = integrationId.ToString("D") }, cancellationToken: ct)).ConfigureAwait(false);
        return Deserialize(json);
    }

    /// <summary>
    /// Rows whose JSON fails to parse are dropped. The result can therefore be shorter than the
    /// number of matching rows, and an empty list means no usable records.
    /// </summary>
    public async Task<IReadOnlyList<AstroIntegrationRecord>> GetBySessionAsync(string databasePath,
        string sessionKey, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentNullException.ThrowIfNull(sessionKey);
        await using var connection =
            await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(Path.GetFullPath(databasePath),
                ct).ConfigureAwait(false);
        await EnsureTablesAsync(connection, ct).ConfigureAwait(false);
        // started_utc is compared as text. Timestamp writes every value as a UTC round-trip string
        // of the same layout, so descending text order is newest first.
        var rows = await connection.QueryAsync<string>(new CommandDefinition(
            "SELECT record_json FROM astro_integrations WHERE session_key = @SessionKey ORDER BY started_utc DESC",
            new { SessionKey = sessionKey }, cancellationToken: ct)).ConfigureAwait(false);
        return rows.Select(Deserialize).Where(r => r != null).Select(r => r!).ToList();
    }

    /// <summary>Reads a JSON sidecar record, returning null when absent/unreadable.</summary>
    public static AstroIntegrationRecord? ReadSidecar(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // A file deleted between this check and the read raises a FileNotFoundException, which is
        // an IOException and is also caught below. Exception types other than the two filtered
        // ones propagate.
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            return Deserialize(File.ReadAllText(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static AstroIntegrationRecord? Deserialize(string? json)
    {
        // A JSON text of null also yields null from JsonSerializer.Deserialize, so callers get
        // null for missing, blank, literal-null or malformed input.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<AstroIntegrationRecord>(json, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// An unset value becomes the current UTC time. Local and Unspecified kinds are converted to
    /// UTC before formatting with "o", so every stored string ends in Z with seven fractional
    /// digits.
    /// </summary>
    private static string Timestamp(DateTime value)
        => (value == default ? DateTime.UtcNow : value).ToUniversalTime()
            .ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// Safe to repeat on each call because every statement uses IF NOT EXISTS. Column defaults such
    /// as 'SigmaClip' apply only to inserts that omit a column, and the upsert supplies every
    /// column.
    /// </summary>
    private static async Task EnsureTablesAsync(SqliteConnection connection, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
        CREATE TABLE IF NOT EXISTS astro_integrations (
            integration_id TEXT PRIMARY KEY,
            session_key TEXT,
            reference_relative_path TEXT,
            method TEXT NOT NULL DEFAULT 'SigmaClip',
            frame_count INTEGER NOT NULL DEFAULT 0,
            integration_seconds REAL NOT NULL DEFAULT 0,
            width INTEGER NOT NULL DEFAULT 0,
            height INTEGER NOT NULL DEFAULT 0,
            rejected_sample_count INTEGER NOT NULL DEFAULT 0,
            contributing_sample_count INTEGER NOT NULL DEFAULT 0,
            uncovered_pixel_count INTEGER NOT NULL DEFAULT 0,
            outputs TEXT,
            started_utc TEXT NOT NULL,
            completed_utc TEXT,
            sytario_version TEXT,
            record_json TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS idx_astro_integrations_session ON astro_integrations(session_key);
        CREATE INDEX IF NOT EXISTS idx_astro_integrations_started ON astro_integrations(started_utc);
        """;
        // Both index statements run in this single command text. They serve the session filter and
        // the started_utc ordering used by GetBySessionAsync.
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
