using System.Collections.Generic;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>What the input-artifact guard produced: the adjusted trust map and its size, the summary, and the diagnostic maps.</summary>
internal sealed record ArtifactGuardOutcome(
    float[]? AdjustedTrust,
    int Width,
    int Height,
    ArtifactGuardSummary Summary,
    IReadOnlyDictionary<string, float[]> DiagnosticMaps);
