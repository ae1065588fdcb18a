/*
 * Measures how much light a frame loses towards its edges, using only its own background. Each sky
 * cell's median is divided by a fitted tilted plane, so the ratio keeps only what a linear
 * gradient cannot explain, and the ratios are gathered into seven radial bands, each split into
 * eight direction sectors. The band levels are fitted with an even polynomial in radius, trying
 * three terms, then two, then one, until a fit falls monotonically and never exceeds unity. The
 * curve is then weakened until correcting it no longer brightens the outer rings beyond the
 * centre, and it is refused if the corner loses too little or too much light.
 */
using SytaRio.Astro.Imaging;

namespace SytaRio.Astro.Measure;

/// <summary>
/// Measures how transmission falls off at the edge of a field, fitted to one frame's own background.
/// </summary>
public static class Vignetting
{
    /// <summary>The darkest corner a correction is allowed to assume.</summary>
    public const double MinimumCornerTransmission = 0.35;

    /// <summary>A corner must lose at least this much light for a fall to be worth correcting.</summary>
    private const double SmallestWorthwhileFall = 0.04;

    /// <summary>Fits a radial transmission curve to the sky cells of a frame.</summary>
    /// <param name="background">The frame's measured background.</param>
    /// <param name="mask">Which background cells are sky.</param>
    /// <param name="conservative">
    /// When true, each annulus is represented by its brightest sector, so that a dark patch in one
    /// direction cannot pass for fall-off; otherwise by the median of the whole annulus.
    /// </param>
    public static VignetteModel Measure(BackgroundModel background, SkyMask mask, bool conservative = true)
    {
        ArgumentNullException.ThrowIfNull(background);
        ArgumentNullException.ThrowIfNull(mask);
        // Refusals made before any fitting report zero bands and a corner of 1.0, meaning no fall
        // was measured.
        if (!mask.IsUsable) return VignetteModel.Refused(VignetteRefusal.NoSky, 0, 1.0);

        // A + Bx + Cy from this plane is used below as the expected sky at each cell, so the
        // level/sky ratio judges radial loss after a linear gradient is removed.
        PlaneTilt plane = LightPollution.Fit(background, mask, 1.0, false, default(RadialGain), 0.0);
        if (!plane.Measured) return VignetteModel.Refused(VignetteRefusal.NoPlane, 0, 1.0);

        // Seven annuli, each split into eight sectors by direction from the centre.
        var bands = new List<double>[7];
        var sectors = new List<double>[7, 8];
        for (int band = 0; band < 7; band++)
        {
            bands[band] = new List<double>();
            for (int sector = 0; sector < 8; sector++) sectors[band, sector] = new List<double>();
        }

        // Radius is divided by the half-diagonal, so an exact corner sits at 1.0 and every cell
        // lies in [0, 1].
        double centreX = background.SourceWidth / 2.0;
        double centreY = background.SourceHeight / 2.0;
        double halfDiagonal = Math.Sqrt(centreX * centreX + centreY * centreY);
        for (int cellY = 0; cellY < mask.CellsY; cellY++)
        {
            for (int cellX = 0; cellX < mask.CellsX; cellX++)
            {
                int index = cellY * mask.CellsX + cellX;
                if (!mask.IsSky[index]) continue;
                float level = background.CellMedian[index];
                if (!float.IsFinite(level) || level <= 0f) continue;

                double x = cellX * mask.CellSize + mask.CellSize / 2.0;
                double y = cellY * mask.CellSize + mask.CellSize / 2.0;
                double sky = plane.A + plane.B * x + plane.C * y;
                // Cells where the plane predicts no positive sky are skipped, since their ratio
                // would divide by zero or flip sign.
                if (sky <= 0) continue;

                double radius = Math.Sqrt((x - centreX) * (x - centreX) + (y - centreY) * (y - centreY)) / halfDiagonal;
                // Example: radius 0.5 gives 3.5, so band 3; Min keeps an exact corner, 7.0, in
                // band 6.
                int band = Math.Min(6, (int)(radius * 7));
                // Atan2 spans −π to π; adding π and dividing by 2π maps it to 0–1, times eight
                // gives the sector, and the clamp catches the +π edge that would give 8.
                int sector = Math.Clamp((int)((Math.Atan2(y - centreY, x - centreX) + Math.PI) / (2 * Math.PI) * 8), 0, 7);
                bands[band].Add(level / sky);
                sectors[band, sector].Add(level / sky);
            }
        }

        var radii = new List<double>();
        var levels = new List<double>();
        int total = 0;
        for (int band = 0; band < 7; band++) total += bands[band].Count;
        // Thresholds grow with the number of sky cells: with 1000 cells a band needs 25 and a
        // sector 5; small frames fall back to 5 and 2.
        int minimumPerBand = Math.Max(5, total / 40);
        int minimumPerSector = Math.Max(2, total / 200);
        for (int band = 0; band < 7; band++)
        {
            if (bands[band].Count < minimumPerBand) continue;

            double level;
            if (conservative)
            {
                double brightest = double.NaN;
                for (int sector = 0; sector < 8; sector++)
                {
                    if (sectors[band, sector].Count < minimumPerSector) continue;
                    double median = Median(sectors[band, sector]);
                    if (double.IsNaN(brightest) || median > brightest) brightest = median;
                }
                // A band whose sectors are all too thin is dropped even if the band as a whole had
                // enough cells.
                if (double.IsNaN(brightest)) continue;
                level = brightest;
            }
            else
            {
                level = Median(bands[band]);
            }
            // Each band is placed at its midpoint radius, e.g. band 0 at 0.5/7 ≈ 0.071.
            radii.Add((band + 0.5) / 7);
            levels.Add(level);
        }
        // Four bands is the least any fit accepts, since even the one-term fit below needs terms +
        // 3 bands.
        if (radii.Count < 4) return VignetteModel.Refused(VignetteRefusal.TooFewBands, radii.Count, 1.0);

        // The outer edge of the last kept band, capped at 1.0; if band 5 is last this is 6/7 ≈
        // 0.857.
        double outerExtent = Math.Min(1.0, radii[^1] + 0.5 / 7);

        // The richest even polynomial the bands can support that also behaves like a fall.
        double c2 = 0, c4 = 0, c6 = 0;
        bool fitted = false;
        // A three-term fit needs six bands, two terms five, one term four; the first that solves
        // and passes Plausible wins.
        for (int terms = 3; terms >= 1 && !fitted; terms--)
        {
            if (radii.Count >= terms + 3
                && LeastSquares(radii, levels, terms, out double fit2, out double fit4, out double fit6)
                && Plausible(fit2, fit4, fit6))
            {
                c2 = fit2;
                c4 = fit4;
                c6 = fit6;
                fitted = true;
            }
        }
        if (!fitted) return VignetteModel.Refused(VignetteRefusal.NoPlausibleCurve, radii.Count, 1.0);

        // A curve losing less than 4% at the corner is refused before any scaling, reporting this
        // unscaled corner.
        double uncappedCorner = RadialGain.Transmission(c2, c4, c6, 1.0);
        if (uncappedCorner > 1.0 - SmallestWorthwhileFall)
            return VignetteModel.Refused(VignetteRefusal.NotAFall, radii.Count, uncappedCorner);

        // All three coefficients shrink by one factor, so the curve keeps its shape but weakens;
        // the corner is rechecked because a weakened curve may no longer be worth correcting, and
        // this refusal still reports the unscaled corner.
        double scale = LargestSafeScale(background, mask, plane, c2, c4, c6);
        c2 *= scale;
        c4 *= scale;
        c6 *= scale;
        double corner = RadialGain.Transmission(c2, c4, c6, 1.0);
        if (corner > 1.0 - SmallestWorthwhileFall)
            return VignetteModel.Refused(VignetteRefusal.NotAFall, radii.Count, uncappedCorner);
        // Unlike the refusal above, this one reports the scaled corner.
        if (corner < MinimumCornerTransmission)
            return VignetteModel.Refused(VignetteRefusal.TooDark, radii.Count, corner);

        return new VignetteModel(c2, c4, c6, corner, true, outerExtent, VignetteRefusal.None, radii.Count, uncappedCorner);
    }

