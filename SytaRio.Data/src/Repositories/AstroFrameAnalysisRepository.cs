/*
 * Stores per-frame analysis results (image measurements plus a quality verdict) in an SQLite table
 * keyed by relative path, and reads them back. Each public method, unless it returns early on an
 * empty input list, turns the database path into a full path, opens a connection through
 * SqliteWriteCoordinator and runs EnsureTablesAsync before its own SQL, so a fresh file gets its
 * schema on first use. Upsert, clear and delete go through RunSerializedAsync; the reads open
 * their connections directly. ToRow flattens an AstroFrameAnalysis into parameters named after
 * UpsertSql's placeholders, and FromRow rebuilds one from the AnalysisRow that Dapper fills using
 * the aliases in SelectColumns. Non-finite numbers are stored as NULL or empty list slots and come
 * back as NaN, and enums are stored by name.
 */
using System.Globalization;
using Dapper;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;

namespace SytaRio.Data.Repositories;

public sealed class AstroFrameAnalysisRepository
{
    /// <summary>
    /// Stamped by ToRow onto analyses whose version is 0, and the default threshold in
    /// GetStaleAsync. Raising it makes GetStaleAsync report every path whose stored
    /// analyzer_version is lower.
    /// </summary>
    public const int CurrentAnalyzerVersion = 1;

    /// <summary>
    /// Each snake_case column is aliased to the matching AnalysisRow property so Dapper can map by
    /// name. A new column has to be added here, in UpsertSql, ToRow, FromRow, AnalysisRow and the
    /// CREATE TABLE together.
    /// </summary>
    private const string SelectColumns =
        """
        relative_path AS RelativePath,
        session_key AS SessionKey,
        analyzer_version AS AnalyzerVersion,
        analyzed_utc AS AnalyzedUtc,
        width AS Width,
        height AS Height,
        background_median AS BackgroundMedian,
        background_sigma AS BackgroundSigma,
        background_quadrant AS BackgroundQuadrant,
        gradient_amplitude AS GradientAmplitude,
        gradient_fraction AS GradientFraction,
        gradient_angle AS GradientAngle,
        local_contrast AS LocalContrast,
        star_count AS StarCount,
        saturated_star_count AS SaturatedStarCount,
        saturated_sample_fraction AS SaturatedSampleFraction,
        star_flux_median AS StarFluxMedian,
        snr_median AS SnrMedian,
        shapes_measured AS ShapesMeasured,
        fwhm_median AS FwhmMedian,
        fwhm_sigma AS FwhmSigma,
        fwhm_quadrant AS FwhmQuadrant,
        eccentricity_median AS EccentricityMedian,
        elongation_angle AS ElongationAngle,
        elongation_coherence AS ElongationCoherence,
        hot_pixel_count AS HotPixelCount,
        dead_pixel_count AS DeadPixelCount,
        cosmic_ray_count AS CosmicRayCount,
        trail_count AS TrailCount,
        unknown_transient_count AS UnknownTransientCount,
        recommendation AS Recommendation,
        reasons AS Reasons,
        explanation AS Explanation,
        weight AS Weight,
        confidence AS Confidence,
        focus_score AS FocusScore,
        tracking_score AS TrackingScore,
        background_score AS BackgroundScore,
        transparency_score AS TransparencyScore
        """;

