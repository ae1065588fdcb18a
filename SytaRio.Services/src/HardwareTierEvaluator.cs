/*
 * Recommends a local AI model pack tier from detected hardware and returns it with the inputs it
 * used and a readable explanation. It first picks a tier from the largest GPU's VRAM, then lowers
 * it in fixed order: CPU runtime caps at Basic, under 16 GB RAM caps at Basic, and under 10 GB RAM
 * forces UltraBasic.
 */
using SytaRio.Core.Models;

namespace SytaRio.Services;

internal sealed class HardwareTierEvaluator
{
    public LocalAiHardwareTierEvaluation Evaluate(SystemRuntimeInfo runtime, string recommendedRuntimeId)
    {
        var runtimeFamily = LocalAiRuntimeFamilyHelper.GetFamilyFromRuntimeId(recommendedRuntimeId);
        // GPUs with unknown VRAM count as 0, and an empty GPU list yields 0, which lands in
        // UltraBasic.
        var maxVramGb = runtime.Gpus.Select(gpu => gpu.VramGb ?? 0d).DefaultIfEmpty(0d).Max();
        // Available RAM is preferred; total RAM is used only when availability is unknown.
        var totalRamGb = runtime.Memory.AvailableRamGb ?? runtime.Memory.TotalRamGb;

        // The first matching arm wins, so 12 GB picks Pro and 8 GB picks Standard.
        var recommendedTier = maxVramGb switch
        {
            >= 24d => LocalAiModelPackTier.Enthusiast,
            >= 10d => LocalAiModelPackTier.Pro,
            >= 8d => LocalAiModelPackTier.Standard,
            >= 4d => LocalAiModelPackTier.Basic,
            _ => LocalAiModelPackTier.UltraBasic,
        };

        // Relies on the enum's declared order, in which tiers above Basic compare greater.
        if (runtimeFamily == LocalAiRuntimeFamily.Cpu && recommendedTier > LocalAiModelPackTier.Basic)
        {
            recommendedTier = LocalAiModelPackTier.Basic;
        }

        if (totalRamGb < 16d && recommendedTier > LocalAiModelPackTier.Basic)
        {
            recommendedTier = LocalAiModelPackTier.Basic;
        }

        // Runs last, so it overrides every earlier choice: 24 GB VRAM with 8 GB RAM still ends as
        // UltraBasic.
        if (totalRamGb < 10d)
        {
            recommendedTier = LocalAiModelPackTier.UltraBasic;
        }

        // VRAM of 0.1 GB or less is treated as no GPU.
        var hardwareSummary = maxVramGb > 0.1d
            ? $"{maxVramGb:F0} GB GPU VRAM, {totalRamGb:F0} GB RAM, {LocalAiRuntimeFamilyHelper.GetDisplayName(runtimeFamily)} runtime"
            : $"{totalRamGb:F0} GB RAM with CPU fallback";

        var explanation = recommendedTier switch
        {
            LocalAiModelPackTier.Enthusiast => $"Detected {hardwareSummary}. Workstation-tier packs are realistic on this hardware.",
            LocalAiModelPackTier.Pro => $"Detected {hardwareSummary}. Pro-tier packs are realistic without jumping straight into workstation-level overhead.",
            LocalAiModelPackTier.Standard => $"Detected {hardwareSummary}. Standard tier is the best balance for most workflows on this system.",
            LocalAiModelPackTier.Basic => $"Detected {hardwareSummary}. Basic tier is the safest accelerated choice on this hardware.",
            _ => $"Detected {hardwareSummary}. Ultra Basic is the safest compatibility-first choice."
        };

        return new LocalAiHardwareTierEvaluation
        {
            RecommendedTier = recommendedTier,
            RuntimeFamily = runtimeFamily,
            AvailableVramGb = maxVramGb,
            AvailableRamGb = totalRamGb,
            Explanation = explanation
        };
    }
}
