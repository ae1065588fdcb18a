/*
 * CUDA availability snapshot; the string details are nullable and stay null unless set.
 */
namespace SytaRio.Core.Models;

public sealed record CudaRuntimeInfo
{
    public bool Available { get; init; }
    public string? DriverVersion { get; init; }
    public string? CompatibleRuntimeFamily { get; init; }
    public string? DetectedBy { get; init; }
}
