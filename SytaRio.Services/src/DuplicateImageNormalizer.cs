/*
 * Produces a downscaled, oriented, colour-normalised still image for duplicate matching, and
 * scores how alike two such images are. Load takes a RAW file's embedded preview (via the injected
 * readRaw delegate, or RawEmbeddedThumbnail.Get when none is given) or the raster file itself. It
 * rejects video, FITS and multi-frame input, decodes within longSide, applies the colour decision,
 * auto-orients, and encodes the pixels as PNG. Compare only accepts two results of Load that share
 * a profile and an aspect ratio, and reduces them to a 0–1 score.
 */
#nullable enable
using SytaRio.Core.Models;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.Imaging.Formats.Png;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing;
using SytaRio.Services.Timelapse;

namespace SytaRio.Services;

/// <summary>Decodes one RAW preview or raster once and extracts both normalised duplicate layers.</summary>
internal sealed record NormalizedDuplicateImage(Rgba32[] Pixels, int Width, int Height, int OriginalWidth, int OriginalHeight, string Profile, byte[] Encoded)
{
    /// <summary>Gets the projected display aspect ratio.</summary>
    internal double Aspect => (double)Width / Height;
}

/// <summary>Normalises duplicate-search images without changing bytes imported or written by other features.</summary>
internal sealed class DuplicateImageNormalizer(Func<string, byte[]>? readRaw = null)
{
    /// <summary>
    /// The profile is stored in each result, and Compare returns 0 when profiles differ, so a RAW
    /// preview never matches a raster.
    /// </summary>
    internal const string RasterProfile = "duplicates-raster-v1-srgb-alpha-oriented-lanczos";
    internal const string RawProfile = "duplicates-raw-embedded320q60-v1-srgb-alpha-oriented-lanczos";

