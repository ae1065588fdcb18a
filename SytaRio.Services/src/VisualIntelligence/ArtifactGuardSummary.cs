/*
 * Immutable record of six float measures, with positional value equality and no logic.
 */
namespace SytaRio.Services.VisualIntelligence;

public sealed record ArtifactGuardSummary(
    float MaxHallucinationRisk,
    float MeanHallucinationRisk,
    float HighRiskAreaRatio,
    float HaloAreaRatio,
    float RingingAreaRatio,
    float TrustReductionAverage);
