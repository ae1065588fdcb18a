using System.Runtime.InteropServices;
using SytaRio.Astro.Imaging;

namespace SytaRio.Astro.Measure;

/// <summary>
/// How stars are found. With the same thresholds, the same stars are found in each frame.
/// </summary>
public sealed record StarDetectionOptions
{
    /// <summary>How far above the local sky, in background deviations, a pixel must rise to be part of
    /// a star.</summary>
    public double ThresholdSigma { get; init; } = 5.0;

    /// <summary>Smallest star kept.</summary>
    public int MinArea { get; init; } = 4;

    /// <summary>Largest star kept. Larger blobs are flattened nebulosity or a streak, not a star.</summary>
    public int MaxArea { get; init; } = 2000;

    /// <summary>A pixel at this fraction of saturation or above marks its star as clipped.</summary>
    public double SaturationFraction { get; init; } = 0.99;

    /// <summary>The most stars kept, brightest first.</summary>
    public int MaxStars { get; init; } = 5000;

    public static StarDetectionOptions Default { get; } = new();
}

/// <summary>
/// The stars a plane holds, brightest first, together with how many the detector found before keeping
/// <see cref="StarDetectionOptions.MaxStars"/>. Indexing and enumeration cover the kept stars only.
/// </summary>
public sealed class StarField : IReadOnlyList<DetectedStar>
{
    private readonly IReadOnlyList<DetectedStar> _stars;

    internal StarField(IReadOnlyList<DetectedStar> stars, int totalDetected)
    {
        _stars = stars;
        TotalDetected = totalDetected;
    }

    /// <summary>Stars the detector found before the cap that kept them was applied.</summary>
    public int TotalDetected { get; }

    /// <summary>Whether the cap discarded any of the stars the image held.</summary>
    public bool Truncated => _stars.Count < TotalDetected;

    /// <inheritdoc />
    public DetectedStar this[int index] => _stars[index];

    /// <inheritdoc />
    public int Count => _stars.Count;

    /// <inheritdoc />
    public IEnumerator<DetectedStar> GetEnumerator() => _stars.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// Finds the stars in a plane: one scan for runs of pixels above threshold, a union-find over them, and an
/// accumulation per star whose every sum runs in scan order.
/// </summary>
public static class StarDetector
{
    /// <summary>
    /// One horizontal stretch of above-threshold pixels on row Y. End is inclusive, and Label is
    /// the run's own index in the union-find parents list.
    /// </summary>
    private readonly record struct Run(int Y, int Start, int End, int Label);

    private struct Component
    {
        public int Area;
        public double Flux;
        public double SumX;
        public double SumY;
        public double Peak;
        public bool Saturated;
    }

    /// <param name="plane">The plane to search.</param>
    /// <param name="background">Its background model, for the local sky each pixel is measured against.</param>
    /// <param name="whiteLevel">The scale saturation is measured against; 0 or less, for one whose scale
    /// is unknown, leaves nothing marked saturated.</param>
    /// <param name="options">What counts as a star.</param>
    public static StarField Detect(FloatPlane plane, BackgroundModel background, float whiteLevel,
        StarDetectionOptions? options = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plane);
        ArgumentNullException.ThrowIfNull(background);

        options ??= StarDetectionOptions.Default;
        // Example: a white level of 65535 with the default 0.99 marks pixels at 64879.65 or above.
        // No pixel reaches positive infinity, so a scale of 0 or less marks nothing.
        float saturationLevel = whiteLevel > 0 ? (float)(whiteLevel * options.SaturationFraction) : float.PositiveInfinity;

        var runs = new List<Run>(4096);
        var parents = new List<int>(4096);
        // The runs of the row above sit together in the runs list, starting at previousStart. The
        // first row has none.
        int previousStart = 0, previousCount = 0;

