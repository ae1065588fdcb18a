/*
 * Holds the data shapes of AI metadata attribution jobs: queue rows, source files, relocations,
 * job records and settings, plus the metadata draft a model returns and the vision facts it
 * reports. AttributionMetadataDraft also holds the text normalization used for both parsing and
 * display. Free text is split on commas, semicolons and line breaks, each piece is cleaned, and
 * duplicates are dropped ignoring case. Keywords survive only when made of letters and spaces,
 * while categories are only trimmed of edge punctuation and have their whitespace collapsed.
 */
using System.Text.Json.Serialization;

namespace SytaRio.Core.Models;

/// <summary>
/// One queue row, joining an item with its job, its file and catalog, the provider and model used,
/// and its status and last error.
/// </summary>
public sealed class AttributionQueueListItemRecord
{
    public required Guid JobId { get; init; }
    public required Guid ItemId { get; init; }
    public required Guid FileId { get; init; }
    public required Guid CatalogId { get; init; }
    public required string CatalogFolderPath { get; init; }
    public required string FilePath { get; init; }
    public required string RelativePath { get; init; }
    public required string ProviderType { get; init; }
    public string? ModelName { get; init; }
    public AttributionItemStatus Status { get; init; }
    public string? Error { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    public DateTime? UpdatedAtUtc { get; init; }
}

/// <summary>
/// Per-job provider and model choice; the prompt and execution parts start from their own defaults
/// when not given.
/// </summary>
public sealed class AttributionJobSettings
{
    public string ProviderType { get; init; } = "AI Provider";
    public string? ModelName { get; init; }
    public AttributionPromptSettings Prompt { get; init; } = new();
    public AttributionExecutionSettings Execution { get; init; } = new();
}

public sealed class AttributionMetadataDraft
{
    /// <summary>
    /// Stripped from both ends of a category, and from each word when keywords are split into
    /// single words: whitespace, separators, sentence punctuation, straight and curly quotes, and
    /// brackets.
    /// </summary>
    private static readonly char[] KeywordTrimChars =
    [
        ' ', '\t', '\r', '\n', ',', ';', '.', ':', '!', '?', '"', '\'', '“', '”', '‘', '’', '[', ']', '(', ')'
    ];

    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;

    [JsonPropertyName("headline")]
    public string Headline { get; init; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; init; } = string.Empty;

    [JsonPropertyName("primaryCategory")]
    public string PrimaryCategory { get; init; } = string.Empty;

    [JsonPropertyName("supplementalCategories")]
    public IReadOnlyList<string> SupplementalCategories { get; init; } = [];

    [JsonPropertyName("keywords")]
    public IReadOnlyList<string> Keywords { get; init; } = [];

    /// <summary>
    /// Computed on every read: categories joined with "; " and keywords with ", ", each after the
    /// same normalization used for parsing, so blank, duplicate or rejected entries do not appear.
    /// </summary>
    public string PrimaryCategoryText => NormalizeCategory(PrimaryCategory);
    public string PrimaryCategoryDisplayText => AttributionPrimaryCategoryCatalog.GetDisplayText(PrimaryCategory);
    public string SupplementalCategoriesText => string.Join("; ", NormalizeCategories(SupplementalCategories));
    public string KeywordsText => string.Join(", ", NormalizeKeywords(Keywords));

    /// <summary>
    /// Judged on normalized values, so a category made only of punctuation, or keywords that
    /// contain digits or symbols, leave the draft counted as empty.
    /// </summary>
    public bool HasAnyValues =>
        !string.IsNullOrWhiteSpace(Title)
        || !string.IsNullOrWhiteSpace(Headline)
        || !string.IsNullOrWhiteSpace(Description)
        || !string.IsNullOrWhiteSpace(PrimaryCategoryText)
        || NormalizeCategories(SupplementalCategories).Count > 0
        || NormalizeKeywords(Keywords).Count > 0;

