/*
 * Caps the imaging library's pooled memory by installing an allocator limited to 192 megabytes as
 * the default, and does this at most once per process.
 */
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Memory;

namespace SytaRio.Services;

public static class ImagingMemoryPolicy
{
    private const int MaximumPoolSizeMegabytes = 192;

    private static readonly object Sync = new();
    private static bool applied;

    public static void Apply()
    {
        lock (Sync)
        {
            if (applied)
            {
                return;
            }

            // The flag is set inside the lock, so later calls return early even when they race
            // with the first call.
            applied = true;
            RasterConfiguration.Default.MemoryAllocator = MemoryAllocator.Create(
                new MemoryAllocatorOptions { MaximumPoolSizeMegabytes = MaximumPoolSizeMegabytes });
        }
    }
}
