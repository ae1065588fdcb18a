/*
 * Describes one local AI runtime choice; its strings default to empty rather than null.
 */
namespace SytaRio.Core.Models;

public sealed record LocalAiRuntimeOption
{
    public string RuntimeId { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public bool IsRecommended { get; init; }

    public bool IsInstalled { get; init; }
}
