/*
 * Classifies a local AI runtime identifier into a runtime family by substring matching and
 * supplies a short display label for each family.
 */
using SytaRio.Core.Models;

namespace SytaRio.Services;

internal static class LocalAiRuntimeFamilyHelper
{
    public static LocalAiRuntimeFamily GetFamilyFromRuntimeId(string runtimeId)
    {
        // Blank or null input becomes empty, matches nothing below and yields Cpu; trimming and
        // lowercasing let " Llama-CUDA12 " match "cuda".
        var normalized = string.IsNullOrWhiteSpace(runtimeId)
            ? string.Empty
            : runtimeId.Trim().ToLowerInvariant();

        // Checks run in this order, so an identifier containing both "cuda" and "vulkan" is
        // classed as Cuda.
        if (normalized.Contains("cuda", StringComparison.Ordinal))
            return LocalAiRuntimeFamily.Cuda;

        if (normalized.Contains("vulkan", StringComparison.Ordinal))
            return LocalAiRuntimeFamily.Vulkan;

        if (normalized.Contains("sycl", StringComparison.Ordinal))
            return LocalAiRuntimeFamily.Sycl;

        if (normalized.Contains("hip", StringComparison.Ordinal) ||
            normalized.Contains("radeon", StringComparison.Ordinal) ||
            normalized.Contains("rocm", StringComparison.Ordinal))
        {
            return LocalAiRuntimeFamily.Hip;
        }

        return LocalAiRuntimeFamily.Cpu;
    }

    public static string GetDisplayName(LocalAiRuntimeFamily family)
    {
        return family switch
        {
            LocalAiRuntimeFamily.Cuda => "CUDA",
            LocalAiRuntimeFamily.Vulkan => "Vulkan",
            LocalAiRuntimeFamily.Sycl => "SYCL",
            LocalAiRuntimeFamily.Hip => "HIP",
            _ => "CPU"
        };
    }
}
