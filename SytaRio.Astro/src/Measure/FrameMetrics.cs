// SytaRio.Astro — the measurements a value gate and focus need: background level, gradient,
// saturation, star count and shape. Works on a linear plane.
//
// "Value-gatable criteria": each of these is a number a session can keep/reject on. Background,
// gradient and saturation reject through thin cloud and over-exposure; star count and star shape
// are what focus optimisation drives. Computing them here — from an already-built BackgroundModel
// and StarField — keeps the cost to one star-shape fit per star rather than rebuilding the whole
// analysis chain.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SytaRio.Astro.Imaging;

namespace SytaRio.Astro.Measure;

/// <summary>Everything a value gate / focus optimiser reads off an extracted frame.</summary>
public sealed record FrameMetrics
{
    /// <summary>Number of image quadrants the per-quadrant values are reported over: pinpointing
    /// trouble (this quadrant is bright, this one's stars elongate) needs the image split, not
    /// just a whole-frame average.</summary>
    public const int QuadrantCount = 4;

    public required int Width { get; init; }
    public required int Height { get; init; }

    /// <summary>Background height of the plane (estimator output).</summary>
    public required float BackgroundMedian { get; init; }

    /// <summary>Robust noise of the plane (estimator output).</summary>
    public required float BackgroundSigma { get; init; }

    /// <summary>Per-quadrant background height (medians of the background map's cells in each quadrant) — a
    /// vignette / glow leaning on one side shows here even when the whole-frame median hides it.
    /// Indexed <c>x + 2y</c> over the map's cell grid.</summary>
    public required System.Collections.Generic.IReadOnlyList<float> BackgroundQuadrantMedian { get; init; }

    /// <summary>Gradient amplitude of the background map (estimator output), in the plane's units.
    /// Comparable across frames of one camera; see <see cref="GradientFraction"/> for the unit-free form.</summary>
    public required double GradientAmplitude { get; init; }

    /// <summary>Relative background slope: <see cref="GradientAmplitude"/> / <see cref="BackgroundMedian"/>,
    /// dimensionless, so comparable across frames, sessions and cameras. 0 while the background median
    /// is not positive (black-clamped or broken plane), where the ratio would be meaningless.</summary>
    public required double GradientFraction { get; init; }

    /// <summary>Direction of the gradient (estimator output), degrees — which side of the frame is
    /// the bright one.</summary>
    public required double GradientAngleDegrees { get; init; }

    /// <summary>Local-structure metric of the background map (estimator output) — high where the
    /// background changes on scales the frame resolves (nebulosity, edges of bright extended objects).</summary>
    public required float LocalContrast { get; init; }

    /// <summary>Stars detected on the plane.</summary>
    public required int StarCount { get; init; }

    /// <summary>Detected stars flagged as saturated by the detector.</summary>
    public required int SaturatedStarCount { get; init; }

    /// <summary>Fraction of all plane pixels at or above the saturation level — the whole-frame
    /// counterpart of <see cref="SaturatedStarCount"/> (a bright star's halo and a small bright
    /// cloud both raise it even when the star-core count stays 0).</summary>
    public required double SaturatedSampleFraction { get; init; }

    /// <summary>Median of the detected stars' fluxes — a transparency yardstick for the frame: a frame
    /// whose stars dim well below the session's run points at thin cloud even when its stars are still
    /// numerous and round. Read it together with <see cref="SnrMedian"/>.</summary>
    public required double StarFluxMedian { get; init; }

    /// <summary>Median peak-over-background SNR of the shape-sampled (brightest-first) stars: each star's
    /// background-subtracted peak divided by the local per-pixel sigma. Stars whose SNR is not finite
    /// or not positive are left out.</summary>
    public required double SnrMedian { get; init; }

    /// <summary>Stars included in <see cref="FwhmMedian"/>/<see cref="EccentricityMedian"/> — at most
    /// the shape sample count, fewer where a star's shape fit fails.</summary>
    public required int ShapesMeasured { get; init; }

    /// <summary>Median Gaussian FWHM (pixels) over the measured stars — the focus/seeing score.</summary>
    public required double FwhmMedian { get; init; }

    /// <summary>Scaled MAD of the per-star FWHMs — how consistent the PSF is across the field.</summary>
    public required double FwhmSigma { get; init; }

    /// <summary>Per-quadrant median FWHM — a one-sided blur (tilt) shows here even when the
    /// whole-field median holds. Indexed like <see cref="BackgroundQuadrantMedian"/> (<c>x + 2y</c>);
    /// an empty quadrant's value is NaN (no measured star there).</summary>
    public required System.Collections.Generic.IReadOnlyList<double> FwhmQuadrantMedian { get; init; }

