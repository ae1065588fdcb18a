/*
 * Computes eight per-pixel quality maps (detail, defocus-like blur, motion-like blur, noise,
 * ringing, strong edge, flat region, texture), each in [0,1], from an RGB image first
 * auto-oriented and resized to a fixed long side. Luma planes of the resized image and of two
 * blurred copies feed gradient, residual and squared arrays. These are turned into integral images
 * (Sat) so that every pixel's window mean, variance and structure tensor cost a constant four
 * lookups. Per-pixel scores are multiplied together and then smoothed under strong-edge weighting.
 * Four of the maps are percentile-stretched last. Every array is row-major, w*h long, and indexed
 * as y*w+x.
 */
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// 确定性的局部图像问题图。
///
/// 全部用积分图/固定滤波器算出：Scharr 梯度、积分图局部方差、边缘响应、
/// 梯度结构张量特征值、高频残差、振铃。
/// </summary>
public sealed class LocalImageMapAnalyzer : ILocalImageMapAnalyzer
{
    // 以下尺度因子是内置常量。
    private const float EdgeScale = 4f;
    private const float ReliableEdgeScale = 9f;
    private const float FineDetailScale = 12f;
    private const float VarFlatScale = 900f;
    private const float CoarseScale = 500f;
    private const float TexScale = 400f;
    private const float NoiseScale = 40f;
    private const float RingScale = 7f;
    /// <summary>
    /// Below this summed gradient energy, coherence is forced to 0 so near-flat windows are not
    /// called directional.
    /// </summary>
    private const float EnergyFloor = 1.5e-3f;

