using SytaRio.Astro.Imaging;
using SytaRio.Astro.Measure;
using SytaRio.Astro.Weights;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.Astro;

/// <summary>
/// Weighs every frame of a selection and, when an assessor is installed, lets
/// it weigh the frames' clouds.
///
/// The per-frame weight comes from the quality report when the profile is
/// unweighted, and from the full weighting model otherwise. The per-cell map
/// and the confidence only exist when an assessor has run, so the classical
/// path touches none of this.
/// </summary>
public sealed class AstroWeightService
{
    /// <summary>
    /// Bytes of downscaled planes that stay in memory between measuring the
    /// session and assessing its frames. Past the cap a frame is still
    /// measured, but its plane is not held and is read again for assessment.
    /// </summary>
    private const long PlaneCacheBytes = 512L << 20;

    private readonly IAstroAiAssessmentService? _assessment;
    private readonly ILogger<AstroWeightService> _logger;

    public AstroWeightService(
        IAstroAiAssessmentService? assessment,
        ILogger<AstroWeightService> logger)
    {
        _assessment = assessment;
        _logger = logger;
    }

    /// <summary>
    /// The classical, synchronous path: every frame at its classical weight, no
    /// map, and an <c>Ai</c> block that records the assessor's status.
    /// </summary>
    public AstroWeighting Weigh(
        IReadOnlyList<AstroFrameAnalysis> analyses,
        WeightProfile? profile = null,
        bool useFrameWeights = true)
    {
        ArgumentNullException.ThrowIfNull(analyses);

        var baseline = BaselineOf(analyses);
        var frames = analyses.Select(analysis => new AstroFrameWeighting(
            analysis.RelativePath,
            useFrameWeights ? FrameWeightOf(analysis, baseline, profile) : 1.0,
            LocalWeights: null)).ToList();

        return new AstroWeighting(frames, _assessment?.Status ?? AstroAiStatus.NotInstalled);
    }

    /// <summary>
    /// Weighs a whole selection, consulting the assessor when one is installed.
    ///
    /// A frame the assessor cannot reach keeps its classical weight. The
    /// confidences of the assessed frames are read against the scale of the
    /// whole selection. The <c>Ai</c> block records the λ that was applied, or
    /// that no frame could be assessed.
    /// </summary>
    /// <param name="downscaled">
    /// Yields the located plane of one frame, and null for any whose load or
    /// locate fails.
    /// </param>
    /// <param name="influence">
    /// How strongly the assessment moves a frame's weight.
    /// </param>
    public async Task<AstroWeighting> WeighAsync(
        IReadOnlyList<AstroFrameAnalysis> analyses,
        Func<string, CancellationToken, Task<(float[] Data, int Width, int Height)?>> downscaled,
        AiInfluence influence,
        WeightProfile? profile = null,
        bool useFrameWeights = true,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(analyses);
        ArgumentNullException.ThrowIfNull(downscaled);

        var status = _assessment?.Status ?? AstroAiStatus.NotInstalled;

        // Nothing to learn from: either the model is absent / broken, or λ is
        // zero and no amount of inference can change a weight. Both produce the
        // classical result, and the difference is reported.
        if (influence.IsNone && status.State == AstroAiState.Ready)
        {
            // This check has to come before the next one. Ready with no influence reports
            // Disabled, while the next branch returns the assessor's own status unchanged.
            return Weigh(analyses, profile, useFrameWeights) with { Ai = AstroAiStatus.Disabled };
        }

        // This covers an absent assessor, one that is not Ready, and zero influence. Each of these
        // yields exactly the result of the synchronous path.
        if (_assessment is null || status.State != AstroAiState.Ready || influence.IsNone)
        {
            return Weigh(analyses, profile, useFrameWeights);
        }

        // The classical weights of the whole selection, computed once before
        // anything of it is assessed.
        var baseline = BaselineOf(analyses);

        // This array runs parallel to analyses, index for index. A null entry means the frame was
        // never assessed, so it keeps its classical weight below.
        var assessments = new AstroAiAssessment?[analyses.Count];

        (AstroSessionNoise? Noise, Dictionary<string, (float[] Data, int Width, int Height)>? Planes) session =
            (null, null);

        // Only a full-frame assessor is given the session's noise scale, and
        // the planes read while measuring it are reused for the assessment.
        if (_assessment.InputScope == AstroAiInputScope.FullFrame)
        {
            session = await MeasureSessionAsync(analyses, downscaled, ct).ConfigureAwait(false);
        }

        for (var i = 0; i < analyses.Count; i++)
        {
            // Cancellation is checked per frame. The catch below excludes
            // OperationCanceledException, so a cancel aborts the whole weighting instead of being
            // logged as one failed frame.
            ct.ThrowIfCancellationRequested();

            var analysis = analyses[i];
            try
            {
                (float[] Data, int Width, int Height)? plane;
                // This uses the plane held from measuring the session, which avoids a second load.
                // Frames past the cache cap are not held and are read again here.
                if (session.Planes is not null && session.Planes.TryGetValue(analysis.RelativePath, out var held))
                {
                    plane = held;
                }
                else
                {
                    plane = await downscaled(analysis.RelativePath, ct).ConfigureAwait(false);
                }

                // A frame whose load or locate failed is skipped and keeps its classical weight.
                if (plane is not { } located)
                {
                    continue;
                }

                assessments[i] = await _assessment
                    .AssessAsync(
                        located.Data,
                        located.Width,
                        located.Height,
                        analysis.Measurements.Width,
                        analysis.Measurements.Height,
                        session.Noise,
                        ct)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogWarning(
                    exception,
                    "[ASTRO-WEIGHT] Assessment failed for {Path}; weighting it classically.",
                    analysis.RelativePath);
            }
        }

        // The scale is built only from frames that were actually assessed. An unreachable frame
        // therefore cannot pull the relative confidences.
        var results = assessments.Where(result => result is not null).Select(result => result!).ToList();
        var scale = SessionScale.From(
            results.Select(result => result.FrameConfidence).ToList(),
            results.SelectMany(result => result.Cells).ToList());

        var frames = new List<AstroFrameWeighting>(analyses.Count);
        var consulted = 0;
        for (var i = 0; i < analyses.Count; i++)
        {
            var analysis = analyses[i];
            // The classical weight is always computed first. The assessment only adjusts it, so an
            // unassessed frame ends with exactly this value.
            var weight = useFrameWeights ? FrameWeightOf(analysis, baseline, profile) : 1.0;
            WeightMap? map = null;

            if (assessments[i] is { } result)
            {
                weight = WeightComposer.Compose(weight, scale.Relative(result.FrameConfidence), defectFree: true, influence);
                map = MapOf(result, scale, influence);
                consulted++;
            }

            frames.Add(new AstroFrameWeighting(analysis.RelativePath, weight, map));
        }

        _logger.LogInformation(
            "[ASTRO-WEIGHT] {Consulted} of {Total} frames were assessed at lambda {Lambda:0.00}.",
            consulted, analyses.Count, influence.Lambda);

        // When not a single frame was assessed, the Ai block reports a failure even though the
        // assessor was Ready. The frames still carry their classical weights.
        return new AstroWeighting(
            frames,
            consulted > 0
                ? status with { Lambda = influence.Lambda }
                : AstroAiStatus.Failed("no frame could be assessed"));
    }

