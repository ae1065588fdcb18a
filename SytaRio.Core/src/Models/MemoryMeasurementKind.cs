/*
 * How a memory figure was measured; Estimated is zero, the default.
 */
namespace SytaRio.Core.Models;

public enum MemoryMeasurementKind
{
    Estimated,
    Upper,
    Managed,
    Handles,
    ApproximateMetadata,
    BoundedEstimate,
    NativeAllocated,
    Reachable,
    ApproximateObjectSize,
}