    /// <summary>Fits levels against powers of the squared radius and expresses the result relative to the centre.</summary>
    private static bool LeastSquares(List<double> radii, List<double> levels, int terms, out double c2, out double c4, out double c6)
    {
        c2 = c4 = c6 = 0;
        // size counts the constant term plus the requested powers; the extra column accumulates
        // basis·level sums, the right-hand side of the normal equations.
        int size = terms + 1;
        var normal = new double[size, size + 1];
        var basis = new double[4];
        for (int k = 0; k < radii.Count; k++)
        {
            double r2 = radii[k] * radii[k];
            basis[0] = 1;
            basis[1] = r2;
            basis[2] = r2 * r2;
            basis[3] = r2 * r2 * r2;
            for (int row = 0; row < size; row++)
            {
                for (int column = 0; column < size; column++)
                    normal[row, column] += basis[row] * basis[column];
                normal[row, size] += basis[row] * levels[k];
            }
        }

        if (!Solve(normal, size, out double[] solution)) return false;
        // The constant term is the fitted centre level; it must be positive because the
        // coefficients are divided by it, and powers beyond the requested ones stay zero.
        if (!double.IsFinite(solution[0]) || solution[0] <= 0) return false;
        for (int k = 1; k < size; k++)
            if (!double.IsFinite(solution[k])) return false;

        c2 = solution[1] / solution[0];
        if (size > 2) c4 = solution[2] / solution[0];
        if (size > 3) c6 = solution[3] / solution[0];
        return true;
    }

