// Measure.cs - measurements taken from a finished frame: which part of it is
// sky, what colour that sky is, and how the light-pollution gradient runs
// across it. Each measure is computed once from the frame and handed on.

using System.Buffers;
using SytaRio.Astro.Imaging;

namespace SytaRio.Astro.Measure;

/// <summary>
/// Per-channel gains that put the frame's sky at a target colour.
/// </summary>
/// <param name="Factors">Gain for red, green and blue; all ones when <paramref name="Measured"/> is false.</param>
/// <param name="SkyFraction">Fraction of the frame the sky covered when measured.</param>
/// <param name="Measured">False when no sky could be found to hold the target against.</param>
public sealed record SkyColourCorrection(
    double[] Factors,
    double SkyFraction,
    bool Measured)
{
    /// <summary>Nothing measured, so nothing changes.</summary>
    public static SkyColourCorrection None { get; } = new([1, 1, 1], 0, false);
}

public static class SkyBalance
{
    // A cool night: red pulled down slightly, blue lifted slightly, green
    // left as the reference.
    private static readonly double[] NightBias = [0.94, 1, 1.06];

    /// <summary>
    /// Gain per channel that would put the frame's own sky at the target's
    /// colour, each against the green plane.
    /// With fewer than three planes - a monochrome master - there is nothing to
    /// correct and nothing measured.
    /// </summary>
    public static SkyColourCorrection Measure(
        IReadOnlyList<FloatPlane> planes, SkyMask mask,
        SkyColourTarget target)
    {
        ArgumentNullException.ThrowIfNull(planes);
        ArgumentNullException.ThrowIfNull(mask);

        // An Off target, a monochrome frame and an unusable mask all leave the gains at one.
        // The mask's fraction is still reported.
        if (target == SkyColourTarget.Off || planes.Count < 3 || !mask.IsUsable)
            return SkyColourCorrection.None with { SkyFraction = mask.Fraction };

        double[] sky = new double[3];
        for (int channel = 0; channel < 3; channel++)
        {
            sky[channel] = SkyRegion.MedianOverSky(planes[channel], mask);
            // A zero or negative sky level would divide by zero or flip the sign of the green
            // ratios, so the correction falls back to all ones.
            if (!double.IsFinite(sky[channel]) || sky[channel] <= 0)
                return SkyColourCorrection.None with { SkyFraction = mask.Fraction };
        }

        // Measured against green, because there is no white in an image to
        // compare against.
        double[] factors =
        [
            sky[1] / sky[0],
            1.0,
            sky[1] / sky[2],
        ];

        if (target == SkyColourTarget.CoolNight)
            for (int i = 0; i < 3; i++) factors[i] *= NightBias[i];

        return new SkyColourCorrection(factors, mask.Fraction, true);
    }
}

