using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Real output metrics for an audition patch: model-output stats compared against the
/// source patch and a classical upscale of the same patch. Detail/edges are measured
/// on luma with 1px-gradient and 5x5 local-variance estimators; ringing is the mean
/// amount by which luma along the dominant gradient axis overshoots its local
/// envelope; model↔source differences are mean absolute luma/color deltas. All
/// scores are clamped to [0,1].
/// </summary>
public static class AuditionMetricsCalculator
{
    /// <summary>
    /// Callers pass the patch resized to the tile size as sourceResized, so the model output is
    /// shrunk back to that size before the fidelity deltas are taken.
    /// </summary>
    public static PatchMetrics Compute(
        RasterImage<Rgb24> modelOut,
        RasterImage<Rgb24> classicalOut,
        RasterImage<Rgb24> sourceResized,
        double runtimeMs)
    {
        // Model and classical outputs already share the patch's target dimensions; take
        // the overlap to stay safe against off-by-one size mismatches.
        var w = System.Math.Min(modelOut.Width, classicalOut.Width);
        var h = System.Math.Min(modelOut.Height, classicalOut.Height);
        var m = Luma(modelOut, w, h, out var modelChroma);
        var c = Luma(classicalOut, w, h, out var classicalChroma);

        var modelGrad = MeanGradient(m, w, h);
        var classicalGrad = MeanGradient(c, w, h);
        var modelVar = MeanLocalVariance(m, w, h);
        var classicalVar = MeanLocalVariance(c, w, h);
        var modelRinging = MeanRinging(m, w, h);
        var classicalRinging = MeanRinging(c, w, h);

        // Patch↔patch fidelity: shrink the model output back to the source patch size.
        using var cmp = modelOut.Clone(ctx => ctx.Resize(sourceResized.Width, sourceResized.Height));
        var cmpL = Luma(cmp, sourceResized.Width, sourceResized.Height, out var cmpChroma);
        var srcL = Luma(sourceResized, sourceResized.Width, sourceResized.Height, out var srcChroma);
        var lumaAbs = MeanAbs(cmpL, srcL);
        var chromaAbs = MeanAbs(cmpChroma, srcChroma);

        // Detail/blur/edges are relative to the classical reference: detail gain counts
        // model gradient energy above classical, edge preservation penalizes any
        // gradient difference, halo counts ringing above classical and
        // variance-above-classical counts unsupported texture.
        var detail = Clamp01((modelGrad - classicalGrad) * 8f);
        // Blur only falls when the model is sharper than classical; a softer model keeps blur at 1
        // and is caught by edge preservation instead.
        var blur = Clamp01(1f - System.MathF.Max(0f, modelGrad - classicalGrad) * 8f);
        // Any gradient difference of 0.2 or more, in either direction, drives edge preservation to
        // 0.
        var edges = Clamp01(1f - System.MathF.Abs(modelGrad - classicalGrad) * 5f);
        // Variance is in squared luma units, hence the large factor: an extra 0.0025 of local
        // variance already saturates the score.
        var unsupported = Clamp01(System.MathF.Max(0f, modelVar - classicalVar) * 400f);
        var halo = Clamp01((modelRinging - classicalRinging) * 7f);
        // Absolute ringing, unlike halo, includes overshoot the classical upscale also produces.
        var ringing = Clamp01(modelRinging * 7f);
        var reconsistency = Clamp01(1f - lumaAbs * 4f);
        var colorConsistency = Clamp01(1f - chromaAbs * 4f);
        // Naturalness stays in [0,1] because both inputs are already clamped; equal weights mean
        // texture and halo each cost at most half.
        var naturalness = Clamp01(1f - 0.5f * unsupported - 0.5f * halo);

        return new PatchMetrics
        {
            DetailGain = detail,
            EdgePreservation = edges,
            BlurPreservation = blur,
            UnsupportedTextureScore = unsupported,
            HaloScore = halo,
            RingingScore = ringing,
            ReprojectionConsistency = reconsistency,
            ColorConsistency = colorConsistency,
            NaturalnessScore = naturalness,
            RuntimeMs = runtimeMs,
            MemoryEstimate = (long)modelOut.Width * modelOut.Height * 3L * sizeof(float),
        };
    }

    // ----------------------------------------------------------------- internals

