/*
 * Runs quality analysis over a catalog folder's light and unknown-type sessions. AnalyzeAsync
 * measures each stale frame with the injected frame analyzer. It then pools the new metrics with
 * the session's stored rows into a SessionBaseline, scores each new frame with FrameQualityScorer
 * and upserts the rows. RescoreAsync repeats only the scoring step, using stored measurements
 * turned back into FrameMetrics by ToMetrics. Both methods validate the path with NormalizeFolder,
 * hold the folder's work access for the whole pass, and resolve the catalog database with
 * createIfMissing set.
 */
using SytaRio.Astro.Measure;
using SytaRio.Core.Engine;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using SytaRio.Data.Repositories;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.Astro;

public sealed class AstroCatalogAnalysisService : IAstroCatalogAnalysisService
{
    private readonly IAstroFrameAnalysisService _analyzer;
    private readonly AstroSessionRepository _sessions;
    private readonly AstroFrameAnalysisRepository _analyses;
    private readonly ILogger<AstroCatalogAnalysisService> _logger;

    public AstroCatalogAnalysisService(
        IAstroFrameAnalysisService analyzer,
        AstroSessionRepository sessions,
        AstroFrameAnalysisRepository analyses,
        ILogger<AstroCatalogAnalysisService> logger)
    {
        _analyzer = analyzer;
        _sessions = sessions;
        _analyses = analyses;
        _logger = logger;
    }

