using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing;

// ──────────────────────────────────────────────────────────────────────────────
//  FaceCompositor
//
//  Composites a restored face crop back into the canvas, preferring a
//  per-pixel face mask over the symmetric elliptical feather when one of
//  the matching size is supplied.
//
//  The mask's edge gets a small box-blur feather on top, scaled to the
//  crop's shorter side.
// ──────────────────────────────────────────────────────────────────────────────

namespace SytaRio.Services.VisualIntelligence;

internal static class FaceCompositor
{
    /// <summary>
    /// Pastes <paramref name="restored"/>, resized to (ow×oh), over the canvas region starting at
    /// (<paramref name="ox"/>,<paramref name="oy"/>), alpha-blending by <paramref name="faceMask"/>
    /// (a square mask of side <paramref name="maskSize"/>) scaled by <paramref name="strength"/>.
    /// If the mask is null or its size doesn't match, falls back to the elliptical feather mask.
    /// All writes go through the canvas rows.
    /// </summary>
    public static void Paste(
        IUpscaleCanvas canvas,
        RasterImage<Rgb24> restored,
        int ox, int oy, int ow, int oh,
        float[]? faceMask, int maskSize,
        float strength,
        CancellationToken ct)
    {
        // A zero-sized region or non-positive strength would write nothing, so the method returns
        // early, before the resize and mask work.
        if (ow <= 0 || oh <= 0 || strength <= 0f) return;
        strength = Math.Clamp(strength, 0f, 1f);

        using var sized = restored.Clone(ctx => ctx.Resize(new ResizeOptions
        {
            Size    = new global::SytaRio.Services.Imaging.Size(ow, oh),
            Mode    = ResizeMode.Stretch,
            Sampler = KnownResamplers.Lanczos3
        }));

        // The mask must hold exactly maskSize² values. Any other length falls back to the ellipse,
        // rather than indexing out of range.
        float[] mask = faceMask is not null && faceMask.Length == maskSize * maskSize
            ? BuildFeatheredMask(faceMask, maskSize, ow, oh)
            : BuildEllipticalFeather(ow, oh);

        sized.ProcessRows(acc =>
        {
            for (int fy = 0; fy < oh; fy++)
            {
                int cy = oy + fy;
                // Rows and columns outside the canvas are skipped, so a face box partly off the
                // edge is clipped and nothing is written out of bounds.
                if (cy < 0 || cy >= canvas.Height) continue;
                // Cancellation is checked once per row that is written, not per pixel.
                ct.ThrowIfCancellationRequested();

                var faceRow = acc.GetRowSpan(fy);
                var dstRow  = canvas.Row(cy);
                int maskRowBase = fy * ow;

                for (int fx = 0; fx < ow; fx++)
                {
                    int cx = ox + fx;
                    if (cx < 0 || cx >= canvas.Width) continue;

                    float m = mask[maskRowBase + fx] * strength;
                    // Pixels with zero weight leave the canvas untouched.
                    if (m <= 0f) continue;
                    Rgb24 f = faceRow[fx];
                    Rgb24 d = dstRow[cx];
                    // Lerp from canvas to face by weight m. The cast truncates; for example, d =
                    // 100, f = 200, m = 0.5 gives 150.
                    dstRow[cx] = new Rgb24(
                        (byte)(d.R + (f.R - d.R) * m),
                        (byte)(d.G + (f.G - d.G) * m),
                        (byte)(d.B + (f.B - d.B) * m));
                }
            }
        });
    }

