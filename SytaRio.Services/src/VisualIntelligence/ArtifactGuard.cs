/*
 * Scores how far a neural upscale departs from a classical upscale and from the source, and uses
 * that score to lower a per-cell trust map at map resolution. Analyze first samples both
 * candidates and the source onto the map grid. It then derives gradient, local variance and
 * ringing arrays from their luma and combines them per cell with the detail and blur maps into a
 * hallucination risk. That risk and a reprojection error multiply the incoming trust, which is
 * then smoothed with edge awareness before the scaled maps and summary are built.
 */
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Builds the hallucination-aware artifact guard from local raster and map evidence. The
/// neural and classical candidates and the source are sampled to map resolution. Per-pixel
/// difference, texture, halo, ringing, contrast, color and reprojection measures are then
/// combined into a hallucination risk, which lowers the trust map.
/// </summary>
internal static class ArtifactGuard
{
    /// <summary>
    /// Gains that stretch small raw measures onto 0..1 before clamping: a luma difference of 0.2
    /// times DiffScale reaches 0.6, and VarScale is large because variances of 0..1 luma are small,
    /// so an excess of 0.002 already clamps to 1.
    /// </summary>
    private const float DiffScale   = 3f;
    private const float EdgeScale   = 6f;
    private const float VarScale    = 500f;
    private const float RingScale   = 7f;
    private const float ColorScale  = 4f;
    private const float ReprojScale = 4f;

