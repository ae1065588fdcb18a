/*
 * Final metadata for an item: title, headline, description, categories, keywords, and optional
 * place, subject and scene.
 */
namespace SytaRio.Core.Models;

public sealed class FinalMetadata
{
    public string Title { get; init; } = string.Empty;
    public string Headline { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string PrimaryCategory { get; init; } = string.Empty;
    public IReadOnlyList<string> SupplementalCategories { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Keywords { get; init; } = Array.Empty<string>();
    public string? Place { get; init; }
    public string? Subject { get; init; }
    public string? Scene { get; init; }

    /// <summary>
    /// True when at least one field has content; whitespace-only strings count as empty, and lists
    /// count only when non-empty. A default instance therefore gives false.
    /// </summary>
    public bool HasAnyValues =>
        !string.IsNullOrWhiteSpace(Title)
        || !string.IsNullOrWhiteSpace(Headline)
        || !string.IsNullOrWhiteSpace(Description)
        || !string.IsNullOrWhiteSpace(PrimaryCategory)
        || SupplementalCategories.Count > 0
        || Keywords.Count > 0
        || !string.IsNullOrWhiteSpace(Place)
        || !string.IsNullOrWhiteSpace(Subject)
        || !string.IsNullOrWhiteSpace(Scene);
}
