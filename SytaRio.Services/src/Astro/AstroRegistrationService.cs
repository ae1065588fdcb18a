using System.IO;
using SytaRio.Astro.Imaging;
using SytaRio.Astro.Measure;
using SytaRio.Astro.Register;
using SytaRio.Core.Engine;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using SytaRio.Data.Repositories;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.Astro;

/// <summary>
/// Decides the reference frame of each session and aligns every accepted frame to it.
/// </summary>
public sealed class AstroRegistrationService : IAstroRegistrationService
{
    /// <summary>The channel whose signal defines the stars a frame is tracked by.</summary>
    private const int GreenChannel = 1;

    private readonly IAstroFileReader _reader;
    private readonly AstroSessionRepository _sessions;
    private readonly AstroFrameAnalysisRepository _analyses;
    private readonly AstroRegistrationRepository _registrations;
    private readonly ILogger<AstroRegistrationService> _logger;

    /// <summary>Initialises a new instance.</summary>
    public AstroRegistrationService(
        IAstroFileReader reader,
        AstroSessionRepository sessions,
        AstroFrameAnalysisRepository analyses,
        AstroRegistrationRepository registrations,
        ILogger<AstroRegistrationService> logger)
    {
        _reader = reader;
        _sessions = sessions;
        _analyses = analyses;
        _registrations = registrations;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<AstroRegistrationResult> RegisterAsync(string catalogFolderPath,
        IProgress<AstroRegistrationProgress>? progress = null, bool force = false,
        string? sessionKey = null, CancellationToken ct = default)
    {
        var folder = NormalizeFolder(catalogFolderPath);

        // The folder stays locked for the whole run, writes included.
        await using var access = await CatalogWorkAccess.AcquireFoldersAsync([folder], ct)
            .ConfigureAwait(false);

        var database = CatalogStoragePathResolver.ResolveDatabasePath(folder, true);
        // Only light frames and frames of unknown type are registered. A null sessionKey selects
        // every such session.
        var sessions = (await _sessions.GetSessionsAsync(database, ct).ConfigureAwait(false))
            .Where(s => s.FrameType is AstroFrameType.Light or AstroFrameType.Unknown)
            .Where(s => sessionKey is null
                || string.Equals(s.SessionKey, sessionKey, StringComparison.Ordinal))
            .ToList();

        var registered = 0;
        var failed = 0;
        var processed = 0;
        var secondField = 0;
        var cancelled = false;
        var references = new Dictionary<string, string>(StringComparer.Ordinal);

        // Counts every frame of the selected sessions, including ones that are skipped later. On a
        // rerun, Registered counts only this run's work and may stay below Total.
        var total = 0;
        foreach (var session in sessions)
        {
            total += (await _sessions.GetFramesAsync(database, session.SessionId, ct)
                .ConfigureAwait(false)).Count;
        }

        foreach (var session in sessions)
        {
            if (ct.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }

            // Analyses are looked up by session key, while frame counts above use the session id.
            var analyses = await _analyses.GetBySessionAsync(database, session.SessionKey, ct)
                .ConfigureAwait(false);
            if (analyses.Count == 0)
            {
                _logger.LogDebug(
                    "[ASTRO-REGISTER] {Session} has not been analysed, so no reference can be chosen.",
                    session.SessionKey);
                continue;
            }

            var reference = ChooseReference(analyses);
            // No frame had usable measurements, so the session is skipped without a log entry.
            if (reference is null)
            {
                continue;
            }
            // Recorded before the reference is read, so a session skipped just below still appears
            // in References.
            references[session.SessionKey] = reference.RelativePath;

            // A different reference than the recorded one invalidates everything already aligned
            // to the old one: every rotation and offset is measured from that frame.
            var existing = force
                ? []
                : await _registrations.GetBySessionAsync(database, session.SessionKey, ct)
                    .ConfigureAwait(false);
            // One row aligned to another path is enough to clear the whole session, since all
            // transforms must share one reference.
            var referenceChanged = existing.Count > 0 && !existing.All(r =>
                string.Equals(r.ReferenceRelativePath, reference.RelativePath,
                    StringComparison.OrdinalIgnoreCase));
            if (force || referenceChanged)
            {
                await _registrations.DeleteSessionAsync(database, session.SessionKey, ct)
                    .ConfigureAwait(false);
                existing = [];
            }

            // Only Registered and Reference rows are skipped on a rerun. Failed rows are retried
            // every time.
            var done = existing
                .Where(r => r.Status is AstroRegistrationStatus.Registered
                    or AstroRegistrationStatus.Reference)
                .Select(r => r.RelativePath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Detected once per session and reused as the target for every frame.
            var reference_stars = Detect(Path.Combine(folder, reference.RelativePath), ct);
            if (reference_stars is null)
            {
                _logger.LogWarning(
                    "[ASTRO-REGISTER] The reference {File} could not be read, so {Session} was skipped.",
                    reference.RelativePath, session.SessionKey);
                continue;
            }
            // Counts only sessions whose reference could be read.
            processed++;

            var rows = new List<AstroRegistration>();
            foreach (var analysis in analyses)
            {
                // Checked between frames so that the rows already built for this session are still
                // processed and written below.
                if (ct.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }
                if (done.Contains(analysis.RelativePath))
                {
                    continue;
                }

                progress?.Report(new AstroRegistrationProgress
                {
                    Registered = registered,
                    Total = total,
                    CurrentFileName = Path.GetFileName(analysis.RelativePath),
                    CurrentSession = session.DisplayName,
                });

                // The reference is stored with the identity transform and zero residual, and it is
                // counted as registered.
                if (string.Equals(analysis.RelativePath, reference.RelativePath,
                    StringComparison.OrdinalIgnoreCase))
                {
                    rows.Add(new AstroRegistration
                    {
                        RelativePath = analysis.RelativePath,
                        SessionKey = session.SessionKey,
                        ReferenceRelativePath = reference.RelativePath,
                        Status = AstroRegistrationStatus.Reference,
                        Transform = AstroTransform.Identity,
                        ResidualRms = 0d,
                        RegisteredUtc = DateTime.UtcNow,
                    });
                    registered++;
                    continue;
                }

                var stars = Detect(Path.Combine(folder, analysis.RelativePath), ct);
                if (stars is null)
                {
                    rows.Add(Failure(analysis, session.SessionKey, reference.RelativePath,
                        "the frame could not be read"));
                    failed++;
                    continue;
                }

                var matches = TriangleMatcher.Match(stars, reference_stars, ct: ct);
                var fit = TransformEstimator.Fit(stars, reference_stars, matches, ct: ct);
                // Re-estimating from the inliers is what turns "found a rotation" into the
                // rotation of this one frame: on a mosaic a rough estimate slides down to the
                // strongest panel and matches every frame to it.
                fit = TransformEstimator.Refine(stars, reference_stars, fit, ct: ct);

                if (!fit.Succeeded)
                {
                    rows.Add(Failure(analysis, session.SessionKey, reference.RelativePath,
                        fit.FailureReason));
                    failed++;
                    continue;
                }

                rows.Add(new AstroRegistration
                {
                    RelativePath = analysis.RelativePath,
                    SessionKey = session.SessionKey,
                    ReferenceRelativePath = reference.RelativePath,
                    Status = AstroRegistrationStatus.Registered,
                    Transform = fit.Transform,
                    InlierCount = fit.InlierCount,
                    CandidateCount = fit.CandidateCount,
                    ResidualRms = fit.ResidualRms,
                    RegisteredUtc = DateTime.UtcNow,
                });
                registered++;
            }

            // Runs before the upsert so that the rewritten failure reasons of a second-field group
            // are the ones stored. It only sees rows built in this run; earlier failures are not
            // in "done", so they are retried and appear here too.
            try
            {
                secondField += DescribeSecondField(folder, rows, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                cancelled = true;
            }

            if (rows.Count > 0)
            {
                // Written without the token: once a batch is built, a cancellation does not abort
                // the write itself.
                await _registrations.UpsertAsync(database, rows, CancellationToken.None)
                    .ConfigureAwait(false);
            }

            // Leaves only after the partial session has been written.
            if (cancelled)
            {
                break;
            }
        }

        _logger.LogInformation(
            "[ASTRO-REGISTER] {Registered} registered, {Failed} failed ({SecondField} of them a second field), {Sessions} sessions in {Folder}.",
            registered, failed, secondField, processed, folder);

        return new AstroRegistrationResult
        {
            FramesRegistered = registered,
            FramesFailed = failed,
            SessionsProcessed = processed,
            SecondFieldFrameCount = secondField,
            References = references,
            Cancelled = cancelled,
        };
    }

    /// <summary>
    /// Turns a run of unmatched frames that agree with one another into what they are: a second
    /// target.
    /// </summary>
    /// <remarks>
    /// A frame that fails against the reference is not broken in every case, and in an unguided
    /// session it is common not to be. When the session covers two fields, the later field's
    /// frames carry a completely different star pattern, so the matcher finds nothing to pair and
    /// rejects them - for what looks like no reason, because the frame itself is sound. Left as
    /// it stands, this stacks zero usable frames and says nothing about why, which is the most
    /// confusing outcome the pipeline can produce.
    ///
    /// The test is on the frames rather than the session: a session holding one clean field in
    /// the middle of a night and a different target at the end just failed part of its frames for
    /// the reason that is true, so marking it a split would relocate the wrong frames. What
    /// identifies a second field is that several frames fail to register against the reference yet
    /// register against one another - a group with a consistent geometry of its own. One such
    /// frame is reported as before; we only describe the field when there are enough of them to
    /// say so.
    /// </remarks>
    private int DescribeSecondField(string folder, List<AstroRegistration> rows,
        CancellationToken ct)
    {
        // Ordinal order makes the grouper's input and the sample names the same on every run.
        var failed = rows
            .Where(r => r.Status == AstroRegistrationStatus.Failed)
            .OrderBy(r => r.RelativePath, StringComparer.Ordinal)
            .ToList();

        // Two frames agree with each other trivially, so a group needs more than a couple before
        // the agreement means anything.
        if (failed.Count < 3)
        {
            return 0;
        }

        var stars = new List<IReadOnlyList<DetectedStar>>(failed.Count);
        var usable = new List<AstroRegistration>(failed.Count);
        // Unreadable frames are dropped here, so "stars" and "usable" stay index-aligned. The
        // grouper's indices therefore map into "usable", not "failed".
        foreach (var r in failed)
        {
            ct.ThrowIfCancellationRequested();
            var s = Detect(Path.Combine(folder, r.RelativePath), ct);
            if (s is null)
            {
                continue;
            }
            stars.Add(s);
            usable.Add(r);
        }

        var indices = FieldGrouper.LargestAgreeingGroup(stars, ct: ct);
        // May fall below three even though three or more failed, because unreadable frames were
        // dropped above.
        if (indices.Count < 3)
        {
            return 0;
        }

        var group = indices.Select(i => usable[i]).ToList();
        _logger.LogInformation(
            "[ASTRO-REGISTER] {Count} frames failed against the reference and align with each other; this looks like a second target inside one session.",
            group.Count);

        // Names the first three frames of the group, in ordinal path order.
        var sample = string.Join(", ", group.Take(3).Select(r => Path.GetFileName(r.RelativePath)));
        for (var i = 0; i < group.Count; i++)
        {
            var r = group[i];
            // The status stays Failed and only the reason changes, so these frames stay counted in
            // the caller's failed total. The returned count is a subset of it.
            var index = rows.IndexOf(r);
            if (index < 0)
            {
                continue;
            }
            rows[index] = new AstroRegistration
            {
                RelativePath = r.RelativePath,
                SessionKey = r.SessionKey,
                ReferenceRelativePath = r.ReferenceRelativePath,
                Status = AstroRegistrationStatus.Failed,
                Transform = r.Transform,
                InlierCount = r.InlierCount,
                CandidateCount = r.CandidateCount,
                ResidualRms = r.ResidualRms,
                FailureReason = $"does not align with the reference, but does align with {group.Count - 1} " +
                    $"other frames of this session ({sample}) - these look like a second target, and " +
                    "stack better in a folder of their own",
                RegisteredUtc = r.RegisteredUtc,
            };
        }
        return group.Count;
    }

    /// <summary>
    /// Chooses the reference frame of a session: of the usable frames, the one with the most
    /// stars for the narrowest FWHM and the lowest background noise.
    /// </summary>
    /// <returns>The reference, or <see langword="null"/> when the session has no analysed frame.</returns>
    public static AstroFrameAnalysis? ChooseReference(IReadOnlyList<AstroFrameAnalysis> analyses)
    {
        ArgumentNullException.ThrowIfNull(analyses);

        // Accepted frames first. When a session has none the best of the rest is still a usable
        // reference: with nothing accepted there is nothing better to stack, and refusing to pick
        // one would strand every registration in that session.
        var pool = analyses.Where(a =>
            a.Quality.Recommendation == AstroFrameRecommendation.Accept).ToList();
        if (pool.Count == 0)
        {
            pool = [.. analyses];
        }

        AstroFrameAnalysis? best = null;
        var bestScore = double.NegativeInfinity;

        foreach (var analysis in pool)
        {
            var m = analysis.Measurements;
            // Frames without stars or a positive measured FWHM and noise are not candidates. If
            // none qualifies the result is null, even with analysed frames present.
            if (m.StarCount <= 0 || !double.IsFinite(m.FwhmMedian) || m.FwhmMedian <= 0
                || m.BackgroundSigma <= 0)
            {
                continue;
            }
            // For example, 200 stars with FWHM 2.5 and background sigma 4 score 200 / (2.5 × 4) =
            // 20. More stars raise the score; wider stars or more noise lower it.
            var score = m.StarCount / (m.FwhmMedian * m.BackgroundSigma);
            // On a tie the ordinally smaller path wins, so the choice does not depend on the order
            // of the analyses.
            if (score > bestScore || (score == bestScore && best is not null
                && string.CompareOrdinal(analysis.RelativePath, best.RelativePath) < 0))
            {
                best = analysis;
                bestScore = score;
            }
        }
        return best;
    }

    /// <summary>
    /// NaN residual and identity transform mark that no fit exists for this frame.
    /// </summary>
    private static AstroRegistration Failure(AstroFrameAnalysis analysis, string sessionKey,
        string referencePath, string reason) => new()
    {
        RelativePath = analysis.RelativePath,
        SessionKey = sessionKey,
        ReferenceRelativePath = referencePath,
        Status = AstroRegistrationStatus.Failed,
        Transform = AstroTransform.Identity,
        ResidualRms = double.NaN,
        FailureReason = reason,
        RegisteredUtc = DateTime.UtcNow,
    };

    /// <summary>
    /// Re-reads a frame and detects the stars of its green channel.
    /// </summary>
    private IReadOnlyList<DetectedStar>? Detect(string filePath, CancellationToken ct)
    {
        try
        {
            using var source = _reader.Open(filePath, ct);
            if (source is null)
            {
                return null;
            }

            // Frames with fewer than two channels fall back to their last channel, so a mono frame
            // uses channel 0.
            var channel = source.GetChannel(Math.Min(GreenChannel, source.ChannelCount - 1), ct);
            var background = BackgroundEstimator.Estimate(channel, ct: ct);
            return StarDetector.Detect(channel, background, source.WhiteLevel, ct: ct);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "[ASTRO-REGISTER] {File} could not be read for registration.", filePath);
            return null;
        }
    }

    private static string NormalizeFolder(string catalogFolderPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogFolderPath);
        var full = FolderPaths.Full(catalogFolderPath);
        if (!Directory.Exists(full))
        {
            throw new DirectoryNotFoundException(full);
        }
        return full;
    }
}
