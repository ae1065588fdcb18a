using SytaRio.Core.Models;

namespace SytaRio.Services.Astro;

/// <summary>
/// Extensions that produce modified copies of an <see cref="AstroIntegrationFrame"/>.
/// </summary>
internal static class AstroIntegrationFrameExtensions
{
    /// <summary>
    /// Copies the weight filter's recommendation onto a frame without touching its identity,
    /// pixel-data hash or exclusion state.
    /// </summary>
    /// <param name="frame">The frame to copy.</param>
    /// <param name="weight">The recommended multiplier in the inclusive range 0 to 1.</param>
    /// <returns>A copy of <paramref name="frame"/> with <c>Weight</c> set to <paramref name="weight"/>.</returns>
    public static AstroIntegrationFrame WithWeight(this AstroIntegrationFrame frame, double weight)
    {
        // Every property is copied by hand, so a property later added to AstroIntegrationFrame and
        // not listed here comes back at its default in the copy. Included and ExclusionReason
        // carry over, so weighting an excluded frame leaves it excluded.
        return new AstroIntegrationFrame
        {
            RelativePath = frame.RelativePath,
            ContentSha256 = frame.ContentSha256,
            HashPending = frame.HashPending,
            Included = frame.Included,
            ExclusionReason = frame.ExclusionReason,
            Weight = weight,
            Transform = frame.Transform,
            NormalizationAdditive = frame.NormalizationAdditive,
            NormalizationMultiplicative = frame.NormalizationMultiplicative
        };
    }

    /// <summary>
    /// Copies an exclusion onto a frame without otherwise changing it.
    /// </summary>
    /// <param name="frame">The frame to copy.</param>
    /// <param name="reason">Why the frame is excluded.</param>
    /// <returns>An excluded copy of <paramref name="frame"/> carrying <paramref name="reason"/>.</returns>
    public static AstroIntegrationFrame WithExclusion(this AstroIntegrationFrame frame, AstroExclusionReason reason)
    {
        // Only Included and ExclusionReason change. Weight is kept, so a frame weighted before it
        // was excluded keeps its weight. The same hand-copy rule as WithWeight applies.
        return new AstroIntegrationFrame
        {
            RelativePath = frame.RelativePath,
            ContentSha256 = frame.ContentSha256,
            HashPending = frame.HashPending,
            Included = false,
            ExclusionReason = reason,
            Weight = frame.Weight,
            Transform = frame.Transform,
            NormalizationAdditive = frame.NormalizationAdditive,
            NormalizationMultiplicative = frame.NormalizationMultiplicative
        };
    }
}
