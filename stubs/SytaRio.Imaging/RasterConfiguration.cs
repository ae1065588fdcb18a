// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using SytaRio.Services.Imaging.Memory;

namespace SytaRio.Services.Imaging;

/// <summary>Settings shared by decoding, processing and encoding (wraps ImageSharp's Configuration).</summary>
public sealed class RasterConfiguration
{
    private static readonly RasterConfiguration DefaultInstance = new(SixLabors.ImageSharp.Configuration.Default);

    internal RasterConfiguration(SixLabors.ImageSharp.Configuration sharp) => Sharp = sharp;

    internal SixLabors.ImageSharp.Configuration Sharp { get; }

    public static RasterConfiguration Default => DefaultInstance;

    public int MaxDegreeOfParallelism
    {
        get => Sharp.MaxDegreeOfParallelism;
        set => Sharp.MaxDegreeOfParallelism = value;
    }

    public MemoryAllocator MemoryAllocator
    {
        get => new(Sharp.MemoryAllocator);
        set => Sharp.MemoryAllocator = value.Sharp;
    }

    public RasterConfiguration Clone() => new(Sharp.Clone());
}
