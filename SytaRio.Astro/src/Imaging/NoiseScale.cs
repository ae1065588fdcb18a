namespace SytaRio.Astro.Imaging;

/// <summary>Robust per-plane noise statistics for image-content weighting.</summary>
/// <param name="Median">Sampled median.</param>
/// <param name="Sigma">Sampled sigma estimate.</param>
public readonly record struct NoiseStatistics(double Median, double Sigma);

/// <summary>
/// Noise-relative normalisation of linear image data: asinh with per-channel, per-frame calibration.
/// </summary>
public static class NoiseScale
{
    /// <summary>Fixed asinh operating point in standard deviations.</summary>
    public const double Ceiling = 1000d;

    /// <summary>
    /// Upper bound on the number of samples drawn for the statistics.
    /// </summary>
    public const int MaxSamples = 100_000;

    /// <summary>
    /// Measures a plane's median and noise with the default whole-frame estimator.
    /// </summary>
    /// <param name="plane">Row-major plane data.</param>
    /// <param name="width">Plane width.</param>
    /// <param name="height">Plane height.</param>
    /// <returns>
    /// Statistics when the plane has any finite spread, or null when no estimator can describe it.
    /// </returns>
    public static NoiseStatistics? Measure(ReadOnlySpan<float> plane, int width, int height) =>
        Measure(plane, width, height, NoiseEstimator.WholeFrameMad);

    /// <summary>
    /// Measures a plane's median and noise with an explicit estimator.
    /// </summary>
    public static NoiseStatistics? Measure(ReadOnlySpan<float> plane, int width, int height, NoiseEstimator estimator)
    {
        // Bad shapes or a short buffer report null rather than throwing.
        if (width < 1 || height < 1 || plane.Length < (long)width * height)
        {
            return null;
        }

        var total = (long)width * height;
        // Every stride-th sample is read, up to MaxSamples; an 8000x6000 plane gives a stride of
        // 480.
        var stride = (int)Math.Max(1L, total / MaxSamples);
        // A stride that is a multiple of the width keeps every sample in one column; stepping one
        // further spreads the samples across columns.
        if (stride > 1 && stride % width == 0)
        {
            // For example, a 200-wide, 200000-high plane gives a stride of 400, which is twice the
            // width, so the stride becomes 401.
            stride++;
        }

        // The buffer is sized for the samples the stride can reach, capped at MaxSamples.
        // Non-finite values are skipped, so count may end lower.
        var collected = new float[Math.Min(MaxSamples, (total + stride - 1) / stride)];
        var count = 0;
        for (long index = 0, taken = 0; index < total && taken < MaxSamples; taken++)
        {
            var value = plane[(int)index];
            if (float.IsFinite(value))
            {
                collected[count++] = value;
            }

            index += stride;
        }

        if (count == 0)
        {
            return null;
        }

        var samples = collected.AsSpan(0, count);
        samples.Sort();
        var median = Quantile(samples, 0.5d);

        double sigma;
        if (estimator == NoiseEstimator.NeighbourDifference)
        {
            // This estimator samples the plane itself, so only the median comes from the samples
            // collected above.
            sigma = DifferenceSigma(plane, width, height);
        }
        else
        {
            var deviations = new double[count];
            for (var index = 0; index < count; index++)
            {
                deviations[index] = Math.Abs(samples[index] - median);
            }

            var madSpan = deviations.AsSpan();
            madSpan.Sort();
            // 1.4826 scales a median absolute deviation to the standard deviation of normally
            // distributed data.
            sigma = Quantile(madSpan, 0.5d) * 1.4826d;
        }

        if (!(sigma > 0d))
        {
            // No measurable noise: fall back to the sampled spread, and when there is none either,
            // report that the plane cannot be described.
            var spread = samples[^1] - (double)samples[0];
            if (!(spread > 0d))
            {
                return null;
            }

            // The sampled range is taken as six sigma.
            sigma = spread / 6d;
        }

        return new NoiseStatistics(median, sigma);
    }

    /// <summary>
    /// Median absolute horizontal neighbour difference, scaled to one pixel's sigma.
    /// </summary>
    /// <remarks>A difference of two neighbours carries the noise of both pixels, so the MAD-based sigma is
    /// divided by sqrt(2).</remarks>
    private static double DifferenceSigma(ReadOnlySpan<float> plane, int width, int height)
    {
        if (width < 2)
        {
            return 0d;
        }

        // One column short of the width: the last column of each row has no neighbour to difference with.
        var pairsPerRow = width - 1;
        var totalPairs = (long)pairsPerRow * height;
        // With fewer pairs than MaxSamples, the stride is 1 and every pair is read.
        var stride = (int)Math.Max(1L, totalPairs / MaxSamples);

        // A stride that is a multiple of the pairs per row lands every sample on one column; step one
        // past it, as the MAD path does.
        if (stride > 1 && stride % pairsPerRow == 0)
        {
            stride++;
        }

        var differences = new double[Math.Min(MaxSamples, (totalPairs + stride - 1) / stride)];
        var count = 0;
        for (long pair = 0, taken = 0; pair < totalPairs && taken < MaxSamples; taken++)
        {
            var row = pair / pairsPerRow;
            var x = (int)(pair % pairsPerRow);
            var index = (int)(row * width + x);
            // The difference is taken in float. An overflow to infinity or a NaN input is then
            // dropped by the finite check.
            var difference = plane[index] - plane[index + 1];
            if (double.IsFinite(difference))
            {
                differences[count++] = Math.Abs(difference);
            }

            pair += stride;
        }

        if (count == 0)
        {
            return 0d;
        }

        var span = differences.AsSpan(0, count);
        span.Sort();
        // For example, with a median difference of 2, sigma ≈ 2 · 1.4826 / 1.4142 ≈ 2.10.
        return Quantile(span, 0.5d) * 1.4826d / Math.Sqrt(2d);
    }