    /// <summary>
    /// relative_path is the primary key, so a second write for the same path takes the ON CONFLICT
    /// branch. That branch copies every other column from the incoming row (excluded.*), replacing
    /// the stored row wholesale rather than merging fields.
    /// </summary>
    private const string UpsertSql =
        """
        INSERT INTO astro_frame_analysis (
            relative_path, session_key, analyzer_version, analyzed_utc,
            width, height,
            background_median, background_sigma, background_quadrant,
            gradient_amplitude, gradient_fraction, gradient_angle, local_contrast,
            star_count, saturated_star_count, saturated_sample_fraction,
            star_flux_median, snr_median,
            shapes_measured, fwhm_median, fwhm_sigma, fwhm_quadrant,
            eccentricity_median, elongation_angle, elongation_coherence,
            hot_pixel_count, dead_pixel_count, cosmic_ray_count, trail_count, unknown_transient_count,
            recommendation, reasons, explanation, weight, confidence,
            focus_score, tracking_score, background_score, transparency_score)
        VALUES (
            @RelativePath, @SessionKey, @AnalyzerVersion, @AnalyzedUtc,
            @Width, @Height,
            @BackgroundMedian, @BackgroundSigma, @BackgroundQuadrant,
            @GradientAmplitude, @GradientFraction, @GradientAngle, @LocalContrast,
            @StarCount, @SaturatedStarCount, @SaturatedSampleFraction,
            @StarFluxMedian, @SnrMedian,
            @ShapesMeasured, @FwhmMedian, @FwhmSigma, @FwhmQuadrant,
            @EccentricityMedian, @ElongationAngle, @ElongationCoherence,
            @HotPixelCount, @DeadPixelCount, @CosmicRayCount, @TrailCount, @UnknownTransientCount,
            @Recommendation, @Reasons, @Explanation, @Weight, @Confidence,
            @FocusScore, @TrackingScore, @BackgroundScore, @TransparencyScore)
        ON CONFLICT(relative_path) DO UPDATE SET
            session_key = excluded.session_key,
            analyzer_version = excluded.analyzer_version,
            analyzed_utc = excluded.analyzed_utc,
            width = excluded.width,
            height = excluded.height,
            background_median = excluded.background_median,
            background_sigma = excluded.background_sigma,
            background_quadrant = excluded.background_quadrant,
            gradient_amplitude = excluded.gradient_amplitude,
            gradient_fraction = excluded.gradient_fraction,
            gradient_angle = excluded.gradient_angle,
            local_contrast = excluded.local_contrast,
            star_count = excluded.star_count,
            saturated_star_count = excluded.saturated_star_count,
            saturated_sample_fraction = excluded.saturated_sample_fraction,
            star_flux_median = excluded.star_flux_median,
            snr_median = excluded.snr_median,
            shapes_measured = excluded.shapes_measured,
            fwhm_median = excluded.fwhm_median,
            fwhm_sigma = excluded.fwhm_sigma,
            fwhm_quadrant = excluded.fwhm_quadrant,
            eccentricity_median = excluded.eccentricity_median,
            elongation_angle = excluded.elongation_angle,
            elongation_coherence = excluded.elongation_coherence,
            hot_pixel_count = excluded.hot_pixel_count,
            dead_pixel_count = excluded.dead_pixel_count,
            cosmic_ray_count = excluded.cosmic_ray_count,
            trail_count = excluded.trail_count,
            unknown_transient_count = excluded.unknown_transient_count,
            recommendation = excluded.recommendation,
            reasons = excluded.reasons,
            explanation = excluded.explanation,
            weight = excluded.weight,
            confidence = excluded.confidence,
            focus_score = excluded.focus_score,
            tracking_score = excluded.tracking_score,
            background_score = excluded.background_score,
            transparency_score = excluded.transparency_score
        """;