    /// <summary>Gauss–Jordan elimination with partial pivoting on an augmented matrix.</summary>
    private static bool Solve(double[,] m, int n, out double[] answer)
    {
        answer = new double[n];
        for (int column = 0; column < n; column++)
        {
            int pivot = column;
            for (int row = column + 1; row < n; row++)
                if (Math.Abs(m[row, column]) > Math.Abs(m[pivot, column])) pivot = row;
            // A pivot below 1e-12 is treated as singular and the fit fails.
            if (Math.Abs(m[pivot, column]) < 1e-12) return false;

            if (pivot != column)
                for (int k = 0; k <= n; k++)
                    (m[column, k], m[pivot, k]) = (m[pivot, k], m[column, k]);

            // Every other row, not only those below, is cleared, so the matrix ends diagonal and
            // each unknown is its right-hand side over its diagonal entry.
            for (int row = 0; row < n; row++)
            {
                if (row == column) continue;
                double factor = m[row, column] / m[column, column];
                for (int k = column; k <= n; k++) m[row, k] -= factor * m[column, k];
            }
        }
        for (int row = 0; row < n; row++) answer[row] = m[row, n] / m[row, row];
        return true;
    }

    /// <summary>True when the curve never rises towards the edge and never exceeds unity.</summary>
    private static bool Plausible(double c2, double c4, double c6)
    {
        // Samples 200 radii from 0.005 to 1.0 against a starting value of 1.0; the 0.001 tolerance
        // absorbs rounding, not a real rise.
        double previous = 1.0;
        for (int step = 1; step <= 200; step++)
        {
            double transmission = RadialGain.Transmission(c2, c4, c6, step / 200.0);
            if (!double.IsFinite(transmission)) return false;
            if (transmission > previous + 0.001) return false;
            if (transmission > 1.001) return false;
            previous = transmission;
        }
        return true;
    }

