using System;
using System.Threading;
using SytaRio.Astro.Imaging;

namespace SytaRio.Astro.Measure;

/// <summary>
/// Parameters for background estimation.
/// </summary>
public sealed record BackgroundOptions
{
    /// <summary>
    /// Edge length of one background cell, in pixels. Smaller cells follow
    /// smaller-scale gradients but each is statistically weaker.
    /// </summary>
    public int CellSize { get; init; } = 64;

    /// <summary>
    /// Number of random plane fits drawn from the cell grid. The gradient is
    /// recovered by consensus among these candidates, so bright isolated cells
    /// (such as cells holding bright stars) cannot hijack it.
    /// </summary>
    public int GradientConsensusCandidates { get; init; } = 200;

    public static BackgroundOptions Default { get; } = new();
}

/// <summary>
/// A per-pixel estimate of sky background level and noise, built from robust
/// statistics of small cells and interpolated between them.
/// </summary>
/// <remarks>
/// All quantities are in the normalised <c>0..1</c> domain produced by
/// <see cref="ImageRaster"/>. Cell medians estimate the background LEVEL only;
/// the usable SIGNAL is a star core's peak above it. Consequently
/// <see cref="LocalContrast"/> measures how much background variation exists,
/// NOT how bright the faintest detectable star can be.
/// </remarks>
public sealed class BackgroundModel
{
    /// <summary>
    /// The arrays are stored as given, not copied, and the properties hand out the same instances.
    /// </summary>
    internal BackgroundModel(
        int sourceWidth,
        int sourceHeight,
        int cellSize,
        int cellsX,
        int cellsY,
        float[] cellMedian,
        float[] cellSigma,
        float[] cellContrast,
        float median,
        float sigma,
        float localContrast,
        double gradientAmplitude,
        double gradientAngleDegrees)
    {
        SourceWidth = sourceWidth;
        SourceHeight = sourceHeight;
        CellSize = cellSize;
        CellsX = cellsX;
        CellsY = cellsY;
        CellMedian = cellMedian;
        CellSigma = cellSigma;
        CellContrast = cellContrast;
        Median = median;
        Sigma = sigma;
        LocalContrast = localContrast;
        GradientAmplitude = gradientAmplitude;
        GradientAngleDegrees = gradientAngleDegrees;
    }

    /// <summary>Width of the raster the model was estimated from.</summary>
    public int SourceWidth { get; }

    /// <summary>Height of the raster the model was estimated from.</summary>
    public int SourceHeight { get; }

    /// <summary>Edge length of one background cell, in pixels.</summary>
    public int CellSize { get; }

    /// <summary>Number of background cells horizontally.</summary>
    public int CellsX { get; }

    /// <summary>Number of background cells vertically.</summary>
    public int CellsY { get; }

    /// <summary>Robust background level of every cell, row-major.</summary>
    public float[] CellMedian { get; }

    /// <summary>Robust noise (sigma) of every cell, row-major.</summary>
    public float[] CellSigma { get; }

    /// <summary>
    /// Spread between the 5th and 95th percentile of each cell, in units of the
    /// cell's noise, row-major. This measures how much the cell's own background
    /// varies and is deliberately NOT the star detection threshold. A cell's noise
    /// floor is <see cref="CellSigma"/>.
    /// </summary>
    public float[] CellContrast { get; }

    /// <summary>Global background level.</summary>
    public float Median { get; }

    /// <summary>Global background noise (robust sigma).</summary>
    public float Sigma { get; }

    /// <summary>
    /// Global background contrast — the median of the cell contrasts. It is NOT
    /// the faintest detectable star: a star's signal is its excess above the
    /// local noise floor.
    /// </summary>
    public float LocalContrast { get; }

    /// <summary>
    /// Amplitude of the fitted large-scale planar gradient, in normalised
    /// units, across the full cell grid. Zero when no plane could be fitted.
    /// </summary>
    public double GradientAmplitude { get; }

    /// <summary>Azimuth of the gradient direction, in degrees, in image space.</summary>
    public double GradientAngleDegrees { get; }