    private async Task<(AstroSessionNoise? Noise, Dictionary<string, (float[] Data, int Width, int Height)>? Planes)> MeasureSessionAsync(
        IReadOnlyList<AstroFrameAnalysis> analyses,
        Func<string, CancellationToken, Task<(float[] Data, int Width, int Height)?>> downscaled,
        CancellationToken ct)
    {
        // Ordinal comparison means a path is found again only if it matches exactly, including
        // case.
        var planes = new Dictionary<string, (float[] Data, int Width, int Height)>(StringComparer.Ordinal);
        var medians = new List<double>(analyses.Count);
        var sigmas = new List<double>(analyses.Count);

        var bytes = 0L;
        foreach (var analysis in analyses)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // A plane that cannot be located still lets the loop continue. Such a frame simply
                // does not contribute to the session noise.
                if (await downscaled(analysis.RelativePath, ct).ConfigureAwait(false) is not { } located)
                {
                    continue;
                }

                var scale = NoiseScale.Measure(
                    located.Data,
                    located.Width,
                    located.Height,
                    NoiseEstimator.WholeFrameMad);

                // A frame whose noise cannot be measured may still have its plane cached for
                // assessment.
                if (scale is { } noise)
                {
                    medians.Add(noise.Median);
                    sigmas.Add(noise.Sigma);
                }

                // Planes are taken first come, first served. Once one frame no longer fits, a
                // later, smaller one may still fit. For example, a 1000×1000 plane is 4,000,000
                // bytes, so about 134 of them fit under the 536,870,912-byte cap.
                var planeBytes = (long)located.Data.Length * sizeof(float);
                if (bytes + planeBytes <= PlaneCacheBytes)
                {
                    planes[analysis.RelativePath] = located;
                    bytes += planeBytes;
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogWarning(
                    exception,
                    "[ASTRO-WEIGHT] {Path} could not be measured for the session scale.",
                    analysis.RelativePath);
            }
        }

        // With no measurable frame, no session noise is passed on, so each frame is assessed
        // alone. The cached planes are still returned so they are not read twice.
        if (medians.Count == 0)
        {
            _logger.LogWarning("[ASTRO-WEIGHT] No frame of this session could be measured; each is assessed alone.");
            return (null, planes.Count > 0 ? planes : null);
        }