    /// <summary>
    /// Applies the calibrated curve to one sample: <c>asinh((value − median) / sigma) / asinh(Ceiling)</c>,
    /// clamped to ±1. A non-finite input yields NaN.
    /// </summary>
    public static float Normalise(float value, NoiseStatistics statistics)
    {
        if (!float.IsFinite(value))
        {
            return float.NaN;
        }

        // With Ceiling at 1000, a value one sigma above the median gives asinh(1)/asinh(1000) ≈
        // 0.881/7.601 ≈ 0.116. At 1000 sigma the result reaches 1, and the clamp holds anything
        // beyond that.
        var normalised = Math.Asinh((value - statistics.Median) / statistics.Sigma) / CeilingAsinh;
        return (float)Math.Clamp(normalised, -1d, 1d);
    }

    private static readonly double CeilingAsinh = Math.Asinh(Ceiling);

    /// <summary>
    /// Normalises a whole plane, writing finite normalised samples and their validity.
    /// </summary>
    /// <remarks>
    /// Non-finite samples get zero validity; a plane that cannot be described gets empty output
    /// rather than a defaulted unit weight.
    /// </remarks>
    /// <param name="plane">Source plane.</param>
    /// <param name="width">Source width.</param>
    /// <param name="height">Source height.</param>
    /// <param name="samples">Normalised output.</param>
    /// <param name="validity">1 where the sample is finite, 0 elsewhere.</param>
    /// <returns>True when the plane had finite spread to describe; false when nothing could be normalised.</returns>
    public static bool Prepare(
        ReadOnlySpan<float> plane,
        int width,
        int height,
        Span<float> samples,
        Span<float> validity) =>
        Prepare(plane, width, height, samples, validity, NoiseEstimator.WholeFrameMad);

    /// <summary>
    /// Normalises a whole plane with an explicit estimator and reports whether it could be described.
    /// </summary>
    public static bool Prepare(
        ReadOnlySpan<float> plane,
        int width,
        int height,
        Span<float> samples,
        Span<float> validity,
        NoiseEstimator estimator)
    {
        var measured = Measure(plane, width, height, estimator);
        return measured is { } m
            ? Prepare(plane, width, height, samples, validity, m)
            : Prepare(plane, width, height, samples, validity, null);
    }

    /// <summary>
    /// Normalises a whole plane with caller-supplied statistics.
    /// </summary>
    /// <returns>True when statistics were supplied; false when the output was cleared instead.</returns>
    public static bool Prepare(
        ReadOnlySpan<float> plane,
        int width,
        int height,
        Span<float> samples,
        Span<float> validity,
        NoiseStatistics? statistics)
    {
        // checked throws OverflowException when width·height exceeds int range.
        var pixels = checked(width * height);
        if (samples.Length < pixels || validity.Length < pixels)
        {
            throw new ArgumentException("The channel buffers are smaller than the plane.");
        }

        if (statistics is not { } calibration)
        {
            // Only the first width·height entries are cleared; entries past them in larger buffers
            // are left as they were.
            samples[..pixels].Clear();
            validity[..pixels].Clear();
            return false;
        }

        for (var pixel = 0; pixel < pixels; pixel++)
        {
            var normalised = Normalise(plane[pixel], calibration);
            // Non-finite inputs come back as NaN from Normalise and are stored as a zero sample
            // with zero validity.
            if (float.IsFinite(normalised))
            {
                samples[pixel] = normalised;
                validity[pixel] = 1f;
            }
            else
            {
                samples[pixel] = 0f;
                validity[pixel] = 0f;
            }
        }

        return true;
    }

    private static double Quantile(ReadOnlySpan<float> sorted, double fraction)
    {
        // The quantile interpolates linearly between neighbours. For four values, the 0.5 quantile
        // sits at position 1.5 and averages the two middle ones.
        var position = fraction * (sorted.Length - 1);
        var lower = (int)Math.Floor(position);
        var upper = Math.Min(sorted.Length - 1, lower + 1);
        var weight = position - lower;
        // The lower sample is widened to double before subtracting, so the difference of two
        // floats is not rounded to float.
        return sorted[lower] + ((sorted[upper] - (double)sorted[lower]) * weight);
    }

    private static double Quantile(ReadOnlySpan<double> sorted, double fraction)
    {
        var position = fraction * (sorted.Length - 1);
        var lower = (int)Math.Floor(position);
        var upper = Math.Min(sorted.Length - 1, lower + 1);
        var weight = position - lower;
        return sorted[lower] + ((sorted[upper] - sorted[lower]) * weight);
    }
}
