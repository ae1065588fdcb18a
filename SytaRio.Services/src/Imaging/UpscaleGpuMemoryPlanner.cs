/*
 * Picks a starting tile size, halving the profile's size when free video memory is known and under
 * 2 GiB, and halves tiles on request, never below 64.
 */
namespace SytaRio.Services.Imaging;

/// <summary>
/// 根据 GPU 显存决定舒适 tile 尺寸。
/// </summary>
public static class UpscaleGpuMemoryPlanner
{
    public const int MinimumTileSize = 64;
    private const long LowVramThresholdBytes = 2L * 1024 * 1024 * 1024;

    public static int RecommendInitialTileSize(int profileTileSize, long? freeVramBytes)
    {
        // Non-positive profile sizes and unknown free memory pass through unchanged.
        if (profileTileSize <= 0 || freeVramBytes is null)
        {
            return profileTileSize;
        }

        if (freeVramBytes >= LowVramThresholdBytes)
        {
            return profileTileSize;
        }

        // Example: a profile size of 512 with 1 GiB free gives 256, while a profile size of 100
        // gives 64.
        return Math.Max(MinimumTileSize, profileTileSize / 2);
    }

    public static int ShrinkTileSize(int currentTileSize) =>
        Math.Max(MinimumTileSize, currentTileSize / 2);
}
