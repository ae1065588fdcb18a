// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Diagnostics;

/// <summary>Allocation diagnostics of the image library.</summary>
public static class MemoryDiagnostics
{
    /// <summary>Allocations not yet disposed.</summary>
    public static int TotalUndisposedAllocationCount
        => SixLabors.ImageSharp.Diagnostics.MemoryDiagnostics.TotalUndisposedAllocationCount;
}
