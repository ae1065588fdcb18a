/*
 * Produces a size-capped, upright PNG copy of a source image for visual analysis. It stores that
 * PNG beside a JSON metadata file in an analysis cache directory, and returns OpenCV color and
 * grayscale matrices decoded from the PNG. GetOrCreateAsync serializes work per full path and
 * first reads the oriented source size. It reuses the cached pair only when version, file length,
 * last-write time and oriented size all still match. Otherwise it decodes, orients, downsizes with
 * Lanczos3 and writes both files through temporary names. Both paths end in CreatePreparedImage,
 * so a cache hit and a fresh build return the same shape of result.
 */
using SytaRio.Data.Connection;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OpenCvSharp;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using Size = OpenCvSharp.Size;

namespace SytaRio.Services.VisualIntelligence;

public sealed class AnalysisImageService : IAnalysisImageService
{
    /// <summary>
    /// Longest side allowed for the analysis image. It is also hashed into the cache key, so
    /// changing it moves entries to new file names.
    /// </summary>
    private const int DefaultAnalysisLongSide = 1600;
    /// <summary>
    /// Written to the metadata and hashed into the key, so any change here makes every existing
    /// cache entry miss.
    /// </summary>
    private const string CacheVersion = "analysis-image-v1-1600-lanczos3";

    private readonly ILogger<AnalysisImageService> _logger;
    /// <summary>
    /// One semaphore per full path, compared case-insensitively. Two requests for the same file
    /// never build its cache at once, while different files proceed in parallel. Entries are never
    /// removed here.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.OrdinalIgnoreCase);

    public AnalysisImageService(ILogger<AnalysisImageService> logger)
    {
        _logger = logger;
    }