        return (new AstroSessionNoise(Middle(medians), Middle(sigmas)),
            planes.Count > 0 ? planes : null);
    }

    // A two-element selection has no middle: the mean of the pair is what keeps
    // the scale free of a value that belongs to one of them.
    private static double Middle(List<double> values)
    {
        // This sorts the caller's list in place. Both lists passed in are local to
        // MeasureSessionAsync.
        values.Sort();
        var mid = values.Count / 2;
        return values.Count % 2 == 1
            ? values[mid]
            : (values[mid - 1] + values[mid]) / 2.0;
    }

    private static WeightMap? MapOf(AstroAiAssessment result, SessionScale scale, AiInfluence influence)
    {
        if (!result.HasCells || result.SourceWidth < 1 || result.SourceHeight < 1)
        {
            return null;
        }

        var (gridWidth, gridHeight) = WeightMap.GridFor(result.SourceWidth, result.SourceHeight);
        var weights = new float[gridWidth * gridHeight];
        var uniform = true;

        for (var y = 0; y < gridHeight; y++)
        {
            // The centre of each grid row is sampled into the assessor's cell rows. For example,
            // with gridHeight 8 and CellsY 4, row 3 gives 3.5*4/8 = 1.75, which becomes cell 1.
            // The clamp keeps rounding at the edge inside the cell range.
            var cellY = Math.Clamp((int)(((y + 0.5) * result.CellsY) / gridHeight), 0, result.CellsY - 1);
            for (var x = 0; x < gridWidth; x++)
            {
                var cellX = Math.Clamp((int)(((x + 0.5) * result.CellsX) / gridWidth), 0, result.CellsX - 1);
                var local = (float)WeightComposer.LocalWeight(
                    scale.RelativeCell(result.Cells[cellY * result.CellsX + cellX]),
                    influence);

                weights[y * gridWidth + x] = local;
                // The comparison is exact. Any local weight that differs from 1 in the slightest
                // keeps the map.
                if (local != 1f)
                {
                    uniform = false;
                }
            }
        }

        // A map of all ones carries no information; dropped here rather than
        // sent to the renderer to discover.
        return uniform ? null : new WeightMap(result.SourceWidth, result.SourceHeight, weights, gridWidth, gridHeight);
    }

    /// <summary>
    /// The session's BASELINE — the medians <c>WeightComposer.FrameWeight</c>
    /// ranks a frame against, computed once per weighting.
    /// </summary>
    private static SessionBaseline BaselineOf(IReadOnlyList<AstroFrameAnalysis> analyses) =>
        new(
            FrameCount: analyses.Count,
            FwhmMedian: Median(analyses.Select(analysis => analysis.Measurements.FwhmMedian)),
            BackgroundMedian: Median(analyses.Select(analysis => (double)analysis.Measurements.BackgroundMedian)),
            StarCountMedian: Median(analyses.Select(analysis => (double)analysis.Measurements.StarCount)),
            StarFluxMedian: Median(analyses.Select(analysis => analysis.Measurements.StarFluxMedian)),
            GradientFractionMedian: Median(analyses.Select(analysis => analysis.Measurements.GradientFraction)),
            SnrMedian: Median(analyses.Select(analysis => analysis.Measurements.SnrMedian)));

    /// <summary>
    /// The result is clamped to [0.01, 1]. The floor keeps every frame with a small positive
    /// weight, so none is zeroed out of the stack.
    /// </summary>
    private static double FrameWeightOf(AstroFrameAnalysis analysis, SessionBaseline baseline, WeightProfile? profile)
    {
        // With no profile, or one whose exponents are all unweighted, the
        // report's own weight is used; otherwise the full model.
        var unweighted = profile is not { } weights
                         || (weights.Snr == 1.0 && weights.Sharpness == 1.0 && weights.Roundness == 1.0);

        // 0.55 is passed to the weighting model as it stands.
        return Math.Clamp(
            unweighted
                ? analysis.Quality.Weight
                : WeightComposer.FrameWeight(analysis.Measurements, baseline, profile, 0.55),
            0.01,
            1.0);
    }

    private static double Median(IEnumerable<double> values)
    {
        // Non-finite measurements are dropped before the middle is taken. When none remain, NaN is
        // returned for that baseline field. For example, {2, NaN, 4, 6} gives 4.
        var sorted = values.Where(double.IsFinite).Order().ToList();
        if (sorted.Count == 0)
        {
            return double.NaN;
        }

        var mid = sorted.Count / 2;
        return sorted.Count % 2 == 0 ? 0.5 * (sorted[mid - 1] + sorted[mid]) : sorted[mid];
    }
}
