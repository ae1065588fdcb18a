/*
 * Builds small diagnostic PNG companions of a detail blend. The calls run in order: Capture (or
 * CaptureNeuralOnly for the neural-only path), then CompleteAfterBlend once the final image
 * exists, then SaveAsync, then Dispose. Capture thumbnails the neural and classical canvases and
 * renders the trust map as a grayscale view and as a green-tinted overlay on the source.
 * CompleteAfterBlend adds the final thumbnail and, only when both neural and classical thumbnails
 * exist, an amplified difference view. SaveAsync writes every view that is not null.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats.Png;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Before/after companion views of the detail blend, written to the diagnostics folder for the
/// source. Classical/neural/final/difference views are thumbnailed to <=1024 px a side so the
/// companions stay small; the trust heatmap and overlay are sampled at the same thumbnail size.
/// </summary>
internal sealed class BlendVisualization : IDisposable
{
    private const int MaxSide = 1024;
    private RasterImage<Rgb24>? _neural, _classical, _final, _difference, _overlay;
    private RasterImage<L8>? _trust;

    /// <summary>
    /// Captures the neural, classical, trust and overlay thumbnails at blend-entry.
    /// The final and difference views are finished after the blend by <see cref="CompleteAfterBlend"/>.
    /// </summary>
    public static BlendVisualization Capture(RasterImage<Rgb24> source, IUpscaleCanvas neural,
                                             IUpscaleCanvas classical, float[] trust, int mapW, int mapH)
    {
        BlendVisualization viz = new() { _neural = CanvasThumb(neural), _classical = CanvasThumb(classical) };
        int tw = viz._neural.Width, th = viz._neural.Height;   // final-scale thumb dimensions
        // The trust and overlay views take the neural thumbnail's size so they line up pixel for
        // pixel with the neural view.
        viz._trust = TrustThumb(trust, mapW, mapH, tw, th);
        viz._overlay = OverlayThumb(source, trust, mapW, mapH, tw, th);
        return viz;
    }

    /// <summary>Neural-only (low-admission / no-classical) companion: the model view alone.</summary>
    public static BlendVisualization CaptureNeuralOnly(IUpscaleCanvas neural)
        => new() { _final = CanvasThumb(neural) };

    /// <summary>Completes the companion set once the final admitted image exists.</summary>
    public void CompleteAfterBlend(IUpscaleCanvas final)
    {
        _final = CanvasThumb(final);
        // The neural-only path never sets the neural or classical thumbnails, so it produces no
        // difference view.
        if (_neural != null && _classical != null) _difference = DiffThumb(_neural, _classical);
    }

    public async Task SaveAsync(string sourcePath, CancellationToken ct)
    {
        // A null folder means nothing is written at all.
        string? dir = DiagnosticsLocation.EnsureFolderFor(sourcePath);
        if (dir == null) return;
        string name = Path.GetFileNameWithoutExtension(sourcePath);
        await SaveAsync(dir, name, "classical-x4", _classical, ct).ConfigureAwait(false);
        await SaveAsync(dir, name, "neural-x4", _neural, ct).ConfigureAwait(false);
        await SaveAsync(dir, name, "final-blend", _final, ct).ConfigureAwait(false);
        await SaveAsync(dir, name, "difference-neural-vs-classical", _difference, ct).ConfigureAwait(false);
        await SaveAsync(dir, name, "trust-overlay", _overlay, ct).ConfigureAwait(false);
        // The trust map is an L8 image rather than Rgb24, so it cannot go through the Rgb24 helper
        // below and is saved here directly.
        if (_trust != null)
        {
            await using FileStream fs = new(Path.Combine(dir, name + ".neural-trust-map.png"), FileMode.Create,
                                            FileAccess.Write, FileShare.None);
            await _trust.SaveAsync(fs, new PngEncoder(), ct).ConfigureAwait(false);
        }
    }

    private static async Task SaveAsync(string dir, string name, string suffix,
                                        RasterImage<Rgb24>? img, CancellationToken ct)
    {
        // Views that were never captured are skipped, so the two capture paths produce different
        // file sets.
        if (img == null) return;
        await using FileStream fs = new(Path.Combine(dir, name + "." + suffix + ".png"), FileMode.Create,
                                        FileAccess.Write, FileShare.None);
        await img.SaveAsync(fs, new PngEncoder(), ct).ConfigureAwait(false);
    }

    private static (int Step, int Tw, int Th) ThumbDims(int width, int height)
    {
        // The step is an integer stride. For example, 2048x1536 gives step 2 and a 1024x768
        // thumbnail, while 1000x800 gives step 1 and keeps full size.
        int step = Math.Max(1, Math.Max(width, height) / MaxSide);
        int tw = Math.Max(1, width / step), th = Math.Max(1, height / step);
        return (step, tw, th);
    }

    private static RasterImage<Rgb24> CanvasThumb(IUpscaleCanvas canvas)
    {
        var (step, tw, th) = ThumbDims(canvas.Width, canvas.Height);
        RasterImage<Rgb24> img = new(tw, th);
        for (int y = 0; y < th; y++)
        {
            // Nearest-neighbour sampling takes every step-th row and column. The Min clamps keep
            // the indices inside the canvas.
            Span<Rgb24> srcRow = canvas.Row(Math.Min(canvas.Height - 1, y * step));
            for (int x = 0; x < tw; x++) img[x, y] = srcRow[Math.Min(canvas.Width - 1, x * step)];
        }
        return img;
    }

    private static RasterImage<L8> TrustThumb(float[] trust, int mapW, int mapH, int tw, int th)
    {
        RasterImage<L8> map = new(tw, th);
        for (int y = 0; y < th; y++)
            for (int x = 0; x < tw; x++)
            {
                // Thumbnail coordinates map proportionally onto the trust grid. For example, with
                // mapW 256 and tw 1024, x 512 maps to column 128. Values are scaled to 0..255 and
                // clamped, so trust outside 0..1 saturates.
                int mx = Math.Min(mapW - 1, x * mapW / tw), my = Math.Min(mapH - 1, y * mapH / th);
                map[x, y] = new L8((byte)Math.Clamp((int)(trust[my * mapW + mx] * 255f), 0, 255));
            }
        return map;
    }

    private static RasterImage<Rgb24> OverlayThumb(RasterImage<Rgb24> source, float[] trust,
                                                   int mapW, int mapH, int tw, int th)
    {
        using RasterImage<Rgb24> src = source.Clone(x => x.Resize(tw, th));
        RasterImage<Rgb24> overlay = new(tw, th);
        for (int y = 0; y < th; y++)
            for (int x = 0; x < tw; x++)
            {
                int mx = Math.Min(mapW - 1, x * mapW / tw), my = Math.Min(mapH - 1, y * mapH / th);
                // With trust 1 and a pixel of (100,100,100), tr is 0.6 and the result is
                // (40,193,40). With trust 0 the pixel is unchanged.
                float tr = trust[my * mapW + mx] * 0.6f;   // green tint shows where the neural wins
                Rgb24 p = src[x, y];
                overlay[x, y] = new Rgb24(
                    (byte)(p.R * (1f - tr)), (byte)(p.G * (1f - tr) + 255f * tr), (byte)(p.B * (1f - tr)));
            }
        return overlay;
    }

    private static RasterImage<Rgb24> DiffThumb(RasterImage<Rgb24> a, RasterImage<Rgb24> b)
    {
        // The two views are cropped to their common size in case the neural and classical
        // thumbnails differ in size.
        int w = Math.Min(a.Width, b.Width), h = Math.Min(a.Height, b.Height);
        RasterImage<Rgb24> diff = new(w, h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                Rgb24 p = a[x, y], q = b[x, y];   // amplified so divergence is visible at a glance
                // Each channel difference is tripled and capped at 255. A difference of 50 becomes
                // 150, and any difference of 85 or more saturates.
                diff[x, y] = new Rgb24((byte)Math.Min(255, Math.Abs(p.R - q.R) * 3),
                                       (byte)Math.Min(255, Math.Abs(p.G - q.G) * 3),
                                       (byte)Math.Min(255, Math.Abs(p.B - q.B) * 3));
            }
        return diff;
    }

    public void Dispose()
    {
        // Each capture path fills only some of the fields, so every field is disposed with a null
        // check.
        _neural?.Dispose(); _classical?.Dispose(); _final?.Dispose(); _difference?.Dispose();
        _overlay?.Dispose(); _trust?.Dispose();
    }
}