        for (int y = 0; y < plane.Height; y++)
        {
            ct.ThrowIfCancellationRequested();
            var row = plane.Row(y);
            int lineStart = runs.Count;

            for (int x = 0; x < plane.Width;)
            {
                // The threshold is taken per pixel because the sky and its deviation vary across
                // the frame.
                float threshold = background.SampleAt(x, y) + (float)(options.ThresholdSigma * background.SigmaAt(x, y));
                if (row[x] <= threshold) { x++; continue; }

                int start = x;
                while (x < plane.Width)
                {
                    float edge = background.SampleAt(x, y) + (float)(options.ThresholdSigma * background.SigmaAt(x, y));
                    if (row[x] <= edge) break;
                    x++;
                }

                // Each run starts as its own set. Its label equals its index in parents, so labels
                // rise in scan order.
                int label = parents.Count;
                parents.Add(label);
                runs.Add(new Run(y, start, x - 1, label));

                // Joined to every run of the line above it that touches this one. Horizontal neighbours
                // always carry the same label, so one link per overlapping run is all connectivity asks.
                for (int i = previousStart; i < previousStart + previousCount; i++)
                {
                    var above = runs[i];
                    // Here x is one past the run's last pixel, so the test reaches one pixel
                    // beyond each end and diagonal contact counts. Example: a run over 5..7 joins
                    // a run above that ends at 4 or starts at 8.
                    if (above.End >= start - 1 && above.Start <= x) Union(parents, label, above.Label);
                }
            }

            // This row's runs become the previous row's for the next line. A row with no runs
            // leaves the count at zero, so nothing below it links across.
            previousStart = lineStart;
            previousCount = runs.Count - lineStart;
        }

        var field = Accumulate(plane, background, runs, parents, saturationLevel, options, ct);
        return field;
    }

    private static StarField Accumulate(FloatPlane plane, BackgroundModel background, List<Run> runs, List<int> parents,
        float saturationLevel, StarDetectionOptions options, CancellationToken ct)
    {
        var stars = new Dictionary<int, Component>();

        // Runs go in scan order, so every sum below adds in the same order each time.
        foreach (var run in runs)
        {
            ct.ThrowIfCancellationRequested();
            int root = Find(parents, run.Label);
            // The reference points into the dictionary's own storage. It stays valid only until
            // the dictionary is next added to, which happens only at the next run.
            ref var star = ref CollectionsMarshal.GetValueRefOrAddDefault(stars, root, out _);

            var row = plane.Row(run.Y);
            for (int x = run.Start; x <= run.End; x++)
            {
                float value = row[x];
                float aboveSky = value - background.SampleAt(x, run.Y);
                if (aboveSky <= 0) continue; // pixels at or below the sky add nothing to the flux and must not count

                star.Area++;
                star.Flux += aboveSky;
                star.SumX += aboveSky * x;
                star.SumY += aboveSky * run.Y;
                if (aboveSky > star.Peak) star.Peak = aboveSky;
                if (value >= saturationLevel) star.Saturated = true;
            }
        }

        var detected = new List<DetectedStar>(stars.Count);
        foreach (var star in stars.Values)
        {
            // Requiring positive flux also keeps the centroid division below from dividing by
            // zero.
            if (star.Area < options.MinArea || star.Area > options.MaxArea || star.Flux <= 0) continue;
            // The centroid is weighted by the light above the sky, not by pixel count.
            detected.Add(new DetectedStar(star.SumX / star.Flux, star.SumY / star.Flux, star.Flux, star.Peak, star.Area, star.Saturated));
        }

        // Brightest first, with an explicit order across stars of equal flux, so the order never
        // depends on the order the stars were collected in.
        detected.Sort(static (a, b) =>
        {
            int byFlux = b.Flux.CompareTo(a.Flux);
            if (byFlux != 0) return byFlux;
            int byY = a.Y.CompareTo(b.Y);
            return byY != 0 ? byY : a.X.CompareTo(b.X);
        });

        // TotalDetected counts the stars that passed the area and flux tests, before the cap.
        return new StarField(detected.Count > options.MaxStars ? detected.Slice(0, options.MaxStars) : detected, detected.Count);
    }

    // Union-find with path compression: a component's root is its lowest label.

    private static int Find(List<int> parents, int label)
    {
        // The first pass finds the root. The second points every label on the path straight at it,
        // so later lookups are short.
        int root = label;
        while (parents[root] != root) root = parents[root];
        while (parents[label] != root) { int next = parents[label]; parents[label] = root; label = next; }
        return root;
    }

    private static void Union(List<int> parents, int a, int b)
    {
        int rootA = Find(parents, a), rootB = Find(parents, b);
        if (rootA == rootB) return;
        // Keeping the lower label as root makes a star's root always its first-scanned run.
        if (rootA < rootB) parents[rootB] = rootA; else parents[rootA] = rootB;
    }
}
