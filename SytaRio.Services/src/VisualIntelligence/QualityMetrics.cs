using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Quality and artifact signals estimated from a downsampled RGB working copy.
/// The emphasis is on signals that correlate with perceived sharpness, JPEG artifacts,
/// and low-resolution upscale risk when a simple quality score is all that is needed.
/// </summary>
public sealed class QualityMetrics
{
    /// <summary>
    /// The scale constants map raw statistics onto 0..1; a raw value equal to its scale reaches 1
    /// before clamping.
    /// </summary>
    private const double LaplacianScale = 0.02;     // Laplacian variance of a very sharp photo
    private const double GradientScale = 0.1;       // mean gradient magnitude of a very sharp photo
    private const double NoiseScale = 6.0;          // residual of a very noisy image (won't bind)
    private const double BlockScale = 0.06;         // JPEG block discontinuity of heavy compression

    /// <summary>Sharpness quality signal, 0 = blurry, 1 = sharp.</summary>
    public double GlobalSharpness { get; private init; }
    public double GlobalDefocusLevel { get; private init; }
    public double GlobalMotionBlurLevel { get; private init; }
    public double GlobalNoiseLevel { get; private init; }
    public double LumaNoiseLevel { get; private init; }
    public double ChromaNoiseLevel { get; private init; }
    public double JpegArtifactLevel { get; private init; }
    public double BlockinessLevel { get; private init; }
    public double RingingLevel { get; private init; }
    /// <summary>Presence of existing oversharpening halos. 0 = none, 1 = clear halo signatures.</summary>
    public double ExistingOversharpenLevel { get; private init; }
    /// <summary>Luma tonal range span: 0 = narrow, 1 = full.</summary>
    public double DynamicRangeEstimate { get; private init; }
    /// <summary>Risk of judging an already low-resolution source as low detail: 0 = none, 1 = maximum.</summary>
    public double LowResolutionRisk { get; private init; }
    /// <summary>How much detail would an upscale recover: 0 = leave as-is, 1 = clearly beneficial without amplifying noise/artifacts.</summary>
    public double UpscaleSuitabilityScore { get; private init; }
    public IReadOnlyList<string> Reasons { get; private init; } = Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; private init; } = Array.Empty<string>();

    public static QualityMetrics Compute(
        RasterImage<Rgb24> preview, ImageContentKind kind, int sourceWidth, int sourceHeight)
    {
        int w = preview.Width, h = preview.Height;

        // All signals share the preview's width and height; every per-pixel array below is indexed
        // as row * w + col.
        ExtractYCbCr(preview, out var y, out var cb, out var cr);

        // Smoothed versions for self-reference residuals
        using var smooth1 = preview.Clone(context => context.GaussianBlur(1.2f));
        // The wider blur is used only as the coarsest Laplacian scale, so luma alone is extracted
        // from it.
        using var smooth2 = preview.Clone(context => context.GaussianBlur(2.6f));
        ExtractYCbCr(smooth1, out var y1, out var cb1, out var cr1);
        ExtractLuma(smooth2, out var y2);

        // Flat regions: grid cells of the lightly smoothed luma with low variance.
        var flat = ComputeFlatMask(y1, w, h);

        // Gradients: Laplacian at three scales, no direction
        var lap0 = LaplacianVariance(y, w, h);
        var lap1 = LaplacianVariance(y1, w, h);
        var lap2 = LaplacianVariance(y2, w, h);

        // Directional anisotropy of the gradient field
        var (_, anisotropy, diagDominant) = GradientOrientation(y, w, h);

        // Residual noise: original minus smoothed copy in flat regions, luma and chroma separately.
        var (lumaRes, chromaRes) = ResidualNoise(y, y1, cb, cb1, cr, cr1, flat, w, h);

        // --- Normalize all raw values to 0..1 before any threshold, so the bounded score and
        // the label reasons share one scale and one emphasis. ---
        var globalSharpness = Clamp01(Math.Sqrt(lap0 / LaplacianScale));
        // Blur uses the linear ratio, so a moderately sharp image can score well on sharpness and
        // still show noticeable blur.
        var linearSharpness = Clamp01(lap0 / LaplacianScale);
        var globalBlur = Clamp01(1.0 - linearSharpness);
        var isotropy = Clamp01(1.0 - anisotropy);
        var defocusLevel = Clamp01(globalBlur * isotropy);
        // Below 0.35 anisotropy the blur is treated as purely directionless, leaving motion blur
        // at zero.
        var motionBlurLevel = anisotropy > 0.35 ? Clamp01(globalBlur * anisotropy) : 0.0;

        // Luma and chroma noise report *separately* (optical/luma vs. color/chroma noise)
        // with different emphasis, in order not to collapse them into one number. Intentional
        // high-frequency structure of illustration/anime/document content is down-weighted
        // so it does not read as noise.
        var structureExpected = kind is ImageContentKind.Illustration or ImageContentKind.Anime
            or ImageContentKind.LineArt or ImageContentKind.Document or ImageContentKind.Screenshot;
        // 0.4 scales noise down for content whose high-frequency detail is intended.
        var structurePenalty = structureExpected ? 0.4 : 1.0;
        var lumaNoiseLevel = Clamp01(lumaRes * NoiseScale * structurePenalty);
        var chromaNoiseLevel = Clamp01(chromaRes * NoiseScale * structurePenalty);
        var globalNoise = Clamp01(0.65 * lumaNoiseLevel + 0.35 * chromaNoiseLevel);

        var blockiness = Blockiness(y, w, h);
        var (rawRing, rawOvershoot) = EdgeOvershoot(y, w, h);
        // Illustration/anime/line-art edges are legitimately flat and sharp without any halo,
        // so both halo-gated signals are scaled down there.
        var halosExpected = kind is ImageContentKind.Illustration or ImageContentKind.Anime
            or ImageContentKind.LineArt;
        var ringingLevel = halosExpected ? Clamp01(rawRing * 0.3) : Clamp01(rawRing);
        var oversharpLevel = halosExpected ? Clamp01(rawOvershoot * 0.3) : Clamp01(rawOvershoot);
        // Weights add to 1, so the combined level stays within 0..1 before clamping.
        var jpegArtifactLevel = Clamp01(0.55 * blockiness + 0.3 * ringingLevel + 0.15 * chromaNoiseLevel);
        var dynamicRange = DynamicRange(y);
        // Source megapixels: 8 MP or more removes the resolution part of the risk; for example 2
        // MP gives 0.6 × 0.75 = 0.45 plus the defocus term.
        var upPercent = (double)sourceWidth * sourceHeight / 1_000_000.0;
        var lowResRisk = Clamp01(0.6 * (1.0 - Clamp01(upPercent / 8.0)) + 0.4 * defocusLevel);
        // Weights add to 1; sharpness carries twice the weight of each penalty term.
        var upscaleSuitability = Clamp01(0.4 * globalSharpness + 0.2 * (1.0 - globalNoise) +
                                       0.2 * (1.0 - jpegArtifactLevel) + 0.2 * (1.0 - lowResRisk));

        // --- Reasons and warnings, judged on the normalized signals above ---
        var reasons = new List<string>();
        var warnings = new List<string>();

        reasons.Add($"Sharpness {globalSharpness:0.00} (Laplacian variance across scales: {lap0:0.0000}→{lap1:0.0000}→{lap2:0.0000}).");
        if (defocusLevel > 0.5) reasons.Add("Symmetric high-frequency falloff with no dominant direction → likely defocus/soft focus.");
        if (motionBlurLevel > 0.4) reasons.Add($"Directionally anisotropic gradients ({(diagDominant ? "diagonal" : "axis")}-dominant) with low detail → possible motion blur.");

        if (lumaNoiseLevel > 0.3) reasons.Add("Luma high-frequency residual in flat regions → luminance noise/grain.");
        if (chromaNoiseLevel > 0.3) reasons.Add("Chroma residual in flat regions → color noise.");

        if (blockiness > 0.35) reasons.Add("Periodic 8×8 discontinuities → JPEG blocking.");
        if (ringingLevel > 0.35) reasons.Add("Overshoot oscillation next to strong edges → JPEG ringing/mosquito noise.");

        if (oversharpLevel > 0.4) reasons.Add("Bright/dark halos at edges → the source appears already sharpened.");

        if (structureExpected) reasons.Add($"High-frequency structure treated as intentional detail for {kind} (noise down-weighted).");

        if (defocusLevel > 0.35 && motionBlurLevel > 0.35) warnings.Add("Motion-blur vs defocus is ambiguous.");
        if (!structureExpected && lumaNoiseLevel > 0.4 && linearSharpness > 0.4) warnings.Add("Noise estimate may include fine natural texture.");
        if (globalBlur > 0.6) warnings.Add("Low overall detail — blur type and noise estimates are less reliable.");

        return new QualityMetrics
        {
            GlobalSharpness = globalSharpness,
            GlobalDefocusLevel = defocusLevel,
            GlobalMotionBlurLevel = motionBlurLevel,
            GlobalNoiseLevel = globalNoise,
            LumaNoiseLevel = lumaNoiseLevel,
            ChromaNoiseLevel = chromaNoiseLevel,
            JpegArtifactLevel = jpegArtifactLevel,
            BlockinessLevel = blockiness,
            RingingLevel = ringingLevel,
            ExistingOversharpenLevel = oversharpLevel,
            DynamicRangeEstimate = dynamicRange,
            LowResolutionRisk = lowResRisk,
            UpscaleSuitabilityScore = upscaleSuitability,
            Reasons = reasons,
            Warnings = warnings
        };
    }

    private static void ExtractYCbCr(RasterImage<Rgb24> image, out float[] l, out float[] cb, out float[] cr)
    {
        var w = image.Width;
        var h = image.Height;
        var y = new float[w * h];
        var cbArr = new float[w * h];
        var crArr = new float[w * h];

        // Pixels are read one row at a time through the accessor.
        image.ProcessRows(accessor =>
        {
            for (var row = 0; row < h; row++)
            {
                var span = accessor.GetRowSpan(row);
                var offset = row * w;
                for (var col = 0; col < w; col++)
                {
                    var px = span[col];
                    var r = px.R / 255.0f;
                    var g = px.G / 255.0f;
                    var b = px.B / 255.0f;
                    y[offset + col] = 0.299f * r + 0.587f * g + 0.114f * b;
                    // Chroma is offset by 0.5 so neutral gray sits at 0.5 and values stay within
                    // 0..1.
                    cbArr[offset + col] = 0.5f + (-0.168736f * r - 0.331264f * g + 0.5f * b);
                    crArr[offset + col] = 0.5f + (0.5f * r - 0.418688f * g - 0.081312f * b);
                }
            }
        });

        l = y; cb = cbArr; cr = crArr;
    }

    private static void ExtractLuma(RasterImage<Rgb24> image, out float[] l)
    {
        var w = image.Width;
        var h = image.Height;
        var y = new float[w * h];

        image.ProcessRows(accessor =>
        {
            for (var row = 0; row < h; row++)
            {
                var span = accessor.GetRowSpan(row);
                var offset = row * w;
                for (var col = 0; col < w; col++)
                {
                    var px = span[col];
                    // Divides after weighting, unlike ExtractYCbCr; the result matches within
                    // float rounding.
                    y[offset + col] = (0.299f * px.R + 0.587f * px.G + 0.114f * px.B) / 255f;
                }
            }
        });

        l = y;
    }

    private static double LaplacianVariance(float[] l, int w, int h)
    {
        double sum = 0.0, sumSq = 0.0;
        long n = 0;
        // The outer one-pixel border is skipped so every neighbor index stays in range; images
        // under 3 pixels in either dimension give 0.
        for (var y = 1; y < h - 1; y++)
        {
            var yw = y * w;
            for (var x = 1; x < w - 1; x++)
            {
                var i = yw + x;
                var lap = 4f * l[i] - l[i - 1] - l[i + 1] - l[i - w] - l[i + w];
                sum += lap; sumSq += lap * lap; n++;
            }
        }
        if (n == 0) return 0.0;
        var mean = sum / n;
        // Clamped at zero because float rounding can make the variance slightly negative.
        return Math.Max(0.0, sumSq / n - mean * mean);
    }

    /// <summary>
    /// Anisotropy of gradient energy between the x and y axes and between the two diagonals,
    /// plus the plain mean gradient magnitude. <c>diagDominant</c> is true when the diagonal
    /// pair is the more anisotropic one.
    /// </summary>
    private static (double magnitude, double anisotropy, bool diagDominant) GradientOrientation(
        float[] l, int w, int h)
    {
        double xSum = 0.0, ySum = 0.0, diagSum = 0.0, antiSum = 0.0, magSum = 0.0;
        long n = 0;
        const float SqrtHalf = 0.70710677f;
        for (var y = 1; y < h - 1; y++)
        {
            var yw = y * w;
            for (var x = 1; x < w - 1; x++)
            {
                var i = yw + x;
                var gx = l[i + 1] - l[i - 1];
                var gy = l[i + w] - l[i - w];
                xSum += MathF.Abs(gx);
                ySum += MathF.Abs(gy);
                // Projection onto the diagonals; SqrtHalf keeps it on the same scale as the axis
                // sums.
                diagSum += MathF.Abs((gx + gy) * SqrtHalf);
                antiSum += MathF.Abs((gx - gy) * SqrtHalf);
                magSum += MathF.Abs(gx) + MathF.Abs(gy);
                n++;
            }
        }

        // Ratio in 0..1: 0 means equal energy on both axes, 1 means all energy on one; near-empty
        // gradients count as isotropic.
        var aniso = xSum + ySum > 1e-6 ? Math.Abs(xSum - ySum) / (xSum + ySum) : 0.0;
        var antiso = diagSum + antiSum > 1e-6 ? Math.Abs(diagSum - antiSum) / (diagSum + antiSum) : 0.0;
        var anisotropy = Math.Max(aniso, antiso);
        var diagDominant = antiso > aniso;

        var meanGradient = n > 0 ? magSum / n : 0.0;
        return (meanGradient, anisotropy, diagDominant);
    }

    /// <summary>
    /// Per-pixel flat-region mask on a 16x16 grid: a pixel is flat when the luma variance
    /// of its grid cell is below the threshold.
    /// </summary>
    private static bool[] ComputeFlatMask(float[] l, int w, int h)
    {
        const int gridSize = 16;
        // Rounds up so partial cells at the right and bottom edges get their own cell.
        var cols = (w + gridSize - 1) / gridSize;
        var rows = (h + gridSize - 1) / gridSize;
        var gridSum = new double[cols * rows];
        var gridSumSq = new double[cols * rows];
        var gridCount = new int[cols * rows];

        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var gi = (y / gridSize) * cols + (x / gridSize);
                var v = l[y * w + x];
                gridSum[gi] += v; gridSumSq[gi] += v * v; gridCount[gi]++;
            }

        // Variance 0.0009 is a luma standard deviation of 0.03 on the 0..1 scale.
        const double FlatVarThreshold = 0.0009;
        var gridFlat = new bool[cols * rows];
        for (var i = 0; i < gridFlat.Length; i++)
        {
            if (gridCount[i] == 0) continue;
            var mean = gridSum[i] / gridCount[i];
            gridFlat[i] = (gridSumSq[i] / gridCount[i] - mean * mean) < FlatVarThreshold;
        }

        var mask = new bool[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                mask[y * w + x] = gridFlat[(y / gridSize) * cols + (x / gridSize)];
        return mask;
    }

    /// <summary>Mean absolute residual between the original and the smoothed copy (l0/l1/cb0/cb1/cr0/cr1), restricted to flat-region pixels.</summary>
    private static (double luma, double chroma) ResidualNoise(
        float[] l0, float[] l1, float[] cb0, float[] cb1, float[] cr0, float[] cr1,
        bool[] flat, int w, int h)
    {
        double lumaSum = 0.0, chromaSum = 0.0;
        long n = 0;
        for (var i = 0; i < l0.Length; i++)
        {
            // With no flat cell, both residuals are zero, so strongly textured images report no
            // noise.
            if (!flat[i]) continue;
            lumaSum += Math.Abs(l0[i] - l1[i]);
            chromaSum += (Math.Abs(cb0[i] - cb1[i]) + Math.Abs(cr0[i] - cr1[i])) * 0.5;
            n++;
        }

        return n > 0 ? (lumaSum / n, chromaSum / n) : (0.0, 0.0);
    }

    private static double Blockiness(float[] l, int w, int h)
    {
        // Mean column/row discontinuity at known 8*k boundaries minus mean discontinuity inside blocks
        double boundary = 0.0; long bn = 0;
        double inside = 0.0; long nn = 0;

        for (var y = 0; y < h; y++)
        {
            for (var x = 1; x < w; x++)
            {
                var d = Math.Abs(l[y * w + x] - l[y * w + x - 1]);
                // Only positions 8k and 8k+4 are sampled, so boundary and interior means compare
                // equal numbers of columns; a negative difference clamps to zero.
                if (x % 8 == 0) { boundary += d; bn++; }
                else if (x % 8 == 4) { inside += d; nn++; }
            }
        }
        for (var x = 0; x < w; x++)
        {
            for (var y = 1; y < h; y++)
            {
                var d = Math.Abs(l[y * w + x] - l[(y - 1) * w + x]);
                if (y % 8 == 0) { boundary += d; bn++; }
                else if (y % 8 == 4) { inside += d; nn++; }
            }
        }

        var mb = bn > 0 ? boundary / bn : 0.0;
        var mi = nn > 0 ? inside / nn : 0.0;
        return Clamp01((mb - mi) / BlockScale);
    }

    private static (double fracRinging, double meanOver) EdgeOvershoot(float[] l, int w, int h)
    {
        long edgePixs = 0, ring = 0;
        double overSum = 0.0;
        // A two-pixel border is skipped because the profile reads two samples either side of the
        // center.
        for (var y = 2; y < h - 2; y++)
        {
            for (var x = 2; x < w - 2; x++)
            {
                var gx = l[y * w + x + 1] - l[y * w + x - 1];
                var gy = l[(y + 1) * w + x] - l[(y - 1) * w + x];
                // Only strong edges are examined: summed central differences of at least 0.25 in
                // luma.
                if (MathF.Abs(gx) + MathF.Abs(gy) < 0.25f) continue;
                edgePixs++;
                // Profile along the stronger axis
                float a, b, c, d2, e;
                if (MathF.Abs(gx) >= MathF.Abs(gy))
                { a = l[y * w + x - 2]; b = l[y * w + x - 1]; c = l[y * w + x]; d2 = l[y * w + x + 1]; e = l[y * w + x + 2]; }
                else
                { a = l[(y - 2) * w + x]; b = l[(y - 1) * w + x]; c = l[y * w + x]; d2 = l[(y + 1) * w + x]; e = l[(y + 2) * w + x]; }

                var lo = MathF.Min(a, e); var hi = MathF.Max(a, e);
                // Overshoot: how far the inner samples leave the range of the outer two
                var over = MathF.Max(0f, MathF.Max(b, MathF.Max(c, d2)) - hi) + MathF.Max(0f, lo - MathF.Min(b, MathF.Min(c, d2)));
                // Counts an edge as ringing when the inner samples leave the outer range by more
                // than 0.04.
                if (over > 0.04f) ring++;
                overSum += over;
            }
        }
        if (edgePixs == 0) return (0.0, 0.0);
        // Multiplied by 2, so ringing at half of all edges already saturates at 1.
        var fracRinging = Clamp01((double)ring / edgePixs * 2.0);
        var meanOver = Clamp01(overSum / edgePixs * 6.0);
        return (fracRinging, meanOver);
    }

    /// <summary>Tonal span from the 1st to the 99th percentile of the luma histogram.</summary>
    private static double DynamicRange(float[] l)
    {
        var hist = new int[256];
        foreach (var v in l) hist[Math.Clamp((int)(v * 255), 0, 255)]++;
        var total = l.Length;

        int Percentile(double p)
        {
            // Returns the first bin whose cumulative count reaches the target; with p = 0.01 and
            // fewer than 100 pixels the target is 0, so bin 0 is returned.
            long target = (long)(total * p), cum = 0;
            for (var i = 0; i < 256; i++) { cum += hist[i]; if (cum >= target) return i; }
            return 255;
        }

        var lo = Percentile(0.01);
        var hi = Percentile(0.99);
        // Example: 1st percentile at 20 and 99th at 235 give (235 − 20) / 255 ≈ 0.84.
        return Clamp01((hi - lo) / 255.0);
    }

    private static double Clamp01(double v) => v < 0.0 ? 0.0 : (v > 1.0 ? 1.0 : v);
}
