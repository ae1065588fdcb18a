/*
 * Immutable snapshot of process memory at one Timestamp, combining process-level figures, garbage
 * collector heap figures, deltas and collection counts. Byte and rate figures are nullable, so a
 * figure that was not gathered stays null instead of reading as zero. Components and SourceErrors
 * start as empty lists.
 */
namespace SytaRio.Core.Models;

public sealed record ProcessMemorySnapshot
{
    public DateTimeOffset Timestamp
    {
        get;
        init;
    }

    public long? WorkingSetBytes
    {
        get;
        init;
    }

    public long? PrivateBytes
    {
        get;
        init;
    }

    public long? PeakWorkingSetBytes
    {
        get;
        init;
    }

    public long? ManagedAllocatedBytes
    {
        get;
        init;
    }

    public long? GcHeapSizeBytes
    {
        get;
        init;
    }

    public long? GcCommittedBytes
    {
        get;
        init;
    }

    public long? GcFragmentedBytes
    {
        get;
        init;
    }

    public long? LargeObjectHeapBytes
    {
        get;
        init;
    }

    public long? PinnedObjectHeapBytes
    {
        get;
        init;
    }

    public long? TotalAllocatedBytes
    {
        get;
        init;
    }

    public double? AllocationRateBytesPerSecond
    {
        get;
        init;
    }

    /// <summary>
    /// Deltas are signed, so a negative value is a decrease.
    /// </summary>
    public long? WorkingSetDeltaBytes
    {
        get;
        init;
    }

    public long? PrivateDeltaBytes
    {
        get;
        init;
    }

    public long? ManagedDeltaBytes
    {
        get;
        init;
    }

    /// <summary>
    /// Unlike the nullable figures, a count that is not set reads as zero.
    /// </summary>
    public int Gen0Collections
    {
        get;
        init;
    }

    public int Gen1Collections
    {
        get;
        init;
    }

    public int Gen2Collections
    {
        get;
        init;
    }

    public IReadOnlyList<MemoryComponentSnapshot> Components
    {
        get;
        init;
    } = [];

    /// <summary>
    /// Because it defaults to an empty list, readers can enumerate it without a null check when no
    /// errors were set.
    /// </summary>
    public IReadOnlyList<string> SourceErrors
    {
        get;
        init;
    } = [];
}
