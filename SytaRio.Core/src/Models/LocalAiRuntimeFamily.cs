/*
 * Runtime families; CpuOnly aliases Cpu, which is zero and the default.
 */
namespace SytaRio.Core.Models;

public enum LocalAiRuntimeFamily
{
    Cpu,
    Cuda,
    Vulkan,
    Sycl,
    Hip,
    CpuOnly = Cpu,
}