    /// <summary>
    /// Analyzes a candidate pair against the source and returns the guarded trust map, a
    /// summary of the risk scores and the named diagnostic maps.
    /// </summary>
    public static ArtifactGuardOutcome Analyze(
        RasterImage<Rgb24> source,
        IUpscaleCanvas neural,
        IUpscaleCanvas classical,
        LocalImageAnalysisMaps maps,
        float[] baseTrust,
        float strength,
        float minTrust,
        float maxTrust)
    {
        // Every per-cell array below, including baseTrust and the input maps, is indexed as y * mw
        // + x over this grid, so each must hold at least mw * mh entries.
        int mw = maps.MapWidth, mh = maps.MapHeight;
        int n = mw * mh;

        // Candidates are nearest-neighbor sampled while the source is resized, so all three end up
        // as 0..1 luma on the same grid; only the candidates keep RGB, since chroma is compared
        // between them and not against the source.
        SampleCanvas(neural, mw, mh, out float[] nl, out float[] nr, out float[] ng, out float[] nb);
        SampleCanvas(classical, mw, mh, out float[] cl, out float[] cr, out float[] cg, out float[] cb);
        SampleSource(source, mw, mh, out float[] sl);

        // Gradient leaves a one-cell border at zero and Ringing a two-cell border, so border cells
        // score no halo or ringing and only the luma term of reprojection.
        float[] nGrad = Gradient(nl, mw, mh);
        float[] cGrad = Gradient(cl, mw, mh);
        float[] sGrad = Gradient(sl, mw, mh);
        float[] nVar  = LocalVariance(nl, mw, mh);
        float[] cVar  = LocalVariance(cl, mw, mh);
        float[] nRing = Ringing(nl, mw, mh);
        float[] cRing = Ringing(cl, mw, mh);

        var diffMap      = new float[n];
        var unsupported  = new float[n];
        var haloMap      = new float[n];
        var ringMap      = new float[n];
        var reprojMap    = new float[n];
        var contrastMap  = new float[n];
        var colorMap     = new float[n];
        var hallucination = new float[n];
        var guardedTrust = new float[n];

        double sum = 0d;
        double trustDrop = 0d;
        float max = 0f;
        long sweeps = 0, halos = 0, rings = 0;

        for (int mi = 0; mi < n; mi++)
        {
            float det   = maps.DetailConfidence[mi];
            // busy is high where the cell is defocused, flat or motion blurred, with motion
            // counting at 70%: defocus 0.2, flat 0.1 and motion 0.6 give max(0.2, 0.1, 0.42) =
            // 0.42.
            float busy  = Clamp01(MathF.Max(maps.DefocusBlur[mi], MathF.Max(maps.FlatRegion[mi], 0.7f * maps.MotionBlur[mi])));
            float lumaDiff = MathF.Abs(nl[mi] - cl[mi]);
            // Chroma is measured as the difference between the neural and classical chroma
            // offsets, so a saturated colour both candidates agree on does not score.
            float chromaDiff = ChromaMagnitude(nr[mi] - cr[mi], ng[mi] - cg[mi], nb[mi] - cb[mi], nl[mi] - cl[mi]);
            // With lumaDiff 0.1 and chromaDiff 0.04 the blend is 0.075 + 0.01 = 0.085, and scaling
            // by 3 gives 0.255.
            diffMap[mi] = Clamp01(DiffScale * (0.75f * lumaDiff + 0.25f * chromaDiff));

            // Only extra variance in the neural candidate counts, and it is damped where detail
            // confidence is high or the cell is not busy, so texture added in confident detail
            // regions is not marked unsupported.
            unsupported[mi] = Clamp01(MathF.Max(0f, nVar[mi] - cVar[mi]) * VarScale) * (1f - det) * busy;
            // haloMap scores only the ringing the neural candidate adds over the classical one,
            // while ringMap scores the neural ringing on its own.
            haloMap[mi]     = Clamp01(MathF.Max(0f, nRing[mi] - cRing[mi]) * RingScale);
            ringMap[mi]     = Clamp01(nRing[mi] * RingScale);
            // Ratio of local standard deviations minus one: equal contrast scores 0, neural
            // contrast twice the classical scores 1, and lower neural contrast clamps to 0; the
            // 0.0001 keeps a flat classical cell from dividing by zero.
            contrastMap[mi] = Clamp01((MathF.Sqrt(nVar[mi]) / (MathF.Sqrt(cVar[mi]) + 0.0001f)) - 1f);
            colorMap[mi]    = Clamp01(chromaDiff * ColorScale);

            // Reprojection compares the neural candidate with the resized source rather than with
            // the classical candidate, weighting luma error 0.7 and gradient error 0.3.
            reprojMap[mi] = Clamp01(ReprojScale * (0.7f * MathF.Abs(nl[mi] - sl[mi]) + 0.3f * MathF.Abs(nGrad[mi] - sGrad[mi])));

            // The raw difference only becomes risk where detail confidence is low and the cell is
            // busy; a diffMap of 0.6 with det 0.5 and busy 0.4 contributes 0.12.
            float diffRisk = diffMap[mi] * (1f - det) * busy;
            hallucination[mi] = Clamp01(diffRisk + 0.4f * unsupported[mi] + 0.3f * haloMap[mi]);

            // Trust is the product of three factors, so base 0.8, risk 0.25 and reprojection 0.2
            // give 0.8 × 0.75 × 0.8 = 0.48.
            float reprojTrust = 1f - reprojMap[mi];
            float trust = Clamp01(baseTrust[mi] * (1f - hallucination[mi]) * reprojTrust);

            sum += hallucination[mi];
            if (hallucination[mi] > max) max = hallucination[mi];
            // Counts use a strict 0.5 threshold, so a cell at exactly 0.5 is not counted; the
            // counts become area fractions in the summary.
            if (hallucination[mi] > 0.5f) sweeps++;
            if (haloMap[mi] > 0.5f) halos++;
            if (ringMap[mi] > 0.5f) rings++;

            guardedTrust[mi] = trust;
            // trustDrop is accumulated from the trust before smoothing, so the summary's mean drop
            // does not include the later smoothing.
            trustDrop += MathF.Max(0f, baseTrust[mi] - trust);
        }

        // Smooth trust at strong edges to avoid hard seams: a 3×3 box average blended by the
        // strong-edge weight.
        SmoothInPlace(guardedTrust, maps.StrongEdge, mw, mh);

        // trustBefore comes from the incoming trust, trustAfter from the guarded, smoothed trust.
        var trustBefore = new float[n];
        var trustAfter  = new float[n];
        for (int mi = 0; mi < n; mi++)
        {
            // Both maps get the same strength scaling and [minTrust, maxTrust] clamp, so the pair
            // differs only by the guard; Math.Clamp throws if minTrust exceeds maxTrust.
            trustBefore[mi] = System.Math.Clamp(baseTrust[mi] * strength, minTrust, maxTrust);
            trustAfter[mi]  = System.Math.Clamp(guardedTrust[mi] * strength, minTrust, maxTrust);
        }

        // Arguments in order: peak risk, mean risk, fraction of cells with risk above 0.5,
        // fractions of halo and ringing cells above 0.5, and mean per-cell trust drop.
        var summary = new ArtifactGuardSummary(
            max,
            (float)(sum / n),
            (float)sweeps / n,
            (float)halos / n,
            (float)rings / n,
            (float)(trustDrop / n));

        // The dictionary holds the same arrays written above, not copies, and the returned trust
        // is the smoothed map before strength scaling and clamping.
        var maps2 = new Dictionary<string, float[]>
        {
            ["neural-classical-difference"] = diffMap,
            ["unsupported-texture-map"]     = unsupported,
            ["halo-map"]                    = haloMap,
            ["ringing-map"]                 = ringMap,
            ["reprojection-error-map"]      = reprojMap,
            ["local-contrast-inflation"]    = contrastMap,
            ["color-shift-map"]             = colorMap,
            ["hallucination-risk"]          = hallucination,
            ["trust-before-artifact-guard"] = trustBefore,
            ["trust-after-artifact-guard"]  = trustAfter,
        };

        return new ArtifactGuardOutcome(guardedTrust, mw, mh, summary, maps2);
    }

