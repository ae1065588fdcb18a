/*
 * Immutable record of one AI metadata generation. It holds the prompt, the raw reply, how that
 * reply was parsed, and the resulting metadata and keywords. It also records which provider and
 * model answered and whether fallback or structured output was used.
 */
namespace SytaRio.Core.Models;

public sealed class AiGenerationResult
{
    public string Prompt { get; init; } = string.Empty;
    public string RawResponse { get; init; } = string.Empty;
    public string ParseStrategy { get; init; } = string.Empty;
    public FinalMetadata Metadata { get; init; } = new();
    public IReadOnlyList<KeywordCandidate> KeywordCandidates { get; init; } = Array.Empty<KeywordCandidate>();
    public DateTime GeneratedAtUtc { get; init; } = DateTime.UtcNow;

    // Provider routing fields
    public AiRoutingProvider? Provider { get; init; }
    public string? ModelId { get; init; }
    public double ConfidenceScore { get; init; }
    public bool UsedFallbackProvider { get; init; }
    public bool ParsedStructuredOutput { get; init; }
}