    /// <summary>
    /// Bilinearly resamples the square source mask to (w×h), then softens it with a
    /// separable box blur (horizontal, then vertical) whose radius scales with the
    /// crop's shorter side.
    /// </summary>
    private static float[] BuildFeatheredMask(float[] src, int srcSize, int w, int h)
    {
        // Upsample src (srcSize×srcSize) to (w×h) with bilinear interpolation.
        var resized = new float[w * h];
        // The scale maps the first and last pixels to the corners of the source. For example,
        // srcSize 512 and w 1024 gives sx = 511/1023 ≈ 0.4995. A 1×1 source uses scale 0, so every
        // sample reads index 0.
        float sx = srcSize > 1 ? (float)(srcSize - 1) / Math.Max(1, w - 1) : 0f;
        float sy = srcSize > 1 ? (float)(srcSize - 1) / Math.Max(1, h - 1) : 0f;
        for (int y = 0; y < h; y++)
        {
            float srcY = y * sy;
            int   y0   = (int)MathF.Floor(srcY);
            // Clamping y1 keeps the bottom row from reading past the source. x1 is clamped the
            // same way.
            int   y1   = Math.Min(srcSize - 1, y0 + 1);
            float fy   = srcY - y0;
            for (int x = 0; x < w; x++)
            {
                float srcX = x * sx;
                int   x0   = (int)MathF.Floor(srcX);
                int   x1   = Math.Min(srcSize - 1, x0 + 1);
                float fx   = srcX - x0;

                float v00 = src[y0 * srcSize + x0], v10 = src[y0 * srcSize + x1];
                float v01 = src[y1 * srcSize + x0], v11 = src[y1 * srcSize + x1];
                resized[y * w + x] = (v00 * (1 - fx) + v10 * fx) * (1 - fy)
                                   + (v01 * (1 - fx) + v11 * fx) * fy;
            }
        }

        // The radius is at least 2 px. For example, a 400×300 crop gives 300/40 = 7.
        int radius = Math.Max(2, Math.Min(w, h) / 40);          // ~2.5% of the shorter side
        var blurred = BoxBlur(resized, w, h, radius, horizontal: true);
        // Two 1-D passes give the same result as a square box blur, at O(radius) per pixel instead
        // of O(radius²).
        return  BoxBlur(blurred, w, h, radius, horizontal: false);
    }

    private static float[] BoxBlur(float[] src, int w, int h, int radius, bool horizontal)
    {
        var dst = new float[w * h];
        float inv = 1f / (2 * radius + 1);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float sum = 0;
                for (int k = -radius; k <= radius; k++)
                {
                    // Edge pixels are repeated (clamped index) so the border is not darkened by
                    // zero padding.
                    int nx = horizontal ? Math.Clamp(x + k, 0, w - 1) : x;
                    int ny = horizontal ? y : Math.Clamp(y + k, 0, h - 1);
                    sum += src[ny * w + nx];
                }
                dst[y * w + x] = sum * inv;
            }
        return dst;
    }

    /// <summary>Fallback only (no mask available). Symmetric 0..1 ellipse: fully opaque through the
    /// inner 72% of the radius, then a smoothstep feather to fully transparent at the ellipse's edge.</summary>
    private static float[] BuildEllipticalFeather(int w, int h)
    {
        var mask = new float[w * h];
        float cx = (w - 1) * 0.5f;
        float cy = (h - 1) * 0.5f;
        // A radius of 0.47 of the width, not 0.5, keeps the feather just inside the crop, so edge
        // pixels reach weight 0.
        float rx = w * 0.47f;
        float ry = h * 0.47f;

        for (int y = 0; y < h; y++)
        {
            float ny = (y - cy) / ry;
            for (int x = 0; x < w; x++)
            {
                float nx = (x - cx) / rx;
                float r  = MathF.Sqrt(nx * nx + ny * ny);
                float a;
                if (r <= 0.72f)      a = 1f;
                else if (r >= 1f)    a = 0f;
                else
                {
                    float t = (r - 0.72f) / (1f - 0.72f);
                    // Smoothstep 3t² − 2t³ gives a fade with no hard edge at either end. For
                    // example, t = 0.5 gives a = 0.5.
                    a = 1f - (t * t * (3f - 2f * t));
                }
                mask[y * w + x] = a;
            }
        }
        return mask;
    }
}
