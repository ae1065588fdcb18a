/*
 * Holds scoring weights and penalties chosen by image content kind, plus records that carry the
 * results of auditioning candidate models. Resolve maps an ImageContentKind to one of three fixed
 * policies: flat-graphic kinds weight edges most (0.45), photo-like kinds weight naturalness
 * (0.35), and all other kinds weight naturalness and blur with the heaviest halo and hallucination
 * penalties. Per-model ModelAuditionScore entries are collected in ModelSelectionResult.Candidates
 * alongside the chosen model ID.
 */
using System.Collections.Generic;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Five weights and five penalties as plain numbers; nothing here checks their range or requires
/// them to sum to one.
/// </summary>
public sealed record ScoringPolicy(
    double NaturalnessWeight,
    double DetailWeight,
    double ConsistencyWeight,
    double BlurWeight,
    double EdgeWeight,
    double HaloPenalty,
    double HallucinationPenalty,
    double ColorShiftPenalty,
    double RuntimePenalty,
    double HallucinationTendencyPenalty
)
{
    /// <summary>
    /// Any kind not listed, including enum members added later, falls to the default branch, whose
    /// hallucination penalty (0.55) is the strictest. Each call returns a new record.
    /// </summary>
    public static ScoringPolicy Resolve(ImageContentKind kind) => kind switch
    {
        ImageContentKind.Anime or
        ImageContentKind.LineArt or
        ImageContentKind.Screenshot or
        ImageContentKind.Logo or
        ImageContentKind.Icon or
        ImageContentKind.Pixel => new ScoringPolicy(
            NaturalnessWeight: 0.15,
            DetailWeight: 0.25,
            ConsistencyWeight: 0.20,
            BlurWeight: 0.05,
            EdgeWeight: 0.45,
            HaloPenalty: 0.30,
            HallucinationPenalty: 0.30,
            ColorShiftPenalty: 0.25,
            RuntimePenalty: 0.05,
            HallucinationTendencyPenalty: 0.20
        ),
        ImageContentKind.Photo or
        ImageContentKind.Portrait or
        ImageContentKind.Noisy => new ScoringPolicy(
            NaturalnessWeight: 0.35,
            DetailWeight: 0.25,
            ConsistencyWeight: 0.20,
            BlurWeight: 0.10,
            EdgeWeight: 0.20,
            HaloPenalty: 0.30,
            HallucinationPenalty: 0.35,
            ColorShiftPenalty: 0.30,
            RuntimePenalty: 0.05,
            HallucinationTendencyPenalty: 0.25
        ),
        _ => new ScoringPolicy(
            NaturalnessWeight: 0.40,
            DetailWeight: 0.18,
            ConsistencyWeight: 0.22,
            BlurWeight: 0.30,
            EdgeWeight: 0.05,
            HaloPenalty: 0.45,
            HallucinationPenalty: 0.55,
            ColorShiftPenalty: 0.30,
            RuntimePenalty: 0.05,
            HallucinationTendencyPenalty: 0.45
        )
    };
}

/// <summary>
/// One candidate's audition outcome: its score, mean patch metrics, summed runtime and the reasons
/// recorded for it.
/// </summary>
public sealed record ModelAuditionScore(
    string ModelId,
    double Score,
    PatchMetrics MeanMetrics,
    double TotalRuntimeMs,
    IReadOnlyList<string> Reasons
);

public sealed record ModelSelectionResult(
    string SelectedModelId,
    bool AuditionRan,
    string SelectionReason,
    IReadOnlyList<ModelAuditionScore> Candidates
);
