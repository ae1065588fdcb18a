/*
 * CPU description set only at initialization: string fields default to empty rather than null,
 * while core counts and instruction-set flags default to zero and false.
 */
namespace SytaRio.Core.Models;

public sealed record CpuRuntimeInfo
{
    public string Architecture { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public int PhysicalCoreCount { get; init; }
    public int LogicalCoreCount { get; init; }
    public bool Avx2Supported { get; init; }
    public bool Avx512Supported { get; init; }
}