    /// <summary>
    /// Writes the whole batch in one transaction and returns the sum of affected-row counts. SQLite
    /// reports 1 for both an insert and an ON CONFLICT update, so the result is the number of
    /// entries with a non-blank path. For example, three analyses, one with a blank path, give 2.
    /// </summary>
    public async Task<int> UpsertAsync(
        string databasePath,
        IReadOnlyList<AstroFrameAnalysis> analyses,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentNullException.ThrowIfNull(analyses);
        // An empty batch returns before any connection is opened, so no file or table is created.
        if (analyses.Count == 0) return 0;

        // The same full path is passed both to RunSerializedAsync and to the connection opener. A
        // relative and an absolute spelling of one file therefore reach both as the same string.
        var normalized = Path.GetFullPath(databasePath);
        return await SqliteWriteCoordinator.RunSerializedAsync(normalized, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(normalized, writeCt)
                .ConfigureAwait(false);
            // Table creation runs before the transaction begins, so the schema is not part of the
            // batch's commit.
            await EnsureTablesAsync(connection, writeCt).ConfigureAwait(false);
            // Every upsert below joins this transaction. If cancellation or an error escapes
            // before CommitAsync, the transaction is disposed uncommitted and SQLite rolls the
            // whole batch back.
            await using var transaction = await connection.BeginTransactionAsync(writeCt).ConfigureAwait(false);

            var written = 0;
            foreach (var analysis in analyses)
            {
                // Cancellation is checked between rows, so a long batch stops early. Because the
                // exception leaves before CommitAsync, none of its rows are kept.
                writeCt.ThrowIfCancellationRequested();
                // Blank paths cannot serve as the primary key, so they are skipped silently and
                // not counted.
                if (string.IsNullOrWhiteSpace(analysis.RelativePath)) continue;
                // ToRow builds a fresh parameter object per analysis; the command text is the same
                // for every row.
                written += await connection.ExecuteAsync(
                    new CommandDefinition(
                        UpsertSql,
                        ToRow(analysis),
                        transaction,
                        flags: CommandFlags.Buffered,
                        cancellationToken: writeCt)).ConfigureAwait(false);
            }

            await transaction.CommitAsync(writeCt).ConfigureAwait(false);
            return written;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when no row has exactly this relative_path. Because EnsureTablesAsync runs
    /// first, a read against a new database creates the tables and yields null instead of a
    /// missing-table error.
    /// </summary>
    public async Task<AstroFrameAnalysis?> GetAsync(
        string databasePath,
        string relativePath,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);

        await using var connection = await SqliteWriteCoordinator
            .OpenConfiguredConnectionAsync(Path.GetFullPath(databasePath), ct).ConfigureAwait(false);
        await EnsureTablesAsync(connection, ct).ConfigureAwait(false);

        // The nullable row type lets "no match" come back as null. The primary key rules out the
        // multiple-row case that would make QuerySingleOrDefaultAsync throw.
        var row = await connection.QuerySingleOrDefaultAsync<AnalysisRow?>(
            new CommandDefinition(
                $"SELECT {SelectColumns} FROM astro_frame_analysis WHERE relative_path = @RelativePath",
                new { RelativePath = relativePath },
                flags: CommandFlags.Buffered,
                cancellationToken: ct)).ConfigureAwait(false);
        return row is null ? null : FromRow(row);
    }

    /// <summary>
    /// sessionKey is only null-checked, so an empty string is a legal key. Blank keys are written
    /// by ToRow as NULL, which never equals '', so an empty key does not match analyses stored
    /// without a session.
    /// </summary>
    public async Task<IReadOnlyList<AstroFrameAnalysis>> GetBySessionAsync(
        string databasePath, string sessionKey, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentNullException.ThrowIfNull(sessionKey);

        await using var connection = await SqliteWriteCoordinator
            .OpenConfiguredConnectionAsync(Path.GetFullPath(databasePath), ct).ConfigureAwait(false);
        await EnsureTablesAsync(connection, ct).ConfigureAwait(false);

        // A row qualifies if its path is listed in astro_session_frames under a session with this
        // key, or if its own session_key column equals the key. Because the filter is IN/OR on the
        // analysis table rather than a join, a frame linked both ways still comes back once.
        // Results are sorted by path.
        var rows = await connection.QueryAsync<AnalysisRow>(
            new CommandDefinition(
                $"""
                 SELECT {SelectColumns}
                 FROM astro_frame_analysis a
                 WHERE a.relative_path IN (
                          SELECT f.relative_path
                          FROM astro_session_frames f
                          JOIN astro_sessions s ON s.session_id = f.session_id
                          WHERE s.session_key = @SessionKey)
                    OR a.session_key = @SessionKey
                 ORDER BY a.relative_path
                 """,
                new { SessionKey = sessionKey },
                flags: CommandFlags.Buffered,
                cancellationToken: ct)).ConfigureAwait(false);
        return rows.Select(FromRow).ToList();
    }

    /// <summary>
    /// Returns the given paths that have no stored row at or above analyzerVersion, keeping their
    /// input order and any duplicates. Example: stored a.fit at version 1 and b.fit at version 0,
    /// input [a.fit, b.fit, c.fit], version 1 gives [b.fit, c.fit].
    /// </summary>
    public async Task<IReadOnlyList<string>> GetStaleAsync(
        string databasePath,
        IReadOnlyList<string> relativePaths,
        int analyzerVersion = CurrentAnalyzerVersion,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentNullException.ThrowIfNull(relativePaths);
        // An empty input returns before any connection is opened.
        if (relativePaths.Count == 0) return Array.Empty<string>();

        await using var connection = await SqliteWriteCoordinator
            .OpenConfiguredConnectionAsync(Path.GetFullPath(databasePath), ct).ConfigureAwait(false);
        await EnsureTablesAsync(connection, ct).ConfigureAwait(false);

        // Loads every up-to-date path into memory instead of sending the input list to SQL, so the
        // cost grows with the table, not with the input. The set ignores case, so A.FIT counts as
        // current when a.fit is stored, while the SQL primary key itself compares
        // case-sensitively.
        var current = (await connection.QueryAsync<string>(
            new CommandDefinition(
                "SELECT relative_path FROM astro_frame_analysis WHERE analyzer_version >= @Version",
                new { Version = analyzerVersion },
                flags: CommandFlags.Buffered,
                cancellationToken: ct)).ConfigureAwait(false)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        return relativePaths.Where(path => !current.Contains(path)).ToList();
    }

    /// <summary>
    /// No ORDER BY is given, so callers get the rows in whatever order SQLite returns them.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetAllPathsAsync(string databasePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        await using var connection = await SqliteWriteCoordinator
            .OpenConfiguredConnectionAsync(Path.GetFullPath(databasePath), ct).ConfigureAwait(false);
        await EnsureTablesAsync(connection, ct).ConfigureAwait(false);
        var rows = await connection.QueryAsync<string>(
            new CommandDefinition(
                "SELECT relative_path FROM astro_frame_analysis",
                flags: CommandFlags.Buffered,
                cancellationToken: ct)).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Removes every analysis row and returns how many were deleted. astro_sessions and
    /// astro_session_frames are left untouched.
    /// </summary>
    public async Task<int> ClearAsync(string databasePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        var normalized = Path.GetFullPath(databasePath);
        return await SqliteWriteCoordinator.RunSerializedAsync(normalized, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(normalized, writeCt)
                .ConfigureAwait(false);
            await EnsureTablesAsync(connection, writeCt).ConfigureAwait(false);
            return await connection.ExecuteAsync(
                new CommandDefinition(
                    "DELETE FROM astro_frame_analysis",
                    flags: CommandFlags.Buffered,
                    cancellationToken: writeCt)).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Dapper runs the DELETE once for each parameter object in the list and sums the affected
    /// counts. Paths with no row add 0, and a repeated path deletes only once. For example, [a, a,
    /// missing] with a stored returns 1. Unlike UpsertAsync, no explicit transaction wraps the
    /// deletes.
    /// </summary>
    public async Task<int> DeleteAsync(string databasePath, IReadOnlyList<string> relativePaths, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentNullException.ThrowIfNull(relativePaths);
        if (relativePaths.Count == 0) return 0;

        var normalized = Path.GetFullPath(databasePath);
        return await SqliteWriteCoordinator.RunSerializedAsync(normalized, async writeCt =>
        {
            await using var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(normalized, writeCt)
                .ConfigureAwait(false);
            await EnsureTablesAsync(connection, writeCt).ConfigureAwait(false);
            return await connection.ExecuteAsync(
                new CommandDefinition(
                    "DELETE FROM astro_frame_analysis WHERE relative_path = @RelativePath",
                    relativePaths.Select(path => new { RelativePath = path }).ToList(),
                    flags: CommandFlags.Buffered,
                    cancellationToken: writeCt)).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    private static object ToRow(AstroFrameAnalysis analysis)
    {
        // Measurements and Quality are read without null checks, so both must be set on every
        // analysis passed to UpsertAsync.
        var measurements = analysis.Measurements;
        var quality = analysis.Quality;
        return new
        {
            RelativePath = analysis.RelativePath,
            SessionKey = string.IsNullOrWhiteSpace(analysis.SessionKey) ? null : analysis.SessionKey,
            AnalyzerVersion = analysis.AnalyzerVersion == 0 ? CurrentAnalyzerVersion : analysis.AnalyzerVersion,
            AnalyzedUtc = (analysis.AnalyzedUtc == default ? DateTime.UtcNow : analysis.AnalyzedUtc)
                .ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            Width = measurements.Width,
            Height = measurements.Height,
            BackgroundMedian = measurements.BackgroundMedian,
            BackgroundSigma = measurements.BackgroundSigma,
            BackgroundQuadrant = PackFloats(measurements.BackgroundQuadrant),
            GradientAmplitude = measurements.GradientAmplitude,
            GradientFraction = measurements.GradientFraction,
            GradientAngle = measurements.GradientAngleDegrees,
            LocalContrast = measurements.LocalContrast,
            StarCount = measurements.StarCount,
            SaturatedStarCount = measurements.SaturatedStarCount,
            SaturatedSampleFraction = measurements.SaturatedSampleFraction,
            StarFluxMedian = Storable(measurements.StarFluxMedian),
            SnrMedian = Storable(measurements.SnrMedian),
            ShapesMeasured = measurements.ShapesMeasured,
            FwhmMedian = Storable(measurements.FwhmMedian),
            FwhmSigma = Storable(measurements.FwhmSigma),
            FwhmQuadrant = PackDoubles(measurements.FwhmQuadrant),
            EccentricityMedian = Storable(measurements.EccentricityMedian),
            ElongationAngle = Storable(measurements.ElongationAngleDegrees),
            ElongationCoherence = Storable(measurements.ElongationCoherence),
            HotPixelCount = measurements.HotPixelCount,
            DeadPixelCount = measurements.DeadPixelCount,
            CosmicRayCount = measurements.CosmicRayCount,
            TrailCount = measurements.TrailCount,
            UnknownTransientCount = measurements.UnknownTransientCount,
            Recommendation = quality.Recommendation.ToString(),
            Reasons = string.Join(",", quality.Reasons),
            Explanation = quality.Explanation,
            Weight = quality.Weight,
            Confidence = quality.Confidence,
            FocusScore = quality.FocusScore,
            TrackingScore = quality.TrackingScore,
            BackgroundScore = quality.BackgroundScore,
            TransparencyScore = quality.TransparencyScore,
        };
    }

    /// <summary>
    /// Missing or unreadable values get fallbacks here rather than failing the read: an empty
    /// string for null text, NaN for NULL metrics, an empty list for empty packed text, and Review
    /// for an unknown recommendation name.
    /// </summary>
    private static AstroFrameAnalysis FromRow(AnalysisRow row)
    {
        var analysis = new AstroFrameAnalysis
        {
            RelativePath = row.RelativePath ?? string.Empty,
            SessionKey = row.SessionKey ?? string.Empty,
            AnalyzerVersion = row.AnalyzerVersion,
            AnalyzedUtc = DateTime.TryParse(
                row.AnalyzedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var analyzed)
                ? analyzed
                : default,
        };

        analysis.Measurements = new AstroFrameMeasurements
        {
            Width = row.Width,
            Height = row.Height,
            BackgroundMedian = (float)row.BackgroundMedian,
            BackgroundSigma = (float)row.BackgroundSigma,
            BackgroundQuadrant = UnpackFloats(row.BackgroundQuadrant),
            GradientAmplitude = row.GradientAmplitude,
            GradientFraction = row.GradientFraction,
            GradientAngleDegrees = row.GradientAngle,
            LocalContrast = (float)row.LocalContrast,
            StarCount = row.StarCount,
            SaturatedStarCount = row.SaturatedStarCount,
            SaturatedSampleFraction = row.SaturatedSampleFraction,
            StarFluxMedian = row.StarFluxMedian ?? double.NaN,
            SnrMedian = row.SnrMedian ?? double.NaN,
            ShapesMeasured = row.ShapesMeasured,
            FwhmMedian = row.FwhmMedian ?? double.NaN,
            FwhmSigma = row.FwhmSigma ?? double.NaN,
            FwhmQuadrant = UnpackDoubles(row.FwhmQuadrant),
            EccentricityMedian = row.EccentricityMedian ?? double.NaN,
            ElongationAngleDegrees = row.ElongationAngle ?? double.NaN,
            ElongationCoherence = row.ElongationCoherence ?? double.NaN,
            HotPixelCount = row.HotPixelCount,
            DeadPixelCount = row.DeadPixelCount,
            CosmicRayCount = row.CosmicRayCount,
            TrailCount = row.TrailCount,
            UnknownTransientCount = row.UnknownTransientCount,
        };
        analysis.Quality = new AstroFrameQuality
        {
            Recommendation = Enum.TryParse<AstroFrameRecommendation>(row.Recommendation, out var recommendation)
                ? recommendation
                : AstroFrameRecommendation.Review,
            Reasons = ParseReasons(row.Reasons),
            Explanation = row.Explanation ?? string.Empty,
            Weight = row.Weight,
            Confidence = row.Confidence,
            FocusScore = row.FocusScore,
            TrackingScore = row.TrackingScore,
            BackgroundScore = row.BackgroundScore,
            TransparencyScore = row.TransparencyScore,
        };
        return analysis;
    }

    /// <summary>
    /// Maps NaN and both infinities to null, so the nullable REAL columns hold NULL instead of a
    /// non-finite value.
    /// </summary>
    private static double? Storable(double value)
        => double.IsFinite(value) ? value : null;

    /// <summary>
    /// "R" keeps enough digits for the float to parse back to the same value. Non-finite entries
    /// become empty slots so positions are kept: [1.5, NaN, 2] packs to "1.5,,2".
    /// </summary>
    private static string PackFloats(IReadOnlyList<float> values)
        => string.Join(",", values.Select(v => float.IsFinite(v) ? v.ToString("R", CultureInfo.InvariantCulture) : string.Empty));

    /// <summary>
    /// Same packing as PackFloats, with double precision.
    /// </summary>
    private static string PackDoubles(IReadOnlyList<double> values)
        => string.Join(",", values.Select(v => double.IsFinite(v) ? v.ToString("R", CultureInfo.InvariantCulture) : string.Empty));

    /// <summary>
    /// Empty slots fail to parse and become NaN, so "1.5,,2" unpacks to [1.5, NaN, 2]. Null or
    /// blank text gives an empty list. This means a one-element list holding NaN packs to "" and
    /// comes back empty, not as [NaN].
    /// </summary>
    private static IReadOnlyList<float> UnpackFloats(string? packed)
    {
        if (string.IsNullOrWhiteSpace(packed)) return Array.Empty<float>();
        return packed.Split(',').Select(part => float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : float.NaN).ToArray();
    }

    /// <summary>
    /// Mirrors UnpackFloats for doubles: an unparseable or empty slot becomes NaN, and blank text
    /// becomes an empty list.
    /// </summary>
    private static IReadOnlyList<double> UnpackDoubles(string? packed)
    {
        if (string.IsNullOrWhiteSpace(packed)) return Array.Empty<double>();
        return packed.Split(',').Select(part => double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN).ToArray();
    }

    /// <summary>
    /// Entries are trimmed and empty ones dropped. A name that does not parse, and None itself,
    /// both map to None and are then filtered out, so stale names are silently lost instead of
    /// failing the read.
    /// </summary>
    private static IReadOnlyList<AstroQualityReason> ParseReasons(string? packed)
    {
        if (string.IsNullOrWhiteSpace(packed)) return Array.Empty<AstroQualityReason>();
        return packed.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => Enum.TryParse<AstroQualityReason>(part, out var reason) ? reason : AstroQualityReason.None)
            .Where(reason => reason != AstroQualityReason.None)
            .ToArray();
    }

    /// <summary>
    /// Runs before every public query, so it must stay idempotent; IF NOT EXISTS gives that. It
    /// never alters an existing table, so a column added here will not appear in databases created
    /// earlier. The session tables are created too, so GetBySessionAsync's join also works on a
    /// file where nothing else has created them.
    /// </summary>
    private static async Task EnsureTablesAsync(SqliteConnection connection, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        // The three raw literals are joined with no newline between them. That only works because
        // each piece ends with a semicolon before the next CREATE begins. Microsoft.Data.Sqlite
        // runs all the statements of one CommandText in order.
        command.CommandText =
            """
            CREATE TABLE IF NOT EXISTS astro_frame_analysis (
                relative_path TEXT PRIMARY KEY,
                session_key TEXT,
                analyzer_version INTEGER NOT NULL DEFAULT 0,
                analyzed_utc TEXT NOT NULL,
                width INTEGER NOT NULL DEFAULT 0,
                height INTEGER NOT NULL DEFAULT 0,
                background_median REAL NOT NULL DEFAULT 0,
                background_sigma REAL NOT NULL DEFAULT 0,
                background_quadrant TEXT,
                gradient_amplitude REAL NOT NULL DEFAULT 0,
                gradient_fraction REAL NOT NULL DEFAULT 0,
                gradient_angle REAL NOT NULL DEFAULT 0,
                local_contrast REAL NOT NULL DEFAULT 0,
                star_count INTEGER NOT NULL DEFAULT 0,
                saturated_star_count INTEGER NOT NULL DEFAULT 0,
                saturated_sample_fraction REAL NOT NULL DEFAULT 0,
                star_flux_median REAL,
                snr_median REAL,
                shapes_measured INTEGER NOT NULL DEFAULT 0,
                fwhm_median REAL,
                fwhm_sigma REAL,
                fwhm_quadrant TEXT,
                eccentricity_median REAL,
                elongation_angle REAL,
                elongation_coherence REAL,
                hot_pixel_count INTEGER NOT NULL DEFAULT 0,
                dead_pixel_count INTEGER NOT NULL DEFAULT 0,
                cosmic_ray_count INTEGER NOT NULL DEFAULT 0,
                trail_count INTEGER NOT NULL DEFAULT 0,
                unknown_transient_count INTEGER NOT NULL DEFAULT 0,
                recommendation TEXT NOT NULL DEFAULT 'Review',
                reasons TEXT,
                explanation TEXT,
                weight REAL NOT NULL DEFAULT 0,
                confidence REAL NOT NULL DEFAULT 0,
                focus_score REAL NOT NULL DEFAULT 0,
                tracking_score REAL NOT NULL DEFAULT 0,
                background_score REAL NOT NULL DEFAULT 0,
                transparency_score REAL NOT NULL DEFAULT 0
            );
            CREATE INDEX IF NOT EXISTS idx_astro_frame_analysis_session ON astro_frame_analysis(session_key);
            CREATE INDEX IF NOT EXISTS idx_astro_frame_analysis_recommendation ON astro_frame_analysis(recommendation);
            CREATE INDEX IF NOT EXISTS idx_astro_frame_analysis_fwhm ON astro_frame_analysis(fwhm_median);
            """
            + """
            CREATE TABLE IF NOT EXISTS astro_sessions (
                session_id TEXT PRIMARY KEY,
                session_key TEXT NOT NULL UNIQUE,
                display_name TEXT,
                frame_type TEXT NOT NULL DEFAULT 'Unknown',
                object TEXT,
                filter TEXT,
                instrument TEXT,
                telescope TEXT,
                focal_length REAL,
                binning TEXT,
                gain REAL,
                exposure REAL,
                width INTEGER NOT NULL DEFAULT 0,
                height INTEGER NOT NULL DEFAULT 0,
                started TEXT,
                ended TEXT,
                frame_count INTEGER NOT NULL DEFAULT 0,
                grouping_source TEXT NOT NULL DEFAULT 'Metadata',
                created_utc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_astro_sessions_started ON astro_sessions(started);
            CREATE INDEX IF NOT EXISTS idx_astro_sessions_frame_type ON astro_sessions(frame_type);
            CREATE INDEX IF NOT EXISTS idx_astro_sessions_object ON astro_sessions(object COLLATE NOCASE);
            """
            + """
            CREATE TABLE IF NOT EXISTS astro_session_frames (
                session_id TEXT NOT NULL,
                relative_path TEXT NOT NULL,
                frame_type TEXT NOT NULL DEFAULT 'Unknown',
                frame_type_evidence TEXT NOT NULL DEFAULT 'None',
                frame_type_matched_value TEXT,
                inclusion TEXT NOT NULL DEFAULT 'AutoKeep',
                observed TEXT,
                PRIMARY KEY (session_id, relative_path),
                FOREIGN KEY(session_id) REFERENCES astro_sessions(session_id) ON DELETE CASCADE
            );
            CREATE INDEX IF NOT EXISTS idx_astro_session_frames_path ON astro_session_frames(relative_path);
            CREATE INDEX IF NOT EXISTS idx_astro_session_frames_inclusion ON astro_session_frames(inclusion);
            """;
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Dapper's mapping target for SelectColumns. Columns that can hold NULL use nullable types,
    /// and the NOT NULL columns use plain int or double.
    /// </summary>
    private sealed class AnalysisRow
    {
        public string? RelativePath { get; set; }
        public string? SessionKey { get; set; }
        public int AnalyzerVersion { get; set; }
        /// <summary>
        /// Kept as the stored "o" text; FromRow parses it into a DateTime.
        /// </summary>
        public string? AnalyzedUtc { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double BackgroundMedian { get; set; }
        public double BackgroundSigma { get; set; }
        /// <summary>
        /// Packed comma-separated text from PackFloats, turned back into a list by UnpackFloats.
        /// </summary>
        public string? BackgroundQuadrant { get; set; }
        public double GradientAmplitude { get; set; }
        public double GradientFraction { get; set; }
        public double GradientAngle { get; set; }
        public double LocalContrast { get; set; }
        public int StarCount { get; set; }
        public int SaturatedStarCount { get; set; }
        public double SaturatedSampleFraction { get; set; }
        /// <summary>
        /// Nullable because Storable writes NULL for non-finite values; FromRow maps null to NaN.
        /// </summary>
        public double? StarFluxMedian { get; set; }
        public double? SnrMedian { get; set; }
        public int ShapesMeasured { get; set; }
        public double? FwhmMedian { get; set; }
        public double? FwhmSigma { get; set; }
        public string? FwhmQuadrant { get; set; }
        public double? EccentricityMedian { get; set; }
        public double? ElongationAngle { get; set; }
        public double? ElongationCoherence { get; set; }
        public int HotPixelCount { get; set; }
        public int DeadPixelCount { get; set; }
        public int CosmicRayCount { get; set; }
        public int TrailCount { get; set; }
        public int UnknownTransientCount { get; set; }
        /// <summary>
        /// The enum name as text, parsed in FromRow with Review as the fallback.
        /// </summary>
        public string? Recommendation { get; set; }
        /// <summary>
        /// Comma-joined reason names, split and filtered by ParseReasons.
        /// </summary>
        public string? Reasons { get; set; }
        public string? Explanation { get; set; }
        public double Weight { get; set; }
        public double Confidence { get; set; }
        public double FocusScore { get; set; }
        public double TrackingScore { get; set; }
        public double BackgroundScore { get; set; }
        public double TransparencyScore { get; set; }
    }
}
