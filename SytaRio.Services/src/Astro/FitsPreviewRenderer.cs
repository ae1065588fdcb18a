using System.Runtime.InteropServices;
using SytaRio.Astro.Fits;
using SytaRio.Astro.Imaging;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats.Webp;
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.Astro;

/// <summary>
/// Renders FITS pixels into display-stretched previews and result thumbnails. A FITS frame holds
/// linear sensor data, so it is passed through an autostretch before it is encoded.
/// </summary>
public static class FitsPreviewRenderer
{
    /// <summary>
    /// A long side that never caps the rendered size, so the preview keeps the source's own
    /// resolution.
    /// </summary>
    public const int NativeResolution = int.MaxValue;

    /// <summary>
    /// The result-thumbnail size.
    /// </summary>
    public const int ThumbnailLongSide = 320;

    /// <summary>
    /// The frame's dimensions without decoding a single pixel, or <see langword="null"/> if the
    /// file is not a readable FITS frame.
    /// </summary>
    public static (int Width, int Height)? TryReadDimensions(
        string filePath, CancellationToken ct = default)
    {
        // The source is disposed on return, so only the dimensions leave this method and no pixel
        // block is held open.
        using var source = TryOpen(filePath, ct);
        return source is null ? null : (source.Width, source.Height);
    }

    /// <summary>
    /// <see cref="TryRender"/>, encoded as lossy WebP.
    /// </summary>
    public static byte[]? TryRenderPreview(
        string filePath, int longSide, CancellationToken ct = default)
    {
        using var rendered = TryRender(filePath, longSide, ct);
        if (rendered is null) return null;

        // The estimate is only there to avoid repacking the stream while it is being filled.
        using var stream = new MemoryStream(EstimateEncodedBytes(rendered.Width, rendered.Height));
        rendered.Save(stream, Encoder);
        return stream.ToArray();
    }

    /// <summary>
    /// A quarter byte per pixel, clamped to 64 KiB..32 MiB; a 6000 x 4000 frame gives 6,000,000
    /// bytes, and a 256 x 256 render is raised to 65,536.
    /// </summary>
    private static int EstimateEncodedBytes(int width, int height) =>
        (int)Math.Clamp((long)width * height / 4, 1L << 16, 1L << 25);

    /// <summary>
    /// Renders <paramref name="filePath"/> as a display-stretched RGBA image whose longest side
    /// does not exceed <paramref name="longSide"/>, or <see langword="null"/> if the file is not
    /// a readable FITS frame.
    ///
    /// <para>A Bayer frame that is rendered at less than half its size is debayered from the
    /// mosaic's channel planes rather than at full size.</para>
    /// </summary>
    public static RasterImage<Rgba32>? TryRender(
        string filePath, int longSide, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // A long side of zero or less cannot fit any image, so it is rejected before the file is
        // opened.
        ArgumentOutOfRangeException.ThrowIfLessThan(longSide, 1);

        using var source = TryOpen(filePath, ct);
        if (source is null) return null;

        try
        {
            return Render(source, longSide, ct);
        }
        catch (Exception ex) when (ex is FitsException or IOException
            or InvalidOperationException or ArgumentException or OutOfMemoryException)
        {
            // A frame whose pixel block cannot be rendered gets no preview.
            return null;
        }
    }

