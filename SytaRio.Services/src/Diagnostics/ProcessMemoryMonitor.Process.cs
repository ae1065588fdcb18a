using System.Diagnostics;
using SytaRio.Core.Models;

namespace SytaRio.Services.Diagnostics;

public sealed partial class ProcessMemoryMonitor
{
    /// <summary>
    /// Reads the process counters and the managed heap figures. A figure the platform cannot give
    /// stays null; the monitor adds the timestamp, rates and deltas.
    /// </summary>
    private static ProcessMemorySnapshot CollectProcess()
    {
        using var process = Process.GetCurrentProcess();
        var gc = GC.GetGCMemoryInfo();
        var generations = gc.GenerationInfo;
        return new ProcessMemorySnapshot
        {
            WorkingSetBytes = Available(() => process.WorkingSet64),
            PrivateBytes = Available(() => process.PrivateMemorySize64),
            PeakWorkingSetBytes = Available(() => process.PeakWorkingSet64),
            ManagedAllocatedBytes = Available(() => GC.GetTotalMemory(false)),
            GcHeapSizeBytes = Available(() => gc.HeapSizeBytes),
            GcCommittedBytes = Available(() => gc.TotalCommittedBytes),
            GcFragmentedBytes = Available(() => gc.FragmentedBytes),
            // Generation info runs gen0, gen1, gen2, large object heap, pinned object heap.
            LargeObjectHeapBytes = generations.Length > 3 ? generations[3].SizeAfterBytes : null,
            PinnedObjectHeapBytes = generations.Length > 4 ? generations[4].SizeAfterBytes : null,
            TotalAllocatedBytes = Available(() => GC.GetTotalAllocatedBytes(false)),
            Gen0Collections = GC.CollectionCount(0),
            Gen1Collections = GC.CollectionCount(1),
            Gen2Collections = GC.CollectionCount(2),
        };
    }
}
