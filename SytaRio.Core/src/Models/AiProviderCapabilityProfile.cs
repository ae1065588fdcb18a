/*
 * Descriptive profile of an AI provider: its identity, a summary and an optional model matcher
 * string. It also lists strengths, weaknesses, warnings and prompt-tuning notes, and each list is
 * empty by default.
 */
namespace SytaRio.Core.Models;

public sealed class AiProviderCapabilityProfile
{
    public string ProviderId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public string? ModelMatcher { get; init; }
    public IReadOnlyList<string> Strengths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Weaknesses { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> PromptTuningNotes { get; init; } = Array.Empty<string>();
}
