/*
 * Computes two 64-bit perceptual fingerprints for an image file, a difference hash and a DCT-based
 * hash, and tags them with a profile string that names the source that was hashed.
 * ComputeImageFingerprintsAsync asks LoadDefinedSourceAsync to pick the source: caller-supplied
 * preview bytes, the embedded thumbnail of a RAW file, or the file itself. The chosen image is
 * decoded, oriented, shrunk to the configured long side and converted to L8, and both hashes then
 * run on that one image. The single-hash methods run the full computation and keep one field.
 * Failures other than cancellation are logged and yield null.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.Imaging.Processing;
using SytaRio.Services.Imaging.PixelFormats;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class VisualFingerprintService : IVisualFingerprintService
{
    /// <summary>
    /// A 9×8 grid gives 8 comparisons between horizontal neighbours on each of 8 rows, which makes
    /// 64 bits.
    /// </summary>
    private const int DHashWidth = 9;
    private const int DHashHeight = 8;
    /// <summary>
    /// The pHash samples a 32×32 image and keeps only the top-left 8×8 DCT block, 64 coefficients
    /// for 64 bits.
    /// </summary>
    private const int PHashSize = 32;
    private const int PHashLowFrequencySize = 8;

    /// <summary>
    /// When the options carry the legacy profile, preview bytes are ignored. The other two profiles
    /// are reported when the RAW thumbnail or the original file was hashed.
    /// </summary>
    private const string LegacyFingerprintProfile = "dhash64_phash64_v1";
    private const string RawEmbeddedThumbnailProfile = "dhash64_phash64_v1_raster1_raw_embedded_thumb_320q60";
    private const string OriginalRasterProfile = "dhash64_phash64_v1_raster1_original";

    private readonly IThumbnailService _thumbnailService;
    private readonly ILogger<VisualFingerprintService> _logger;

    // 缓存 DCT-II 余弦表，避免重复计算。
    private static readonly double[,] DctCosineTable = BuildDctCosineTable(PHashSize);

    public VisualFingerprintService(IThumbnailService thumbnailService, ILogger<VisualFingerprintService> logger)
    {
        _thumbnailService = thumbnailService;
        _logger = logger;
    }

    /// <summary>
    /// Calling this and ComputePHash64Async separately decodes and hashes the image twice; the
    /// combined method returns both at once.
    /// </summary>
    public async Task<ulong?> ComputeDHash64Async(string filePath, byte[]? previewBytes = null, CancellationToken ct = default)
    {
        var fingerprints = await ComputeImageFingerprintsAsync(filePath, previewBytes, ct).ConfigureAwait(false);
        return fingerprints?.DHash64;
    }

    public async Task<ulong?> ComputePHash64Async(string filePath, byte[]? previewBytes = null, CancellationToken ct = default)
    {
        var fingerprints = await ComputeImageFingerprintsAsync(filePath, previewBytes, ct).ConfigureAwait(false);
        return fingerprints?.PHash64;
    }

    public async Task<VisualFingerprintComputationResult?> ComputeImageFingerprintsAsync(
        string filePath,
        byte[]? previewBytes = null,
        CancellationToken ct = default)
    {
        return await ComputeImageFingerprintsAsync(
            filePath,
            VisualFingerprintComputationOptions.Default,
            previewBytes,
            ct).ConfigureAwait(false);
    }

    public async Task<VisualFingerprintComputationResult?> ComputeImageFingerprintsAsync(
        string filePath,
        VisualFingerprintComputationOptions options,
        byte[]? previewBytes = null,
        CancellationToken ct = default)
    {
        // A blank path returns null before anything is loaded, and null options fall back to
        // Default.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        options ??= VisualFingerprintComputationOptions.Default;

        try
        {
            var (sourceImage, fingerprintProfile) = await LoadDefinedSourceAsync(filePath, previewBytes, options, ct).ConfigureAwait(false);
            // A using statement accepts a null resource, so the null check can sit inside the
            // block.
            using (sourceImage)
            {
                if (sourceImage == null)
                {
                    return null;
                }

                // The token is checked once more before the CPU-bound hashing, which itself takes
                // no token.
                ct.ThrowIfCancellationRequested();

                // Both hashes read the same normalized image. The reported width and height are
                // taken after the MaxLongSide shrink, not from the original file.
                return new VisualFingerprintComputationResult
                {
                    DHash64 = ComputeDHash64(sourceImage),
                    PHash64 = ComputePHash64(sourceImage),
                    SourceWidth = sourceImage.Width,
                    SourceHeight = sourceImage.Height,
                    FingerprintProfile = fingerprintProfile
                };
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller. Every other exception, such as a decode error, is
            // logged and turned into a null result.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to compute visual fingerprints for {FilePath}.", filePath);
            return null;
        }
    }

    /// <summary>
    /// 按来源加载图像：预览字节、RAW 内嵌缩略图或原图，并返回对应的指纹 profile。
    /// </summary>
    private async Task<(RasterImage<L8>? Image, string FingerprintProfile)> LoadDefinedSourceAsync(
        string filePath,
        byte[]? previewBytes,
        VisualFingerprintComputationOptions options,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Preview bytes take priority unless the options ask for the legacy profile. In that case
        // they are skipped and the file path decides the source. The profile returned here is
        // whatever the options carried.
        if (previewBytes is { Length: > 0 } &&
            !string.Equals(options.FingerprintProfile, LegacyFingerprintProfile, StringComparison.Ordinal))
        {
            var image = await LoadImageFromBytesAsync(previewBytes, options, ct).ConfigureAwait(false);
            return (image, options.FingerprintProfile);
        }

        // A missing file gives a null image, which ComputeImageFingerprintsAsync turns into a null
        // result.
        if (!File.Exists(filePath))
        {
            _logger.LogWarning("Skipping visual fingerprint generation because the file does not exist: {FilePath}", filePath);
            return (null, options.FingerprintProfile);
        }

        // RAW：使用文件内嵌的缩略图。
        if (RawImageDecoder.IsRawFile(filePath))
        {
            // Extraction runs on the thread pool. The token only prevents it from starting, not
            // from finishing.
            var rawJpegBytes = await Task.Run(() => RawEmbeddedThumbnail.Get(filePath), ct).ConfigureAwait(false);
            if (rawJpegBytes is { Length: > 0 })
            {
                var image = await LoadImageFromBytesAsync(rawJpegBytes, options, ct).ConfigureAwait(false);
                return (image, RawEmbeddedThumbnailProfile);
            }

            _logger.LogWarning(
                "No embedded thumbnail could be extracted from {FilePath}, so it gets no visual fingerprint.",
                filePath);
            // A RAW file never falls back to decoding the full file, so without a usable thumbnail
            // it gets no fingerprint.
            return (null, RawEmbeddedThumbnailProfile);
        }

        return (await LoadImageFromPathAsync(filePath, options, ct).ConfigureAwait(false), OriginalRasterProfile);
    }

    private static async Task<RasterImage<L8>> LoadImageFromBytesAsync(
        byte[] imageBytes,
        VisualFingerprintComputationOptions options,
        CancellationToken ct)
    {
        // The stream is a read-only view of the caller's array. The decoded image is disposed on
        // return, so only the ConvertPixels result leaves the method.
        using var stream = new MemoryStream(imageBytes, writable: false);
        using var image = await RasterImage.LoadAsync(CreateDecoderOptions(options), stream, ct).ConfigureAwait(false);
        // Orientation is applied before resizing, so the long side measured next belongs to the
        // upright picture.
        image.Mutate(context => context.AutoOrient());
        ResizeToFitIfNeeded(image, options.MaxLongSide);
        return image.ConvertPixels<L8>();
    }

    private static async Task<RasterImage<L8>> LoadImageFromPathAsync(
        string filePath,
        VisualFingerprintComputationOptions options,
        CancellationToken ct)
    {
        // Follows the same steps as LoadImageFromBytesAsync but decodes straight from the path.
        using var image = await RasterImage.LoadAsync(CreateDecoderOptions(options), filePath, ct).ConfigureAwait(false);
        image.Mutate(context => context.AutoOrient());
        ResizeToFitIfNeeded(image, options.MaxLongSide);
        return image.ConvertPixels<L8>();
    }

    private static ImageDecodeOptions CreateDecoderOptions(VisualFingerprintComputationOptions options)
    {
        // DecodeSize is a square box of MaxLongSide, or null when MaxLongSide is zero or negative.
        // ResizeToFitIfNeeded enforces the limit afterwards either way. Only one frame is
        // requested.
        return new ImageDecodeOptions
        {
            RasterConfiguration = RasterConfiguration.Default,
            DecodeSize = options.MaxLongSide > 0 ? new Size(options.MaxLongSide, options.MaxLongSide) : null,
            Sampler = KnownResamplers.Triangle,
            SkipMetadata = false,
            FrameLimit = 1
        };
    }

    private static void ResizeToFitIfNeeded(RasterImage image, int maxLongSide)
    {
        var longestSide = Math.Max(image.Width, image.Height);
        // A non-positive limit turns resizing off, and images already within the limit are never
        // upscaled.
        if (maxLongSide <= 0 || longestSide <= maxLongSide)
        {
            return;
        }

        // For example, 6000×4000 with a limit of 1024 gives a scale of about 0.1707, so the result
        // is 1024×683 (682.67 rounded). Math.Max keeps a very thin side from rounding to zero.
        var scale = (double)maxLongSide / longestSide;
        var width = Math.Max(1, (int)Math.Round(image.Width * scale));
        var height = Math.Max(1, (int)Math.Round(image.Height * scale));

        image.Mutate(context => context.Resize(width, height, KnownResamplers.Triangle));
    }

    private static ulong ComputeDHash64(RasterImage<L8> normalizedImage)
    {
        // Stretch ignores the aspect ratio, so every image maps onto the same 9×8 grid.
        using var resized = normalizedImage.Clone(context => context.Resize(new ResizeOptions
        {
            Mode = ResizeMode.Stretch,
            Size = new Size(DHashWidth, DHashHeight),
            Sampler = KnownResamplers.Bicubic
        }));

        ulong hash = 0;
        var bitIndex = 0;

        resized.ProcessRows(accessor =>
        {
            for (var y = 0; y < DHashHeight; y++)
            {
                var row = accessor.GetRowSpan(y);

                // x stops at DHashHeight (8), one less than the 9-pixel width, so row[x + 1] stays
                // in bounds. Each row yields 8 comparisons of a pixel with its right neighbour.
                for (var x = 0; x < DHashHeight; x++)
                {
                    if (row[x].PackedValue > row[x + 1].PackedValue)
                    {
                        // Bits fill from the most significant end. Row y, column x lands at bit 63
                        // − (8y + x); for example, y=1, x=2 sets bit 53.
                        hash |= 1UL << (63 - bitIndex);
                    }

                    bitIndex++;
                }
            }
        });

        return hash;
    }

    /// <summary>
    /// 基于 DCT 的感知哈希：缩放到 32×32，取 8×8 低频系数，与不含 DC 项的中位数比较得到 64 比特。
    /// </summary>
    private static ulong ComputePHash64(RasterImage<L8> normalizedImage)
    {
        using var resized = normalizedImage.Clone(context => context.Resize(new ResizeOptions
        {
            Mode = ResizeMode.Stretch,
            Size = new Size(PHashSize, PHashSize),
            Sampler = KnownResamplers.Lanczos3
        }));

        var pixels = new double[PHashSize, PHashSize];

        resized.ProcessRows(accessor =>
        {
            for (var y = 0; y < PHashSize; y++)
            {
                var row = accessor.GetRowSpan(y);

                for (var x = 0; x < PHashSize; x++)
                {
                    // Values are stored as pixels[column, row], matching the x/y indexing used
                    // against the cosine table below.
                    pixels[x, y] = row[x].PackedValue;
                }
            }
        });

        // 2D DCT-II，只计算 8×8 低频系数
        var dct = new double[PHashLowFrequencySize, PHashLowFrequencySize];
        // There are 63 slots, one for each of the 64 coefficients except the DC term at (0,0).
        var dctValues = new double[63];
        var dctIndex = 0;

        for (var u = 0; u < PHashLowFrequencySize; u++)
        {
            for (var v = 0; v < PHashLowFrequencySize; v++)
            {
                double sum = 0;

                for (var x = 0; x < PHashSize; x++)
                {
                    var cosU = DctCosineTable[u, x];
                    for (var y = 0; y < PHashSize; y++)
                    {
                        // The sum is a separable product. DctCosineTable[u, x] varies along
                        // columns and [v, y] along rows, over all 1024 samples.
                        sum += pixels[x, y] * cosU * DctCosineTable[v, y];
                    }
                }

                // DctAlpha scales frequency 0 by 1/√2. The shared positive factor 0.25 multiplies
                // every coefficient alike, so it changes no comparison with the median.
                var normalized = 0.25 * DctAlpha(u) * DctAlpha(v) * sum;

                dct[u, v] = normalized;

                // 阈值计算不含 DC 项
                if (u != 0 || v != 0)
                {
                    dctValues[dctIndex++] = normalized;
                }
            }
        }

        Array.Sort(dctValues);
        // With 63 sorted values, index 31 is the exact middle, with 31 values on each side.
        var threshold = dctValues[dctValues.Length / 2]; // 中位数

        ulong hash = 0;
        var bitIndex = 0;

        for (var u = 0; u < PHashLowFrequencySize; u++)
        {
            for (var v = 0; v < PHashLowFrequencySize; v++)
            {
                // All 64 coefficients are compared here, DC included, and a value equal to the
                // threshold gives a 0 bit. Coefficient (u, v) maps to bit 63 − (8u + v), the same
                // ordering as the dHash.
                if (dct[u, v] > threshold)
                {
                    hash |= 1UL << (63 - bitIndex);
                }

                bitIndex++;
            }
        }

        return hash;
    }

    /// <summary>
    /// 构建 DCT-II 余弦查找表 cos((2x + 1) * u * π / (2N))，用于 x,u ∈ [0, N)。
    /// </summary>
    private static double[,] BuildDctCosineTable(int size)
    {
        // The table is indexed [frequency, sample] and is built once by the static field
        // initializer, giving 32×32 entries.
        var table = new double[size, size];
        for (var u = 0; u < size; u++)
        {
            for (var x = 0; x < size; x++)
            {
                table[u, x] = Math.Cos((2 * x + 1) * u * Math.PI / (2.0 * size));
            }
        }

        return table;
    }

    private static double DctAlpha(int component)
    {
        // Frequency 0 gets 1/√2 and every other frequency gets 1, the usual DCT-II weighting.
        return component == 0
            ? 1.0 / Math.Sqrt(2.0)
            : 1.0;
    }
}