    /// <summary>
    /// Y lumas for the first <paramref name="w"/>x<paramref name="h"/> pixels plus the
    /// per-pixel chroma deviation from luma, sharing one pass over the pixels.
    /// </summary>
    private static float[] Luma(
        RasterImage<Rgb24> img, int w, int h, out float[] chroma)
    {
        var l = new float[w * h];
        var ch = new float[w * h];
        // Only the first w columns and h rows are read, so a wider or taller image contributes
        // just its top-left overlap.
        img.ProcessRows(acc =>
        {
            for (var y = 0; y < h; y++)
            {
                var row = acc.GetRowSpan(y);
                var off = y * w;
                for (var x = 0; x < w; x++)
                {
                    var p = row[x];
                    // Rec. 601 weights, normalised to [0,1]. Pure grey gives chroma 0; pure red
                    // (255,0,0) gives luma 0.299 and chroma (0.701+0.299+0.299)/3 ≈ 0.433.
                    var luma = (0.299f * p.R + 0.587f * p.G + 0.114f * p.B) / 255f;
                    l[off + x] = luma;
                    ch[off + x] = (System.MathF.Abs(p.R / 255f - luma)
                        + System.MathF.Abs(p.G / 255f - luma)
                        + System.MathF.Abs(p.B / 255f - luma)) / 3f;
                }
            }
        });
        chroma = ch;
        return l;
    }

    /// <summary>
    /// Mean of half the central differences in x and y over interior pixels.
    /// </summary>
    private static float MeanGradient(float[] l, int w, int h)
    {
        double sum = 0;
        long n = 0;
        // Border pixels are skipped since central differences need both neighbours; images under 3
        // pixels in either dimension return 0.
        for (var y = 1; y < h - 1; y++)
        {
            for (var x = 1; x < w - 1; x++)
            {
                var i = y * w + x;
                sum += System.MathF.Abs(l[i + 1] - l[i - 1]) * 0.5f
                    + System.MathF.Abs(l[i + w] - l[i - w]) * 0.5f;
                n++;
            }
        }
        return n == 0 ? 0f : (float)(sum / n);
    }

    /// <summary>
    /// Mean E[L²] − E[L]² over the 5x5 boxes around every pixel. Box edges clip to the
    /// image bounds and the <em>actual</em> window pixel count divides both moments.
    /// </summary>
    private static float MeanLocalVariance(float[] l, int w, int h)
    {
        const int r = 2;
        double sum = 0;
        long n = 0;
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                float s = 0f, s2 = 0f;
                var k = 0;
                for (var dy = -r; dy <= r; dy++)
                {
                    for (var dx = -r; dx <= r; dx++)
                    {
                        var xx = x + dx;
                        var yy = y + dy;
                        if (xx < 0 || xx >= w || yy < 0 || yy >= h)
                        {
                            continue;
                        }
                        var v = l[yy * w + xx];
                        s += v;
                        s2 += v * v;
                        k++;
                    }
                }
                // k is never 0 here because the window always contains the centre pixel itself.
                var mean = s / k;
                // Clamped at zero because float rounding in E[L²] − E[L]² can produce a tiny
                // negative variance on flat areas.
                sum += System.MathF.Max(0f, s2 / k - mean * mean);
                n++;
            }
        }
        return n == 0 ? 0f : (float)(sum / n);
    }

    /// <summary>
    /// Ringing as envelope overshoot: for every pixel whose summed |central
    /// differences| reach 0.15, take five samples along the dominant gradient axis and
    /// add how far the inner three rise above the max and fall below the min of the
    /// outer two. The result is the mean over those scanned samples.
    /// </summary>
    private static float MeanRinging(float[] l, int w, int h)
    {
        const float dTh = 0.15f;
        double count = 0;
        long n = 0;
        // A two-pixel margin keeps the five-sample lines in bounds; images under 5 pixels in
        // either dimension yield 0.
        for (var y = 2; y < h - 2; y++)
        {
            for (var x = 2; x < w - 2; x++)
            {
                var i = y * w + x;
                var gx = l[i + 1] - l[i - 1];
                var gy = l[i + w] - l[i - w];
                // Flat regions are skipped, so n counts only edge pixels and the mean is not
                // diluted by smooth areas.
                if (System.MathF.Abs(gx) + System.MathF.Abs(gy) < dTh)
                {
                    continue;
                }
                float a, p, q, b, e;
                if (System.MathF.Abs(gx) >= System.MathF.Abs(gy))
                {
                    a = l[i - 2]; p = l[i - 1]; q = l[i]; b = l[i + 1]; e = l[i + 2];
                }
                else
                {
                    a = l[i - 2 * w]; p = l[i - w]; q = l[i]; b = l[i + w]; e = l[i + 2 * w];
                }
                var envMax = System.MathF.Max(a, e);
                var envMin = System.MathF.Min(a, e);
                var over = System.MathF.Max(0f,
                    System.MathF.Max(p, System.MathF.Max(q, b)) - envMax);
                var under = System.MathF.Max(0f,
                    envMin - System.MathF.Min(p, System.MathF.Min(q, b)));
                count += over + under;
                n++;
            }
        }
        return n == 0 ? 0f : (float)(count / n);
    }

    private static float MeanAbs(float[] a, float[] b)
    {
        double s = 0;
        // Only the common prefix is compared; both inputs here are built at the same size, so
        // lengths match.
        var n = System.Math.Min(a.Length, b.Length);
        for (var i = 0; i < n; i++)
        {
            s += System.MathF.Abs(a[i] - b[i]);
        }
        return n == 0 ? 0f : (float)(s / n);
    }

    private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
}