    public LocalImageAnalysisMaps Analyze(RasterImage<Rgb24> source, LocalMapOptions? options = null)
    {
        // A missing options object falls back to the defaults, so callers may pass null.
        var opt = options ?? new LocalMapOptions();
        int srcW = source.Width, srcH = source.Height;

        // 固定最长边尺寸（决定性：空间规模归一化）
        using var work = source.Clone(x =>
        {
            // Orientation is applied before resizing, so the long-side limit acts on the displayed
            // shape. srcW/srcH are read before this and are swapped below if the shape turned.
            x.AutoOrient();
            x.Resize(new ResizeOptions
            {
                Size = new Imaging.Size(opt.TargetLongSide, opt.TargetLongSide),
                Mode = ResizeMode.Max,
            });
        });
        int w = work.Width, h = work.Height, n = w * h;
        // srcW/srcH were read before orientation. If the non-square working image lies the other
        // way, they are swapped. Example: stored 4000x3000, rotated to portrait and resized to
        // 768x1024, gives w>h false while srcW>srcH is true, so the source becomes 3000x4000. A
        // square result cannot show a turn and is left alone.
        if (w != h && (w > h) != (srcW > srcH)) (srcW, srcH) = (srcH, srcW);

        // All three luma planes come from images of the working size, so the same index i
        // addresses the same pixel in each.
        float[] luma = ExtractLuma(work);
        using var smallBlur = work.Clone(x => x.GaussianBlur(1.2f));
        using var bigBlur = work.Clone(x => x.GaussianBlur(3.0f));
        float[] lSmall = ExtractLuma(smallBlur);
        float[] lBig = ExtractLuma(bigBlur);

        // Scharr's magnitude output is discarded. Only the components feed the structure tensor.
        var (gx, gy, _) = Scharr(luma, w, h);
        // Central-difference magnitude of the lightly blurred luma, averaged later into the edge
        // confidence.
        float[] hListing = GradientMagnitude(lSmall, w, h);
        float[] hFine = new float[n];
        float[] hCoarse = new float[n];
        // Squares let variance be computed as E[X²] − E[X]² from two window means.
        float[] e2 = new float[n], m2 = new float[n];  // E[L²]、E[L_big²]
        // Products gx², gy² and gx·gy are the structure-tensor entries before window averaging.
        float[] g2 = new float[n], o2 = new float[n], go = new float[n]; // 梯度二阶矩

        for (int i = 0; i < n; i++)
        {
            hFine[i] = MathF.Abs(luma[i] - lSmall[i]);
            hCoarse[i] = MathF.Abs(luma[i] - lBig[i]);
            e2[i] = luma[i] * luma[i];
            m2[i] = lBig[i] * lBig[i];
            g2[i] = gx[i] * gx[i];
            o2[i] = gy[i] * gy[i];
            go[i] = gx[i] * gy[i];
        }

        // Each window spans up to (2r+1)² pixels and is clipped at the borders by Sat.Mean.
        int r = opt.WindowRadius;
        var satLum = new Sat(luma, w, h);
        var satLum2 = new Sat(e2, w, h);
        var satBig = new Sat(lBig, w, h);
        var satBig2 = new Sat(m2, w, h);
        var satGx2 = new Sat(g2, w, h);
        var satGy2 = new Sat(o2, w, h);
        var satGxy = new Sat(go, w, h);
        var satListing = new Sat(hListing, w, h);
        var satHighAbs = new Sat(hFine, w, h);
        var satLowAbs = new Sat(hCoarse, w, h);

        var detail = new float[n];
        var blurLike = new float[n];
        var motionLike = new float[n];
        var noise = new float[n];
        var jpeg = new float[n];
        var strongEdge = new float[n];
        var flat = new float[n];
        var texture = new float[n];

        var ring = RingingMap(luma, w, h);

        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;

                float mean = satLum.Mean(x, y, r);
                // Float rounding can make E[L²] − mean² slightly negative, so it is floored at 0.
                float varFine = MathF.Max(0f, satLum2.Mean(x, y, r) - mean * mean); // 【fine-var】
                float meanBig = satBig.Mean(x, y, r);
                float varCoarse = MathF.Max(0f, satBig2.Mean(x, y, r) - meanBig * meanBig); // 【coarse-var】

                float a = satGx2.Mean(x, y, r);
                float b = satGy2.Mean(x, y, r);
                // 积分图结构张量的特征值
                float sum = a + b;
                // Eigenvalues of the symmetric tensor [[a,c],[c,b]] are (a+b)/2 ± sqrt(((a+b)/2)²
                // − (ab − c²)). Example: a=0.04, b=0, c=0 gives sd=0.02, λmax=0.04, λmin=0.
                float sd = MathF.Sqrt(MathF.Max(0f, (sum * sum) * 0.25f - (a * b - satGxy.Mean(x, y, r) * satGxy.Mean(x, y, r))));
                float lambdaMax = sum * 0.5f + sd;
                float lambdaMin = sum * 0.5f - sd;
                // Coherence is 1 when all gradient energy is in one direction (the example above)
                // and 0 when it is isotropic.
                float coh = sum > EnergyFloor ? (lambdaMax - lambdaMin) / (lambdaMax + lambdaMin + 1e-6f) : 0f;
                // Saturates once sqrt(λmax) reaches 0.25.
                float eigenConfidence = Clamp01(MathF.Sqrt(lambdaMax) * EdgeScale);
                // Saturates when the mean central-difference magnitude reaches 1/9 ≈ 0.111.
                float confidence = Clamp01(satListing.Mean(x, y, r) * ReliableEdgeScale);

                // Equals 1 at zero fine variance and drops to 0 once variance reaches 1/900.
                float flatEnergy = Clamp01(1f - varFine * VarFlatScale);
                // Reaches 1 when the blurred-luma variance is at least 1/500, i.e. there is tonal
                // change even after blurring.
                float flatTonality = Clamp01(varCoarse * CoarseScale);

                float flatEdge = Clamp01(varFine * TexScale);
                // Mean absolute residual against the light blur. Saturates at 0.025.
                float hfNoise = Clamp01(satHighAbs.Mean(x, y, r) * NoiseScale);
                float flatListing = Clamp01(ring[i] * RingScale);
                // Directional residual is treated as structure rather than noise, so coherence
                // discounts it.
                float noiseScore = Clamp01(hfNoise * (1f - coh));
                // Starts from the coarse residual (saturates at 1/12) and keeps it only where
                // structure is coherent, low in noise and free of ringing.
                float detailConfidence = Clamp01(Clamp01(satLowAbs.Mean(x, y, r) * FineDetailScale) * coh * (1f - noiseScore) * (1f - flatListing));

                // 绝不能从 A、B 或 C 直接相加；任一项归零都会抑制其它项。
                float dt = Clamp01((1f - confidence) * flatTonality * (1f - coh) * (1f - flatEnergy));
                // High only where structure is coherent but the edge confidence is weak and the
                // window is not flat. Example: coh=0.8, confidence=0.25, flatEnergy=0 gives 0.6.
                float df = Clamp01(coh * (1f - confidence) * (1f - flatEnergy));
                detail[i] = detailConfidence;
                blurLike[i] = dt;
                motionLike[i] = df;
                noise[i] = noiseScore;
                jpeg[i] = flatListing;
                strongEdge[i] = eigenConfidence;
                // Tonal variation lowers the flat score by up to 40%.
                flat[i] = Clamp01(flatEnergy * (1f - flatTonality * 0.6f));
                texture[i] = flatEdge;
            }