    /// <summary>
    /// Example: "sunset, Sunset; blue sky" splits into three pieces, and the second is dropped as a
    /// case-insensitive duplicate, giving ["sunset", "blue sky"], or ["sunset", "blue", "sky"] with
    /// singleWordOnly. A piece such as "sun-set" or "4K" is rejected whole.
    /// </summary>
    public static IReadOnlyList<string> ParseKeywordText(string? value, bool singleWordOnly = false)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return [];
        }

        return NormalizeKeywords(
            value.Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            singleWordOnly);
    }

    /// <summary>
    /// In single-word mode one input can expand to several tokens; Distinct keeps the first
    /// spelling seen and the input order. A null sequence yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> NormalizeKeywords(IEnumerable<string> keywords, bool singleWordOnly = false)
    {
        if (keywords is null)
        {
            return [];
        }

        return keywords
            .SelectMany(item => NormalizeKeywordTokens(item, singleWordOnly))
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Whole-token check: every character of <paramref name="value"/> must be a Unicode letter or
    /// whitespace.
    /// </summary>
    public static bool ContainsOnlyKeywordLettersAndSpaces(string value)
    {
        // Whitespace-only text fails, so a passing token holds at least one letter.
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        foreach (var character in value)
        {
            if (!char.IsLetter(character) && !char.IsWhiteSpace(character))
            {
                return false;
            }
        }

        return true;
    }

    public static string NormalizeCategory(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Only edge characters are removed and inner punctuation stays. Example: ' "Travel  and
        // Leisure". ' loses its quotes, period and outer spaces, and the double space then
        // collapses, giving "Travel and Leisure".
        var trimmed = value.Trim(KeywordTrimChars);
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return string.Empty;
        }

        var normalized = System.Text.RegularExpressions.Regex.Replace(trimmed, @"\s+", " ").Trim();
        return normalized;
    }

    public static string NormalizePrimaryCategoryCode(string? value) => AttributionPrimaryCategoryCatalog.NormalizeCode(value);

    /// <summary>
    /// Unlike keywords, categories keep digits and inner punctuation; maxCount is applied after
    /// duplicates are removed.
    /// </summary>
    public static IReadOnlyList<string> ParseCategoryText(string? value, int maxCount = int.MaxValue)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return [];
        }

        return NormalizeCategories(
            value.Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            maxCount);
    }

    public static IReadOnlyList<string> NormalizeCategories(IEnumerable<string?> categories, int maxCount = int.MaxValue)
    {
        if (categories is null)
        {
            return [];
        }

        var normalized = categories
            .Select(NormalizeCategory)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        // A negative maxCount disables the cap, while zero yields an empty list.
        if (maxCount >= 0)
        {
            normalized = normalized.Take(maxCount);
        }

        return normalized.ToArray();
    }

    /// <summary>
    /// Example with an empty primary and supplemental ["Nature", "Travel", "Food", "Sport", "Art"]:
    /// if "Nature" yields a non-empty code it becomes the primary and "Travel", "Food", "Sport"
    /// remain under the cap of three; otherwise "Nature", "Travel", "Food" are kept.
    /// </summary>
    public static (string PrimaryCategory, IReadOnlyList<string> SupplementalCategories) NormalizeCategorySelection(
        string? primaryCategory,
        IEnumerable<string?>? supplementalCategories,
        int maxSupplementalCount = 3)
    {
        var normalizedPrimary = NormalizePrimaryCategoryCode(primaryCategory);
        var normalizedSupplemental = NormalizeCategories(supplementalCategories).ToList();

        // Only the first supplemental entry is tried for promotion, and it is removed from the
        // list only when it yields a code.
        if (string.IsNullOrWhiteSpace(normalizedPrimary) && normalizedSupplemental.Count > 0)
        {
            var promotedPrimary = NormalizePrimaryCategoryCode(normalizedSupplemental[0]);
            if (!string.IsNullOrWhiteSpace(promotedPrimary))
            {
                normalizedPrimary = promotedPrimary;
                normalizedSupplemental.RemoveAt(0);
            }
        }

        // The cap runs after promotion, so a promoted entry does not use up a supplemental slot.
        if (maxSupplementalCount >= 0 && normalizedSupplemental.Count > maxSupplementalCount)
        {
            normalizedSupplemental = normalizedSupplemental.Take(maxSupplementalCount).ToList();
        }

        return (normalizedPrimary, normalizedSupplemental);
    }

    private static IEnumerable<string> NormalizeKeywordTokens(string? value, bool singleWordOnly)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return [];
        }

        // Validation covers the whole piece before any splitting, so one bad character drops every
        // word of a multi-word piece.
        var trimmed = value.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return [];
        }

        // Whole-token validation before anything else.
        if (!ContainsOnlyKeywordLettersAndSpaces(trimmed))
        {
            return [];
        }

        // Interior whitespace is collapsed and kept as part of one multi-word keyword.
        var normalized = System.Text.RegularExpressions.Regex.Replace(trimmed, @"\s+", " ").Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return [];
        }

        // Outside single-word mode the collapsed phrase is one keyword; in single-word mode it is
        // split on spaces into separate keywords.
        if (!singleWordOnly)
        {
            return [normalized];
        }

        return normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(item => item.Trim(KeywordTrimChars))
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToArray();
    }
}

