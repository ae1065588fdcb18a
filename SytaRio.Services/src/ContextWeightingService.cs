/*
 * Scores each useful fragment from its source, confidence, text shape and any incoming weight,
 * then divides every score by the highest one so the top fragment gets weight 1. It returns new
 * fragments with clamped confidence and the normalized weight, keeps input order, and drops
 * fragments without useful content.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Applies source- and confidence-aware weighting to context fragments.
/// </summary>
public sealed class ContextWeightingService : IContextWeightingService
{
    /// <inheritdoc />
    public Task<IReadOnlyList<ContextFragment>> ApplyWeightsAsync(
        IReadOnlyList<ContextFragment> fragments,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(fragments);
        ct.ThrowIfCancellationRequested();

        if (fragments.Count == 0)
            return Task.FromResult<IReadOnlyList<ContextFragment>>(Array.Empty<ContextFragment>());

        List<(ContextFragment Fragment, double Raw)> scored = new(fragments.Count);
        // Each raw score is at least 0.05, so this ends positive whenever any fragment was scored.
        double maxRaw = 0;

        foreach (ContextFragment fragment in fragments)
        {
            if (!fragment.HasUsefulContent)
                continue;

            double raw = CalculateRawWeight(fragment);
            if (raw > maxRaw)
                maxRaw = raw;

            scored.Add((fragment, raw));
        }

        if (scored.Count == 0)
            return Task.FromResult<IReadOnlyList<ContextFragment>>(Array.Empty<ContextFragment>());

        if (maxRaw <= 0.0)
            maxRaw = 1.0;

        List<ContextFragment> weighted = new(scored.Count);
        foreach ((ContextFragment fragment, double raw) in scored)
        {
            // New fragments are built rather than the inputs changed, and only these four
            // properties are set.
            weighted.Add(new ContextFragment
            {
                Source = fragment.Source,
                Text = fragment.Text,
                Confidence = Clamp01(fragment.Confidence),
                Weight = Clamp01(raw / maxRaw)
            });
        }

        return Task.FromResult<IReadOnlyList<ContextFragment>>(weighted);
    }

    private static double CalculateRawWeight(ContextFragment fragment)
    {
        double sourceBias = fragment.Source switch
        {
            ContextSourceType.User => 1.00,
            ContextSourceType.Ocr => 0.88,
            ContextSourceType.Barcode => 0.76,
            ContextSourceType.Vision => 0.68,
            ContextSourceType.Stars => 0.60,
            ContextSourceType.Location => 0.56,
            ContextSourceType.Exif => 0.42,
            _ => 0.50
        };

        double confidence = Clamp01(fragment.Confidence);
        // Maps confidence 0–1 onto 0.35–1, so a zero-confidence fragment still keeps 35% of its
        // score.
        double confidenceCurve = 0.35 + (confidence * 0.65);
        // Multi-word text gets a small bonus over single words.
        double semanticBonus = fragment.Text.Contains(' ', StringComparison.Ordinal) ? 0.04 : 0.0;
        // A zero or negative incoming weight is treated as unweighted (1.0) instead of zeroing the
        // score.
        double upstreamWeight = fragment.Weight > 0.0 ? Clamp01(fragment.Weight) : 1.0;

        // Example: OCR text "near paris" at confidence 0.8 with no weight gives (0.88 + 0.04) ×
        // (0.35 + 0.52) × 1 = 0.8004. The floor of 0.05 keeps every score positive.
        return Math.Max(0.05, (sourceBias + semanticBonus) * confidenceCurve * upstreamWeight);
    }

    private static double Clamp01(double value)
    {
        if (value < 0.0)
            return 0.0;

        if (value > 1.0)
            return 1.0;

        return value;
    }
}