        // 边缘感知平滑，再对部分模态做百分位拉伸。
        EdgeAwareSmooth(detail, strongEdge, w, h);
        // All seven maps use the same unsmoothed strongEdge as weight. strongEdge itself is
        // neither smoothed nor stretched.
        EdgeAwareSmooth(blurLike, strongEdge, w, h);
        EdgeAwareSmooth(motionLike, strongEdge, w, h);
        EdgeAwareSmooth(noise, strongEdge, w, h);
        EdgeAwareSmooth(jpeg, strongEdge, w, h);
        EdgeAwareSmooth(flat, strongEdge, w, h);
        EdgeAwareSmooth(texture, strongEdge, w, h);
        // Only detail, blurLike, noise and texture are stretched. The others keep their absolute
        // scale.
        PercentileStretch(detail, 0.02, 0.98);
        PercentileStretch(blurLike, 0.02, 0.98);
        PercentileStretch(noise, 0.02, 0.98);
        PercentileStretch(texture, 0.02, 0.98);

        // Map dimensions are those of the working image. Source dimensions follow the displayed
        // orientation.
        return new LocalImageAnalysisMaps
        {
            MapWidth = w,
            MapHeight = h,
            SourceWidth = srcW,
            SourceHeight = srcH,
            DetailConfidence = detail,
            DefocusBlur = blurLike,
            MotionBlur = motionLike,
            Noise = noise,
            JpegArtifact = jpeg,
            StrongEdge = strongEdge,
            FlatRegion = flat,
            Texture = texture,
        };
    }

    // ---------------------------------------------------------------- 实现

    private static float[] ExtractLuma(RasterImage<Rgb24> image)
    {
        int w = image.Width, h = image.Height;
        var l = new float[w * h];
        image.ProcessRows((accessor) =>
        {
            for (int y = 0; y < h; y++)
            {
                var row = accessor.GetRowSpan(y);
                int o = y * w;
                for (int x = 0; x < w; x++)
                {
                    var p = row[x];
                    // Rec. 601 luma weights, scaled from byte range into [0,1].
                    l[o + x] = (0.299f * p.R + 0.587f * p.G + 0.114f * p.B) / 255f;
                }
            }
        });
        return l;
    }

    private static (float[] Gx, float[] Gy, float[] Mag) Scharr(float[] l, int w, int h)
    {
        var gx = new float[w * h];
        var gy = new float[w * h];
        var mag = new float[w * h];
        // The one-pixel border is skipped and stays 0 in all three outputs.
        for (int y = 1; y < h - 1; y++)
            for (int x = 1; x < w - 1; x++)
            {
                int i = y * w + x;
                float tl = l[i - w - 1], t = l[i - w], tr = l[i - w + 1];
                float ll = l[i - 1], rr = l[i + 1];
                float bl = l[i + w - 1], bm = l[i + w], br = l[i + w + 1];
                // The 3-10-3 weights sum to 16 per side, so dividing by 32 makes a unit step
                // across one pixel give 0.5, matching the halved central difference below.
                gx[i] = (3f * tr + 10f * rr + 3f * br - (3f * tl + 10f * ll + 3f * bl)) / 32f;
                gy[i] = (3f * bl + 10f * bm + 3f * br - (3f * tl + 10f * t + 3f * tr)) / 32f;
                mag[i] = MathF.Sqrt(gx[i] * gx[i] + gy[i] * gy[i]);
            }
        return (gx, gy, mag);
    }

    private static float[] GradientMagnitude(float[] l, int w, int h)
    {
        var mag = new float[w * h];
        // Border pixels stay 0, which pulls down window means near the image edge.
        for (int y = 1; y < h - 1; y++)
            for (int x = 1; x < w - 1; x++)
            {
                int i = y * w + x;
                float dx = (l[i + 1] - l[i - 1]) * 0.5f;
                float dy = (l[i + w] - l[i - w]) * 0.5f;
                mag[i] = MathF.Sqrt(dx * dx + dy * dy);
            }
        return mag;
    }

    /// <summary>
    /// 高对比度边缘附近的过冲／欠冲（过锐化或 JPEG 振铃）。
    /// </summary>
    private static float[] RingingMap(float[] l, int w, int h)
    {
        var map = new float[w * h];
        // Five-sample lines need two pixels of margin, so a two-pixel border stays 0.
        for (int y = 2; y < h - 2; y++)
            for (int x = 2; x < w - 2; x++)
            {
                int i = y * w + x;
                float gxh = l[i + 1] - l[i - 1];
                float gyh = l[i + w] - l[i - w];
                // Pixels whose summed absolute differences are below 0.15 are skipped as too weak
                // to ring.
                if (MathF.Abs(gxh) + MathF.Abs(gyh) < 0.15f) continue;
                // 沿梯度主方向的五点
                float along, prev, cur, next, far;
                // Samples run along the axis with the larger difference, horizontal on ties.
                if (MathF.Abs(gxh) >= MathF.Abs(gyh))
                {
                    prev = l[i - 2]; cur = l[i - 1]; far = l[i]; next = l[i + 1]; along = l[i + 2];
                }
                else
                {
                    prev = l[i - 2 * w]; cur = l[i - w]; far = l[i]; next = l[i + w]; along = l[i + 2 * w];
                }
                // lo is the larger outer sample and hi the smaller, bounding the range the three
                // inner samples should stay within.
                float lo = MathF.Max(prev, along);
                float hi = MathF.Min(prev, along);
                float over = MathF.Max(0f, MathF.Max(cur, MathF.Max(far, next)) - lo);
                float under = MathF.Max(0f, hi - MathF.Min(cur, MathF.Min(far, next)));
                // Example: outer 0.2 and 0.8, inner 0.2, 0.9, 0.8 give an overshoot of 0.1 and no
                // undershoot, so 0.1.
                map[i] = over + under;
            }
        return map;
    }

    private static void EdgeAwareSmooth(float[] map, float[] strongEdge, int w, int h)
    {
        // The integral image is built from the unmodified map, so every pixel averages original
        // values, not ones already smoothed.
        var sat = new Sat(map, w, h);
        var smooth = new float[map.Length];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                float localMean = sat.Mean(x, y, 2);
                // 常数无量纲权重：强边缘保留原值，区域内部平滑。
                float preserve = strongEdge[i] * 0.4f;
                smooth[i] = Clamp01(localMean * (1f - preserve) + map[i] * preserve);
            }
        // Written back only after all pixels are computed.
        Array.Copy(smooth, map, map.Length);
    }

    /// <summary>
    /// 百分位拉伸，百分位由 512 桶直方图求得。
    /// </summary>
    private static void PercentileStretch(float[] map, double loP, double hiP)
    {
        const int buckets = 512;   // 内置量化精度。
        var hist = new int[buckets];
        foreach (var v in map)
            hist[Math.Clamp((int)(v * (buckets - 1)), 0, buckets - 1)]++;
        int total = map.Length;
        int Pct(double p)
        {
            long target = (long)(total * p);
            long acc = 0;
            // Returns the first bucket whose cumulative count reaches p·total. Example: 10000
            // pixels at p=0.02 stops at the bucket holding the 200th value.
            for (int b = 0; b < buckets; b++) { acc += hist[b]; if (acc >= target) return b; }
            return buckets - 1;
        }
        float a = Pct(loP) / (float)(buckets - 1);
        float b = Pct(hiP) / (float)(buckets - 1);
        // Floor keeps the division finite when both percentiles land in the same bucket.
        float range = MathF.Max(1e-4f, b - a);
        for (int i = 0; i < map.Length; i++)
            map[i] = Clamp01((map[i] - a) / range);
    }

    private static float Clamp01(float v)
    {
        if (v < 0f) return 0f;
        if (v > 1f) return 1f;
        return v;
    }

    // ---- 双精度积分图 ----

    private sealed class Sat
    {
        /// <summary>
        /// Padded to (w+1)x(h+1) with a zero first row and column, so lookups need no edge tests.
        /// Doubles limit rounding over large sums.
        /// </summary>
        private readonly double[] _sat;
        private readonly int _w, _h;
        public Sat(float[] src, int w, int h)
        {
            _w = w; _h = h;
            _sat = new double[(w + 1) * (h + 1)];
            for (int y = 0; y < h; y++)
            {
                double row = 0;
                for (int x = 0; x < w; x++)
                {
                    row += src[y * w + x];
                    // Each cell holds the sum of the cell above plus this row's prefix sum, i.e.
                    // the sum of the whole rectangle up to (x,y).
                    _sat[(y + 1) * (w + 1) + (x + 1)] = _sat[y * (w + 1) + (x + 1)] + row;
                }
            }
        }
        public float Mean(int cx, int cy, int r)
        {
            // The window is clipped to the image, so border pixels average fewer samples. Example:
            // (0,0) with r=2 covers 3x3=9 pixels.
            int x0 = Math.Max(0, cx - r), y0 = Math.Max(0, cy - r);
            int x1 = Math.Min(_w - 1, cx + r), y1 = Math.Min(_h - 1, cy + r);
            int W = _w + 1;
            double a = _sat[(y1 + 1) * W + (x1 + 1)];
            double b = _sat[y0 * W + (x1 + 1)];
            double c = _sat[(y1 + 1) * W + x0];
            double d = _sat[y0 * W + x0];
            int count = (x1 - x0 + 1) * (y1 - y0 + 1);
            // Inclusion–exclusion over the four corners gives the rectangle sum, divided by the
            // exact clipped count.
            return (float)((a - b - c + d) / count);
        }
    }
}
