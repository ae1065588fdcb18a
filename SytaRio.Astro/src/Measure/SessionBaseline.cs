using SytaRio.Core;

namespace SytaRio.Astro.Measure;

/// <summary>
/// A session's own robust medians, which every rule compares against. Cheap to build (a handful of
/// medians over <see cref="FrameMetrics"/>), so a preview can recompute it after each arrival.
/// </summary>
public sealed record SessionBaseline
{
    public SessionBaseline(int FrameCount, double FwhmMedian, double BackgroundMedian, double StarCountMedian, double StarFluxMedian, double GradientFractionMedian, double SnrMedian)
    {
        this.FrameCount = FrameCount;
        this.FwhmMedian = FwhmMedian;
        this.BackgroundMedian = BackgroundMedian;
        this.StarCountMedian = StarCountMedian;
        this.StarFluxMedian = StarFluxMedian;
        this.GradientFractionMedian = GradientFractionMedian;
        this.SnrMedian = SnrMedian;
    }

    public int FrameCount { get; init; }

    public double FwhmMedian { get; init; }
    public double BackgroundMedian { get; init; }
    public double StarCountMedian { get; init; }
    public double StarFluxMedian { get; init; }
    public double GradientFractionMedian { get; init; }
    public double SnrMedian { get; init; }

    /// <summary>
    /// FrameCount is always the full input count, even when a metric's median rests on fewer frames
    /// because some of that metric's values were not finite.
    /// </summary>
    public static SessionBaseline FromFrames(IReadOnlyList<FrameMetrics> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);
        // An empty list gives a zero count and all-NaN medians instead of throwing.
        if (frames.Count == 0)
            return new(0, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);

        // Per-metric non-finite entries are skipped rather than propagated: the median is taken over
        // the finite subset, and is NaN only when no finite value remains.
        static double Median(IEnumerable<double> values)
        {
            var sorted = values.Where(double.IsFinite).Order().ToList();
            if (sorted.Count == 0)
                return double.NaN;
            // With an even count the two middle values are averaged, so 1, 2, 4, 7 gives 3. With
            // an odd count the middle entry is taken, so 1, 2, 4 gives 2.
            var middle = sorted.Count / 2;
            return sorted.Count % 2 == 0
                ? 0.5 * (sorted[middle - 1] + sorted[middle])
                : sorted[middle];
        }

        return new(
            frames.Count,
            Median(frames.Select(f => f.FwhmMedian)),
            Median(frames.Select(f => (double)f.BackgroundMedian)),
            Median(frames.Select(f => (double)f.StarCount)),
            Median(frames.Select(f => f.StarFluxMedian)),
            Median(frames.Select(f => f.GradientFraction)),
            Median(frames.Select(f => f.SnrMedian)));
    }

    public void Deconstruct(out int FrameCount, out double FwhmMedian, out double BackgroundMedian, out double StarCountMedian, out double StarFluxMedian, out double GradientFractionMedian, out double SnrMedian)
    {
        FrameCount = this.FrameCount;
        FwhmMedian = this.FwhmMedian;
        BackgroundMedian = this.BackgroundMedian;
        StarCountMedian = this.StarCountMedian;
        StarFluxMedian = this.StarFluxMedian;
        GradientFractionMedian = this.GradientFractionMedian;
        SnrMedian = this.SnrMedian;
    }
}