    /// <summary>Bilinearly interpolated background level at a pixel.</summary>
    public float SampleAt(int x, int y)
    {
        // Cell centres sit at (c + 0.5)·CellSize. With CellSize 64, pixel 95 maps to 0.992, almost
        // exactly cell 1's centre at 96.
        float cellX = (x + 0.5f) / CellSize - 0.5f;
        float cellY = (y + 0.5f) / CellSize - 0.5f;

        // Floor keeps interpolation correct before the first centre. For example, pixel 31 gives
        // -0.008, leftX -1, and the clamp in CellValue then uses cell 0 on both sides, so the
        // level stays flat beyond the outer centres.
        int leftX = (int)MathF.Floor(cellX);
        int topY = (int)MathF.Floor(cellY);
        float tx = cellX - leftX;
        float ty = cellY - topY;

        float topLeft = CellValue(leftX, topY);
        float topRight = CellValue(leftX + 1, topY);
        float bottomLeft = CellValue(leftX, topY + 1);
        float bottomRight = CellValue(leftX + 1, topY + 1);

        float top = topLeft + (topRight - topLeft) * tx;
        float bottom = bottomLeft + (bottomRight - bottomLeft) * tx;
        return top + (bottom - top) * ty;
    }

    /// <summary>Background noise of the cell containing a pixel.</summary>
    public float SigmaAt(int x, int y)
    {
        // The clamp maps pixels on a partial last cell, or outside the raster, to an existing
        // cell.
        int cellX = Math.Clamp(x / CellSize, 0, CellsX - 1);
        int cellY = Math.Clamp(y / CellSize, 0, CellsY - 1);
        float value = CellSigma[cellY * CellsX + cellX];
        // A cell with zero spread would give a zero noise floor, so the global Sigma is used
        // instead.
        return value > 0f ? value : Sigma;
    }

    private float CellValue(int cx, int cy)
    {
        // Clamping repeats the edge cells, which extrapolates the level as a constant instead of
        // reading outside the grid.
        cx = Math.Clamp(cx, 0, CellsX - 1);
        cy = Math.Clamp(cy, 0, CellsY - 1);
        return CellMedian[cy * CellsX + cx];
    }
}

/// <summary>
/// Estimates the sky background of a measurement plane.
/// </summary>
/// <remarks>
/// <para>
/// A single global statistic is wrong for a real sky frame: vignetting,
/// light-pollution gradients and thin cloud all vary the local background, and
/// any of them exceeding the detection threshold would be taken as stars. The
/// raster is therefore divided into cells whose medians and MAD-sigmas are
/// computed independently, cells with too few finite pixels take the
/// frame-wide values, and background level is interpolated between cell centres.
/// </para>
/// <para>
/// The large-scale gradient is recovered by consensus among random plane fits
/// over the cell grid, so that bright isolated cells cannot drag it.
/// </para>
/// </remarks>
public static class BackgroundEstimator
{
    /// <summary>
    /// Builds a background model from the measurement plane.
    /// </summary>
    public static BackgroundModel Estimate(
        FloatPlane plane,
        BackgroundOptions? options = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plane);
        options ??= BackgroundOptions.Default;

        // Cells are at least 8 pixels on a side.
        int cellSize = Math.Max(8, options.CellSize);
        // Ceiling division counts a partial last cell. For example, width 1000 with cell 64 gives
        // 16 cells, the last one 40 pixels wide.
        int cellsX = Math.Max(1, (plane.Width + cellSize - 1) / cellSize);
        int cellsY = Math.Max(1, (plane.Height + cellSize - 1) / cellSize);

        var medians = new float[cellsX * cellsY];
        var sigmas = new float[cellsX * cellsY];
        var contrasts = new float[cellsX * cellsY];

        // These scratch buffers are sized for a full cell and reused for every cell. Only the
        // first `count` entries are valid for the current cell.
        var cellPixels = new float[cellSize * cellSize];
        var deviations = new float[cellSize * cellSize];

        for (int cy = 0; cy < cellsY; cy++)
        {
            ct.ThrowIfCancellationRequested();

            for (int cx = 0; cx < cellsX; cx++)
            {
                int left = cx * cellSize;
                int top = cy * cellSize;
                int right = Math.Min(left + cellSize, plane.Width);
                int bottom = Math.Min(top + cellSize, plane.Height);

                int count = 0;
                int total = 0;
                for (int y = top; y < bottom; y++)
                {
                    var row = plane.Row(y);
                    for (int x = left; x < right; x++)
                    {
                        // `total` counts the pixels the cell really covers, so partial edge cells
                        // are judged by their own size.
                        total++;
                        float value = row[x];
                        if (!float.IsFinite(value))
                        {
                            continue;
                        }
                        cellPixels[count++] = value;
                    }
                }

                int at = cy * cellsX + cx;

                // A cell with too few finite pixels tells us nothing.
                if (count < Math.Max(8, total / 4))
                {
                    medians[at] = float.NaN;
                    sigmas[at] = float.NaN;
                    contrasts[at] = float.NaN;
                    continue;
                }

                var span = cellPixels.AsSpan(0, count);
                float median = Selection.Median(span);
                float sigma = Selection.MedianAbsoluteDeviationSigma(span, median, deviations);

                // Background contrast of this cell: how far its darkest and
                // brightest quantiles sit apart, in units of its noise. This is
                // NOT a detection threshold (the noise floor is `sigma`).
                float low = Selection.NthOrderStatistic(span, (int)(count * 0.05));
                float high = Selection.NthOrderStatistic(span, Math.Min(count - 1, (int)(count * 0.95)));

                medians[at] = median;
                sigmas[at] = sigma;
                // A zero sigma would divide by zero, so such a cell reports contrast 0.
                contrasts[at] = sigma > 0f ? (high - low) / sigma : 0f;
            }
        }