    /// <summary>
    /// The largest fraction of the fitted curve whose correction leaves no outer ring brighter
    /// than the centre by more than five percent; zero when none qualifies.
    /// </summary>
    private static double LargestSafeScale(BackgroundModel background, SkyMask mask, PlaneTilt plane, double c2, double c4, double c6)
    {
        // Ten rings of width 0.1, independent of the seven bands; each cell keeps its own radius
        // so the correction is applied where the cell actually sits.
        var levels = new List<double>[10];
        var radii = new List<double>[10];
        for (int ring = 0; ring < 10; ring++)
        {
            levels[ring] = new List<double>();
            radii[ring] = new List<double>();
        }

        double centreX = background.SourceWidth / 2.0;
        double centreY = background.SourceHeight / 2.0;
        double halfDiagonal = Math.Sqrt(centreX * centreX + centreY * centreY);
        for (int cellY = 0; cellY < mask.CellsY; cellY++)
        {
            for (int cellX = 0; cellX < mask.CellsX; cellX++)
            {
                int index = cellY * mask.CellsX + cellX;
                if (!mask.IsSky[index]) continue;
                float level = background.CellMedian[index];
                if (!float.IsFinite(level) || level <= 0f) continue;

                double x = cellX * mask.CellSize + mask.CellSize / 2.0;
                double y = cellY * mask.CellSize + mask.CellSize / 2.0;
                double sky = plane.A + plane.B * x + plane.C * y;
                if (sky <= 0) continue;

                double radius = Math.Sqrt((x - centreX) * (x - centreX) + (y - centreY) * (y - centreY)) / halfDiagonal;
                int ring = Math.Min(9, (int)(radius * 10));
                levels[ring].Add(level / sky);
                radii[ring].Add(radius);
            }
        }

        // The centre reference pools rings 0 and 1, radius below 0.2; without eight cells there,
        // or without two outer rings of eight, the full curve is returned unchecked.
        var centreLevels = new List<double>(levels[0]);
        var centreRadii = new List<double>(radii[0]);
        centreLevels.AddRange(levels[1]);
        centreRadii.AddRange(radii[1]);
        if (centreLevels.Count < 8) return 1.0;

        int outerRings = 0;
        for (int ring = 2; ring < 10; ring++)
            if (levels[ring].Count >= 8) outerRings++;
        if (outerRings < 2) return 1.0;

        double scale = 1.0;
        // Each failed attempt multiplies the scale by 0.9, so the last of forty tries about 0.016;
        // if none passes, zero is returned.
        for (int attempt = 0; attempt < 40; attempt++)
        {
            double centre = Middle(centreLevels, centreRadii, c2 * scale, c4 * scale, c6 * scale);
            double brightest = 0;
            bool usable = double.IsFinite(centre) && centre > 0;
            // A ring whose correction is non-finite makes the whole scale unusable, so it counts
            // as a failed attempt.
            for (int ring = 2; ring < 10 && usable; ring++)
            {
                if (levels[ring].Count < 8) continue;
                double corrected = Middle(levels[ring], radii[ring], c2 * scale, c4 * scale, c6 * scale);
                if (!double.IsFinite(corrected))
                {
                    usable = false;
                    break;
                }
                brightest = Math.Max(brightest, corrected);
            }
            // Example: corrected centre 1.00 and brightest ring 1.06 exceeds 1.05, so the next
            // attempt uses 0.9 of the current scale.
            if (usable && brightest <= centre * 1.05) return scale;
            scale *= 0.9;
        }
        return 0.0;
    }

    /// <summary>The median of the values once corrected by the curve at their radii.</summary>
    private static double Middle(List<double> values, List<double> radii, double c2, double c4, double c6)
    {
        var corrected = new List<double>(values.Count);
        for (int i = 0; i < values.Count; i++)
        {
            double transmission = RadialGain.Transmission(c2, c4, c6, radii[i]);
            // Any transmission at or below 1e-6 yields NaN rather than a huge quotient, which the
            // caller treats as an unusable scale.
            if (transmission <= 1e-6) return double.NaN;
            corrected.Add(values[i] / transmission);
        }
        corrected.Sort();
        return corrected[corrected.Count / 2];
    }

    private static double Median(List<double> values)
    {
        // Sorts the caller's list in place and, for an even count, takes the upper middle value:
        // of four values, the third smallest.
        values.Sort();
        return values[values.Count / 2];
    }
}
