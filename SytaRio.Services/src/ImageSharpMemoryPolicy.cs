/*
 * Swaps ImageSharp's process-wide default memory allocator, once per process, for one whose pool
 * is capped at 192 megabytes.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Memory;

namespace SytaRio.Services;

public static class ImageSharpMemoryPolicy
{
    private const int MaximumPoolSizeMegabytes = 192;

    private static readonly object Sync = new();
    private static bool applied;

    public static void Apply()
    {
        lock (Sync)
        {
            // The lock plus flag makes repeated or concurrent calls no-ops after the first.
            if (applied) return;
            applied = true;
            // Only Configuration.Default changes; code given a separate Configuration keeps its
            // own allocator.
            Configuration.Default.MemoryAllocator = MemoryAllocator.Create(new MemoryAllocatorOptions
            {
                MaximumPoolSizeMegabytes = MaximumPoolSizeMegabytes,
            });
        }
    }
}
