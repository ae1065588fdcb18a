// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Memory;

/// <summary>The pooled allocator the images draw their pixel memory from.</summary>
public sealed class MemoryAllocator
{
    internal MemoryAllocator(SixLabors.ImageSharp.Memory.MemoryAllocator sharp) => Sharp = sharp;

    internal SixLabors.ImageSharp.Memory.MemoryAllocator Sharp { get; }

    public static MemoryAllocator Create(MemoryAllocatorOptions options)
        => new(SixLabors.ImageSharp.Memory.MemoryAllocator.Create(new SixLabors.ImageSharp.Memory.MemoryAllocatorOptions
        {
            MaximumPoolSizeMegabytes = options.MaximumPoolSizeMegabytes
        }));

    /// <summary>Returns the pooled memory to the system.</summary>
    public void ReleaseRetainedResources() => Sharp.ReleaseRetainedResources();
}
