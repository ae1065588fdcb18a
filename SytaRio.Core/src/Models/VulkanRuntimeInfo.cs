/*
 * Reports only whether a Vulkan runtime is available; false when left unset.
 */
namespace SytaRio.Core.Models;

public sealed record VulkanRuntimeInfo
{
    public bool Available { get; init; }
}
