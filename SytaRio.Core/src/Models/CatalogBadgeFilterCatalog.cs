/*
 * Defines the fixed set of badge filter keys with short display labels and maps incoming keys onto
 * that set. Normalize trims a key, checks it against the option keys without regard to case, and
 * returns it lowercased, or null when it is blank or unknown. GetDisplayText puts a key through
 * Normalize to find its label and otherwise falls back to the trimmed raw text. Options exposes
 * the same backing array as a read-only list.
 */
namespace SytaRio.Core.Models;

public static class CatalogBadgeFilterCatalog
{
    public const string ReleaseOk = "release_ok";
    public const string ReleaseEditorial = "release_editorial";
    public const string ReleaseWarning = "release_warning";
    public const string ReleaseReview = "release_review";
    public const string ReleasePending = "release_pending";
    public const string AiQueued = "ai_queued";
    public const string AiError = "ai_error";
    public const string AiDraft = "ai_draft";
    public const string MetadataDraft = "metadata_draft";
    public const string PossibleOutOfFocusIssue = "review_po";
    public const string PossibleCorrectableCompositionIssue = "review_pc";
    public const string PossibleInvalidCompositionIssue = "review_pi";
    public const string Video = "video";

    /// <summary>
    /// Order here is the order Options yields; every key is lowercase, so a normalized key equals
    /// the stored Key string.
    /// </summary>
    private static readonly CatalogBadgeFilterOption[] AllOptions =
    [
        new()
        {
            Key = ReleaseOk,
            DisplayText = "Release OK",
        },
        new()
        {
            Key = ReleaseEditorial,
            DisplayText = "Release ED",
        },
        new()
        {
            Key = ReleaseWarning,
            DisplayText = "Release !",
        },
        new()
        {
            Key = ReleaseReview,
            DisplayText = "Release ?",
        },
        new()
        {
            Key = ReleasePending,
            DisplayText = "Release …",
        },
        new()
        {
            Key = AiQueued,
            DisplayText = "Q",
        },
        new()
        {
            Key = AiError,
            DisplayText = "ER",
        },
        new()
        {
            Key = AiDraft,
            DisplayText = "AI",
        },
        new()
        {
            Key = MetadataDraft,
            DisplayText = "MD",
        },
        new()
        {
            Key = PossibleOutOfFocusIssue,
            DisplayText = "PO",
        },
        new()
        {
            Key = PossibleCorrectableCompositionIssue,
            DisplayText = "PC",
        },
        new()
        {
            Key = PossibleInvalidCompositionIssue,
            DisplayText = "PI",
        },
        new()
        {
            Key = Video,
            DisplayText = "VIDEO",
        },
    ];

    public static IReadOnlyList<CatalogBadgeFilterOption> Options => AllOptions;

    public static string? Normalize(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        // The trimmed key is compared case-insensitively, then lowercased, so " AI_Draft " becomes
        // "ai_draft" and "draft" becomes null.
        return AllOptions.Any(option => string.Equals(option.Key, key.Trim(), StringComparison.OrdinalIgnoreCase))
            ? key.Trim().ToLowerInvariant()
            : null;
    }

    public static string GetDisplayText(string? key)
    {
        // A key that Normalize rejects becomes null and matches no option here, which leaves
        // displayText null.
        var displayText = AllOptions.FirstOrDefault(option => string.Equals(
            option.Key,
            Normalize(key),
            StringComparison.OrdinalIgnoreCase))?.DisplayText;
        // Unknown keys show as themselves, trimmed: "Video" gives "VIDEO", " custom " gives
        // "custom", and null or whitespace gives an empty string.
        return displayText ?? (string.IsNullOrWhiteSpace(key) ? string.Empty : key.Trim());
    }
}
