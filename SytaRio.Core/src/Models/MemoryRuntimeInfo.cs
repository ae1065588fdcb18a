/*
 * Memory snapshot; TotalRamGb defaults to zero, while AvailableRamGb may be null.
 */
namespace SytaRio.Core.Models;

public sealed record MemoryRuntimeInfo
{
    public double TotalRamGb { get; init; }
    public double? AvailableRamGb { get; init; }
}