    /// <summary>
    /// Measures every unanalyzed light frame of a catalog's stored sessions, stores the
    /// measurements, then scores the whole session against the session baseline and stores those too.
    ///
    /// Each session is scored once all its frames are measured, because quality is relative to the
    /// session it was shot in.
    /// </summary>
    public async Task<AstroAnalysisResult> AnalyzeAsync(
        string catalogFolderPath,
        IProgress<AstroAnalysisProgress>? progress = null,
        bool force = false,
        string? sessionKey = null,
        CancellationToken ct = default)
    {
        // Validation runs before the lock is taken, so a blank path or a missing directory throws
        // without acquiring work access.
        var folder = NormalizeFolder(catalogFolderPath);

        // The session table is rebuilt by other writers and the analysis rows key off relative
        // paths, so the whole pass has to run with the folder quiesced.
        await using var work = await CatalogWorkAccess.AcquireFoldersAsync(
            new[] {folder}, ct).ConfigureAwait(false);

        // Sessions whose frame type is neither Light nor Unknown are dropped. A non-null
        // sessionKey keeps only the session whose key matches exactly, case included; if no
        // session matches, the pass does nothing and returns zero counts.
        var database = CatalogStoragePathResolver.ResolveDatabasePath(folder, createIfMissing: true);
        var sessions = await _sessions.GetSessionsAsync(database, ct).ConfigureAwait(false);
        var lights = sessions
            .Where(s => s.FrameType is AstroFrameType.Light or AstroFrameType.Unknown)
            .Where(s => sessionKey == null
                        || string.Equals(s.SessionKey, sessionKey, StringComparison.Ordinal))
            .ToList();

        // skipped counts frames not reported stale, unreadable counts frames whose measurement
        // came back null, and scored counts sessions with at least one upserted row, not frames.
        var analyzed = 0;
        var skipped = 0;
        var unreadable = 0;
        var scored = 0;
        var cancelled = false;

        // Count frames first so progress reads as a fraction rather than a guess.
        var framesBySession = new Dictionary<Guid, IReadOnlyList<AstroSessionFrame>>();
        // Total also includes frames that will later be skipped as current, so progress reports
        // Skipped beside Analyzed.
        var total = 0;
        foreach (var session in lights)
        {
            var frames = await _sessions.GetFramesAsync(database, session.SessionId, ct)
                .ConfigureAwait(false);
            // The frame lists are cached here and reused by the second loop, so both loops work
            // from the same frames the total was computed from.
            framesBySession[session.SessionId] = frames;
            total += frames.Count;
        }

        foreach (var session in lights)
        {
            // Cancellation between sessions is recorded in the result instead of thrown.
            if (ct.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }
            var frames = framesBySession[session.SessionId];
            // An empty session gets no baseline, no rows and no scored count.
            if (frames.Count == 0) continue;

            var paths = frames.Select(f => f.RelativePath).ToList();
            // With force every path counts as stale; otherwise the repository decides which paths
            // need a new measurement.
            var stale = force
                ? paths
                : await _analyses.GetStaleAsync(database, paths, 1, ct)
                    .ConfigureAwait(false);
            // Matching ignores case. For example, 12 frames with 4 stale add 8 to skipped.
            var staleSet = stale.ToHashSet(StringComparer.OrdinalIgnoreCase);
            skipped += paths.Count - staleSet.Count;

            var measured = new Dictionary<string, (FrameMetrics Metrics, IReadOnlyList<AstroDefect> Defects)>(
                StringComparer.OrdinalIgnoreCase);

            foreach (var frame in frames)
            {
                // A cancel here only ends this session's frame loop. The frames already measured
                // are still scored and persisted below, and then the check at the end of the outer
                // loop stops it.
                if (ct.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }
                if (!staleSet.Contains(frame.RelativePath)) continue;

                // Reported before measuring, so Analyzed is the count completed before this file.
                progress?.Report(new AstroAnalysisProgress
                {
                    Analyzed = analyzed,
                    Total = total,
                    Skipped = skipped,
                    CurrentFileName = Path.GetFileName(frame.RelativePath),
                    CurrentSession = session.DisplayName
                });

                var path = Path.Combine(folder, frame.RelativePath);
                var result = await _analyzer.MeasureWithDefectsAsync(path, ct).ConfigureAwait(false);
                // A null measurement leaves any existing stored row for that frame untouched and
                // the frame unscored.
                if (result is null)
                {
                    unreadable++;
                    continue;
                }
                // Keyed by relative path without regard to case.
                measured[frame.RelativePath] = result.Value;
                analyzed++;
            }

            // Measurements already stored count toward the baseline, so a partial re-run does not
            // shift the baseline under frames it is about to keep.
            var stored = await _analyses.GetBySessionAsync(database, session.SessionKey, ct)
                .ConfigureAwait(false);

            // Stored rows for frames measured in this pass are excluded, so each frame enters the
            // baseline once, with its new values. For example, 3 re-measured frames plus 7 other
            // stored rows give a 10-frame baseline.
            var baseline = BuildBaseline(measured.Values.Select(v => v.Metrics).ToList(),
                stored.Where(a => !measured.ContainsKey(a.RelativePath)).ToList());

            var results = new List<AstroFrameAnalysis>(measured.Count);
            // Only frames measured in this pass get new scores; stored frames keep their earlier
            // quality even though the baseline now includes the new frames.
            foreach (var (path, (metrics, defects)) in measured)
            {
                var quality = FrameQualityScorer.Score(metrics, baseline, defects);
                results.Add(AstroFrameAnalysisService.ToAnalysis(path, session.SessionKey, metrics, quality, defects));
            }

            if (results.Count > 0)
            {
                // CancellationToken.None: the session score is computed, persist it rather than
                // losing the work to a cancel that arrived in this window.
                await _analyses.UpsertAsync(database, results, CancellationToken.None).ConfigureAwait(false);
                scored++;
            }

            // Breaks only after this session's results are persisted.
            if (cancelled) break;
        }

        _logger.LogInformation(
            "[ASTRO-ANALYSIS] {Analyzed} analyzed, {Skipped} already current, {Unreadable} unreadable, {Sessions} sessions in {Folder}.",
            analyzed, skipped, unreadable, scored, folder);

        return new AstroAnalysisResult
        {
            FramesAnalyzed = analyzed,
            FramesSkipped = skipped,
            FramesUnreadable = unreadable,
            SessionsScored = scored,
            Cancelled = cancelled
        };
    }