    /// <summary>Loads the bounded raw preview or still raster for one already authorised file.</summary>
    internal NormalizedDuplicateImage Load(string path, int longSide, CancellationToken ct)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(longSide, 1);
        ct.ThrowIfCancellationRequested();
        if (!MediaFileSupport.IsPreviewableImagePath(path) || MediaFileSupport.IsVideoPath(path)) throw new NotSupportedException("The file is not a supported still image.");
        if (MediaFileSupport.IsAstroPath(path)) throw new NotSupportedException("FITS is supported by the exact search only.");
        var raw = MediaFileSupport.IsRawPath(path);
        // This identify pass only reads header data, to get the original size and enough frames to
        // detect several.
        var options = new ImageDecodeOptions { FrameLimit = 2, SkipMetadata = false };
        var preview = raw ? (readRaw ?? RawEmbeddedThumbnail.Get)(path) : null;
        if (raw && preview is not { Length: > 0 }) throw new NotSupportedException("The RAW has no readable embedded preview.");
        var original = raw ? RasterImage.Identify(options, preview) : RasterImage.Identify(options, path);
        if (original.FrameCount > 1) throw new NotSupportedException("Animated or multi-page images are supported by the exact search only.");
        // DecodeSize stays null when the image already fits, so small images decode at full size.
        var decode = new ImageDecodeOptions { DecodeSize = Math.Max(original.Width, original.Height) <= longSide ? null : new Size(longSide, longSide), Sampler = KnownResamplers.Lanczos3, FrameLimit = 1, SkipMetadata = false, ColorProfileHandling = ColorProfileHandling.Preserve };
        using var image = raw ? RasterImage.Load<Rgba32>(decode, preview!) : RasterImage.Load<Rgba32>(decode, path);
        var frame = image.Frames.RootFrame.Metadata;
        // Frame-level profiles fill in missing image-level ones, so the colour decision below and
        // ConverterFor see whichever profile the file carries.
        image.Metadata.ExifProfile ??= frame.ExifProfile;
        image.Metadata.IccProfile ??= frame.IccProfile;
        image.Metadata.CicpProfile ??= frame.CicpProfile;
        var colour = FrameColorDecision.For(path, image.Metadata, frame);
        var problem = colour.Problem;
        if (!String.IsNullOrEmpty(problem)) throw new NotSupportedException($"Unsupported colour declaration: {problem}");
        var conversion = FrameColorDecision.ConverterFor(colour.Conversion, image.Metadata.IccProfile?.ToByteArray());
        image.Mutate(context => context.AutoOrient());
        var projectedWidth = original.Width;
        var projectedHeight = original.Height;
        // If AutoOrient rotated the image, the original size is swapped to match. Example: an
        // original of 6000x4000 that now decodes as 214x320 records 4000x6000.
        if (original.Width > original.Height != image.Width > image.Height && original.Width != original.Height) (projectedWidth, projectedHeight) = (projectedHeight, projectedWidth);
        // The decoder may still return more than longSide. Example: 400x300 with longSide 320
        // gives scale 0.8, so the result is 320x240. Math.Max(1, …) keeps very thin images at
        // least one pixel wide.
        if (Math.Max(image.Width, image.Height) > longSide)
        {
            var scale = (double)longSide / Math.Max(image.Width, image.Height);
            image.Mutate(context => context.Resize(Math.Max(1, (int)Math.Round(image.Width * scale)), Math.Max(1, (int)Math.Round(image.Height * scale)), KnownResamplers.Lanczos3));
        }
        var pixels = new Rgba32[image.Width * image.Height];
        image.CopyPixelsTo(pixels);
        if (conversion is not null)
        {
            // The converter works on packed RGB triplets, so alpha is set aside here and restored
            // unchanged afterwards.
            var bytes = new byte[pixels.Length * 3];
            for (var i = 0; i < pixels.Length; i++) { bytes[i * 3] = pixels[i].R; bytes[i * 3 + 1] = pixels[i].G; bytes[i * 3 + 2] = pixels[i].B; }
            conversion.ConvertInPlace(bytes);
            for (var i = 0; i < pixels.Length; i++) pixels[i] = new Rgba32(bytes[i * 3], bytes[i * 3 + 1], bytes[i * 3 + 2], pixels[i].A);
        }
        using var normalized = RasterImage.FromPixels(pixels, image.Width, image.Height);
        using var encoded = new MemoryStream();
        // The PNG omits metadata, so Encoded depends only on the normalised pixels.
        normalized.Save(encoded, new PngEncoder { SkipMetadata = true });
        ct.ThrowIfCancellationRequested();
        return new NormalizedDuplicateImage(pixels, image.Width, image.Height, projectedWidth, projectedHeight, raw ? RawProfile : RasterProfile, encoded.ToArray());
    }

    /// <summary>Compares equal-aspect layers and returns the same 0–1 unmasked MAD score used by timelapse.</summary>
    internal static double Compare(NormalizedDuplicateImage left, NormalizedDuplicateImage right, CancellationToken ct)
    {
        // The aspect check uses a log ratio. Example: 1.5 against 1.52 gives about 0.013 and
        // passes, while 4:3 against 3:2 gives about 0.118 and scores 0.
        if (!String.Equals(left.Profile, right.Profile, StringComparison.Ordinal) || Math.Abs(Math.Log(left.Aspect / right.Aspect)) > 0.025) return 0;
        var absoluteError = 0.0;
        var squaredError = 0.0;
        void Accumulate(double difference) { absoluteError += Math.Abs(difference); squaredError += difference * difference; }
        for (var row = 0; row < 64; row++)
        {
            ct.ThrowIfCancellationRequested();
            for (var col = 0; col < 64; col++)
            {
                // Nearest-neighbour sampling on a 64x64 grid scaled to each image separately, so
                // layers of different sizes compare at the same relative positions. Example: with
                // Height 240, row 63 reads source row 63*240/64 = 236. Math.Min keeps the index
                // inside the image.
                var (a, b) = (left.Pixels[Math.Min(left.Height - 1, row * left.Height / 64) * left.Width + Math.Min(left.Width - 1, col * left.Width / 64)], right.Pixels[Math.Min(right.Height - 1, row * right.Height / 64) * right.Width + Math.Min(right.Width - 1, col * right.Width / 64)]);
                // Colours are weighted by alpha, so fully transparent pixels match whatever colour
                // they hide. Each difference lies between -1 and 1.
                var leftAlpha = a.A / 255.0;
                var rightAlpha = b.A / 255.0;
                Accumulate((a.R * leftAlpha - b.R * rightAlpha) / 255);
                Accumulate((a.G * leftAlpha - b.G * rightAlpha) / 255);
                Accumulate((a.B * leftAlpha - b.B * rightAlpha) / 255);
                Accumulate(leftAlpha - rightAlpha);
            }
        }
        // 64*64 samples times four channels gives 16384 values.
        const double values = 64 * 64 * 4;
        var mad = absoluteError / values;
        var rms = Math.Sqrt(squaredError / values);
        // Both limits must hold. Example: mad 0.02 and rms 0.05 give 0.95, while rms 0.09 gives 0.
        return mad <= 0.035 && rms <= 0.08 ? Math.Clamp(1 - rms, 0, 1) : 0;
    }
}
