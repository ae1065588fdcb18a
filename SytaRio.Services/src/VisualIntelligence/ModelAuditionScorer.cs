/*
 * Turns one candidate upscale model's per-patch measurements into a single comparable score. Score
 * first averages the patch metrics through Mean and looks up weights for the content kind. It then
 * adds weighted rewards, subtracts weighted penalties and returns the score with the averaged
 * metrics, total runtime and two reason strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Multi-Model Image Audition — skor hesabı.
///
/// <para>Her aday model için, görsel içerik türüne göre çözülen bir ağırlık politikasıyla birleştirilmiş
/// patch metrikleri üzerinden skoru hesaplar; Audition bu skoru seçim kararında kullanır.</para>
/// </summary>
public static class ModelAuditionScorer
{
    // Skor hesap algoritması versiyonu. Formül/ağırlık değişikliği bu sayıyı artırır.
    public const int ScoringAlgorithmVersion = 1;

    /// <summary>Bir aday modelin patch metriklerinden skorunu hesaplar.</summary>
    public static ModelAuditionScore Score(
        UpscaleModelProfile profile,
        IReadOnlyList<PatchMetrics> patchMetrics,
        ImageContentKind kind)
    {
        // The weights come from the content kind, so the same metrics can rank models differently
        // for different kinds of image.
        ScoringPolicy policy = ScoringPolicy.Resolve(kind);
        PatchMetrics mean = Mean(patchMetrics);

        // What a model adds: useful detail that is real (not unsupported invention).
        double usefulDetail = mean.DetailGain * (1.0 - mean.UnsupportedTextureScore);

        // Runtime is normalised against 400 ms and clamped to 0..1. For example, a mean of 200 ms
        // gives 0.5, and 800 ms gives the full 1.0. The colour penalty grows as ColorConsistency
        // falls below 1.
        double score =
            policy.NaturalnessWeight * mean.NaturalnessScore +
            policy.DetailWeight * usefulDetail +
            policy.ConsistencyWeight * mean.ReprojectionConsistency +
            policy.BlurWeight * mean.BlurPreservation +
            policy.EdgeWeight * mean.EdgePreservation
            - policy.HaloPenalty * mean.HaloScore
            - policy.HallucinationPenalty * mean.UnsupportedTextureScore
            - policy.ColorShiftPenalty * (1.0 - mean.ColorConsistency)
            - policy.RuntimePenalty * Math.Clamp(mean.RuntimeMs / 400.0, 0.0, 1.0)
            - policy.HallucinationTendencyPenalty * profile.HallucinationTendency;

        var reasons = new List<string>
        {
            $"naturalness {mean.NaturalnessScore:0.00}, usefulDetail {usefulDetail:0.00}, reproj {mean.ReprojectionConsistency:0.00}, blurPreserve {mean.BlurPreservation:0.00}",
            $"penalties: halo {mean.HaloScore:0.00}, unsupportedTexture {mean.UnsupportedTextureScore:0.00}, hallucinationTendency {profile.HallucinationTendency:0.00}",
        };

        // This sums the raw per-patch runtimes instead of using the mean from the formula.
        // ModelAuditioner uses this total to break ties between close scores.
        double totalRuntime = patchMetrics.Sum(p => p.RuntimeMs);
        return new ModelAuditionScore(profile.Id, score, mean, totalRuntime, reasons);
    }

    private static PatchMetrics Mean(IReadOnlyList<PatchMetrics> list)
    {
        // An empty list returns a default-constructed record, because Average throws on an empty
        // sequence.
        if (list.Count == 0) return new PatchMetrics();
        // MemoryEstimate is averaged as a double and then truncated to long. For example, 3 and 4
        // give 3.5, which becomes 3.
        return new PatchMetrics
        {
            DetailGain = list.Average(p => p.DetailGain),
            EdgePreservation = list.Average(p => p.EdgePreservation),
            BlurPreservation = list.Average(p => p.BlurPreservation),
            UnsupportedTextureScore = list.Average(p => p.UnsupportedTextureScore),
            HaloScore = list.Average(p => p.HaloScore),
            RingingScore = list.Average(p => p.RingingScore),
            ReprojectionConsistency = list.Average(p => p.ReprojectionConsistency),
            ColorConsistency = list.Average(p => p.ColorConsistency),
            NaturalnessScore = list.Average(p => p.NaturalnessScore),
            RuntimeMs = list.Average(p => p.RuntimeMs),
            MemoryEstimate = (long)list.Average(p => p.MemoryEstimate),
        };
    }
}
