/*
 * Stores star-registration results for image frames in a SQLite table through Dapper, one row per
 * frame path and session key. Every public method normalizes the database path, opens a configured
 * connection and calls EnsureTablesAsync first. That call creates the table and indexes when
 * absent, then upgrades an older single-column key to the composite key. The upsert and the three
 * delete methods run inside SqliteWriteCoordinator.RunSerializedAsync, keyed by the normalized
 * path, while reads open their own connection directly. ToRow and FromRow convert between the
 * domain model and the row shape, turning non-finite, blank and default values into NULL, empty or
 * defaults and back again.
 */
using System.Data;
using System.Globalization;
using Dapper;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;

namespace SytaRio.Data.Repositories;

/// <summary>
/// Persistence for per-frame star registration results. Rows are keyed by
/// <c>(relative_path, session_key)</c> so the same frame may be registered once per session —
/// the same photograph measures shift/rotation differently depending on which reference frame
/// anchors the pair.
/// </summary>
public sealed class AstroRegistrationRepository
{
    /// <summary>
    /// Aliases map the snake_case columns onto RegistrationRow property names for Dapper. The
    /// rotation, scale and shift columns are not selected, so reads rebuild the transform from a,
    /// b, dx and dy alone.
    /// </summary>
    private const string SelectColumns = """
        relative_path AS RelativePath,
        session_key AS SessionKey,
        reference_relative_path AS ReferenceRelativePath,
        status AS Status,
        a AS A, b AS B, dx AS Dx, dy AS Dy,
        inlier_count AS InlierCount,
        candidate_count AS CandidateCount,
        residual_rms AS ResidualRms,
        failure_reason AS FailureReason,
        registered_utc AS RegisteredUtc
        """;

    /// <summary>
    /// Parameter names match the anonymous object built by ToRow. When a (relative_path,
    /// session_key) row already exists, every other column is overwritten, so re-registering a
    /// frame within a session replaces its earlier result instead of adding a row. ON CONFLICT
    /// needs a matching unique constraint, which is the composite primary key that
    /// EnsureTablesAsync guarantees.
    /// </summary>
    private const string UpsertSql =
        """
        INSERT INTO astro_registrations (
            relative_path, session_key, reference_relative_path, status,
            a, b, dx, dy, rotation, scale, shift_x, shift_y,
            inlier_count, candidate_count, residual_rms, failure_reason, registered_utc)
        VALUES (
            @RelativePath, @SessionKey, @ReferenceRelativePath, @Status,
            @A, @B, @Dx, @Dy, @Rotation, @Scale, @ShiftX, @ShiftY,
            @InlierCount, @CandidateCount, @ResidualRms, @FailureReason, @RegisteredUtc)
        ON CONFLICT(relative_path, session_key) DO UPDATE SET
            reference_relative_path = excluded.reference_relative_path,
            status = excluded.status,
            a = excluded.a, b = excluded.b, dx = excluded.dx, dy = excluded.dy,
            rotation = excluded.rotation, scale = excluded.scale,
            shift_x = excluded.shift_x, shift_y = excluded.shift_y,
            inlier_count = excluded.inlier_count,
            candidate_count = excluded.candidate_count,
            residual_rms = excluded.residual_rms,
            failure_reason = excluded.failure_reason,
            registered_utc = excluded.registered_utc
        """;

    /// <summary>
    /// The synthetic point the human-readable <c>shift_x</c>/<c>shift_y</c> columns are evaluated at.
    /// Deliberately NOT the frame centre: the frame mean of |Δ| understates drift badly under
    /// rotation, because Δ vanishes exactly at the rotation pivot — and that pivot is where a
    /// centroid-vs-geometric-centre offset puts the bulk of the stars. Evaluating at a fixed
    /// point well off centre keeps a rotating frame reading as a rotating frame.
    /// </summary>
    public const double ReadableShiftX = 2000.0;

    /// <summary>See <see cref="ReadableShiftX"/>.</summary>
    public const double ReadableShiftY = 1500.0;

