using SytaRio.Astro.Imaging;
using SytaRio.Core.Engine;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using SytaRio.Data.Repositories;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SytaRio.Services.Astro;

/// <summary>
/// Exports a catalogued folder as a dataset that a model can be fitted to.
///
/// <para>
/// Two kinds of row, because the question behind this export is "what would a
/// human have done", and there are two numbers that answer it.
/// </para>
/// <list type="bullet">
///   <item>
///     <description><c>label</c> is what the user decided. It is the target.</description>
///   </item>
///   <item>
///     <description><c>disagrees_with_scorer</c> marks the rows where the user overrode the
///     recommendation. Those rows are the whole of what the scorer is missing, and a dataset of
///     frames the scorer was right about teaches a model to repeat it.</description>
///   </item>
/// </list>
/// <para>
/// The reduced planes are written as <c>.npy</c> (see <see cref="NumpyWriter"/>) as float32
/// channel means. <c>frames.csv</c> carries every feature and every provenance column, so
/// <c>np.genfromtxt</c> reads it with no library at all.
/// </para>
/// <para>
/// Raw planes are still written: shape statistics cannot reconstruct the pixels, so shipping
/// only shapes would foreclose a model over the pixels themselves.
/// </para>
/// </summary>
public sealed class AstroTrainingSetExporter
{
    /// <summary>Bumped whenever the CSV column set changes, so a consumer can refuse a stale export.</summary>
    public const int FormatVersion = 1;

    private const string Header =
        "relative_path,plane,session_key,camera,telescope,focal_length,exposure,gain,observed,"
        + "label,label_source,inclusion,disagrees_with_scorer,scorer_recommendation,scorer_weight,scorer_confidence,scorer_reasons,"
        + "plane_width,plane_height,plane_downscale,plane_background_median,plane_white_level,"
        + "width,height,background_median,background_sigma,gradient_amplitude,gradient_fraction,gradient_angle,"
        + "local_contrast,star_count,saturated_star_count,saturated_sample_fraction,star_flux_median,snr_median,"
        + "shapes_measured,fwhm_median,fwhm_sigma,eccentricity_median,elongation_angle,elongation_coherence,"
        + "hot_pixel_count,dead_pixel_count,cosmic_ray_count,trail_count,unknown_transient_count,"
        + "background_quadrant,fwhm_quadrant";

    private readonly IAstroFileReader reader;
    private readonly AstroSessionRepository sessions;
    private readonly AstroFrameAnalysisRepository analyses;
    private readonly ILogger<AstroTrainingSetExporter> logger;

    public AstroTrainingSetExporter(
        IAstroFileReader reader,
        AstroSessionRepository sessions,
        AstroFrameAnalysisRepository analyses,
        ILogger<AstroTrainingSetExporter> logger)
    {
        this.reader = reader;
        this.sessions = sessions;
        this.analyses = analyses;
        this.logger = logger;
    }

    // ── Export ──────────────────────────────────────────────────────────────