    private static FitsAstroFrameSource? TryOpen(string filePath, CancellationToken ct)
    {
        // An unsupported extension or a missing file returns null without an open being attempted.
        if (!MediaFileSupport.IsAstroPath(filePath) || !File.Exists(filePath))
            return null;

        try
        {
            return FitsAstroFrameSource.TryOpen(filePath, null, ct);
        }
        catch (Exception ex) when (ex is FitsException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static RasterImage<Rgba32> Render(
        FitsAstroFrameSource source, int longSide, CancellationToken ct)
    {
        var bayer = source.BayerPattern;
        // A pattern string that does not parse falls through to the colour or mono path rather
        // than failing.
        if (bayer is not null && TryParsePattern(bayer, out var cfa))
            return RenderBayer(source, cfa, longSide, ct);

        // Three or more channels are read as colour; anything less as luminance in the first
        // plane, the same as for a mono frame.
        return source.ChannelCount >= 3
            ? RenderColour(
                new AstroFrameChannelRows(source, 0),
                new AstroFrameChannelRows(source, 1),
                new AstroFrameChannelRows(source, 2), longSide, ct)
            : RenderMono(new AstroFrameChannelRows(source, 0), longSide, ct);
    }

    /// <summary>
    /// Whether the destination still wants the source's own resolution, in which case the
    /// downsampling path is not where the work is spent.
    /// </summary>
    private static bool WantsFullResolution(FitsAstroFrameSource source, int longSide) =>
        longSide > Math.Max(source.Width, source.Height) / 2;

    /// <summary>
    /// Rendering to more than half the long side reads the source's own three channels at full
    /// size; only a smaller target uses the mosaic planes, which hold each colour at half the width
    /// and height.
    /// </summary>
    private static RasterImage<Rgba32> RenderBayer(
        FitsAstroFrameSource source, CfaPattern cfa, int longSide, CancellationToken ct)
    {
        // A destination as large as the source does not want the quarter-resolution planes.
        if (WantsFullResolution(source, longSide))
        {
            return RenderColour(
                new AstroFrameChannelRows(source, 0),
                new AstroFrameChannelRows(source, 1),
                new AstroFrameChannelRows(source, 2), longSide, ct);
        }

        // Past this point the mosaic is required; the exception is caught by TryRender and turns
        // into a null preview.
        var mosaic = source.GetMosaic(ct)
            ?? throw new InvalidOperationException("The mosaic could not be read.");
        var quarter = new FloatPlaneRows(mosaic);

        return RenderColour(
            new BayerChannelRows(quarter, cfa, CfaColor.Red),
            new BayerChannelRows(quarter, cfa, CfaColor.Green),
            new BayerChannelRows(quarter, cfa, CfaColor.Blue), longSide, ct);
    }

    private static RasterImage<Rgba32> RenderMono(
        IPlaneRowReader rows, int longSide, CancellationToken ct)
    {
        // The stretch is estimated from the full source rows, while the render target takes the
        // fitted size.
        var (width, height) = AutoStretch.FitTo(rows.Width, rows.Height, longSide);

        var stretch = AutoStretch.Estimate(rows, null, ct);
        // A pixel count above int.MaxValue becomes a zero-length buffer, which is then rejected;
        // zero is a safe marker because FitTo sizes are at least one in each side here.
        var grey = new byte[(long)width * height <= int.MaxValue ? width * height : 0];
        if (grey.Length == 0)
            throw new InvalidOperationException("The rendered size is too large to index.");
        AutoStretch.Render(rows, stretch, grey, width, height, ct);

        var image = new RasterImage<Rgba32>(width, height);
        image.ProcessRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                // The grey buffer is tightly packed at the fitted width, so a row starts at y *
                // width whatever the row span's stride.
                var offset = y * width;
                for (var x = 0; x < row.Length; x++)
                {
                    var v = grey[offset + x];
                    row[x] = new Rgba32(v, v, v, 255);
                }
            }
        });
        return image;
    }

    private static RasterImage<Rgba32> RenderColour(
        IPlaneRowReader red, IPlaneRowReader green, IPlaneRowReader blue,
        int longSide, CancellationToken ct)
    {
        // Green sets the size; the three readers are assumed to share dimensions, since the red
        // and blue buffers are indexed with the same offsets.
        var (width, height) = AutoStretch.FitTo(green.Width, green.Height, longSide);
        // Each channel gets its own stretch, so the colour balance of the preview follows the
        // per-channel estimates rather than the raw ratios.
        var (rStretch, gStretch, bStretch) = AutoStretch.EstimateColour(
            red, green, blue, null, ct);

        var pixels = (long)width * height <= int.MaxValue ? width * height : 0;
        if (pixels == 0)
            throw new InvalidOperationException("The rendered size is too large to index.");

        var r = new byte[pixels];
        var g = new byte[pixels];
        var b = new byte[pixels];
        // All three planes must be rendered at the same width and height for the interleave below
        // to line up.
        AutoStretch.Render(red, rStretch, r, width, height, ct);
        AutoStretch.Render(green, gStretch, g, width, height, ct);
        AutoStretch.Render(blue, bStretch, b, width, height, ct);

        var image = new RasterImage<Rgba32>(width, height);
        image.ProcessRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                var offset = y * width;
                for (var x = 0; x < row.Length; x++)
                {
                    var i = offset + x;
                    row[x] = new Rgba32(r[i], g[i], b[i], 255);
                }
            }
        });
        return image;
    }

    private static bool TryParsePattern(string pattern, out CfaPattern parsed)
    {
        // The fallback value is only a placeholder for the out parameter; callers must check the
        // return value, which is false for any other string.
        parsed = pattern switch
        {
            "RGGB" => CfaPattern.Rggb,
            "BGGR" => CfaPattern.Bggr,
            "GRBG" => CfaPattern.Grbg,
            "GBRG" => CfaPattern.Gbrg,
            _ => CfaPattern.Rggb
        };
        // Matching is exact and case-sensitive, so a lowercase or padded pattern is treated as not
        // a Bayer frame.
        return pattern is "RGGB" or "BGGR" or "GRBG" or "GBRG";
    }

    // Lossy rather than lossless: a preview favours a small file over pixel fidelity. Method
    // Level0 keeps the encode cheap, and the metadata is skipped.
    private static WebpEncoder Encoder { get; } = new()
    {
        FileFormat = WebpFileFormatType.Lossy,
        Quality = 60,
        Method = WebpEncodingMethod.Level0,
        SkipMetadata = true
    };
}