        // Cells without enough finite pixels take the frame-wide values.
        float fallbackMedian = MedianOfFinite(medians);
        float fallbackSigma = MedianOfFinite(sigmas);
        float fallbackContrast = MedianOfFinite(contrasts);

        // This fill runs before the gradient fit so that every cell passes a finite median and
        // sigma to it.
        for (int i = 0; i < medians.Length; i++)
        {
            if (!float.IsFinite(medians[i]))
            {
                medians[i] = fallbackMedian;
                sigmas[i] = fallbackSigma;
                contrasts[i] = fallbackContrast;
            }
        }

        var (amplitude, angle) = FitGradient(
            medians,
            sigmas,
            cellsX,
            cellsY,
            cellSize,
            options.GradientConsensusCandidates,
            ct);

        return new BackgroundModel(
            plane.Width,
            plane.Height,
            cellSize,
            cellsX,
            cellsY,
            medians,
            sigmas,
            contrasts,
            fallbackMedian,
            fallbackSigma,
            fallbackContrast,
            amplitude,
            angle);
    }

    /// <summary>
    /// This returns 0 when there are no finite values, so a frame with no usable cell gets level 0
    /// and sigma 0.
    /// </summary>
    private static float MedianOfFinite(float[] values)
    {
        // Working in place would destroy the cell grid the caller still needs:
        // `values` is one of the output arrays. A copied scratch buffer keeps them.
        var finite = new System.Collections.Generic.List<float>(values.Length);
        foreach (float value in values)
        {
            if (float.IsFinite(value))
            {
                finite.Add(value);
            }
        }
        return finite.Count > 0 ? Selection.Median(finite.ToArray()) : 0f;
    }

    /// <summary>
    /// Recovers the dominant planar background gradient by consensus.
    /// </summary>
    /// <remarks>
    /// Best-fit plane is not robust here: a bright star cell far from the plane
    /// has high leverage and drags the whole solution. Plane hypotheses drawn
    /// from random cell triples are scored by how many cells lie within the
    /// tolerance, and the final plane is fitted over the best hypothesis'
    /// supporters only.
    /// </remarks>
    private static (double Amplitude, double Angle) FitGradient(
        float[] medians,
        float[] sigmas,
        int cellsX,
        int cellsY,
        int cellSize,
        int candidates,
        CancellationToken ct)
    {
        // A plane needs room to vary and enough cells to outvote the star cells.
        if (cellsX < 2 || cellsY < 2)
        {
            return (0, 0);
        }

        int n = medians.Length;
        double tolerance = ConsensusTolerance(medians, sigmas);

        var best = new bool[n];
        int bestSupport = -1;
        var candidate = new bool[n];

        // The fixed seed makes the chosen plane, and so the gradient, repeatable between runs on
        // the same image.
        var random = new Random(20260911);
        for (int trial = 0; trial < Math.Max(1, candidates); trial++)
        {
            ct.ThrowIfCancellationRequested();

            // Three distinct cells define a candidate plane.
            int a = random.Next(n);
            int b = random.Next(n);
            int c = random.Next(n);
            // A draw with a repeated cell is skipped, not redrawn, so fewer than `candidates`
            // planes may be scored on small grids.
            if (a == b || b == c || a == c)
            {
                continue;
            }

            Array.Clear(candidate);
            candidate[a] = candidate[b] = candidate[c] = true;

            // An exact solve through three cells fails when they lie on one line, for example
            // three cells of the same row.
            if (!TrySolvePlane(medians, candidate, cellsX, cellSize,
                    out double pa, out double pb, out double pc))
            {
                continue;
            }

            int support = 0;
            for (int i = 0; i < n; i++)
            {
                var (x, y) = CellCentre(i, cellsX, cellSize);
                if (Math.Abs(medians[i] - (pa * x + pb * y + pc)) <= tolerance)
                {
                    support++;
                }
            }

            if (support > bestSupport)
            {
                bestSupport = support;
                // Membership is recomputed only for a new best, so only one candidate's set needs
                // storing. On equal support the earlier hypothesis stays.
                for (int i = 0; i < n; i++)
                {
                    var (x, y) = CellCentre(i, cellsX, cellSize);
                    best[i] = Math.Abs(medians[i] - (pa * x + pb * y + pc)) <= tolerance;
                }
            }
        }

        // Too little consensus: fall back to a fit over every cell.
        if (bestSupport < 3)
        {
            Array.Fill(best, true);
        }

        if (!TrySolvePlane(medians, best, cellsX, cellSize, out double a2, out double b2, out double c2))
        {
            return (0, 0);
        }

        // Full-raster amplitude from the SIGNED slopes and their extents.
        double width = cellsX * cellSize;
        double height = cellsY * cellSize;
        double amplitude = Math.Sqrt(a2 * width * (a2 * width) + b2 * height * (b2 * height));
        // Angle 0 points along +x, and positive angles turn toward +y.
        double angle = Math.Atan2(b2, a2) * 180.0 / Math.PI;
        return (amplitude, angle);
    }

    /// <summary>
    /// Tolerance for plane-consensus membership. Anchored to the typical per-cell
    /// noise rather than the plane's own residuals, so star cells sitting many
    /// noise-widths off do not count toward the support.
    /// </summary>
    private static double ConsensusTolerance(float[] medians, float[] sigmas)
    {
        // The median runs on a copy, so the sigma grid handed to the model stays in cell order.
        float typicalNoise = Selection.Median(sigmas.AsSpan().ToArray());
        float min = float.MaxValue;
        float max = float.MinValue;
        foreach (float value in medians)
        {
            if (value < min)
            {
                min = value;
            }
            if (value > max)
            {
                max = value;
            }
        }
        // The tolerance is the largest of three times the median noise, 1% of the level range, and
        // 0.001. For example, noise 0.002 and range 0.05 give max(0.006, 0.0005, 0.001) = 0.006.
        return Math.Max(Math.Max(3.0 * typicalNoise, 0.01 * (max - min)), 1e-3);
    }

    /// <summary>
    /// Solves <c>value = a·x + b·y + c</c> over the flagged cells by normal
    /// equations. Returns false when fewer than three cells contribute or the
    /// system is degenerate (collinear centres).
    /// </summary>
    private static bool TrySolvePlane(
        float[] medians,
        bool[] keep,
        int cellsX,
        int cellSize,
        out double a,
        out double b,
        out double c)
    {
        double sXX = 0, sXY = 0, sYY = 0, sX = 0, sY = 0;
        double sXZ = 0, sYZ = 0, sZ = 0;
        double count = 0;

        for (int i = 0; i < medians.Length; i++)
        {
            if (!keep[i])
            {
                continue;
            }

            var (x, y) = CellCentre(i, cellsX, cellSize);
            double z = medians[i];
            sXX += x * x;
            sXY += x * y;
            sYY += y * y;
            sX += x;
            sY += y;
            sXZ += x * z;
            sYZ += y * z;
            sZ += z;
            count++;
        }

        if (count < 3)
        {
            a = b = c = 0;
            return false;
        }

        // The 3×3 normal equations are solved by Cramer's rule. The limit on det is absolute, and
        // because coordinates are in pixels the sums are large for any well-spread set.
        double det = sXX * (sYY * count - sY * sY) - sXY * (sXY * count - sY * sX) + sX * (sXY * sY - sYY * sX);
        if (Math.Abs(det) < 1e-9)
        {
            a = b = c = 0;
            return false;
        }

        a = (sXZ * (sYY * count - sY * sY) - sXY * (sYZ * count - sY * sZ) + sX * (sYZ * sY - sYY * sZ)) / det;
        b = (sXX * (sYZ * count - sY * sZ) - sXZ * (sXY * count - sY * sX) + sX * (sXY * sZ - sYZ * sX)) / det;
        c = (sXX * (sYY * sZ - sY * sYZ) - sXY * (sXY * sZ - sYZ * sX) + sXZ * (sXY * sY - sYY * sX)) / det;
        return true;
    }

    private static (double X, double Y) CellCentre(int index, int cellsX, int cellSize)
    {
        // Indices are row-major. For example, with 16 cells per row, index 35 is cell (3, 2),
        // centred at (224, 160) for 64-pixel cells.
        int cx = index % cellsX;
        int cy = index / cellsX;
        return ((cx + 0.5) * cellSize, (cy + 0.5) * cellSize);
    }
}
