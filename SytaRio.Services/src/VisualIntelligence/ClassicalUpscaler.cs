/*
 * Upscales a source image into a caller-supplied canvas by an integer factor with a selectable
 * resampler, one horizontal band of output rows at a time. Each band crops the source rows it
 * needs plus a margin, resizes that crop to full output width, and copies only the band's own rows
 * into the canvas. Neighboring bands therefore overlap in source support but not in output, and
 * cancellation and progress are handled once per band.
 */
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing;
using SytaRio.Services.Imaging.Processing.Processors.Transforms;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Classical upscaling as live resampler output, for candidate generation. Banded in
/// output rows with a four-row source support margin around each band, which bounds
/// working memory per band while keeping seams hidden.
/// </summary>
internal sealed class ClassicalUpscaler : IClassicalUpscaler
{
    /// <summary>Output rows per band (128 source rows at 2x).</summary>
    private const int BandOutputRows = 256;

    /// <summary>Source-row support each band requests beyond its own rows (resampler guard).</summary>
    private const int SupportMargin = 4;

    public void UpscaleTo(
        RasterImage<Rgb24> source,
        IUpscaleCanvas target,
        int scale,
        ClassicalResampler resampler,
        IProgress<int>? progress,
        CancellationToken ct)
    {
        int srcW = source.Width, srcH = source.Height;
        int outW = srcW * scale;
        int outH = srcH * scale;

        // The size check runs before any row is written, so a mismatched canvas is left untouched.
        if (target.Width != outW || target.Height != outH)
            throw new ArgumentException($"Classical target size {target.Width}x{target.Height} != expected {outW}x{outH}.");

        // Any resampler value other than the two named ones falls through to Lanczos3.
        IResampler sampler = resampler switch
        {
            ClassicalResampler.Bicubic           => KnownResamplers.Bicubic,
            ClassicalResampler.MitchellNetravali => KnownResamplers.MitchellNetravali,
            _                                     => KnownResamplers.Lanczos3,
        };

        // Ceiling division: an output height of 600 gives three bands of 256, 256 and 88 rows.
        int bandCount = (outH + BandOutputRows - 1) / BandOutputRows;
        for (int band = 0; band < bandCount; band++)
        {
            ct.ThrowIfCancellationRequested();
            int outY0 = band * BandOutputRows;
            int outY1 = Math.Min(outH, outY0 + BandOutputRows);
            // For scale 2, band 1 covers output rows 256 to 511 and needs source rows 128 to 255;
            // with the margin it crops rows 124 to 259, 136 rows, clamped at the image top and
            // bottom.
            int srcY0 = Math.Max(0, outY0 / scale - SupportMargin);
            int srcY1 = Math.Min(srcH, ((outY1 + scale - 1) / scale) + SupportMargin);
            int cropH = srcY1 - srcY0;

            using var resized = source.Clone(x => x.Crop(new Rectangle(0, srcY0, srcW, cropH))
                                               .Resize(new ResizeOptions
                                               {
                                                   Size    = new Size(outW, cropH * scale),
                                                   Sampler = sampler,
                                                   Mode    = ResizeMode.Stretch,
                                               }));

            // Stretch scales the crop by exactly scale in height, so its first row lands at output
            // row srcY0 × scale, 248 in that example, and output row 256 is local row 8.
            int rowOffset = srcY0 * scale;
            for (int gy = outY0; gy < outY1; gy++)
            {
                int ly = gy - rowOffset;
                if (ly < 0 || ly >= resized.Height) continue;
                var dst = target.Row(gy);
                for (int x = 0; x < outW; x++)
                    dst[x] = resized[x, ly];
            }

            // Progress counts completed bands starting at 1, and rows written before a
            // cancellation remain in the target.
            progress?.Report(band + 1);
        }
    }
}
