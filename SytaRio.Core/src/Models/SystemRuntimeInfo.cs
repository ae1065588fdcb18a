/*
 * Immutable snapshot of the host's OS, CPU, memory, storage, GPUs and CUDA, Vulkan and DirectML
 * support, plus a recommended runtime and detection notes; every section defaults to a new
 * instance, so an unset one is never null.
 */
namespace SytaRio.Core.Models;

public sealed record SystemRuntimeInfo
{
    public OperatingSystemRuntimeInfo Os { get; init; } = new();
    public CpuRuntimeInfo Cpu { get; init; } = new();
    public MemoryRuntimeInfo Memory { get; init; } = new();
    public StorageRuntimeInfo Storage { get; init; } = new();
    /// <summary>
    /// Defaults to an empty array rather than null, so a snapshot with no detected GPUs can still
    /// be enumerated.
    /// </summary>
    public IReadOnlyList<GpuRuntimeInfo> Gpus { get; init; } = Array.Empty<GpuRuntimeInfo>();
    public CudaRuntimeInfo Cuda { get; init; } = new();
    public VulkanRuntimeInfo Vulkan { get; init; } = new();
    public DirectMlRuntimeInfo DirectMl { get; init; } = new();
    public string RecommendedRuntime { get; init; } = string.Empty;
    public IReadOnlyList<string> VerboseDetectionNotes { get; init; } = Array.Empty<string>();
}