    /// <summary>Median eccentricity over the measured stars: 0 = circular, → 1 = streaked.</summary>
    public required double EccentricityMedian { get; init; }

    /// <summary>Mean position angle of the measured stars' elongation, degrees — the direction the
    /// field's stars are stretched in. Coma, wind, tracking error and collimation all produce it, so it
    /// describes the star shapes, not their cause. 0 where no star clears the eccentricity floor.</summary>
    public required double ElongationAngleDegrees { get; init; }

    /// <summary>Resultant/scalar ratio of that elongation vote — 1 = a consistent direction across
    /// the field down to ~0 for an isotropic field; the strength gate for <see cref="ElongationAngleDegrees"/>.
    /// 0 where no star clears <c>FrameMetricsOptions.ElongationVoteMinimum</c>.</summary>
    public required double ElongationCoherence { get; init; }
}

/// <summary>Tunables for the aggregate numbers.</summary>
public sealed record FrameMetricsOptions
{
    /// <summary>Stars given shape (FWHM/eccentricity) measurements, taken from the start of the star field;
    /// <c>StarCount</c> always reports the whole detected field.</summary>
    public int ShapeSampleCount { get; init; } = 500;

    /// <summary>Fraction of the white level above which a pixel counts as saturated.</summary>
    public double SaturationFraction { get; init; } = 0.99;

    /// <summary>Eccentricity floor for a star's elongation to vote in
    /// <see cref="FrameMetrics.ElongationAngleDegrees"/>: a near-round star's angle is mostly PSF noise.</summary>
    public double ElongationVoteMinimum { get; init; } = 0.3;

    /// <summary>The default options: 500 stars, 0.99 saturation fraction, 0.3 elongation vote floor.</summary>
    public static FrameMetricsOptions Default { get; } = new();
}