    /// <summary>
    /// Nearest-neighbor samples a candidate canvas into map-resolution luma and RGB arrays.
    /// </summary>
    private static void SampleCanvas(IUpscaleCanvas canvas, int w, int h,
        out float[] l, out float[] r, out float[] g, out float[] b)
    {
        l = new float[w * h];
        r = new float[w * h];
        g = new float[w * h];
        b = new float[w * h];
        // sx and sy are source pixels per map cell: a 4000-pixel-wide canvas on a 500-cell map
        // gives sx 8, so cell 10 reads column 80, and the Min clamps keep float rounding from
        // passing the last row or column.
        float sx = (float)canvas.Width / w, sy = (float)canvas.Height / h;
        for (int y = 0; y < h; y++)
        {
            var srcRow = canvas.Row(Math.Min(canvas.Height - 1, (int)(y * sy)));
            int mi = y * w;
            for (int x = 0; x < w; x++)
            {
                var px = srcRow[Math.Min(canvas.Width - 1, (int)(x * sx))];
                r[mi + x] = px.R / 255f;
                g[mi + x] = px.G / 255f;
                b[mi + x] = px.B / 255f;
                // Luma uses the BT.601 weights, which sum to 1, so white gives 1 and the result
                // stays on 0..1 like the channels.
                l[mi + x] = ((0.299f * px.R) + (0.587f * px.G) + (0.114f * px.B)) / 255f;
            }
        }
    }

    private static void SampleSource(RasterImage<Rgb24> source, int w, int h, out float[] l)
    {
        var luma = new float[w * h];

        // The source is resized with the library's default resampler rather than point sampled,
        // and the clone is disposed when the method returns.
        using var resized = source.Clone(x => x.Resize(w, h));
        resized.ProcessRows(acc =>
        {
            // The resized image has exactly h rows of w pixels, so rows and columns need no
            // clamping here.
            for (int y = 0; y < h; y++)
            {
                var row = acc.GetRowSpan(y);
                int mi = y * w;
                for (int x = 0; x < w; x++)
                {
                    var px = row[x];
                    luma[mi + x] = ((0.299f * px.R) + (0.587f * px.G) + (0.114f * px.B)) / 255f;
                }
            }
        });
        l = luma;
    }

    /// <summary>
    /// Central differences are halved into per-cell slopes and combined as |gx| + |gy| rather than
    /// a Euclidean magnitude; cells on the outer border stay 0.
    /// </summary>
    private static float[] Gradient(float[] l, int w, int h)
    {
        var g = new float[w * h];
        for (int y = 1; y < h - 1; y++)
        {
            for (int x = 1; x < w - 1; x++)
            {
                int mi = y * w + x;
                float gx = (l[mi + 1] - l[mi - 1]) * 0.5f;
                float gy = (l[mi + w] - l[mi - w]) * 0.5f;
                g[mi] = MathF.Abs(gx) + MathF.Abs(gy);
            }
        }
        return g;
    }