/// <summary>Light pollution: the sky's gradient, measured from the mask and modelled as a plane or a proper surface.</summary>
public static class LightPollution
{
    /// <summary>
    /// Fit a plane - or, with <paramref name="curved"/>, a full quadratic
    /// surface - through the sky cells' medians by least squares, and report
    /// it over the frame. Every sky cell is weighted equally.
    /// </summary>
    /// <param name="background">Cell medians to read the gradient from.</param>
    /// <param name="mask">The sky mask; only sky cells vote.</param>
    /// <param name="targetFraction">
    /// Fraction of the surface's level at the frame centre to report, clamped
    /// to the range 0 to 1.
    /// </param>
    /// <param name="curved">
    /// A six-term quadratic surface rather than a three-term plane: the
    /// field is allowed to bow as well as slope, for the gradients a linear
    /// fit cannot follow.
    /// </param>
    /// <param name="gain">
    /// Gain applied to each sky cell's level, evaluated at the cell's centre,
    /// before the fit.
    /// </param>
    /// <param name="floorFraction">
    /// Least fraction of the centre level to report; when not positive,
    /// <see cref="FloorFraction"/> is used.
    /// </param>
    public static PlaneTilt Fit(
        BackgroundModel background, SkyMask mask,
        double targetFraction = 1.0, bool curved = false, RadialGain gain = default,
        double floorFraction = 0.0)
    {
        ArgumentNullException.ThrowIfNull(background);
        ArgumentNullException.ThrowIfNull(mask);

        if (!mask.IsUsable) return PlaneTilt.None;

        // Clamped to one so that dividing by the frame size never divides by zero.
        int imageWidth = Math.Max(1, background.SourceWidth);
        int imageHeight = Math.Max(1, background.SourceHeight);

        // The design vector: 1, x, y, then xx, xy, yy for the surface.
        int terms = curved ? 6 : 3;
        double[,] normal = new double[terms, terms];
        double[] rhs = new double[terms];
        int usable = 0;

        double[] design = new double[terms];
        for (int my = 0; my < mask.CellsY; my++)
        for (int mx = 0; mx < mask.CellsX; mx++)
        {
            int index = my * mask.CellsX + mx;
            if (!mask.IsSky[index]) continue;

            float level = background.CellMedian[index];
            if (!float.IsFinite(level)) continue;

            // The cell's measured level, scaled by the gain at the cell's centre.
            double darkSky = level * gain.At((int)(mx * mask.CellSize + mask.CellSize / 2.0), (int)(my * mask.CellSize + mask.CellSize / 2.0));

            double x = mx * mask.CellSize + mask.CellSize / 2.0;
            double y = my * mask.CellSize + mask.CellSize / 2.0;
            // Cell centres are scaled to 0..1 of the frame so every entry of the normal matrix
            // stays near the cell count, which keeps Solve's fixed pivot threshold meaningful.
            // With 64-pixel cells, mx = 3 gives x = 224, and on a 2000-wide frame px = 0.112.
            double px = x / imageWidth;   // the surface's x variable is columns
            double py = y / imageHeight;

            design[0] = 1;
            design[1] = px;
            design[2] = py;
            if (curved)
            {
                design[3] = px * px;
                design[4] = px * py;
                design[5] = py * py;
            }

            for (int r = 0; r < terms; r++)
            {
                rhs[r] += design[r] * darkSky;
                for (int c = 0; c < terms; c++) normal[r, c] += design[r] * design[c];
            }

            usable++;
        }

        // At least four sky cells per unknown are required: 12 for the plane and 24 for the
        // surface. Fewer cells return no tilt rather than an underdetermined fit.
        if (usable < terms * 4) return PlaneTilt.None;

        double[]? solved = Solve(normal, rhs, terms);
        if (solved is null) return PlaneTilt.None;

        for (int i = 0; i < terms; i++)
            if (!double.IsFinite(solved[i])) return PlaneTilt.None;

        double offset = solved[0];
        // The slopes were fitted per unit of the scaled variable, so they are divided back to
        // per-pixel terms. A coefficient of 0.02 on a 2000-wide frame becomes 1e-5 per column.
        double dx = solved[1] / imageWidth;
        double dy = solved[2] / imageHeight;
        // Quadratic terms were fitted against px*px and similar products, so each is divided by
        // the product of the two frame dimensions it carries.
        double dxx = curved ? solved[3] / ((double)imageWidth * imageWidth) : 0.0;
        double dxy = curved ? solved[4] / ((double)imageWidth * imageHeight) : 0.0;
        double dyy = curved ? solved[5] / ((double)imageHeight * imageHeight) : 0.0;

        // The surface's value at the frame's own centre: for a plane this is
        // the offset plus the slopes' share; for a surface each non-linear
        // term adds its share too. The reported scale is a fraction of it.
        double centreX = background.SourceWidth / 2.0;
        double centreY = background.SourceHeight / 2.0;
        double atCentre = offset + dx * centreX + dy * centreY
            + dxx * centreX * centreX + dxy * centreX * centreY
            + dyy * centreY * centreY;
        double scale = atCentre * Math.Clamp(targetFraction, 0.0, 1.0);

        // The floor: the scale never falls below this fraction of the centre
        // level. The caller's fraction when given, otherwise the one the
        // sky's own noise earns.
        double floor = floorFraction > 0 ? floorFraction : FloorFraction(background, mask);
        // The caller's fraction may exceed one, so it is capped here. The floor can only raise the
        // scale, and never above the centre level.
        if (floor > 0) scale = Math.Max(scale, Math.Min(floor, 1.0) * atCentre);

        return new PlaneTilt(offset, dx, dy, scale, true, dxx, dxy, dyy);
    }

    /// <summary>
    /// Fraction of the sky level that the frame's own noise earns as a floor:
    /// four sky noises over the median sky level, capped at one. Zero when
    /// the mask is unusable or either measure is not positive.
    /// </summary>
    public static double FloorFraction(BackgroundModel background, SkyMask mask)
    {
        ArgumentNullException.ThrowIfNull(background);
        ArgumentNullException.ThrowIfNull(mask);

        if (!mask.IsUsable) return 0;

        double noise = SkyNoise(background, mask);
        if (noise <= 0) return 0;

        double medianLevel = MedianCell(background, mask);
        // The negated comparison also returns zero for a level of exactly zero.
        if (!(medianLevel > 0)) return 0;

        // For example, a noise of 0.002 over a median level of 0.1 gives 4 × 0.002 / 0.1 = 0.08, a
        // floor of 8% of the centre level.
        return Math.Min(1.0, 4 * noise / medianLevel);
    }