    public async Task<PreparedVisualAnalysisImage> GetOrCreateAsync(string filePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // Normalizing first makes relative and absolute spellings of a path share one lock and one
        // cache key.
        var normalizedPath = Path.GetFullPath(filePath);
        if (!File.Exists(normalizedPath))
        {
            throw new FileNotFoundException("The source image for analysis could not be found.", normalizedPath);
        }

        var fileInfo = new FileInfo(normalizedPath);
        var cachePaths = BuildCachePaths(normalizedPath, fileInfo);
        var sync = _locks.GetOrAdd(normalizedPath, _ => new SemaphoreSlim(1, 1));
        // The wait honors ct. If it is cancelled, the semaphore is not taken and the finally below
        // is never reached, so no release happens.
        await sync.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Read on cache hits too, because the oriented size is compared against the stored
            // metadata.
            var orientedSourceSize = await GetOrientedSourceSizeAsync(normalizedPath, ct).ConfigureAwait(false);
            if (TryLoadFromCache(cachePaths, fileInfo, orientedSourceSize, out var cachedImage))
            {
                _logger.LogInformation(
                    "Reused cached analysis image. FilePath={FilePath} CachePath={CachePath}",
                    normalizedPath,
                    cachePaths.ImagePath);
                return cachedImage!;
            }

            return await GenerateAndCacheAsync(normalizedPath, fileInfo, orientedSourceSize, cachePaths, ct).ConfigureAwait(false);
        }
        finally
        {
            sync.Release();
        }
    }

    private async Task<PreparedVisualAnalysisImage> GenerateAndCacheAsync(
        string filePath,
        FileInfo fileInfo,
        Size orientedSourceSize,
        AnalysisCachePaths cachePaths,
        CancellationToken ct)
    {
        // Created here because BuildCachePaths resolves the directory without creating it.
        Directory.CreateDirectory(cachePaths.DirectoryPath);

        using var image = await RasterImage.LoadAsync<Rgb24>(CreateDecoderOptions(), filePath, ct).ConfigureAwait(false);
        image.Mutate(static context =>
        {
            // Applies the EXIF rotation so the output's axes match orientedSourceSize.
            context.AutoOrient();
        });

        // Example: a 3000x4000 oriented image gives scale 1600/4000 = 0.4 and becomes 1200x1600.
        // An image whose long side is at most 1600 is left unchanged.
        ResizeToFitIfNeeded(image, DefaultAnalysisLongSide);

        using var output = new MemoryStream();
        await image.SaveAsPngAsync(output, ct).ConfigureAwait(false);
        // The same bytes are written to disk and decoded for the result, so the PNG is not read
        // back.
        var encoded = output.ToArray();

        var tempImagePath = cachePaths.ImagePath + ".tmp";
        var tempMetadataPath = cachePaths.MetadataPath + ".tmp";
        // Both files go to .tmp names first and are moved into place only after both are written.
        // The image is moved before the metadata.
        await File.WriteAllBytesAsync(tempImagePath, encoded, ct).ConfigureAwait(false);

        // Length and tick count come from the FileInfo captured before decoding, the same values
        // the cache key was built from.
        var metadata = new AnalysisImageCacheMetadata
        {
            CacheVersion = CacheVersion,
            SourceLength = fileInfo.Length,
            SourceLastWriteUtcTicks = fileInfo.LastWriteTimeUtc.Ticks,
            SourceWidth = orientedSourceSize.Width,
            SourceHeight = orientedSourceSize.Height,
            AnalysisWidth = image.Width,
            AnalysisHeight = image.Height
        };

        var json = JsonSerializer.Serialize(metadata, MetadataJsonOptions);
        await File.WriteAllTextAsync(tempMetadataPath, json, Encoding.UTF8, ct).ConfigureAwait(false);

        ReplaceFile(tempImagePath, cachePaths.ImagePath);
        ReplaceFile(tempMetadataPath, cachePaths.MetadataPath);

        var preparedImage = CreatePreparedImage(filePath, cachePaths.ImagePath, cachePaths.CacheKey, metadata, encoded, cacheHit: false);
        _logger.LogInformation(
            "Generated cached analysis image. FilePath={FilePath} CachePath={CachePath} SourceSize={SourceWidth}x{SourceHeight} AnalysisSize={AnalysisWidth}x{AnalysisHeight}",
            filePath,
            cachePaths.ImagePath,
            metadata.SourceWidth,
            metadata.SourceHeight,
            metadata.AnalysisWidth,
            metadata.AnalysisHeight);
        return preparedImage;
    }

    private static bool TryLoadFromCache(
        AnalysisCachePaths cachePaths,
        FileInfo sourceFileInfo,
        Size orientedSourceSize,
        out PreparedVisualAnalysisImage? preparedImage)
    {
        preparedImage = null;
        // A missing image file or a missing metadata file counts as a miss.
        if (!File.Exists(cachePaths.ImagePath) || !File.Exists(cachePaths.MetadataPath))
        {
            return false;
        }

        try
        {
            var metadata = JsonSerializer.Deserialize<AnalysisImageCacheMetadata>(File.ReadAllText(cachePaths.MetadataPath, Encoding.UTF8), MetadataJsonOptions);
            if (metadata is null)
            {
                return false;
            }

            // Any mismatch is a miss. The caller then regenerates and overwrites both files under
            // the same key.
            if (!string.Equals(metadata.CacheVersion, CacheVersion, StringComparison.Ordinal) ||
                metadata.SourceLength != sourceFileInfo.Length ||
                metadata.SourceLastWriteUtcTicks != sourceFileInfo.LastWriteTimeUtc.Ticks ||
                metadata.SourceWidth != orientedSourceSize.Width ||
                metadata.SourceHeight != orientedSourceSize.Height)
            {
                return false;
            }

            var encodedBytes = File.ReadAllBytes(cachePaths.ImagePath);
            preparedImage = CreatePreparedImage(
                sourceFileInfo.FullName,
                cachePaths.ImagePath,
                cachePaths.CacheKey,
                metadata,
                encodedBytes,
                cacheHit: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static PreparedVisualAnalysisImage CreatePreparedImage(
        string filePath,
        string imagePath,
        string cacheKey,
        AnalysisImageCacheMetadata metadata,
        byte[] encodedImageBytes,
        bool cacheHit)
    {
        // ImreadModes.Color yields a three-channel BGR matrix whatever the PNG's channel layout.
        var bgr = Cv2.ImDecode(encodedImageBytes, ImreadModes.Color);

        if (bgr.Empty())
        {
            throw new InvalidOperationException("The cached analysis image could not be decoded.");
        }

        // The returned object holds both matrices, and nothing in this method disposes them.
        var gray = new Mat();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);

        return new PreparedVisualAnalysisImage
        {
            FilePath = filePath,
            AnalysisImagePath = imagePath,
            CacheKey = cacheKey,
            CacheVersion = metadata.CacheVersion,
            SourceWidth = metadata.SourceWidth,
            SourceHeight = metadata.SourceHeight,
            BgrImage = bgr,
            GrayImage = gray,
            CacheHit = cacheHit
        };
    }

    private static async Task<Size> GetOrientedSourceSizeAsync(string filePath, CancellationToken ct)
    {
        var info = await RasterImage.IdentifyAsync(CreateDecoderOptions(), filePath, ct).ConfigureAwait(false);
        if (info is null)
        {
            throw new InvalidOperationException("The source image could not be identified for analysis.");
        }

        var width = info.Width;
        var height = info.Height;
        // The tag is matched by name, and GetValue can return several numeric types or a string,
        // which the switch below normalizes.
        var exifOrientation = info.Metadata.ExifProfile?.Values.FirstOrDefault(value => string.Equals(value.Tag.ToString(), "Orientation", StringComparison.OrdinalIgnoreCase))?.GetValue();
        // A missing or unrecognized value falls back to 1, the EXIF value for no rotation.
        var orientation = exifOrientation switch
        {
            ushort value => value,
            short value => value,
            byte value => value,
            int value => value,
            string value when int.TryParse(value, out var parsed) => parsed,
            _ => 1
        };

        // EXIF orientations 5 to 8 include a 90-degree turn, so width and height swap. Example: a
        // stored 4000x3000 image with orientation 6 reports 3000x4000.
        if (orientation is 5 or 6 or 7 or 8)
        {
            (width, height) = (height, width);
        }

        return new Size(width, height);
    }

    private static AnalysisCachePaths BuildCachePaths(string filePath, FileInfo fileInfo)
    {
        var sourceDirectory = Path.GetDirectoryName(filePath) ?? throw new InvalidOperationException("The source image directory could not be resolved.");
        var cacheDirectory = CatalogStoragePathResolver.ResolveAnalysisCacheDirectory(sourceDirectory, createIfMissing: false);
        // The key is derived only from the path and file facts, so a changed source maps to a new
        // file name.
        var cacheKey = ComputeCacheKey(filePath, fileInfo);
        var imagePath = Path.Combine(cacheDirectory, cacheKey + ".png");
        var metadataPath = Path.Combine(cacheDirectory, cacheKey + ".json");
        return new AnalysisCachePaths(cacheDirectory, cacheKey, imagePath, metadataPath);
    }

    private static string ComputeCacheKey(string filePath, FileInfo fileInfo)
    {
        // The path is upper-cased so case variants hash alike, matching the case-insensitive lock.
        var payload = string.Join(
            "|",
            CacheVersion,
            DefaultAnalysisLongSide.ToString(),
            filePath.ToUpperInvariant(),
            fileInfo.Length.ToString(),
            fileInfo.LastWriteTimeUtc.Ticks.ToString());

        var bytes = Encoding.UTF8.GetBytes(payload);
        var hash = SHA256.HashData(bytes);
        // SHA-256 gives 32 bytes, so the key is 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static ImageDecodeOptions CreateDecoderOptions()
    {
        // FrameLimit 1 decodes only the first frame. Metadata is kept so the EXIF orientation
        // stays available.
        return new ImageDecodeOptions
        {
            RasterConfiguration = RasterConfiguration.Default,
            SkipMetadata = false,
            FrameLimit = 1
        };
    }

    private static void ResizeToFitIfNeeded(RasterImage image, int maxLongSide)
    {
        var longSide = Math.Max(image.Width, image.Height);
        if (longSide <= maxLongSide)
        {
            return;
        }

        var scale = maxLongSide / (double)longSide;
        // Math.Max(1, ...) stops extreme aspect ratios from rounding to zero. Example: 10000x3
        // gives scale 0.16, and the height rounds 0.48 to 0, then is raised to 1.
        var width = Math.Max(1, (int)Math.Round(image.Width * scale));
        var height = Math.Max(1, (int)Math.Round(image.Height * scale));
        image.Mutate(context => context.Resize(width, height, KnownResamplers.Lanczos3));
    }

    private static void ReplaceFile(string tempPath, string finalPath)
    {
        // File.Move without an overwrite flag throws if the target exists, so the old file is
        // deleted first.
        if (File.Exists(finalPath))
        {
            File.Delete(finalPath);
        }

        File.Move(tempPath, finalPath);
    }

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reads. The same options serialize and
    /// deserialize, so both sides agree.
    /// </summary>
    private static readonly JsonSerializerOptions MetadataJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    private sealed record AnalysisCachePaths(string DirectoryPath, string CacheKey, string ImagePath, string MetadataPath);

    /// <summary>
    /// Persisted beside each cached PNG. The analysis dimensions are written but not checked when
    /// loading.
    /// </summary>
    private sealed class AnalysisImageCacheMetadata
    {
        public string CacheVersion { get; init; } = string.Empty;
        public long SourceLength { get; init; }
        public long SourceLastWriteUtcTicks { get; init; }
        public int SourceWidth { get; init; }
        public int SourceHeight { get; init; }
        public int AnalysisWidth { get; init; }
        public int AnalysisHeight { get; init; }
    }
}