    /// <summary>
    /// Writes all registrations in one transaction and returns the sum of the affected-row counts
    /// SQLite reports for each upsert.
    /// </summary>
    public async Task<int> UpsertAsync(
        string databasePath,
        IReadOnlyList<AstroRegistration> registrations,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentNullException.ThrowIfNull(registrations);

        // An empty list returns 0 without opening the database or entering the write coordinator,
        // so the table is not created either.
        if (registrations.Count == 0)
        {
            return 0;
        }

        // Normalizing gives the coordinator and the connection the same string for relative and
        // absolute spellings of one file.
        var normalized = Path.GetFullPath(databasePath);
        return await SqliteWriteCoordinator.RunSerializedAsync(
            normalized,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                    normalized,
                    writeCt).ConfigureAwait(false);
                // Runs before the transaction begins because the key migration issues its own
                // BEGIN IMMEDIATE and COMMIT, and SQLite rejects a BEGIN inside an open
                // transaction.
                await EnsureTablesAsync(connection, writeCt).ConfigureAwait(false);

                await using var transaction = await connection
                    .BeginTransactionAsync(writeCt)
                    .ConfigureAwait(false);
                var written = 0;
                foreach (var registration in registrations)
                {
                    // Cancellation here throws before CommitAsync, and disposing the uncommitted
                    // transaction rolls back every upsert already issued in this loop.
                    writeCt.ThrowIfCancellationRequested();
                    // Blank paths are skipped instead of thrown on, so one bad entry does not
                    // abort the batch, and they add nothing to written.
                    if (string.IsNullOrWhiteSpace(registration.RelativePath))
                    {
                        continue;
                    }

                    written += await connection.ExecuteAsync(
                        new CommandDefinition(
                            UpsertSql,
                            ToRow(registration),
                            transaction,
                            cancellationToken: writeCt,
                            flags: CommandFlags.Buffered)).ConfigureAwait(false);
                }

                await transaction.CommitAsync(writeCt).ConfigureAwait(false);
                // Example: for three registrations where one has a blank path, written is 2 when
                // each of the other two upserts affects one row.
                return written;
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// With a session key, returns the row for that exact pair or null. With a null key the
    /// predicate matches every session, and ORDER BY session_key makes the lowest key win: a path
    /// stored under '' and 'm42' yields the '' row.
    /// </summary>
    public async Task<AstroRegistration?> GetAsync(
        string databasePath,
        string relativePath,
        string? sessionKey = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);

        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
            Path.GetFullPath(databasePath),
            ct).ConfigureAwait(false);

        // Even a read creates the table on a new database, so the query never fails on a missing
        // table and simply finds no row.
        await EnsureTablesAsync(connection, ct).ConfigureAwait(false);

        const string sql = $"""
            SELECT {SelectColumns} FROM astro_registrations
            WHERE relative_path = @RelativePath
              AND (@SessionKey IS NULL OR session_key = @SessionKey)
            ORDER BY session_key
            """;

        var row = await connection.QueryFirstOrDefaultAsync<RegistrationRow>(
            new CommandDefinition(sql, new { RelativePath = relativePath, SessionKey = sessionKey }, cancellationToken: ct, flags: CommandFlags.Buffered)).ConfigureAwait(false);

