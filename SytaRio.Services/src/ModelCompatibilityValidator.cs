/*
 * Checks model pack definitions for required fields and for model/projector pairings inferred from
 * file names, and rates a pack against an evaluated hardware tier. Definition checks return plain
 * error strings. The assessment returns compatible and safe flags together with advisory warnings.
 * Neither path throws for failed checks; callers decide what to do with the results.
 */
using SytaRio.Core.Models;

namespace SytaRio.Services;

internal sealed class ModelCompatibilityValidator
{
    /// <summary>
    /// Concatenates every pack's errors in enumeration order; an empty registry yields no errors.
    /// </summary>
    public IReadOnlyList<string> ValidateRegistry(IEnumerable<ModelPackDefinition> packs)
    {
        var errors = new List<string>();
        foreach (var pack in packs)
        {
            errors.AddRange(ValidatePackDefinition(pack));
        }

        return errors;
    }

    public IReadOnlyList<string> ValidatePackDefinition(ModelPackDefinition pack)
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(pack.Id))
            errors.Add("Pack id is required.");

        if (string.IsNullOrWhiteSpace(pack.DisplayName))
            errors.Add($"Pack '{pack.Id}' is missing display name.");

        if (string.IsNullOrWhiteSpace(pack.VisionModelFile))
            errors.Add($"Pack '{pack.Id}' is missing vision model file.");

        if (string.IsNullOrWhiteSpace(pack.VisionProjectorFile))
            errors.Add($"Pack '{pack.Id}' is missing vision projector file.");

        // Pairing is decided by substring tests on file names: a model file name containing "3B"
        // needs a projector whose name also contains "3B".
        if (ContainsToken(pack.VisionModelFile, "3B") &&
            !pack.VisionProjectorFile.Contains("3B", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add($"Pack '{pack.Id}' uses a 3B vision model with an incompatible projector.");
        }

        // A model file name containing "7B" accepts only this exact projector name, ignoring case.
        if (ContainsToken(pack.VisionModelFile, "7B") &&
            !string.Equals(pack.VisionProjectorFile, "mmproj-F16.gguf", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add($"Pack '{pack.Id}' uses a 7B vision model with an incompatible projector.");
        }

        if (pack.CompatibleRuntimeTypes.Count == 0)
            errors.Add($"Pack '{pack.Id}' must define at least one compatible runtime.");

        return errors;
    }

    public CompatibilityAssessment AssessCompatibility(ModelPackDefinition pack, LocalAiHardwareTierEvaluation hardware)
    {
        var warnings = new List<string>();
        // Runtime mismatch is reported by listing every runtime the pack names next to the one
        // recommended for this hardware.
        var runtimeCompatible = pack.CompatibleRuntimeTypes.Contains(hardware.RuntimeFamily);
        if (!runtimeCompatible)
            warnings.Add($"This pack prefers {string.Join(", ", pack.CompatibleRuntimeTypes.Select(LocalAiRuntimeFamilyHelper.GetDisplayName))}, while your current runtime recommendation is {LocalAiRuntimeFamilyHelper.GetDisplayName(hardware.RuntimeFamily)}.");

        // CpuOnly hardware always passes the VRAM check, since it does not use accelerator memory.
        var vramCompatible = hardware.AvailableVramGb >= pack.MinimumVRAM || hardware.RuntimeFamily == LocalAiRuntimeFamily.CpuOnly;
        var ramCompatible = hardware.AvailableRamGb >= pack.MinimumRAM;

        // Reports at most one VRAM warning: below minimum, or else below recommended on non-CPU
        // runtimes. The same pattern applies to RAM below.
        if (!vramCompatible)
            warnings.Add($"This pack needs about {pack.MinimumVRAM:F0} GB of VRAM for comfortable accelerator use.");
        else if (hardware.AvailableVramGb < pack.RecommendedVRAM && hardware.RuntimeFamily != LocalAiRuntimeFamily.CpuOnly)
            warnings.Add($"This pack may run with more VRAM pressure than recommended ({pack.RecommendedVRAM:F0} GB).");

        if (!ramCompatible)
            warnings.Add($"This pack needs at least about {pack.MinimumRAM:F0} GB of RAM.");
        else if (hardware.AvailableRamGb < pack.RecommendedRAM)
            warnings.Add($"This pack is workable, but more RAM ({pack.RecommendedRAM:F0} GB) is recommended.");

        var compatible = runtimeCompatible && ramCompatible && vramCompatible;
        // Safe adds a recommended-RAM requirement only on CpuOnly. Example: CpuOnly with 16 GB
        // RAM, minimum 8, recommended 24 gives compatible true and safe false. On other runtimes,
        // safe equals compatible.
        var safe = compatible && (hardware.AvailableRamGb >= pack.RecommendedRAM || hardware.RuntimeFamily != LocalAiRuntimeFamily.CpuOnly);
        return new CompatibilityAssessment(compatible, safe, warnings);
    }

    private static bool ContainsToken(string value, string token)
    {
        return value.Contains(token, StringComparison.OrdinalIgnoreCase);
    }

    internal sealed record CompatibilityAssessment(bool Compatible, bool Safe, IReadOnlyList<string> WarningMessages);
}