    public async Task<AstroTrainingExportResult> ExportAsync(
        string catalogFolderPath,
        string outputDirectory,
        AstroTrainingExportOptions? options = null,
        IProgress<(int Done, int Total, string File)>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogFolderPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        options ??= AstroTrainingExportOptions.Default;

        var folder = Path.GetFullPath(catalogFolderPath);

        // The database is shared with scans and mutations, exactly like every folder-to-folder
        // move — this takes the same lease those use.
        await using var access = await CatalogWorkAccess.AcquireFoldersAsync([folder, Path.GetFullPath(outputDirectory)], ct).ConfigureAwait(false);

        var database = CatalogStoragePathResolver.ResolveDatabasePath(folder, false);
        if (!File.Exists(database))
        {
            logger.LogWarning("[ASTRO-DATASET] {Folder} has no catalogue to export.", folder);
            // No catalogue gives an empty result, and no directory or manifest is created.
            return new AstroTrainingExportResult(outputDirectory, 0, 0, 0, 0, 0, 0);
        }

        Directory.CreateDirectory(outputDirectory);
        var planeDirectory = Path.Combine(outputDirectory, "planes");
        if (options.WritePlanes)
            Directory.CreateDirectory(planeDirectory);

        var sessionRecords = await sessions.GetSessionsAsync(database, ct).ConfigureAwait(false);
        var rows = new List<Row>();
        foreach (var session in sessionRecords)
        {
            ct.ThrowIfCancellationRequested();

            var members = await sessions.GetFramesAsync(database, session.SessionId, ct).ConfigureAwait(false);
            var measured = (await analyses.GetBySessionAsync(database, session.SessionKey, ct).ConfigureAwait(false))
                .ToDictionary(a => a.RelativePath, StringComparer.OrdinalIgnoreCase);

            foreach (var member in members)
            {
                // An empty FrameTypes set means every frame type is exported.
                if (options.FrameTypes.Count > 0 && !options.FrameTypes.Contains(member.FrameType))
                    continue;
                if (!measured.TryGetValue(member.RelativePath, out var analysis))
                    continue;   // an unanalysed frame carries no features, and a model cannot use one

                rows.Add(new Row(session, member, analysis));
            }
        }

        logger.LogInformation(
            "[ASTRO-DATASET] {Folder}: {Rows} frames across {Sessions} sessions.",
            folder, rows.Count, sessionRecords.Count);

        var written = 0;
        var skipped = 0;
        var unreadable = 0;

        // ── Plane and features, per frame ──
        //
        // The CSV is built in memory and written in one call: appended when an earlier export
        // with the same columns is already there, written fresh otherwise.
        var csvPath = Path.Combine(outputDirectory, "frames.csv");
        // In append mode nothing de-duplicates. Exporting the same folder twice into the same
        // directory writes every frame's row a second time.
        var append = File.Exists(csvPath);
        if (append)
        {
            var existingHeader = (await File.ReadAllLinesAsync(csvPath, ct).ConfigureAwait(false)).FirstOrDefault() ?? string.Empty;
            // Only the header line is compared, byte for byte. The rows after it are not checked.
            if (!string.Equals(existingHeader, Header, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    csvPath +
                    " was written by a different build and its columns do not match. " +
                    "Export to an empty directory, or delete it.");
        }
        var csv = new StringBuilder();
        if (!append)
            csv.AppendLine(Header);

        for (var index = 0; index < rows.Count; index++)
        {
            ct.ThrowIfCancellationRequested();
            var row = rows[index];
            var plane = PlaneName(folder, row.Member.RelativePath);
            var planePath = Path.Combine(planeDirectory, plane);
            progress?.Report((index, rows.Count, row.Member.RelativePath));

            if (options.WritePlanes)
            {
                var frame = Path.Combine(folder, row.Member.RelativePath);
                // A plane that is resumed counts as skipped and is never counted as written. Its
                // CSV row still carries the plane path.
                if (options.Resume && File.Exists(planePath))
                {
                    // A plane that is already on disk costs a header read, not a decode.
                    row.Plane = ReadPlaneStatistics(planePath, frame, reader);
                    skipped++;
                }
                else
                {
                    row.Plane = TryWritePlane(frame, planePath, options, ct);
                    // A frame that cannot be read gets no CSV row at all. That is different from a
                    // resumed plane, whose statistics may be null but which keeps its row.
                    if (row.Plane is null)
                    {
                        unreadable++;
                        continue;
                    }
                    written++;
                }
            }

            csv.AppendLine(Format(row, options.WritePlanes ? "planes/" + plane : string.Empty, folder));
        }

        if (append)
            await File.AppendAllTextAsync(csvPath, csv.ToString(), new UTF8Encoding(false), ct).ConfigureAwait(false);
        else
            await File.WriteAllTextAsync(csvPath, csv.ToString(), new UTF8Encoding(false), ct).ConfigureAwait(false);

        // These counts cover every collected row, including frames that were later dropped as
        // unreadable, so they can exceed the number of rows in the CSV.
        var userLabelled = rows.Count(r => IsUserDecision(r.Member.Inclusion));
        var disagreements = rows.Count(Disagrees);

        var result = new AstroTrainingExportResult(
            outputDirectory,
            written,
            skipped,
            unreadable,
            rows.Select(r => r.Session.SessionKey).Distinct(StringComparer.Ordinal).Count(),
            userLabelled,
            disagreements);

        await WriteManifestAsync(outputDirectory, folder, options, result, ct).ConfigureAwait(false);

        logger.LogInformation(
            "[ASTRO-DATASET] {Written} planes written, {Skipped} already there, {Unreadable} unreadable; "
            + "{Labelled} frames carry a user decision and {Disagreements} of those disagree with the scorer.",
            written, skipped, unreadable, userLabelled, disagreements);

        return result;
    }

    /// <summary>
    /// Only Included and Rejected count as a decision. Any other inclusion state gives an empty
    /// label and never counts as a disagreement.
    /// </summary>
    private static bool IsUserDecision(AstroSessionInclusion inclusion) =>
        inclusion is AstroSessionInclusion.Included or AstroSessionInclusion.Rejected;

    private static bool Disagrees(Row row)
    {
        if (!IsUserDecision(row.Member.Inclusion))
            return false;

        // The scorer is read as rejecting only when its recommendation is Reject. Every other
        // recommendation counts as keeping the frame.
        var scorerRejects = row.Analysis.Quality.Recommendation == AstroFrameRecommendation.Reject;
        var userRejects = row.Member.Inclusion == AstroSessionInclusion.Rejected;
        return scorerRejects != userRejects;
    }

    // ── Plane ───────────────────────────────────────────────────────────────
    //
    // A block *mean*, not a decimation. Sampling here would put one frame's aliasing into the
    // training set and then learn to reproduce it.

    private static string PlaneName(string folder, string relativePath)
    {
        // The catalogue's own identity, lower-cased. Raw paths collide on Windows and port to nothing.
        var key = Path.Combine(folder, relativePath).ToLowerInvariant();
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return Sanitize(Path.GetFileNameWithoutExtension(relativePath)) + "_" +
               Convert.ToHexString(digest)[..12].ToLowerInvariant() + ".npy";
    }

    private static string Sanitize(string value) =>
        new(value.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray());

    // ── Output ──────────────────────────────────────────────────────────────

    private PlaneStatistics? TryWritePlane(string filePath, string planePath, AstroTrainingExportOptions options, CancellationToken ct)
    {
        // A frame the reader cannot open is skipped, not exported.
        try
        {
            using var source = reader.Open(filePath, ct);
            if (source is null)
                return null;

            var width = source.Width;
            var height = source.Height;
            if (width < 1 || height < 1)
                return null;

            // Integer downscale only, and at least 1:1 on the long side.
            var downscale = Math.Max(1, (int)Math.Ceiling(Math.Max(width, height) / (double)options.LongSide));
            var planeWidth = Math.Max(1, width / downscale);
            var planeHeight = Math.Max(1, height / downscale);

            var sum = new double[(long)planeWidth * planeHeight];
            var count = new int[sum.Length];
            // One band holds downscale full rows of one channel, and it is reused for every band
            // row. Its size scales with width times downscale, not with the whole frame.
            var band = new float[(long)downscale * width];

            for (var channel = 0; channel < source.ChannelCount; channel++)
            {
                for (var py = 0; py < planeHeight; py++)
                {
                    ct.ThrowIfCancellationRequested();
                    // Rows are read from py * downscale onward. Because planeHeight is height /
                    // downscale, the last partial band of rows is never read.
                    source.ReadRows(channel, py * downscale, downscale, band, ct);
                    for (var dy = 0; dy < downscale; dy++)
                    {
                        var rowOffset = dy * width;
                        // The inner bound is planeWidth * downscale, not width, so the trailing
                        // columns that do not fill a whole block are dropped. With width 1000 and
                        // downscale 3, the plane is 333 wide and columns 999 onward never reach a
                        // cell.
                        for (var px = 0; px < planeWidth * downscale; px++)
                        {
                            var value = band[rowOffset + px];
                            // Non-finite samples are left out of both sum and count, so a block
                            // with no finite pixel ends as NaN rather than zero.
                            if (!float.IsFinite(value))
                                continue;

                            // Cell index example: py 2, px 7, downscale 3, planeWidth 333 gives
                            // cell 2 * 333 + 2 = 668. The same cell collects every channel, so the
                            // stored value is the mean over all channels and all finite pixels in
                            // the block.
                            var cell = py * planeWidth + px / downscale;
                            sum[cell] += value;
                            count[cell]++;
                        }
                    }
                }
            }

            var plane = new float[sum.Length];
            for (var i = 0; i < plane.Length; i++)
                plane[i] = count[i] > 0 ? (float)(sum[i] / count[i]) : float.NaN;

            NumpyWriter.WriteFloat32(planePath, plane, planeHeight, planeWidth);

            return new PlaneStatistics(planeWidth, planeHeight, downscale, MedianOfFinite(plane), source.WhiteLevel);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "[ASTRO-DATASET] {File} could not be exported.", filePath);
            return null;
        }
    }

