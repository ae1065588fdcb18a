/*
 * Holds one set of per-patch measurements as an immutable record: properties are set only at
 * construction through init, and two instances compare equal when every property matches.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SytaRio.Services.VisualIntelligence;

public sealed record PatchMetrics
{
    public double DetailGain { get; init; }
    public double EdgePreservation { get; init; }
    public double BlurPreservation { get; init; }
    public double UnsupportedTextureScore { get; init; }
    public double HaloScore { get; init; }
    public double RingingScore { get; init; }
    public double ReprojectionConsistency { get; init; }
    public double ColorConsistency { get; init; }
    public double NaturalnessScore { get; init; }
    public double RuntimeMs { get; init; }
    /// <summary>
    /// Unlike the double values above, this is a whole number stored as long.
    /// </summary>
    public long MemoryEstimate { get; init; }
}
