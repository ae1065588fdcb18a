/*
 * Computes whole-image statistics from an RGB24 raster in three passes over a row-major luma
 * buffer. The first pass visits every pixel once, storing its luma and adding up saturation,
 * channel spread, clip counts and a reduced-color set. The second groups luma into 16x16 blocks
 * for the per-block mean and variance that drive the flat-region, texture and noise figures. The
 * third takes differences to the right and lower neighbours for the edge, axis-alignment,
 * horizontal-step and sharpness figures. Each figure is clamped to 0-1 and set once through the
 * object initializer.
 */
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Cheap whole-image statistics used by the category scorer.
/// </summary>
public sealed class ImageStatistics
{
    /// <summary>
    /// Blocks at the right and bottom edges may be partial and hold fewer pixels.
    /// </summary>
    const int BlockSize = 16;
    /// <summary>
    /// Compared against gx + gy on the 0-1 luma scale.
    /// </summary>
    const double EdgeThreshold = 0.12;
    const double StrongHorizThreshold = 0.25;
    /// <summary>
    /// A variance below 0.0009 means a luma standard deviation below 0.03.
    /// </summary>
    const double FlatVarianceThreshold = 0.0009;

    /// <summary>Mean saturation across sampled pixels (0-1).</summary>
    public double MeanSaturation { get; private init; }

    /// <summary>True when the image appears to be grayscale.</summary>
    public bool IsGrayscale { get; private init; }

    /// <summary>Fraction of pixels with notable local edges (0-1).</summary>
    public double EdgeDensity { get; private init; }

    /// <summary>Among edge pixels, the ratio where the gradient is dominated by one axis (0-1).</summary>
    public double AxisAlignedEdgeRatio { get; private init; }

    /// <summary>Fraction of pixels with a strong horizontal luma step (for text) (0-1).</summary>
    public double SmallHighContrastRunRatio { get; private init; }

    /// <summary>Fraction of pixels in low-variance blocks (0-1).</summary>
    public double FlatRegionRatio { get; private init; }

    /// <summary>Mean per-block luma standard deviation (0-1), a texture/detail descriptor.</summary>
    public double TextureDensity { get; private init; }

    /// <summary>Mean luma deviation inside flat blocks as a noise proxy (0-1).</summary>
    public double NoiseEstimate { get; private init; }

    /// <summary>Unique-color ratio across sampled pixels (0-1).</summary>
    public double UniqueColorRatio { get; private init; }

    /// <summary>Mean per-pixel gradient energy (0-1).</summary>
    public double Sharpness { get; private init; }

    /// <summary>Fraction of pixels near peak white.</summary>
    public double HighlightClipRatio { get; private init; }

    /// <summary>Fraction of pixels near black.</summary>
    public double ShadowClipRatio { get; private init; }

