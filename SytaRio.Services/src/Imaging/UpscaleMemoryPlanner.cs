using SytaRio.Services.VisualIntelligence;

namespace SytaRio.Services.Imaging;

/// <summary>
/// Predicts whether an upscale of a given source against the current machine's RAM will
/// fail with an out-of-memory error, so the caller can warn the user before allocating
/// large output buffers.</summary>
public static class UpscaleMemoryPlanner
{
    public const int UpscaleFactor = 4;
    private const int BytesPerPixel = 3;

    /// <summary>Output size below which the memory estimate never flags a fallback.</summary>
    private const long SmallResultFloorBytes = 512L * 1024 * 1024;

    private const double UsableMemoryFraction = 0.75;

    /// <summary>When we cannot read system memory, assume 2 GB is a safe-ish floor.</summary>
    private const long FallbackAvailableBytes = 2L * 1024 * 1024 * 1024;

    public static UpscaleResourcePlan Plan(string sourcePath, int scale = UpscaleFactor)
    {
        try
        {
            var info = RasterImage.Identify(sourcePath);
            return Plan(info.Width, info.Height, scale);
        }
        catch
        {
            // Any failure to read the image yields an all-zero plan that never flags a fallback,
            // so the caller proceeds rather than warning.
            return new UpscaleResourcePlan(0, 0, scale, 0, 0, 0, GetAvailableBytes(), false);
        }
    }

    public static UpscaleResourcePlan Plan(int sourceWidth, int sourceHeight, int scale)
    {
        // Widening to long before multiplying keeps large dimensions from overflowing int.
        var destWidth = (long)sourceWidth * scale;
        var destHeight = (long)sourceHeight * scale;
        var outputBytes = destWidth * destHeight * BytesPerPixel;
        var inputBytes = (long)sourceWidth * sourceHeight * BytesPerPixel;
        // Peak estimate is output plus input plus a quarter of output as working headroom; e.g.
        // 1000x1000 at 4x gives 48 MB output, 3 MB input, 12 MB extra, 63 MB total.
        var requiredHighWater = outputBytes + inputBytes + outputBytes / 4;
        var availableBytes = GetAvailableBytes();
        // Small outputs under 512 MiB are never flagged, however little memory is free.
        var willEstimateFallBack = outputBytes >= SmallResultFloorBytes
            && requiredHighWater > (long)(availableBytes * UsableMemoryFraction);

        return new UpscaleResourcePlan(
            sourceWidth, sourceHeight, scale,
            destWidth, destHeight, requiredHighWater, availableBytes, willEstimateFallBack);
    }

    private static long GetAvailableBytes()
    {
        var info = GC.GetGCMemoryInfo();
        var total = info.TotalAvailableMemoryBytes;
        // A non-positive total means the runtime reported no limit, so the 2 GiB fallback is used.
        if (total <= 0)
        {
            return FallbackAvailableBytes;
        }
        var inUse = info.MemoryLoadBytes;
        // Free memory is floored at 256 MiB even when load exceeds the total.
        return Math.Max(256L * 1024 * 1024, total - inUse);
    }
}
