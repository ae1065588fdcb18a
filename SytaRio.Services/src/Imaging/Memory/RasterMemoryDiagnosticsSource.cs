/*
 * Reports the raster code's unmanaged image memory as one component built from static process-wide
 * totals, read afresh on each call.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging.Diagnostics;
using SytaRio.Services.Imaging.Memory.Internals;

namespace SytaRio.Services.Imaging.Memory;

/// <summary>Exposes native image allocations through the complete UI memory report.</summary>
public sealed class RasterMemoryDiagnosticsSource : IMemoryDiagnosticsSource
{
    /// <summary>Returns one native allocation aggregate and retained pool counters.</summary>
    public IReadOnlyList<MemoryComponentSnapshot> GetMemorySnapshots()
    {
        // Bytes and count come from UnmanagedMemoryHandle's outstanding byte and handle totals,
        // and the four pool and retry counters stay well under the monitor's 32-counter cap.
        return
        [
            new MemoryComponentSnapshot(
                "raster.native",
                MemoryMeasurementKind.NativeAllocated,
                UnmanagedMemoryHandle.TotalOutstandingBytes,
                UnmanagedMemoryHandle.TotalOutstandingHandles,
                new Dictionary<string, long>
                {
                    ["retainedPoolBytes"] = UniformUnmanagedMemoryPool.TotalRetainedBytes,
                    ["poolCapacityBytes"] = UniformUnmanagedMemoryPool.TotalCapacityBytes,
                    ["oomRetries"] = UnmanagedMemoryHandle.TotalOomRetries,
                    ["undisposedAllocationDiagnosticCount"] = MemoryDiagnostics.TotalUndisposedAllocationCount
                })
        ];
    }
}