    /// <summary>Median of the sky cells' medians - the mask's own statement of where the level is.</summary>
    public static double SkyLevel(BackgroundModel background, SkyMask mask)
    {
        ArgumentNullException.ThrowIfNull(background);
        ArgumentNullException.ThrowIfNull(mask);

        if (!mask.IsUsable) return 0;

        return MedianCell(background, mask);
    }

    /// <summary>Median of the finite medians of the sky cells; zero when there are none.</summary>
    private static double MedianCell(BackgroundModel background, SkyMask mask)
    {
        List<float> levels = new();
        // Bounded by both lengths, so a mask and model of different sizes only read the overlap.
        for (int i = 0; i < mask.IsSky.Length && i < background.CellMedian.Length; i++)
            if (mask.IsSky[i] && float.IsFinite(background.CellMedian[i])) levels.Add(background.CellMedian[i]);

        if (levels.Count == 0) return 0;
        levels.Sort();
        // For an even count this takes the upper of the two middle values. With four levels, the
        // third smallest is returned.
        return levels[levels.Count / 2];
    }

    /// <summary>
    /// Gauss-Jordan solve of a small symmetric system, partial pivoting. Three
    /// unknowns for the plane, six for the surface - rank deficient inputs
    /// (collinear samples) come back null rather than as garbage.
    /// </summary>
    private static double[]? Solve(double[,] normal, double[] rhs, int n)
    {
        double[,] matrix = new double[n, n + 1];
        for (int r = 0; r < n; r++)
        {
            for (int c = 0; c < n; c++) matrix[r, c] = normal[r, c];
            matrix[r, n] = rhs[r];
        }

        for (int col = 0; col < n; col++)
        {
            int pivot = col;
            for (int r = col + 1; r < n; r++)
                if (Math.Abs(matrix[r, col]) > Math.Abs(matrix[pivot, col])) pivot = r;

            // An absolute threshold, which stays meaningful because Fit's coordinates are scaled
            // to 0..1. A near-zero pivot means the cells were collinear or too few, and the fit
            // returns null.
            if (Math.Abs(matrix[pivot, col]) < 1e-12) return null;

            if (pivot != col)
                for (int c = col; c <= n; c++) (matrix[col, c], matrix[pivot, c]) = (matrix[pivot, c], matrix[col, c]);

            for (int r = 0; r < n; r++)
            {
                if (r == col) continue;
                double factor = matrix[r, col] / matrix[col, col];
                for (int c = col; c <= n; c++) matrix[r, c] -= factor * matrix[col, c];
            }
        }

        double[] solved = new double[n];
        // After full Gauss-Jordan elimination only the diagonal is left, so each unknown is its
        // right-hand side over its own pivot.
        for (int i = 0; i < n; i++) solved[i] = matrix[i, n] / matrix[i, i];
        return solved;
    }

    /// <summary>The noise of the sky as this measurement reads it; zero when the mask is unusable.</summary>
    public static double NoiseOfTheSky(BackgroundModel background, SkyMask mask)
    {
        ArgumentNullException.ThrowIfNull(background);
        ArgumentNullException.ThrowIfNull(mask);

        if (!mask.IsUsable) return 0;

        return SkyNoise(background, mask);
    }

    /// <summary>Median of the sky cells' residual sigmas.</summary>
    /// <remarks>
    /// Median rather than mean: one patch of stars left in a cell raises that
    /// cell's sigma by several times, and a mean would follow it.
    /// </remarks>
    private static double SkyNoise(BackgroundModel background, SkyMask mask)
    {
        List<float> sigmas = new();
        for (int i = 0; i < mask.IsSky.Length && i < background.CellSigma.Length; i++)
            if (mask.IsSky[i] && float.IsFinite(background.CellSigma[i])) sigmas.Add(background.CellSigma[i]);

        if (sigmas.Count == 0) return 0;
        sigmas.Sort();
        return sigmas[sigmas.Count / 2];
    }
}