/// <summary>
/// Computes <see cref="FrameMetrics"/> from a plane. The standalone path re-derives the background and
/// stars, so a caller that already has those should pass them in instead.
/// </summary>
public static class FrameMetricsCalculator
{
    /// <summary>Builds the background model and star field first, then <see cref="Compute(FloatPlane, BackgroundModel, StarField, float, FrameMetricsOptions?, CancellationToken)"/> over them — for a caller that has neither.</summary>
    /// <param name="plane">The linear plane.</param>
    /// <param name="whiteLevel">The plane's white level, passed to star detection and the saturation measures.</param>
    /// <param name="options">How many stars get a shape fit, and the saturation fraction — <see cref="FrameMetricsOptions.Default"/> when <c>null</c>.</param>
    /// <param name="backgroundOptions">Tunables for the background estimator; <c>null</c> = its defaults.</param>
    /// <param name="starOptions">Tunables for star detection; <c>null</c> = its defaults.</param>
    /// <param name="ct">Cancellation.</param>
    public static FrameMetrics Compute(FloatPlane plane, float whiteLevel, FrameMetricsOptions? options = null,
        BackgroundOptions? backgroundOptions = null, StarDetectionOptions? starOptions = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plane);
        // The background must exist before detection, because the detector takes it as input.
        var background = BackgroundEstimator.Estimate(plane, backgroundOptions, ct);
        var stars = StarDetector.Detect(plane, background, whiteLevel, starOptions, ct);
        return Compute(plane, background, stars, whiteLevel, options, ct);
    }

    /// <summary>The aggregate numbers from an already-built background model and star field.</summary>
    /// <param name="plane">The plane <paramref name="background"/> and <paramref name="stars"/> were built from.</param>
    /// <param name="background">That same plane's background model.</param>
    /// <param name="stars">That same plane's detected star field — <see cref="StarField.TotalDetected"/> feeds <see cref="FrameMetrics.StarCount"/>, and up to <see cref="FrameMetricsOptions.ShapeSampleCount"/> of them get a shape fit.</param>
    /// <param name="whiteLevel">The plane's white level — scaled by the saturation fraction it sets the pixel level for <see cref="FrameMetrics.SaturatedSampleFraction"/>; 0 or negative counts nothing.</param>
    /// <param name="options">How many stars get a shape fit, and the saturation fraction — <see cref="FrameMetricsOptions.Default"/> when <c>null</c>.</param>
    /// <param name="ct">Cancellation, checked per shape fit and per row for saturation.</param>
    public static FrameMetrics Compute(FloatPlane plane, BackgroundModel background, StarField stars,
        float whiteLevel, FrameMetricsOptions? options = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plane);
        ArgumentNullException.ThrowIfNull(background);
        ArgumentNullException.ThrowIfNull(stars);
        options ??= FrameMetricsOptions.Default;

        // Only the first ShapeSampleCount stars get a shape fit; StarCount below still reports the
        // whole detected field (TotalDetected).
        int count = Math.Min(stars.Count, Math.Max(1, options.ShapeSampleCount));
        var fwhm = new List<double>(count);
        var ecc = new List<double>(count);
        var quadrantFwhm = new List<double>[FrameMetrics.QuadrantCount];
        for (int q = 0; q < FrameMetrics.QuadrantCount; q++) quadrantFwhm[q] = new List<double>();
        // The elongation vote: each star votes 2θ on the circle, cos/sin sums weighted by
        // eccentricity — line direction has no sense, so opposite angles agree; the resultant's
        // angle and length are the score.
        double voteCos = 0, voteSin = 0, voteWeight = 0;

        for (int i = 0; i < count; i++)
        {
            // Cancellation is checked once per star, since each PSF fit is the costly step.
            ct.ThrowIfCancellationRequested();
            var star = stars[i];
            var shape = PsfFitter.Fit(plane, background, star);
            // A failed fit drops the star from every shape list, which is why ShapesMeasured can
            // be below count.
            if (shape is null) continue;
            fwhm.Add(shape.Fwhm);
            ecc.Add(shape.Eccentricity);
            // The quadrant comes from the detector's position, not from the fit.
            quadrantFwhm[QuadrantOf(plane, star.X, star.Y)].Add(shape.Fwhm);
            if (shape.Eccentricity >= options.ElongationVoteMinimum)
            {
                double weight = shape.Eccentricity;
                // The angle is doubled before going onto the circle, so an axis and its opposite
                // (θ and θ + 180°) vote the same way. Degrees are converted to radians for
                // Math.Cos/Sin.
                double angle = 2 * shape.PositionAngleDegrees * Math.PI / 180d;
                voteCos += weight * Math.Cos(angle);
                voteSin += weight * Math.Sin(angle);
                voteWeight += weight;
            }
        }

        double elongationAngle, elongationCoherence;
        if (voteWeight > 0)
        {
            // Halving the vote angle undoes the doubling, so the result lands in (-90°, 90°].
            // Stars at 10° and 190° both vote 20° and agree. Stars at 0° and 90° vote 0° and 180°
            // and cancel.
            double resultantAngle = 0.5 * Math.Atan2(voteSin, voteCos) * 180d / Math.PI;
            // Dividing by the summed weights keeps coherence in [0, 1]. Two stars of eccentricity
            // 0.5 at 0° and 90° give cos sum 0.5 − 0.5 = 0, so coherence is 0. Both at 0° give 1.0
            // / 1.0 = 1.
            double resultant = Math.Sqrt(voteCos * voteCos + voteSin * voteSin) / voteWeight;
            elongationAngle = resultantAngle;
            elongationCoherence = resultant;
        }
        else
        {
            // With no voting star, the angle is reported as 0. Coherence 0 is what tells this case
            // apart from a real 0° direction.
            elongationAngle = 0;
            elongationCoherence = 0;
        }
        double fwhmMedian = MedianOf(fwhm);
        // A white level that is zero, negative or NaN fails the test and becomes +∞.
        // SaturatedFraction then returns 0 instead of counting. Example: 65535 × 0.99 = 64879.65.
        float saturation = whiteLevel > 0 ? (float)(whiteLevel * options.SaturationFraction) : float.PositiveInfinity;
        return new FrameMetrics
        {
            Width = plane.Width,
            Height = plane.Height,
            BackgroundMedian = background.Median,
            BackgroundSigma = background.Sigma,
            BackgroundQuadrantMedian = QuadrantBackground(background),
            GradientAmplitude = background.GradientAmplitude,
            GradientFraction = background.Median > 0
                ? background.GradientAmplitude / background.Median : 0d,
            GradientAngleDegrees = background.GradientAngleDegrees,
            LocalContrast = background.LocalContrast,
            StarCount = stars.TotalDetected,
            SaturatedStarCount = CountSaturated(stars),
            SaturatedSampleFraction = SaturatedFraction(plane, saturation, ct),
            StarFluxMedian = MedianOf(stars.Select(s => (double)s.Flux).ToList()),
            SnrMedian = MedianOf(stars.Take(count).Select(s => Snr(background, s)).Where(v => double.IsFinite(v) && v > 0).ToList()),
            ShapesMeasured = fwhm.Count,
            FwhmMedian = fwhmMedian,
            FwhmSigma = MedianAbsoluteDeviation(fwhm, fwhmMedian),
            FwhmQuadrantMedian = quadrantFwhm.Select(MedianOf).ToArray(),
            EccentricityMedian = MedianOf(ecc),
            ElongationAngleDegrees = elongationAngle,
            ElongationCoherence = elongationCoherence,
        };
    }

    /// <summary>A detected star's background-subtracted peak over the local per-pixel sigma at the
    /// star's rounded position; NaN where that sigma is not positive.</summary>
    private static double Snr(BackgroundModel background, DetectedStar star)
    {
        // Math.Round rounds halves to even by default, so 2.5 → 2 and 3.5 → 4.
        int x = (int)Math.Round(star.X), y = (int)Math.Round(star.Y);
        float sigma = background.SigmaAt(x, y);
        // Peak minus the local background over the local sigma. A non-positive sigma gives NaN,
        // which the SnrMedian filter drops.
        return sigma > 0 ? (star.Peak - background.SampleAt(x, y)) / sigma : double.NaN;
    }

    private static int CountSaturated(StarField stars)
    {
        int n = 0;
        // This counts over the whole enumerated field, not just the shape sample.
        foreach (var star in stars) if (star.Saturated) n++;
        return n;
    }

    private static double SaturatedFraction(FloatPlane plane, float saturationLevel, CancellationToken ct)
    {
        if (!float.IsFinite(saturationLevel)) return 0;
        long n = 0;
        for (int y = 0; y < plane.Height; y++)
        {
            ct.ThrowIfCancellationRequested();
            var row = plane.Row(y);
            for (int x = 0; x < row.Length; x++) if (row[x] >= saturationLevel) n++;
        }
        // The pixel count is taken as a long so Width × Height cannot overflow int. A 0×0 plane
        // gives 0/0 = NaN.
        return n / (double)((long)plane.Width * plane.Height);
    }

    private static int QuadrantOf(FloatPlane plane, double x, double y)
    {
        // The split is at the exact half. With width 5 the boundary is 2.5, so column 2 is on the
        // low side. Index = (x half) + 2 × (y half), matching the background buckets.
        bool right = x >= plane.Width / 2.0;
        bool top = y >= plane.Height / 2.0;
        return (right ? 1 : 0) + (top ? 2 : 0);
    }

    private static IReadOnlyList<float> QuadrantBackground(BackgroundModel background)
    {
        var buckets = new List<float>[FrameMetrics.QuadrantCount];
        for (int q = 0; q < FrameMetrics.QuadrantCount; q++) buckets[q] = new List<float>();
        for (int y = 0; y < background.CellsY; y++)
        {
            // The same half rule applies on the cell grid. With CellsY = 3, rows 0–1 go to the low
            // half and row 2 to the high half. With a single cell row, the high-y quadrants stay
            // empty.
            int qy = y >= background.CellsY / 2.0 ? 2 : 0;
            for (int x = 0; x < background.CellsX; x++)
            {
                int qx = x >= background.CellsX / 2.0 ? 1 : 0;
                // CellMedian is read row-major, CellsX values per cell row.
                buckets[qx + qy].Add(background.CellMedian[y * background.CellsX + x]);
            }
        }
        // An empty bucket reports NaN rather than a number.
        return buckets.Select(bucket => bucket.Count > 0 ? Selection.Median(bucket.ToArray()) : float.NaN).ToArray();
    }

    private static double MedianOf(List<double> values)
    {
        if (values.Count == 0) return double.NaN;
        // Sorting happens in place, so the caller's list is reordered. This is harmless here: fwhm
        // is only read afterwards by the MAD, which does not depend on order.
        values.Sort();
        int mid = values.Count / 2;
        // An even count averages the middle pair, so [1, 2, 3, 4] → 2.5. An empty list gives NaN.
        return values.Count % 2 == 0 ? 0.5 * (values[mid - 1] + values[mid]) : values[mid];
    }

    // MAD → sigma for a normal distribution (1.4826×).
    private static double MedianAbsoluteDeviation(List<double> values, double median)
    {
        // No values or a NaN median gives NaN, so FwhmSigma is NaN exactly when FwhmMedian is.
        if (values.Count == 0 || !double.IsFinite(median)) return double.NaN;
        var deviations = new List<double>(values.Count);
        foreach (double v in values) deviations.Add(Math.Abs(v - median));
        return 1.4826 * MedianOf(deviations);
    }
}