    /// <summary>
    /// Variance over a 5×5 window clipped at the edges, computed as E[x²] − mean², so a corner cell
    /// uses only 9 cells; the Max with zero absorbs small negative results from float cancellation.
    /// </summary>
    private static float[] LocalVariance(float[] l, int w, int h)
    {
        var v = new float[w * h];
        const int Radius = 2;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int mi = y * w + x;
                float sumSq = 0f, sum = 0f;
                int cnt = 0;
                for (int oy = -Radius; oy <= Radius; oy++)
                {
                    for (int ox = -Radius; ox <= Radius; ox++)
                    {
                        int px = x + ox, py = y + oy;
                        if (px < 0 || px >= w || py < 0 || py >= h) continue;
                        float val = l[py * w + px];
                        sum += val;
                        sumSq += val * val;
                        cnt++;
                    }
                }
                float mean = sum / cnt;
                v[mi] = MathF.Max(0f, (sumSq / cnt) - (mean * mean));
            }
        }
        return v;
    }

    private static float[] Ringing(float[] l, int w, int h)
    {
        // Ringing detection: measure overshoot and undershoot near edges.
        // Ringing produces an alternating pattern across strong edges.
        var r = new float[w * h];
        // Two cells are skipped on each side because the probe reads two cells away along either
        // axis.
        for (int y = 2; y < h - 2; y++)
        {
            for (int x = 2; x < w - 2; x++)
            {
                int mi = y * w + x;
                // These differences are not halved as in Gradient, so the 0.15 threshold applies
                // to the full span across the cell.
                float gx = l[mi + 1] - l[mi - 1];
                float gy = l[mi + w] - l[mi - w];

                // Only measure near edges (gradient magnitude above threshold).
                float gradMag = MathF.Abs(gx) + MathF.Abs(gy);
                if (gradMag < 0.15f) continue;

                // Measure how much the signal oscillates along the gradient direction.
                // For horizontal edges: check vertical oscillation.
                // For vertical edges: check horizontal oscillation.
                float perp;
                float vals;
                // The five-cell probe runs along the stronger gradient axis, across the edge, and
                // checks the middle three values for overshoot above the larger end and undershoot
                // below the smaller: for 0.2, 0.1, 0.5, 0.9, 0.8 the 0.9 exceeds 0.8 by 0.1 and
                // the 0.1 falls 0.1 below 0.2, giving 0.2, while a monotone ramp scores 0.
                if (MathF.Abs(gx) >= MathF.Abs(gy))
                {
                    vals = l[mi - 2];
                    float vm1 = l[mi - 1];
                    float v0 = l[mi];
                    float vp1 = l[mi + 1];
                    float vp2 = l[mi + 2];
                    float localMax = MathF.Max(vals, vp2);
                    float localMin = MathF.Min(vals, vp2);
                    float maxAbove = MathF.Max(vm1, MathF.Max(v0, vp1)) - localMax;
                    float minBelow = localMin - MathF.Min(vm1, MathF.Min(v0, vp1));
                    perp = MathF.Max(0f, maxAbove) + MathF.Max(0f, minBelow);
                }
                else
                {
                    vals = l[mi - 2 * w];
                    float vm1 = l[mi - w];
                    float v0 = l[mi];
                    float vp1 = l[mi + w];
                    float vp2 = l[mi + 2 * w];
                    float localMax = MathF.Max(vals, vp2);
                    float localMin = MathF.Min(vals, vp2);
                    float maxAbove = MathF.Max(vm1, MathF.Max(v0, vp1)) - localMax;
                    float minBelow = localMin - MathF.Min(vm1, MathF.Min(v0, vp1));
                    perp = MathF.Max(0f, maxAbove) + MathF.Max(0f, minBelow);
                }
                r[mi] = perp;
            }
        }
        return r;
    }

    /// <summary>
    /// Subtracts the luma argument from each channel and averages the absolute results; Analyze
    /// passes differences here, so a uniform 0.1 shift in all three channels gives a luma
    /// difference of 0.1 and scores 0.
    /// </summary>
    private static float ChromaMagnitude(float r, float g, float b, float luma)
    {
        // Color cast: chroma difference from neutral luma.
        float rr = MathF.Abs(r - luma);
        float gg = MathF.Abs(g - luma);
        float bb = MathF.Abs(b - luma);
        return (rr + gg + bb) / 3f;
    }

    /// <summary>
    /// Reads only from map and writes into temp, so each 3×3 box average uses unsmoothed neighbors
    /// until the final copy. The edge weight is halved: a full strong edge keeps half the original
    /// value and half the box average, while a cell with no edge takes the box average alone.
    /// </summary>
    private static void SmoothInPlace(float[] map, float[] strongEdge, int w, int h)
    {
        var temp = new float[map.Length];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float sum = 0f; int cnt = 0;
                for (int oy = -1; oy <= 1; oy++)
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        int px = x + ox, py = y + oy;
                        if (px < 0 || px >= w || py < 0 || py >= h) continue;
                        sum += map[py * w + px]; cnt++;
                    }
                int mi = y * w + x;
                float box  = sum / cnt;
                float edge = strongEdge[mi] * 0.5f;
                temp[mi] = Clamp01(box * (1f - edge) + map[mi] * edge);
            }
        }
        Array.Copy(temp, map, map.Length);
    }

    /// <summary>
    /// NaN passes through unchanged, since both comparisons are false for it.
    /// </summary>
    private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
}