/// <summary>
/// Which part of a frame is sky, decided per background cell. Computed once
/// and carried with the measurement rather than recomputed by each consumer.
/// </summary>
/// <param name="CellSize">Cell edge in pixels; the mask is discrete at this scale.</param>
/// <param name="CellsX">Mask width in cells.</param>
/// <param name="CellsY">Mask height in cells.</param>
/// <param name="IsSky">Row-major, CellsX wide; true where the cell is sky.</param>
/// <param name="Fraction">Proportion of cells that are sky.</param>
/// <param name="WholeFrame">True when the frame was held to be all sky and the mask is the whole image.</param>
public sealed record SkyMask(
    int CellSize,
    int CellsX,
    int CellsY,
    bool[] IsSky,
    double Fraction,
    bool WholeFrame = false)
{
    /// <summary>True when the frame was read as all sky - `WholeFrame`.</summary>
    public bool IsWholeFrame => WholeFrame;

    /// <summary>
    /// Whether the mask found enough sky to measure against: at least 10% of
    /// the cells.
    /// </summary>
    public bool IsUsable => Fraction >= 0.1;
}

/// <summary>
/// Finding the sky in a frame from the background model's cells.
/// </summary>
/// <remarks>
/// Cells are sorted by their medians and split where the level steps most
/// sharply in the lower half; cells above the step are sky candidates, kept
/// only where they connect to the top row of the frame. When the candidates
/// do not stand clearly apart from the rest, a uniform frame is taken as all
/// sky and any other frame as having no usable sky.
/// </remarks>
public static class SkyRegion
{
    public static SkyMask Find(BackgroundModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        int count = model.CellsX * model.CellsY;
        bool[] sky = new bool[count];

        float[] medians = Finite(model.CellMedian);
        // With fewer than 16 finite cells the percentile search has too little to step through.
        // The empty mask has a fraction of 0 and is unusable.
        if (medians.Length < 16) return new SkyMask(model.CellSize, model.CellsX, model.CellsY, sky, 0);

        Array.Sort(medians);

        // The level below which cells are not sky.
        float level = GroundCeiling(medians);

        for (int i = 0; i < count; i++)
        {
            float median = model.CellMedian[i];
            // Strictly above the value just below the largest rise, so the cells on the low side
            // of the step are never sky.
            sky[i] = float.IsFinite(median) && median > level;
        }

        // Must run before Separates, which judges only the cells that survive the flood.
        GrowFromTheTop(sky, model.CellsX, model.CellsY);

        // No clear separation: a uniform frame is all sky, anything else has
        // no sky to measure against.
        if (!Separates(model, sky))
        {
            // A uniform frame is the only case with WholeFrame set, and its fraction is exactly 1.
            if (IsUniform(model)) { Array.Fill(sky, true); return new SkyMask(model.CellSize, model.CellsX, model.CellsY, sky, 1.0, WholeFrame: true); }
            // Clearing the mask makes the fraction 0, below IsUsable's 10%, so every measure
            // downstream returns its no-result value.
            Array.Clear(sky);
        }

        int found = 0;
        foreach (bool cell in sky) if (cell) found++;

        return new SkyMask(model.CellSize, model.CellsX, model.CellsY, sky, count > 0 ? (double)found / count : 0);
    }

    /// <summary>
    /// The level where the sorted cell medians step most sharply: the largest
    /// fractional rise between neighbouring medians, searched from the 5th to
    /// the 50th percentile. The value just below that rise is returned.
    /// </summary>
    private static float GroundCeiling(float[] sortedMedians)
    {
        int n = sortedMedians.Length;
        // With 100 finite cells the search runs from index 5 to index 50. Because low is at least
        // 1, cut - 1 never goes below zero.
        int low = Math.Max(1, (int)(n * 0.05));
        int high = Math.Max(low, (int)(n * 0.50));

        double worst = 0;
        int cut = low;
        for (int i = low; i <= high && i < n; i++)
        {
            // This floor keeps a zero or negative median from dividing by zero and producing an
            // infinite ratio.
            float below = Math.Max(sortedMedians[i - 1], 1e-6f);
            float ratio = sortedMedians[i] / below;
            if (ratio > worst) { worst = ratio; cut = i; }
        }

        return sortedMedians[cut - 1];
    }

    /// <summary>
    /// Whether the frame is one level everywhere with no structure: the 95th
    /// percentile of the cell medians is within half again of the 5th, and the
    /// median cell sigma is no more than a tenth of the median level.
    /// </summary>
    private static bool IsUniform(BackgroundModel model)
    {
        float[] medians = Finite(model.CellMedian);
        if (medians.Length < 16) return false;

        Array.Sort(medians);
        float robust = medians[(int)(medians.Length * 0.05)];
        float high = medians[(int)(medians.Length * 0.95)];

        if (robust <= 0) return false;

        // The brightest cells may be no more than half again the faintest.
        if (high > robust * 1.5)
            return false;

        float[] sigmas = Finite(model.CellSigma);
        if (sigmas.Length < 16) return false;

        Array.Sort(sigmas);
        float middle = medians[medians.Length / 2];

        // The sky's scatter must stay below a tenth of its level.
        return sigmas[sigmas.Length / 2] <= middle * 0.1;
    }

