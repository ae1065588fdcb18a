namespace SytaRio.Astro.Imaging;

/// <summary>How <see cref="AutoStretch"/> places the sky.</summary>
public sealed record AutoStretchOptions
{
    /// <summary>Where the sky's median lands in the output, as a fraction of white.</summary>
    public double TargetBackground { get; init; } = 0.25;

    /// <summary>The black point, in robust deviations (1.4826 × MAD) from the median; negative is below it.</summary>
    public double ShadowsClipping { get; init; } = -2.8;

    /// <summary>At most this many samples are read to estimate a stretch.</summary>
    public int MaxSamples { get; init; } = 500_000;

    public static AutoStretchOptions Default { get; } = new();
}

/// <summary>
/// A screen stretch of linear data: values at or below <see cref="Shadows"/> go black, at or above
/// <see cref="Highlights"/> white, and the midtones transfer function with balance
/// <see cref="Midtones"/> lifts the rest.
/// </summary>
public readonly record struct StretchParameters(double Shadows, double Highlights, double Midtones)
{
    /// <summary>The stretched value of a linear sample, 0..1; NaN for a non-finite sample.</summary>
    public double Apply(double value)
    {
        if (!double.IsFinite(value)) return double.NaN;
        double range = Highlights - Shadows;
        double x = range > 0 ? Math.Clamp((value - Shadows) / range, 0, 1) : (value > Shadows ? 1 : 0);
        return AutoStretch.MidtonesTransfer(Midtones, x);
    }
}

/// <summary>
/// Automatic display stretch of linear astro frames, read a band of rows at a time, so a preview
/// never needs a whole frame in memory.
/// </summary>
public static class AutoStretch
{
    private const double MadToSigma = 1.4826;

    /// <summary>The size that fits a frame into <paramref name="longSide"/> pixels on its longer side; never enlarged.</summary>
    public static (int Width, int Height) FitTo(int width, int height, int longSide)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        int longer = Math.Max(width, height);
        if (longSide < 1 || longer <= longSide) return (width, height);
        double scale = (double)longSide / longer;
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }

    /// <summary>The midtones transfer function: 0 → 0, <paramref name="balance"/> → 0.5, 1 → 1.</summary>
    public static double MidtonesTransfer(double balance, double x)
    {
        if (x <= 0) return 0;
        if (x >= 1) return 1;
        if (balance == 0.5) return x;
        return (balance - 1) * x / (((2 * balance) - 1) * x - balance);
    }

    /// <summary>A stretch that puts the sky of one plane at the target background.</summary>
    public static StretchParameters Estimate(IPlaneRowReader rows, AutoStretchOptions? options, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(rows);
        options ??= AutoStretchOptions.Default;
        return FromSamples(Sample(rows, options.MaxSamples, ct), options);
    }

    /// <summary>One stretch per channel, each from its own channel.</summary>
    public static (StretchParameters Red, StretchParameters Green, StretchParameters Blue) EstimateColour(
        IPlaneRowReader red, IPlaneRowReader green, IPlaneRowReader blue, AutoStretchOptions? options,
        CancellationToken ct = default)
        => (Estimate(red, options, ct), Estimate(green, options, ct), Estimate(blue, options, ct));

    /// <summary>
    /// Renders a plane at <paramref name="width"/> × <paramref name="height"/> into 8-bit levels,
    /// each output pixel the mean of the source pixels it covers (non-finite ones left out).
    /// </summary>
    public static void Render(IPlaneRowReader rows, StretchParameters stretch, Span<byte> destination,
        int width, int height, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        if (destination.Length < (long)width * height)
            throw new ArgumentException("The destination is smaller than the rendered size.", nameof(destination));

        int sourceWidth = rows.Width, sourceHeight = rows.Height;
        float[] band = [];
        for (int y = 0; y < height; y++)
        {
            ct.ThrowIfCancellationRequested();
            int firstRow = (int)((long)y * sourceHeight / height);
            int lastRow = Math.Max(firstRow + 1, (int)((long)(y + 1) * sourceHeight / height));
            int rowCount = lastRow - firstRow;
            if (band.Length < rowCount * sourceWidth) band = new float[rowCount * sourceWidth];
            rows.ReadRows(firstRow, rowCount, band.AsSpan(0, rowCount * sourceWidth), ct);

            for (int x = 0; x < width; x++)
            {
                int firstColumn = (int)((long)x * sourceWidth / width);
                int lastColumn = Math.Max(firstColumn + 1, (int)((long)(x + 1) * sourceWidth / width));
                double sum = 0;
                int count = 0;
                for (int r = 0; r < rowCount; r++)
                {
                    for (int c = firstColumn; c < lastColumn; c++)
                    {
                        float value = band[(r * sourceWidth) + c];
                        if (!float.IsFinite(value)) continue;
                        sum += value;
                        count++;
                    }
                }

                double level = count > 0 ? stretch.Apply(sum / count) : 0;
                destination[(y * width) + x] = (byte)Math.Clamp((int)Math.Round(level * 255), 0, 255);
            }
        }
    }

    private static StretchParameters FromSamples(List<float> samples, AutoStretchOptions options)
    {
        if (samples.Count == 0) return new StretchParameters(0, 1, 0.5);

        samples.Sort();
        double median = samples[samples.Count / 2];
        double highlights = samples[^1];
        var deviations = samples.Select(v => Math.Abs(v - median)).ToList();
        deviations.Sort();
        double sigma = deviations[deviations.Count / 2] * MadToSigma;

        double shadows = Math.Max(samples[0], median + (options.ShadowsClipping * sigma));
        if (highlights <= shadows) return new StretchParameters(shadows, shadows, 0.5);

        // The balance that sends the normalised median to the target background.
        double x = (median - shadows) / (highlights - shadows);
        double target = options.TargetBackground;
        double midtones = x <= 0 ? 0.5 : x * (target - 1) / ((2 * target * x) - target - x);
        return new StretchParameters(shadows, highlights, Math.Clamp(midtones, 1e-6, 1 - 1e-6));
    }

    /// <summary>Finite samples from evenly spaced rows and columns.</summary>
    private static List<float> Sample(IPlaneRowReader rows, int maxSamples, CancellationToken ct)
    {
        int width = rows.Width, height = rows.Height;
        long total = (long)width * height;
        int step = (int)Math.Max(1, Math.Ceiling(Math.Sqrt((double)total / Math.Max(1, maxSamples))));
        var samples = new List<float>((int)Math.Min(total, maxSamples) + width);
        var row = new float[width];
        for (int y = 0; y < height; y += step)
        {
            ct.ThrowIfCancellationRequested();
            rows.ReadRows(y, 1, row, ct);
            for (int x = 0; x < width; x += step)
                if (float.IsFinite(row[x])) samples.Add(row[x]);
        }

        return samples;
    }
}
