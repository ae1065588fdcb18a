/*
 * Data types for a keyword pipeline: requests naming an image path with prompt context and
 * settings, generation settings whose raw values are clamped into usable ranges, generated
 * candidates, per-keyword scores, and a result that summarises counts. Defaults are non-null
 * (empty strings, new objects, empty arrays), so these properties can be read without null checks.
 */
namespace SytaRio.Core.Models;

public sealed class KeywordPipelineRequest
{
  public string ImagePath { get; init; } = string.Empty;
  public PromptContext PromptContext { get; init; } = new();
  public AttributionPromptSettings PromptSettings { get; init; } = new();
  public KeywordGenerationSettings GenerationSettings { get; init; } = new();
  /// <summary>
  /// Defaults to 40; nothing in this type checks that the value is positive.
  /// </summary>
  public int TargetCount { get; init; } = 40;
}

public sealed class KeywordGenerationRequest
{
  public string ImagePath { get; init; } = string.Empty;
  public PromptContext PromptContext { get; init; } = new();
  public AttributionPromptSettings PromptSettings { get; init; } = new();
  public KeywordGenerationSettings GenerationSettings { get; init; } = new();
}

public sealed class KeywordGenerationSettings
{
  public const int DefaultCandidateMultiplier = 2;
  public const int MinCandidateMultiplier = 1;
  public const int MaxCandidateMultiplier = 8;
  public const int DefaultMaxGeneratedCandidates = 120;

  public int CandidateMultiplier { get; init; } = DefaultCandidateMultiplier;
  public int MaxGeneratedCandidates { get; init; } = DefaultMaxGeneratedCandidates;

  /// <summary>
  /// Out-of-range input is pulled back to the 1 to 8 range: a CandidateMultiplier of 0 gives 1, 12
  /// gives 8, and 3 stays 3.
  /// </summary>
  public int EffectiveCandidateMultiplier => Math.Clamp(
    CandidateMultiplier,
    MinCandidateMultiplier,
    MaxCandidateMultiplier);

  /// <summary>
  /// Zero or any negative value becomes 1, so at least one candidate is allowed; there is no upper
  /// limit.
  /// </summary>
  public int EffectiveMaxGeneratedCandidates => Math.Max(1, MaxGeneratedCandidates);
}

public sealed class KeywordPipelineResult
{
  public IReadOnlyList<KeywordScore> FinalKeywords { get; init; } = Array.Empty<KeywordScore>();
  public int GeneratedCount { get; init; }
  public int FilteredCount { get; init; }
  public int FinalCount { get; init; }
  public bool IsInsufficient { get; init; }
  /// <summary>
  /// The default dictionary compares keys case-insensitively, so "Model" and "model" are the same
  /// key; an assigned dictionary keeps its own comparer.
  /// </summary>
  public IReadOnlyDictionary<string, string> DebugInfo { get; init; } =
    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public sealed class KeywordCandidate
{
  public string Text { get; init; } = string.Empty;
  public string NormalizedText { get; init; } = string.Empty;
  public double? InitialWeight { get; init; }
  public string Source { get; init; } = "generation";
  public string Keyword { get; init; } = string.Empty;
  public int Position { get; init; }
  public bool IsFallback { get; init; }
  public double? GenerationScore { get; init; }
  public string? Notes { get; init; }

  /// <summary>
  /// Falls back to Keyword when Text is null, empty or whitespace; for example, Text "  " with
  /// Keyword "sunset" yields "sunset".
  /// </summary>
  public string EffectiveText =>
    string.IsNullOrWhiteSpace(Text) ? Keyword : Text;
}

public sealed class KeywordScore
{
  public required string Keyword { get; init; }
  public float ClipScore { get; init; }
  public float RuleScore { get; init; }
  public float RuleScoreAdjustment { get; init; }
  public float DiversityPenalty { get; init; }
  public float FinalScore { get; init; }
  public ConfidenceLevel ConfidenceLevel { get; init; } = ConfidenceLevel.Medium;
  /// <summary>
  /// Because Accepted defaults to true and ConfidenceLevel to Medium, a score built without setting
  /// them counts as accepted.
  /// </summary>
  public bool Accepted { get; init; } = true;
  public string? Reason { get; init; }
}