        // A missing row maps to null; otherwise FromRow fills defaults for any NULL columns.
        return row is null ? null : FromRow(row);
    }

    /// <summary>
    /// Returns the session's rows sorted by path, or an empty list. An empty sessionKey is allowed
    /// and selects the rows stored under '', which is where ToRow puts registrations whose key was
    /// blank.
    /// </summary>
    public async Task<IReadOnlyList<AstroRegistration>> GetBySessionAsync(
        string databasePath,
        string sessionKey,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentNullException.ThrowIfNull(sessionKey);

        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
            Path.GetFullPath(databasePath),
            ct).ConfigureAwait(false);

        await EnsureTablesAsync(connection, ct).ConfigureAwait(false);

        const string sql = $"""
            SELECT {SelectColumns} FROM astro_registrations WHERE session_key = @SessionKey ORDER BY relative_path
            """;

        var rows = await connection.QueryAsync<RegistrationRow>(
            new CommandDefinition(sql, new { SessionKey = sessionKey }, cancellationToken: ct, flags: CommandFlags.Buffered)).ConfigureAwait(false);

        return [.. rows.Select(FromRow)];
    }

    public async Task<IReadOnlyList<string>> GetAllPathsAsync(string databasePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
            Path.GetFullPath(databasePath),
            ct).ConfigureAwait(false);

        await EnsureTablesAsync(connection, ct).ConfigureAwait(false);

        // DISTINCT collapses a frame registered in several sessions into one entry. There is no
        // ORDER BY, so callers get whatever order SQLite returns.
        const string sql = "SELECT DISTINCT relative_path FROM astro_registrations";
        var rows = await connection.QueryAsync<string>(
            new CommandDefinition(sql, cancellationToken: ct, flags: CommandFlags.Buffered)).ConfigureAwait(false);

        return [.. rows];
    }

    /// <summary>
    /// Removes every row for each listed frame, across all sessions, and returns the total number
    /// of rows deleted.
    /// </summary>
    public async Task<int> DeleteFramesAsync(
        string databasePath,
        IReadOnlyList<string> relativePaths,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentNullException.ThrowIfNull(relativePaths);

        // An empty list returns 0 before touching the database.
        if (relativePaths.Count == 0)
        {
            return 0;
        }

        var normalized = Path.GetFullPath(databasePath);
        return await SqliteWriteCoordinator.RunSerializedAsync(
            normalized,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                    normalized,
                    writeCt).ConfigureAwait(false);

                await EnsureTablesAsync(connection, writeCt).ConfigureAwait(false);

                const string sql = "DELETE FROM astro_registrations WHERE relative_path = @RelativePath";
                // Dapper runs the DELETE once per element of the list and sums the affected
                // counts, so a path listed twice adds 0 the second time.
                return await connection.ExecuteAsync(
                    new CommandDefinition(sql, relativePaths.Select(path => new { RelativePath = path }).ToList(), cancellationToken: writeCt, flags: CommandFlags.Buffered)).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes every row in all sessions inside the write coordinator and returns how many were
    /// removed; the table, its key and its indexes stay in place.
    /// </summary>
    public async Task<int> ClearAsync(string databasePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        var normalized = Path.GetFullPath(databasePath);

        return await SqliteWriteCoordinator.RunSerializedAsync(
            normalized,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                    normalized,
                    writeCt).ConfigureAwait(false);

                await EnsureTablesAsync(connection, writeCt).ConfigureAwait(false);

                const string sql = "DELETE FROM astro_registrations";
                return await connection.ExecuteAsync(
                    new CommandDefinition(sql, cancellationToken: writeCt, flags: CommandFlags.Buffered)).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>Removes every registration in one session.</summary>
    public async Task<int> DeleteSessionAsync(string databasePath, string sessionKey, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // Only null is rejected: an empty key is valid and deletes the rows stored under '', the
        // key ToRow uses for blank sessions.
        ArgumentNullException.ThrowIfNull(sessionKey);

        var normalized = Path.GetFullPath(databasePath);
        return await SqliteWriteCoordinator.RunSerializedAsync(
            normalized,
            async writeCt =>
            {
                await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(
                    normalized,
                    writeCt).ConfigureAwait(false);

                await EnsureTablesAsync(connection, writeCt).ConfigureAwait(false);

                const string sql = "DELETE FROM astro_registrations WHERE session_key = @SessionKey";
                return await connection.ExecuteAsync(
                    new CommandDefinition(sql, new { SessionKey = sessionKey }, cancellationToken: writeCt, flags: CommandFlags.Buffered)).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Persists the raw affine field plus human-readable rotation, scale and net shift.
    /// <c>shift_x</c>/<c>shift_y</c> are the displacement AT the <see cref="ReadableShiftX"/>/<see cref="ReadableShiftY"/>
    /// synthetic point, so they keep reading as drift even under rotation.
    /// </summary>
    private static object ToRow(AstroRegistration registration)
    {
        var transform = registration.Transform;

        double shiftX;
        double shiftY;
        // An invalid transform still has its raw A, B, Dx and Dy stored, but the readable columns
        // get neutral values (shift 0, rotation 0, scale 1), so they never show numbers derived
        // from a failed fit.
        if (transform.IsValid)
        {
            (shiftX, shiftY) = transform.DisplacementAt(ReadableShiftX, ReadableShiftY);
        }
        else
        {
            shiftX = 0.0;
            shiftY = 0.0;
        }

        // Blank session keys become '' to satisfy the NOT NULL key column, while blank reference
        // and failure texts become NULL. A NaN or infinite ResidualRms is stored as NULL. A
        // default RegisteredUtc is replaced by the current time and written as a round-trip ISO
        // 8601 string, which FromRow parses back with RoundtripKind.
        return new
        {
            registration.RelativePath,
            SessionKey = string.IsNullOrWhiteSpace(registration.SessionKey) ? string.Empty : registration.SessionKey,
            ReferenceRelativePath = string.IsNullOrWhiteSpace(registration.ReferenceRelativePath) ? null : registration.ReferenceRelativePath,
            Status = registration.Status.ToString(),
            A = transform.A,
            B = transform.B,
            Dx = transform.Dx,
            Dy = transform.Dy,
            Rotation = transform.IsValid ? transform.RotationDegrees : 0.0,
            Scale = transform.IsValid ? transform.Scale : 1.0,
            ShiftX = shiftX,
            ShiftY = shiftY,
            registration.InlierCount,
            registration.CandidateCount,
            ResidualRms = double.IsFinite(registration.ResidualRms) ? registration.ResidualRms : (double?)null,
            FailureReason = string.IsNullOrWhiteSpace(registration.FailureReason) ? null : registration.FailureReason,
            RegisteredUtc = (registration.RegisteredUtc == default ? DateTime.UtcNow : registration.RegisteredUtc)
                .ToUniversalTime()
                .ToString("o", CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Reverses ToRow. An unknown or null status becomes NotAttempted, NULL texts become empty
    /// strings, a NULL ResidualRms becomes NaN and an unparseable timestamp becomes
    /// default(DateTime). The transform is rebuilt from the four raw coefficients only.
    /// </summary>
    private static AstroRegistration FromRow(RegistrationRow row)
    {
        // Status is stored with the enum's ToString name, so this default case-sensitive parse
        // matches the values ToRow writes.
        if (!Enum.TryParse<AstroRegistrationStatus>(row.Status, out var status))
        {
            status = AstroRegistrationStatus.NotAttempted;
        }

        return new AstroRegistration
        {
            RelativePath = row.RelativePath ?? string.Empty,
            SessionKey = row.SessionKey ?? string.Empty,
            ReferenceRelativePath = row.ReferenceRelativePath ?? string.Empty,
            Status = status,
            Transform = new AstroTransform(row.A, row.B, row.Dx, row.Dy),
            InlierCount = row.InlierCount,
            CandidateCount = row.CandidateCount,
            ResidualRms = row.ResidualRms ?? double.NaN,
            FailureReason = row.FailureReason ?? string.Empty,
            RegisteredUtc = DateTime.TryParse(
                row.RegisteredUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var registeredUtc)
                ? registeredUtc
                : default
        };
    }

    /// <summary>
    /// Runs on every call, creating the table and its session and status indexes when absent, then
    /// checks the key shape. CREATE TABLE IF NOT EXISTS leaves an existing table untouched, so an
    /// older single-key table survives this step. Only WidenKeyAsync upgrades it, which is why it
    /// must run afterwards.
    /// </summary>
    private static async Task EnsureTablesAsync(SqliteConnection connection, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS astro_registrations (
                relative_path TEXT NOT NULL,
                session_key TEXT NOT NULL DEFAULT '',
                reference_relative_path TEXT,
                status TEXT NOT NULL DEFAULT 'NotAttempted',
                a REAL NOT NULL DEFAULT 1,
                b REAL NOT NULL DEFAULT 0,
                dx REAL NOT NULL DEFAULT 0,
                dy REAL NOT NULL DEFAULT 0,
                rotation REAL NOT NULL DEFAULT 0,
                scale REAL NOT NULL DEFAULT 1,
                shift_x REAL NOT NULL DEFAULT 0,
                shift_y REAL NOT NULL DEFAULT 0,
                inlier_count INTEGER NOT NULL DEFAULT 0,
                candidate_count INTEGER NOT NULL DEFAULT 0,
                residual_rms REAL,
                failure_reason TEXT,
                registered_utc TEXT NOT NULL,
                PRIMARY KEY (relative_path, session_key)
            );
            CREATE INDEX IF NOT EXISTS idx_astro_registrations_session ON astro_registrations(session_key);
            CREATE INDEX IF NOT EXISTS idx_astro_registrations_status ON astro_registrations(status);
            """;
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        await WidenKeyAsync(connection, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Older tables keyed rows on <c>relative_path</c> alone, so a frame could only ever hold one
    /// transform — yet drift and rotation are HOW FAR the frames sit apart, which only exists
    /// relative to a reference. Widens the key to <c>(relative_path, session_key)</c>.
    /// Guarded, so it only runs while the key still has a single column.
    /// </summary>
    private static async Task WidenKeyAsync(SqliteConnection connection, CancellationToken ct)
    {
        var keyColumns = 0;
        await using (var inspect = connection.CreateCommand())
        {
            inspect.CommandText = "SELECT COUNT(*) FROM pragma_table_info('astro_registrations') WHERE pk > 0";
            var value = await inspect.ExecuteScalarAsync(ct).ConfigureAwait(false);
            keyColumns = Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        // An already composite key returns at once, so the rebuild runs only while the count is
        // below two.
        if (keyColumns >= 2)
        {
            return;
        }

        await using var rebuild = connection.CreateCommand();
        // The rename, recreate, copy and drop run inside one immediate transaction, which takes
        // the write lock before the rename. The copy selects columns by name in the new table's
        // order. COALESCE turns NULL session keys into '' to meet NOT NULL, and INSERT OR IGNORE
        // drops any row whose (relative_path, session_key) pair is already present.
        rebuild.CommandText = """
            BEGIN IMMEDIATE;
            ALTER TABLE astro_registrations RENAME TO astro_registrations_old;
            CREATE TABLE IF NOT EXISTS astro_registrations (
                relative_path TEXT NOT NULL,
                session_key TEXT NOT NULL DEFAULT '',
                reference_relative_path TEXT,
                status TEXT NOT NULL DEFAULT 'NotAttempted',
                a REAL NOT NULL DEFAULT 1,
                b REAL NOT NULL DEFAULT 0,
                dx REAL NOT NULL DEFAULT 0,
                dy REAL NOT NULL DEFAULT 0,
                rotation REAL NOT NULL DEFAULT 0,
                scale REAL NOT NULL DEFAULT 1,
                shift_x REAL NOT NULL DEFAULT 0,
                shift_y REAL NOT NULL DEFAULT 0,
                inlier_count INTEGER NOT NULL DEFAULT 0,
                candidate_count INTEGER NOT NULL DEFAULT 0,
                residual_rms REAL,
                failure_reason TEXT,
                registered_utc TEXT NOT NULL,
                PRIMARY KEY (relative_path, session_key)
            );
            CREATE INDEX IF NOT EXISTS idx_astro_registrations_session ON astro_registrations(session_key);
            CREATE INDEX IF NOT EXISTS idx_astro_registrations_status ON astro_registrations(status);
            INSERT OR IGNORE INTO astro_registrations
            SELECT relative_path, COALESCE(session_key, ''), reference_relative_path, status,
                   a, b, dx, dy, rotation, scale, shift_x, shift_y,
                   inlier_count, candidate_count, residual_rms, failure_reason, registered_utc
            FROM astro_registrations_old;
            DROP TABLE astro_registrations_old;
            COMMIT;
            """;
        await rebuild.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Row shape Dapper fills through the SelectColumns aliases. Its text properties accept NULL,
    /// which FromRow replaces with empty strings or defaults.
    /// </summary>
    private sealed class RegistrationRow
    {
        public string? RelativePath { get; set; }
        public string? SessionKey { get; set; }
        public string? ReferenceRelativePath { get; set; }
        public string? Status { get; set; }
        public double A { get; set; }
        public double B { get; set; }
        public double Dx { get; set; }
        public double Dy { get; set; }
        public int InlierCount { get; set; }
        public int CandidateCount { get; set; }
        /// <summary>
        /// Nullable because ToRow stores a non-finite ResidualRms as NULL; FromRow turns it back
        /// into NaN.
        /// </summary>
        public double? ResidualRms { get; set; }
        public string? FailureReason { get; set; }
        /// <summary>
        /// Kept as text because the column holds the ISO 8601 string written by ToRow; FromRow
        /// parses it and falls back to default on failure.
        /// </summary>
        public string? RegisteredUtc { get; set; }
    }
}