/// <summary>
/// HasUsefulContent is true once any text field has non-whitespace text or the object list has any
/// entry, even a blank one.
/// </summary>
public sealed class AttributionVisionFacts
{
    [JsonPropertyName("subject")]
    public string Subject { get; init; } = string.Empty;

    [JsonPropertyName("location")]
    public string Location { get; init; } = string.Empty;

    [JsonPropertyName("scene")]
    public string Scene { get; init; } = string.Empty;

    [JsonPropertyName("objects")]
    public IReadOnlyList<string> Objects { get; init; } = [];

    [JsonPropertyName("style")]
    public string Style { get; init; } = string.Empty;

    [JsonPropertyName("descriptionNotes")]
    public string DescriptionNotes { get; init; } = string.Empty;

    public bool HasUsefulContent =>
        !string.IsNullOrWhiteSpace(Subject)
        || !string.IsNullOrWhiteSpace(Location)
        || !string.IsNullOrWhiteSpace(Scene)
        || !string.IsNullOrWhiteSpace(Style)
        || !string.IsNullOrWhiteSpace(DescriptionNotes)
        || Objects.Count > 0;
}

public sealed record AttributionOpenItemLocation(
    Guid ItemId,
    Guid JobId,
    string FilePath,
    string CatalogFolderPath);

/// <summary>
/// A file picked for attribution, with its owning catalog's folder and database and both a full and
/// a relative path.
/// </summary>
public sealed class AttributionSourceFile
{
    public required Guid FileId { get; init; }
    public required Guid CatalogId { get; init; }
    public required string CatalogFolderPath { get; init; }
    public required string CatalogDatabasePath { get; init; }
    public required string FilePath { get; init; }
    public required string RelativePath { get; init; }
}

public sealed class AttributionItemRelocation
{
    public required string SourceFilePath { get; init; }
    public required string TargetFilePath { get; init; }
    public required string TargetCatalogFolderPath { get; init; }
    public required string TargetCatalogDatabasePath { get; init; }
    public required string TargetRelativePath { get; init; }
}

/// <summary>
/// Stored state of one job: mode, status and timestamps, targeting options, the settings used, and
/// per-item counters for completed, failed, review-pending and applied items.
/// </summary>
public sealed class AttributionJobRecord
{
    public required Guid JobId { get; init; }
    public AttributionJobMode Mode { get; init; }
    public AttributionJobStatus Status { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    public DateTime? UpdatedAtUtc { get; init; }
    public DateTime? StartedAtUtc { get; init; }
    public DateTime? CompletedAtUtc { get; init; }
    public string? ErrorMessage { get; init; }
    public int TargetCount { get; init; }
    public bool RequiresModeration { get; init; }
    public string? UserHint { get; init; }
    public string? StyleId { get; init; }
    public AiMode AiMode { get; init; }
    public int ImageCount { get; init; }
    public int TotalItems { get; init; }
    public int CompletedItems { get; init; }
    public int FailedItems { get; init; }
    public int NeedsReviewItems { get; init; }
    public int AppliedItems { get; init; }
    public AttributionJobSettings Settings { get; init; } = new();
}
