/*
 * Picks one model pack to recommend for the evaluated hardware and turns every pack into a display
 * option with flags, reasons and trade-off text. BuildPlan asks the validator about each pack,
 * joins each pack to its installed record by id ignoring case, and sorts the packs by tier and
 * then name. It then chooses the recommended pack, the nearest compatible lighter pack and the
 * nearest heavier pack. The text comes from BuildReason, BuildTradeoffSummary and the public
 * Format helpers, which the caller can also use on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRio.Core.Models;

namespace SytaRio.Services;

internal sealed class ModelRecommendationEngine
{
    /// <summary>
    /// Called once per pack on each BuildPlan call, and it sets every Compatible flag and warning
    /// used below.
    /// </summary>
    private readonly ModelCompatibilityValidator _validator;

    public ModelRecommendationEngine(ModelCompatibilityValidator validator)
    {
        _validator = validator;
    }

    public RecommendationPlan BuildPlan(
        IReadOnlyList<ModelPackDefinition> packs,
        IReadOnlyList<InstalledModelPack> installedPacks,
        LocalAiHardwareTierEvaluation hardware)
    {
        // ToDictionary throws if two installed records have the same PackId, and this includes ids
        // that differ only by case.
        var installedLookup = installedPacks.ToDictionary(pack => pack.PackId, StringComparer.OrdinalIgnoreCase);

        // This tier-then-name order is the order of the returned options. It also decides which
        // pack is the fallback recommendation when none is compatible.
        var compatibilityResults = packs
            .Select(pack =>
            {
                var compatibility = _validator.AssessCompatibility(pack, hardware);
                installedLookup.TryGetValue(pack.Id, out var installedPack);
                return new Candidate(pack, compatibility, installedPack);
            })
            .OrderBy(candidate => candidate.Pack.Tier)
            .ThenBy(candidate => candidate.Pack.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Among compatible packs, this keeps the one whose tier is numerically closest to the
        // hardware's recommended tier. A tie goes first to a pack at or below that tier, because
        // true sorts first under descending order, and then to the lower speed-class value. For
        // example, with a recommended tier value of 2, compatible packs at 1 and 3 are both at
        // distance 1, and the pack at 1 wins. If no pack is compatible, the first pack in the
        // sorted list is used. With an empty pack list, First throws InvalidOperationException.
        var recommended = compatibilityResults
            .Where(candidate => candidate.Compatibility.Compatible)
            .OrderBy(candidate => Math.Abs((int)candidate.Pack.Tier - (int)hardware.RecommendedTier))
            .ThenByDescending(candidate => (int)candidate.Pack.Tier <= (int)hardware.RecommendedTier)
            .ThenBy(candidate => candidate.Pack.EstimatedSpeedClass)
            .FirstOrDefault() ?? compatibilityResults.First();

        // Takes the highest-tier compatible pack below the recommended one, or null if there is
        // none.
        var lighterAlternative = compatibilityResults
            .Where(candidate => candidate.Pack.Tier < recommended.Pack.Tier && candidate.Compatibility.Compatible)
            .OrderByDescending(candidate => candidate.Pack.Tier)
            .FirstOrDefault();

        // Unlike the lighter pick, this does not check compatibility, so the nearest heavier pack
        // can be one the validator rejected.
        var heavierAlternative = compatibilityResults
            .Where(candidate => candidate.Pack.Tier > recommended.Pack.Tier)
            .OrderBy(candidate => candidate.Pack.Tier)
            .FirstOrDefault();

        var options = new List<LocalAiModelPackOption>(compatibilityResults.Count);
        foreach (var candidate in compatibilityResults)
        {
            // Packs are matched to the recommendation by Id, ignoring case, so another pack with
            // the same id would also be marked Recommended. The fallback recommendation keeps the
            // Recommended kind even when it is incompatible.
            var recommendation = candidate.Pack.Id.Equals(recommended.Pack.Id, StringComparison.OrdinalIgnoreCase)
                ? LocalAiRecommendationKind.Recommended
                : candidate.Compatibility.Compatible
                    ? LocalAiRecommendationKind.Alternative
                    : LocalAiRecommendationKind.NotRecommended;

            // Both texts describe the candidate relative to the recommended pack, so they depend
            // on the selection above.
            var reason = BuildReason(candidate.Pack, recommended.Pack, hardware, recommendation);
            var tradeoff = BuildTradeoffSummary(candidate.Pack, recommended.Pack, recommendation);

            // IsUnsafe is true only for incompatible packs that are not the recommended one.
            // CanInstall needs both vision URLs to be non-blank. The text URL is not checked.
            options.Add(new LocalAiModelPackOption
            {
                PackId = candidate.Pack.Id,
                DisplayName = candidate.Pack.DisplayName,
                TierDisplayName = FormatTier(candidate.Pack.Tier),
                Description = candidate.Pack.Description,
                VisionModelFile = candidate.Pack.VisionModelFile,
                VisionProjectorFile = candidate.Pack.VisionProjectorFile,
                TextModelFile = candidate.Pack.TextModelFile,
                EstimatedDiskUsageGB = candidate.Pack.EstimatedDiskUsageGB,
                EstimatedSpeedClass = FormatSpeedClass(candidate.Pack.EstimatedSpeedClass),
                EstimatedMetadataQuality = FormatMetadataQuality(candidate.Pack.EstimatedMetadataQuality),
                MinimumVRAM = candidate.Pack.MinimumVRAM,
                RecommendedVRAM = candidate.Pack.RecommendedVRAM,
                MinimumRAM = candidate.Pack.MinimumRAM,
                RecommendedRAM = candidate.Pack.RecommendedRAM,
                IsRecommended = recommendation == LocalAiRecommendationKind.Recommended,
                IsInstalled = candidate.InstalledPack?.Installed == true,
                IsActive = candidate.InstalledPack?.Active == true,
                IsUserSelected = candidate.InstalledPack?.UserSelected == true,
                IsCompatible = candidate.Compatibility.Compatible,
                IsUnsafe = recommendation == LocalAiRecommendationKind.NotRecommended,
                CanInstall = !string.IsNullOrWhiteSpace(candidate.Pack.VisionModelUrl) &&
                             !string.IsNullOrWhiteSpace(candidate.Pack.VisionProjectorUrl),
                RecommendationReason = reason,
                PlainLanguageTradeoffSummary = tradeoff,
                CompatibilityMessage = candidate.Compatibility.WarningMessages.Count == 0
                    ? "Compatible with your current hardware profile."
                    : string.Join(" ", candidate.Compatibility.WarningMessages),
                Pros = candidate.Pack.Pros,
                Cons = candidate.Pack.Cons,
                Warnings = candidate.Compatibility.WarningMessages,
                BenchmarkResults = candidate.InstalledPack?.BenchmarkResults
            });
        }

        // The explanation always opens with the recommended pack's reason. Each alternative
        // sentence is added only when that alternative exists.
        var recommendationExplanation =
            $"Recommended: {recommended.Pack.DisplayName}. {BuildReason(recommended.Pack, recommended.Pack, hardware, LocalAiRecommendationKind.Recommended)}";

        if (lighterAlternative != null)
        {
            recommendationExplanation +=
                $" Lighter alternative: {lighterAlternative.Pack.DisplayName}. {BuildTradeoffSummary(lighterAlternative.Pack, recommended.Pack, LocalAiRecommendationKind.Alternative)}";
        }

        if (heavierAlternative != null)
        {
            recommendationExplanation +=
                $" Heavier alternative: {heavierAlternative.Pack.DisplayName}. {BuildTradeoffSummary(heavierAlternative.Pack, recommended.Pack, LocalAiRecommendationKind.Alternative)}";
        }

        return new RecommendationPlan(recommended.Pack, recommendationExplanation, options);
    }

    /// <summary>
    /// The lighter-tier check comes before the NotRecommended check, so an incompatible pack below
    /// the recommended tier still gets the lighter text and not the warning. A pack at the same
    /// tier that is not the recommendation, such as a second compatible pack, falls through to the
    /// heavier text.
    /// </summary>
    private static string BuildReason(
        ModelPackDefinition pack,
        ModelPackDefinition recommendedPack,
        LocalAiHardwareTierEvaluation hardware,
        LocalAiRecommendationKind kind)
    {
        if (kind == LocalAiRecommendationKind.Recommended)
        {
            return
                $"Your hardware profile maps cleanly to the {FormatTier(pack.Tier)} tier, giving a strong balance between {FormatSpeedClass(pack.EstimatedSpeedClass).ToLowerInvariant()} speed and {FormatMetadataQuality(pack.EstimatedMetadataQuality).ToLowerInvariant()} metadata quality.";
        }

        if (pack.Tier < recommendedPack.Tier)
        {
            return
                "This is lighter than the recommended pack and will usually reduce VRAM pressure and improve responsiveness, but with weaker metadata and scene understanding.";
        }

        if (kind == LocalAiRecommendationKind.NotRecommended)
        {
            return
                "This pack is beyond the safe recommendation for your current hardware and may trigger slowdowns, higher memory pressure, or fallback behavior.";
        }

        return
            "This is a heavier alternative than the recommended pack and may improve metadata quality, but it will likely run slower and consume more resources.";
    }

    /// <summary>
    /// Uses the same order of checks as BuildReason, so lighter packs get the faster-and-lighter
    /// summary whether or not they are compatible.
    /// </summary>
    private static string BuildTradeoffSummary(
        ModelPackDefinition pack,
        ModelPackDefinition recommendedPack,
        LocalAiRecommendationKind kind)
    {
        if (kind == LocalAiRecommendationKind.Recommended)
        {
            return "This is the safest practical balance for most users on your hardware.";
        }

        if (pack.Tier < recommendedPack.Tier)
        {
            return $"Faster and lighter than {recommendedPack.DisplayName}, but less accurate for SEO phrasing and difficult scenes.";
        }

        if (kind == LocalAiRecommendationKind.NotRecommended)
        {
            return $"Higher quality on paper than {recommendedPack.DisplayName}, but likely too heavy for smooth day-to-day use on this system.";
        }

        return $"Higher potential quality than {recommendedPack.DisplayName}, but with slower generation speed and more VRAM/RAM pressure.";
    }

    /// <summary>
    /// Tier values not listed here fall back to the enum member's name, or to its number if it has
    /// no name.
    /// </summary>
    public static string FormatTier(LocalAiModelPackTier tier)
    {
        return tier switch
        {
            LocalAiModelPackTier.UltraBasic => "Ultra Basic",
            LocalAiModelPackTier.Basic => "Basic",
            LocalAiModelPackTier.Standard => "Standard",
            LocalAiModelPackTier.Pro => "Pro",
            LocalAiModelPackTier.Workstation => "Workstation",
            _ => tier.ToString()
        };
    }

    /// <summary>
    /// As with tiers, unlisted speed classes fall back to ToString().
    /// </summary>
    public static string FormatSpeedClass(LocalAiEstimatedSpeedClass speedClass)
    {
        return speedClass switch
        {
            LocalAiEstimatedSpeedClass.VeryFast => "Very Fast",
            LocalAiEstimatedSpeedClass.Fast => "Fast",
            LocalAiEstimatedSpeedClass.Balanced => "Balanced",
            LocalAiEstimatedSpeedClass.Slow => "Slow",
            LocalAiEstimatedSpeedClass.Heavy => "Heavy",
            _ => speedClass.ToString()
        };
    }

    /// <summary>
    /// Unlisted quality values fall back to ToString(). The listed labels are lowered in
    /// BuildReason, where they appear inside a sentence.
    /// </summary>
    public static string FormatMetadataQuality(LocalAiEstimatedMetadataQuality quality)
    {
        return quality switch
        {
            LocalAiEstimatedMetadataQuality.Basic => "Basic",
            LocalAiEstimatedMetadataQuality.Standard => "Standard",
            LocalAiEstimatedMetadataQuality.Pro => "Pro",
            LocalAiEstimatedMetadataQuality.Maximum => "Maximum",
            _ => quality.ToString()
        };
    }

    /// <summary>
    /// InstalledPack is null when no installed record has this pack's id, and the option flags then
    /// read as false.
    /// </summary>
    private sealed record Candidate(
        ModelPackDefinition Pack,
        ModelCompatibilityValidator.CompatibilityAssessment Compatibility,
        InstalledModelPack? InstalledPack);

    /// <summary>
    /// Options holds one entry per input pack, in tier-then-name order. RecommendedPack may be
    /// incompatible when no pack passed the validator.
    /// </summary>
    internal sealed record RecommendationPlan(
        ModelPackDefinition RecommendedPack,
        string Explanation,
        IReadOnlyList<LocalAiModelPackOption> Options);
}