    /// <summary>
    /// Computes statistics from a raster image.
    /// </summary>
    public static ImageStatistics Compute(RasterImage<Rgb24> image)
    {
        int w = image.Width, h = image.Height;
        // The product is taken in long so large images do not overflow int; for example, 50000 x
        // 50000 is 2.5 billion.
        long n = (long)w * h;

        // Later passes read neighbours at idx + 1 and idx + w, so every entry must be filled
        // first.
        var luma = new float[n];
        double saturationSum = 0, spreadSum = 0;
        long highlightClip = 0, shadowClip = 0;
        var colorKeys = new System.Collections.Generic.HashSet<int>();

        // The callback walks every row itself through the accessor and writes into the captured
        // sums and set.
        image.ProcessRows(accessor =>
        {
            for (int y = 0; y < h; y++)
            {
                var row = accessor.GetRowSpan(y);
                long rowBase = (long)y * w;
                for (int x = 0; x < w; x++)
                {
                    var px = row[x];
                    float r = px.R / 255f, g = px.G / 255f, b = px.B / 255f;
                    float max = Math.Max(r, Math.Max(g, b));
                    float min = Math.Min(r, Math.Min(g, b));
                    // The Rec. 601 weights sum to 1, so luma stays in 0-1.
                    float l = 0.299f * r + 0.587f * g + 0.114f * b;

                    luma[rowBase + x] = l;
                    // HSV-style saturation; black, where max is 0, counts as 0 to avoid dividing
                    // by zero. Example: (200,100,100) gives (0.784 - 0.392) / 0.784 = 0.5.
                    saturationSum += max > 0f ? (max - min) / max : 0f;
                    // A mean max-min spread below 0.04 later marks the image as grayscale.
                    spreadSum += max - min;
                    if (l > 0.98f) highlightClip++;
                    if (l < 0.02f) shadowClip++;
                    // Drops the low two bits of each channel and packs 64 levels per channel into
                    // an 18-bit key. Example: (255,128,0) gives 63<<12 | 32<<6 | 0 = 260096.
                    colorKeys.Add(((px.R >> 2) << 12) | ((px.G >> 2) << 6) | (px.B >> 2));
                }
            }
        });

        // Ceiling division: a width of 100 gives 7 blocks, and the last block holds 4 columns.
        int blocksX = (w + BlockSize - 1) / BlockSize;
        int blocksY = (h + BlockSize - 1) / BlockSize;
        var blockMean = new double[blocksX * blocksY];
        var blockVar = new double[blocksX * blocksY];
        {
            var sum = new double[blocksX * blocksY];
            var sumSq = new double[blocksX * blocksY];
            // Per-block counts are kept because edge blocks are partial.
            var cnt = new int[blocksX * blocksY];
            for (int y = 0; y < h; y++)
            {
                int by = y / BlockSize;
                for (int x = 0; x < w; x++)
                {
                    int idx = by * blocksX + x / BlockSize;
                    float l = luma[(long)y * w + x];
                    sum[idx] += l;
                    sumSq[idx] += l * l;
                    cnt[idx]++;
                }
            }
            for (int i = 0; i < blockMean.Length; i++)
            {
                if (cnt[i] == 0) continue;
                double m = sum[i] / cnt[i];
                blockMean[i] = m;
                // Variance is E[l²] - m²; Math.Max clips the small negative values that
                // floating-point rounding can produce.
                blockVar[i] = Math.Max(0, sumSq[i] / cnt[i] - m * m);
            }
        }

        int flatBlocks = 0;
        double noiseSum = 0;
        for (int i = 0; i < blockVar.Length; i++)
        {
            // The standard deviation of every block, flat or not, is summed here for
            // TextureDensity.
            noiseSum += Math.Sqrt(blockVar[i]);
            if (blockVar[i] < FlatVarianceThreshold) flatBlocks++;
        }

        // Edge and gradient statistics.
        long edgeCount = 0, axisAligned = 0, strongHoriz = 0;
        double textureEnergy = 0;
        double flatNoiseSum = 0;
        long flatNoiseN = 0;
        // Each pixel compares itself with its right and lower neighbours, so the last row and
        // column are skipped.
        for (int y = 0; y < h - 1; y++)
        {
            int by = y / BlockSize;
            for (int x = 0; x < w - 1; x++)
            {
                long idx = (long)y * w + x;
                float l0 = luma[idx];
                float gx = Math.Abs(luma[idx + 1] - l0);
                float gy = Math.Abs(luma[idx + w] - l0);
                float g = gx + gy;
                textureEnergy += g;

                if (g > EdgeThreshold)
                {
                    edgeCount++;
                    // An edge is axis-aligned when one difference is more than three times the
                    // other; for example, gx 0.3 with gy 0.05 qualifies.
                    if (gx > 3f * gy || gy > 3f * gx) axisAligned++;
                }
                // Counted for every pixel pair, whether or not it passed the edge threshold.
                if (gx > StrongHorizThreshold) strongHoriz++;

                int bidx = by * blocksX + x / BlockSize;
                // In flat blocks, the pixel's distance from its block mean serves as noise.
                if (blockVar[bidx] < FlatVarianceThreshold)
                {
                    flatNoiseSum += Math.Abs(l0 - blockMean[bidx]);
                    flatNoiseN++;
                }
            }
        }

        // Max(1) keeps images one pixel wide or tall from dividing by zero, since they have no
        // neighbour pairs.
        long pairs = Math.Max(1, (long)(w - 1) * (h - 1));
        double meanSat = saturationSum / n;
        double meanSpread = spreadSum / n;

        // Texture and noise are scaled by 6 and sharpness by 4 before clamping; for example, a
        // mean gradient of 0.1 gives sharpness 0.4, and any mean above 0.25 saturates at 1.
        return new ImageStatistics
        {
            MeanSaturation = Clamp01(meanSat),
            IsGrayscale = meanSpread < 0.04,
            EdgeDensity = Clamp01((double)edgeCount / pairs),
            AxisAlignedEdgeRatio = edgeCount > 0 ? Clamp01((double)axisAligned / edgeCount) : 0,
            SmallHighContrastRunRatio = Clamp01((double)strongHoriz / pairs),
            FlatRegionRatio = blockMean.Length > 0 ? Clamp01((double)flatBlocks / blockMean.Length) : 0,
            TextureDensity = Clamp01(noiseSum / Math.Max(1, blockVar.Length) * 6),
            NoiseEstimate = flatNoiseN > 0 ? Clamp01(flatNoiseSum / flatNoiseN * 6) : 0,
            UniqueColorRatio = Clamp01((double)colorKeys.Count / n),
            Sharpness = Clamp01(textureEnergy / pairs * 4),
            HighlightClipRatio = Clamp01((double)highlightClip / n),
            ShadowClipRatio = Clamp01((double)shadowClip / n),
        };
    }

    private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
}