    /// <summary>
    /// Whether the sky cells really stand apart from the rest: the middle of
    /// the sky cells' medians must be at least half as bright again as the
    /// middle of the others', and the others' middle must be positive.
    /// </summary>
    private static bool Separates(BackgroundModel model, bool[] isSky)
    {
        List<float> inMask = new(), outside = new();
        for (int i = 0; i < isSky.Length; i++)
        {
            float median = model.CellMedian[i];
            if (float.IsFinite(median)) (isSky[i] ? inMask : outside).Add(median);
        }

        if (inMask.Count == 0 || outside.Count == 0) return false;

        double Middle(List<float> values)
        {
            values.Sort();
            return values[values.Count / 2];
        }

        double outsideLevel = Middle(outside);

        if (outsideLevel <= 0)
            return false;

        // For example, a non-sky middle of 0.1 needs a sky middle of at least 0.15.
        return Middle(inMask) >= outsideLevel * 1.5;
    }

    /// <summary>
    /// Keep only the sky cells that connect to the top row of the grid:
    /// flood from the top border through sky cells and drop what the flood
    /// cannot reach.
    /// </summary>
    private static void GrowFromTheTop(bool[] isSky, int cellsX, int cellsY)
    {
        bool[] reached = new bool[isSky.Length];
        Queue<int> queue = new();

        void Visit(int nx, int ny)
        {
            if (nx < 0 || ny < 0 || nx >= cellsX || ny >= cellsY) return;
            int id = ny * cellsX + nx;
            if (reached[id] || !isSky[id]) return;
            reached[id] = true;
            queue.Enqueue(id);
        }

        // Only top-row sky cells seed the flood. Growth is four-connected, so cells joined to the
        // top only diagonally are dropped.
        for (int nx = 0; nx < cellsX; nx++) if (isSky[nx]) { reached[nx] = true; queue.Enqueue(nx); }

        while (queue.Count > 0)
        {
            int id = queue.Dequeue();
            int nx = id % cellsX, ny = id / cellsX;
            Visit(nx - 1, ny); Visit(nx + 1, ny); Visit(nx, ny - 1); Visit(nx, ny + 1);
        }

        // This overwrites the caller's array in place, and Find relies on that.
        Array.Copy(reached, isSky, isSky.Length);
    }

    /// <summary>
    /// The median of a plane over the sky cells, sampled by stride rather than
    /// gathered whole - a 2248×1488 frame is over three million pixels and a
    /// few hundred thousand of them settle a median.
    /// </summary>
    /// <remarks>
    /// This is how the sky colour balance reads each channel's sky level.
    /// </remarks>
    public static double MedianOverSky(FloatPlane plane, SkyMask mask, int maximumSamples = 200_000)
    {
        ArgumentNullException.ThrowIfNull(plane);
        ArgumentNullException.ThrowIfNull(mask);

        List<float> samples = new(Math.Min(maximumSamples, plane.SampleCount));
        // Integer stride over all pixels in reading order. A 2248×1488 frame has 3,345,024
        // samples, so the step is 16. Because visited runs across rows, the stride does not
        // restart on each line.
        int step = Math.Max(1, plane.SampleCount / maximumSamples);
        int visited = 0;

        for (int y = 0; y < plane.Height; y++)
        {
            // Pixels past the last whole cell at the right or bottom edge are read against the
            // edge cell, so the index never leaves the mask.
            int cy = Math.Min(mask.CellsY - 1, y / mask.CellSize);

            for (int x = 0; x < plane.Width; x++, visited++)
            {
                if (visited % step != 0) continue;

                int cx = Math.Min(mask.CellsX - 1, x / mask.CellSize);
                if (!mask.IsSky[cy * mask.CellsX + cx]) continue;

                float value = plane[x, y];
                if (float.IsFinite(value)) samples.Add(value);
            }
        }

        // NaN rather than zero, so that SkyBalance rejects the channel through its finiteness
        // check.
        if (samples.Count == 0) return double.NaN;

        samples.Sort();
        return samples[samples.Count / 2];
    }

    private static float[] Finite(IReadOnlyList<float> values)
    {
        List<float> kept = new(values.Count);
        foreach (float value in values) if (float.IsFinite(value)) kept.Add(value);
        return kept.ToArray();
    }
}
