// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Memory;

/// <summary>Options of <see cref="MemoryAllocator.Create(MemoryAllocatorOptions)"/>.</summary>
public struct MemoryAllocatorOptions
{
    /// <summary>Most megabytes the pool keeps; null leaves the library default.</summary>
    public int? MaximumPoolSizeMegabytes { get; set; }
}