    /// <summary>
    /// Recomputes quality scores from the stored measurements without reading any pixels, using the
    /// current baseline formula. Cheap enough to run on demand.
    /// </summary>
    public async Task<int> RescoreAsync(string catalogFolderPath, CancellationToken ct = default)
    {
        var folder = NormalizeFolder(catalogFolderPath);
        await using var work = await CatalogWorkAccess.AcquireFoldersAsync(
            new[] {folder}, ct).ConfigureAwait(false);

        var database = CatalogStoragePathResolver.ResolveDatabasePath(folder, createIfMissing: true);
        var sessions = await _sessions.GetSessionsAsync(database, ct).ConfigureAwait(false);
        var lights = sessions.Where(s => s.FrameType is AstroFrameType.Light or AstroFrameType.Unknown);

        var rescored = 0;
        foreach (var session in lights)
        {
            // Unlike AnalyzeAsync, a cancel here throws, and sessions already upserted keep their
            // new scores.
            ct.ThrowIfCancellationRequested();
            var stored = await _analyses.GetBySessionAsync(database, session.SessionKey, ct).ConfigureAwait(false);
            if (stored.Count == 0) continue;

            // metrics stays index-aligned with stored, so metrics[i] is scored for stored[i].
            var metrics = stored.Select(ToMetrics).ToList();
            // The baseline is built from every stored frame of the session.
            var baseline = SessionBaseline.FromFrames(metrics);
            var rows = new List<AstroFrameAnalysis>(stored.Count);
            for (var i = 0; i < stored.Count; i++)
            {
                // Defects are not stored; a rescore of their effect needs a measurement pass.
                var quality = FrameQualityScorer.Score(metrics[i], baseline);
                // Measurements, timestamp and analyzer version are copied unchanged, so only
                // Quality differs from the stored row.
                rows.Add(new AstroFrameAnalysis
                {
                    RelativePath = stored[i].RelativePath,
                    SessionKey = session.SessionKey,
                    Measurements = stored[i].Measurements,
                    Quality = quality,
                    AnalyzedUtc = stored[i].AnalyzedUtc,
                    AnalyzerVersion = stored[i].AnalyzerVersion
                });
            }
            await _analyses.UpsertAsync(database, rows, ct).ConfigureAwait(false);
            // The return value counts frames, not sessions.
            rescored += rows.Count;
        }
        return rescored;
    }

    /// <summary>
    /// Combines newly measured metrics with stored ones into a single list for
    /// SessionBaseline.FromFrames.
    /// </summary>
    private static SessionBaseline BuildBaseline(
        IReadOnlyList<FrameMetrics> measured,
        IReadOnlyList<AstroFrameAnalysis> stored)
    {
        var all = new List<FrameMetrics>(measured.Count + stored.Count);
        all.AddRange(measured);
        all.AddRange(stored.Select(ToMetrics));
        return SessionBaseline.FromFrames(all);
    }

    /// <summary>
    /// Maps stored measurements back to FrameMetrics; the two quadrant fields are named differently
    /// on each side.
    /// </summary>
    private static FrameMetrics ToMetrics(AstroFrameAnalysis analysis)
    {
        var m = analysis.Measurements;
        return new FrameMetrics
        {
            Width = m.Width,
            Height = m.Height,
            BackgroundMedian = m.BackgroundMedian,
            BackgroundSigma = m.BackgroundSigma,
            BackgroundQuadrantMedian = m.BackgroundQuadrant,
            GradientAmplitude = m.GradientAmplitude,
            GradientFraction = m.GradientFraction,
            GradientAngleDegrees = m.GradientAngleDegrees,
            LocalContrast = m.LocalContrast,
            StarCount = m.StarCount,
            SaturatedStarCount = m.SaturatedStarCount,
            SaturatedSampleFraction = m.SaturatedSampleFraction,
            StarFluxMedian = m.StarFluxMedian,
            SnrMedian = m.SnrMedian,
            ShapesMeasured = m.ShapesMeasured,
            FwhmMedian = m.FwhmMedian,
            FwhmSigma = m.FwhmSigma,
            FwhmQuadrantMedian = m.FwhmQuadrant,
            EccentricityMedian = m.EccentricityMedian,
            ElongationAngleDegrees = m.ElongationAngleDegrees,
            ElongationCoherence = m.ElongationCoherence
        };
    }

    /// <summary>
    /// Throws ArgumentException for a null or blank path and DirectoryNotFoundException when the
    /// resolved full path does not exist.
    /// </summary>
    private static string NormalizeFolder(string catalogFolderPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogFolderPath);
        var folder = FolderPaths.Full(catalogFolderPath);
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
        return folder;
    }
}