    private static double MedianOfFinite(float[] samples)
    {
        var finite = samples.Where(float.IsFinite).Order().ToArray();
        if (finite.Length == 0)
            return double.NaN;
        var mid = finite.Length / 2;
        // An even count averages the two middle values, so 4 finite samples 1, 2, 3, 9 give 2.5.
        return finite.Length % 2 == 0 ? 0.5 * (finite[mid - 1] + finite[mid]) : finite[mid];
    }

    /// <summary>
    /// Plane statistics taken from a plane that is already on disk, without decoding the frame.
    /// <para>
    /// The plane geometry is exact — its <c>.npy</c> header records it. The downscale factor is
    /// recovered by dividing the frame's width, read from its geometry, by the plane's width.
    /// <see cref="PlaneStatistics.WhiteLevel"/> is not stored per plane, so it is reported as NaN here.
    /// </para>
    /// </summary>
    private static PlaneStatistics? ReadPlaneStatistics(string planePath, string filePath, IAstroFileReader reader)
    {
        try
        {
            var (data, rows, columns) = NumpyWriter.ReadFloat32(planePath);
            if (rows < 1 || columns < 1)
                return null;

            // Only the geometry is read, not the pixels. That is what makes a resumed plane cheap.
            var geometry = reader.TryReadGeometry(filePath, default);
            // The factor is recovered by integer division, so it is exact only when the frame
            // width divides evenly. Example: width 1000 and 333 columns give 3. When the geometry
            // cannot be read, it falls back to 1.
            var downscale = geometry is not null && columns > 0 ? Math.Max(1, geometry.Width / columns) : 1;
            var background = MedianOfFinite(data);
            return new PlaneStatistics(columns, rows, downscale, background, WhiteLevel: double.NaN);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string Format(Row row, string plane, string folder)
    {
        var measurement = row.Analysis.Measurements;
        var quality = row.Analysis.Quality;

        var label = row.Member.Inclusion switch
        {
            AstroSessionInclusion.Included => "1",
            AstroSessionInclusion.Rejected => "0",
            _ => string.Empty,
        };

        var fields = new[]
        {
            Text(row.Member.RelativePath),
            Text(plane),
            Text(row.Session.SessionKey),
            Text(row.Session.Instrument),
            Text(row.Session.Telescope),
            Number(row.Session.FocalLengthMm ?? double.NaN),
            Number(row.Session.ExposureSeconds ?? double.NaN),
            Number(row.Session.Gain ?? double.NaN),
            Text(row.Member.Observed?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty),

            label,
            Text(IsUserDecision(row.Member.Inclusion) ? "user" : "none"),
            Text(row.Member.Inclusion.ToString()),
            Disagrees(row) ? "1" : "0",
            Text(quality.Recommendation.ToString()),
            Number(quality.Weight),
            Number(quality.Confidence),
            Text(string.Join(" ", quality.Reasons)),

            Number(row.Plane?.Width ?? 0),
            Number(row.Plane?.Height ?? 0),
            Number(row.Plane?.Downscale ?? 0),
            Number(row.Plane?.BackgroundMedian ?? double.NaN),
            Number(row.Plane?.WhiteLevel ?? double.NaN),

            Number(measurement.Width),
            Number(measurement.Height),
            Number(measurement.BackgroundMedian),
            Number(measurement.BackgroundSigma),
            Number(measurement.GradientAmplitude),
            Number(measurement.GradientFraction),
            Number(measurement.GradientAngleDegrees),
            Number(measurement.LocalContrast),

            Number(measurement.StarCount),
            Number(measurement.SaturatedStarCount),
            Number(measurement.SaturatedSampleFraction),
            Number(measurement.StarFluxMedian),
            Number(measurement.SnrMedian),
            Number(measurement.ShapesMeasured),
            Number(measurement.FwhmMedian),
            Number(measurement.FwhmSigma),
            Number(measurement.EccentricityMedian),
            Number(measurement.ElongationAngleDegrees),
            Number(measurement.ElongationCoherence),

            Number(measurement.HotPixelCount),
            Number(measurement.DeadPixelCount),
            Number(measurement.CosmicRayCount),
            Number(measurement.TrailCount),
            Number(measurement.UnknownTransientCount),

            Text(string.Join(" ", measurement.BackgroundQuadrant.Select(v => Number(v)))),
            Text(string.Join(" ", measurement.FwhmQuadrant.Select(Number))),
        };
        return string.Join(",", fields);
    }

    // ── Formatting ──────────────────────────────────────────────────────────

    private static string Number(double value) =>
        // 'R' is the shortest string that round-trips, so Python's float() recovers the exact
        // double. A fixed rounding here would make a refit against the export disagree with
        // the scores it came from.
        double.IsFinite(value) ? value.ToString("R", CultureInfo.InvariantCulture) : string.Empty;

    private static string Number(int value) =>
        value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// RFC 4180 quoting. A path or a session key could contain a comma or a quote, and a
    /// training set that silently shifts columns is the worst possible way to find that out.
    /// </summary>
    private static string Text(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;
        // A lone carriage return is not quoted. Only a comma, a double quote or a line feed
        // triggers quoting.
        if (!value.Contains(',') && !value.Contains('"') && !value.Contains('\n'))
            return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    private static async Task WriteManifestAsync(
        string outputDirectory,
        string catalogFolder,
        AstroTrainingExportOptions options,
        AstroTrainingExportResult result,
        CancellationToken ct)
    {
        var manifest = new
        {
            formatVersion = FormatVersion,
            exportedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            catalogFolder,
            planeDownscale = options.LongSide,
            planeDtype = "float32",
            planeLayout = "row-major, shape (height, width), channel mean, sensor units, NaN where no data",
            framesWritten = result.FramesWritten,
            framesSkipped = result.FramesSkipped,
            framesUnreadable = result.FramesUnreadable,
            sessions = result.SessionCount,
            userLabelledFrames = result.UserLabelCount,
            scorerDisagreements = result.DisagreementCount,
            targetColumn = "label",
            note = "scorer_weight and scorer_recommendation are NOT training targets. "
                 + "They are a closed-form function of the feature columns, so a model fitted to "
                 + "them learns the formula and nothing else. The target is `label` (the user's "
                 + "own decision) and the rows that matter are those with disagrees_with_scorer=1.",
        };

        await File.WriteAllTextAsync(
            Path.Combine(outputDirectory, "manifest.json"),
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }),
            ct).ConfigureAwait(false);
    }

    private sealed record Row(AstroSessionRecord Session, AstroSessionFrame Member, AstroFrameAnalysis Analysis)
    {
        public PlaneStatistics? Plane { get; set; }
    }

    /// <summary>What one plane reduction produced, which is all the CSV needs to know about it.</summary>
    public sealed record PlaneStatistics(int Width, int Height, int Downscale, double BackgroundMedian, double WhiteLevel);
}
