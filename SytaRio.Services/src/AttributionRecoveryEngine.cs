/*
 * Turns a possibly null or malformed metadata draft, plus optional vision facts and prompt
 * settings, into a cleaned draft and a report of what changed and what is still lacking. Every
 * text value passes through NormalizeText, which strips prompt wording, code fences and JSON-style
 * key prefixes, collapses whitespace and drops dangling connector words. The IsWeak checks then
 * judge the cleaned text by word count, leftover artifacts and signs of truncation. Recover
 * discards weak fields and refills them from each other, then from vision facts, then by
 * synthesis, and only then hands title and headline to the injected keyword sanitizer and builds
 * category inputs. CreateFallbackDraft follows the same fallback path without an existing draft,
 * and every helper is static, so the sanitizer is the only instance state.
 */
using System.Text;
using System.Text.RegularExpressions;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Carries the outcome of Recover. MissingFieldKeys lists fields still unacceptable after recovery,
/// while RepairableMetadataFieldKeys also includes fields that were discarded, cross-filled or
/// taken from context, so a field can be repairable without being missing; Keywords only ever
/// appears in the missing list.
/// </summary>
public sealed class AttributionRecoveryResult
{
    public AttributionMetadataDraft Draft { get; init; } = new();
    public bool IsUsable { get; init; }
    public bool NeedsMetadataRepair => RepairableMetadataFieldKeys.Count > 0;
    /// <summary>
    /// Counts only logged actions, and discarding a blank field logs none, so an empty draft with
    /// no facts can come back unrecovered yet unusable.
    /// </summary>
    public bool WasRecovered => RecoveryActions.Count > 0;
    public KeywordSanitizationResult KeywordSanitization { get; init; } = new();
    public IReadOnlyList<string> RecoveryActions { get; init; } = [];
    public IReadOnlyList<string> MissingFieldKeys { get; init; } = [];
    public IReadOnlyList<string> RepairableMetadataFieldKeys { get; init; } = [];
    public string MissingFieldsMessage { get; init; } = string.Empty;
}

/// <summary>
/// Repairs imperfect model output into a usable metadata draft.
/// </summary>
public sealed class AttributionRecoveryEngine
{
    /// <summary>
    /// Applied last in NormalizeText so gaps left by removed artifacts collapse to single spaces,
    /// which WordCount relies on because it splits only on ' '.
    /// </summary>
    private static readonly Regex WhitespaceRegex = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Ignore-pattern-whitespace mode lets the alternatives sit on separate lines, and the word
    /// boundaries stop words such as "unique" from matching inside "uniquely". NormalizeText
    /// replaces matches with a space, so "Maybe a red barn" becomes "a red barn".
    /// </summary>
    private static readonly Regex PromptArtifactRegex = new(
        @"(?ix)\b(
            seo[\s-]*friendly|
            expanded\s+title|
            expanded|
            factual\s+description\s+only|
            factual\s+only|
            maybe|
            perhaps|
            unique|
            duplicates?|
            should|
            must|
            need(?:ed)?|
            return\s+valid\s+json\s+only|
            no\s+markdown|
            no\s+commentary|
            no\s+explanation|
            reasoning|
            generated\s+metadata|
            generation\s+process
        )\b",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches a code fence with an optional json tag, or a key such as title or "keywords"
    /// followed by a colon. The key must sit at the start or after whitespace, a bracket, brace,
    /// comma or parenthesis, and that leading character is consumed too, so "title: Red barn at
    /// dusk" normalizes to "Red barn at dusk".
    /// </summary>
    private static readonly Regex StructuredArtifactRegex = new(
        @"(?ix)
        (?:```(?:json)?)|
        (?:^|[\s\[{,(])
        [""'`]*\s*
        (title|headline|description|keywords?|categories|category|primarycategorycode|primarycategory|supplementalcategories|json)
        \s*[""'`]*\s*:\s*",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches a punctuation-bounded stretch that contains a fence. The replacement keeps only the
    /// opening punctuation mark and drops the stretch with its closing mark, so "Red barn at dusk.
    /// ```json" becomes "Red barn at dusk.".
    /// </summary>
    private static readonly Regex FenceContaminatedSegmentRegex = new(
        @"(?is)(^|[,\.;:!?])[^,\.;:!?]*```[^,\.;:!?]*([,\.;:!?]|$)",
        RegexOptions.Compiled);
    /// <summary>
    /// Compared case-insensitively. NormalizeText strips these from the end of text, and
    /// LooksTruncated treats text still ending in one as cut off.
    /// </summary>
    private static readonly HashSet<string> BrokenEndingConnectors = new(StringComparer.OrdinalIgnoreCase)
    {
        "and",
        "with",
        "of",
        "in",
        "on",
        "amidst"
    };

    private readonly KeywordSanitizer _keywordSanitizer;

    public AttributionRecoveryEngine(KeywordSanitizer keywordSanitizer)
    {
        _keywordSanitizer = keywordSanitizer;
    }

    /// <summary>
    /// Order matters: discarding weak fields must precede cross-filling, and title and headline
    /// must be settled before description synthesis and keyword sanitization read them. A null
    /// draft behaves like one whose text fields are all empty.
    /// </summary>
    public AttributionRecoveryResult Recover(
        AttributionMetadataDraft? draft,
        AttributionPromptSettings settings,
        AttributionVisionFacts? facts = null)
    {
        var recoveryActions = new List<string>();

        string title = NormalizeText(draft?.Title);
        string headline = NormalizeText(draft?.Headline);
        string description = NormalizeText(draft?.Description);
        // The Recovered flags mark a discarded field and the Filled flags a field supplied by
        // fallback; either one later puts the field into the repairable list even when its final
        // value is strong.
        bool titleRecovered = false;
        bool headlineRecovered = false;
        bool descriptionRecovered = false;
        bool titleFilled = false;
        bool headlineFilled = false;
        bool descriptionFilled = false;
        string primaryCategory = AttributionMetadataDraft.NormalizePrimaryCategoryCode(draft?.PrimaryCategory);
        var supplementalInputs = new List<string>();
        // Draft supplementals go into the list first, so they precede every context-derived input
        // appended later.
        if (draft?.SupplementalCategories is not null)
        {
            supplementalInputs.AddRange(draft.SupplementalCategories);
        }

        if (IsWeakTitle(title))
        {
            // Blank fields are still cleared and flagged, but only non-empty discards are logged
            // as actions.
            if (!string.IsNullOrWhiteSpace(title))
            {
                recoveryActions.Add("Discarded weak Title.");
            }

            title = string.Empty;
            titleRecovered = true;
        }

        if (IsWeakHeadline(headline))
        {
            if (!string.IsNullOrWhiteSpace(headline))
            {
                recoveryActions.Add("Discarded weak Headline.");
            }

            headline = string.Empty;
            headlineRecovered = true;
        }

        if (IsWeakDescription(description))
        {
            if (!string.IsNullOrWhiteSpace(description))
            {
                recoveryActions.Add("Discarded weak Description.");
            }

            description = string.Empty;
            descriptionRecovered = true;
        }

        // Title and headline cross-fill before vision facts are tried; at most one of these two
        // steps runs, since the first makes the second's condition false.
        if (string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(headline))
        {
            title = headline;
            recoveryActions.Add("Filled Title from Headline.");
            titleFilled = true;
        }

        if (string.IsNullOrWhiteSpace(headline) && !string.IsNullOrWhiteSpace(title))
        {
            headline = title;
            recoveryActions.Add("Filled Headline from Title.");
            headlineFilled = true;
        }

        // Example: with both discarded and facts Subject "Red barn", Location "Iowa", the title
        // becomes "Red barn" and the headline "Red barn in Iowa"; the two-word title stays weak
        // and is later reported as missing.
        if (string.IsNullOrWhiteSpace(title))
        {
            title = NormalizeText(FirstNonEmpty(
                facts?.Subject,
                facts?.Scene,
                facts?.Location));
            if (!string.IsNullOrWhiteSpace(title))
            {
                recoveryActions.Add("Recovered Title from vision facts.");
                titleFilled = true;
            }
        }

        // The title is the last option here, so the headline ends up filled whenever the title is.
        if (string.IsNullOrWhiteSpace(headline))
        {
            headline = NormalizeText(FirstNonEmpty(
                CombineSubjectAndLocation(facts),
                facts?.Scene,
                facts?.Subject,
                title));
            if (!string.IsNullOrWhiteSpace(headline))
            {
                recoveryActions.Add("Recovered Headline from vision facts.");
                headlineFilled = true;
            }
        }

        // Synthesis reads the already settled title and headline, so it inherits their content.
        if (string.IsNullOrWhiteSpace(description))
        {
            description = BuildFallbackDescription(title, headline, facts);
            if (!string.IsNullOrWhiteSpace(description))
            {
                recoveryActions.Add("Synthesized Description from recovered fields.");
                descriptionFilled = true;
            }
        }

        // The sanitizer is given the final title and headline; only its EnrichedFromText flag adds
        // an action here.
        var keywordSanitization = _keywordSanitizer.Sanitize(draft?.Keywords, settings, title, headline);
        if (keywordSanitization.EnrichedFromText)
        {
            recoveryActions.Add("Enriched Keywords from Title/Headline.");
        }

        // Context inputs follow the draft's own supplementals, and only the first six sanitized
        // keywords are included.
        supplementalInputs.AddRange(BuildFallbackCategoryInputs(facts, settings, keywordSanitization.Keywords));

        string primaryInput = primaryCategory;
        // With no usable primary code from the draft, the object hint wins over subject, scene and
        // the first sanitized keyword.
        if (string.IsNullOrWhiteSpace(primaryInput))
        {
            primaryInput = AttributionMetadataDraft.NormalizePrimaryCategoryCode(FirstNonEmpty(
                settings.ObjectHint,
                facts?.Subject,
                facts?.Scene,
                keywordSanitization.Keywords.FirstOrDefault()));
        }

        // The 3 passed here is also the threshold below which SupplementalCategories is reported
        // missing further down.
        var categorySelection = AttributionMetadataDraft.NormalizeCategorySelection(
            primaryInput,
            supplementalInputs,
            3);

        // Supplementals count as recovered only when the draft had none at all; context additions
        // to a partial draft list are not logged.
        bool primaryRecovered = string.IsNullOrWhiteSpace(primaryCategory) && !string.IsNullOrWhiteSpace(categorySelection.PrimaryCategory);
        bool supplementalRecovered = categorySelection.SupplementalCategories.Count > 0 &&
                                     (draft?.SupplementalCategories?.Count ?? 0) == 0;

        if (primaryRecovered)
        {
            recoveryActions.Add("Recovered Primary Category from context.");
        }

        if (supplementalRecovered)
        {
            recoveryActions.Add("Recovered Supplemental Categories from context.");
        }

        var normalizedDraft = new AttributionMetadataDraft
        {
            Title = title,
            Headline = headline,
            Description = description,
            PrimaryCategory = categorySelection.PrimaryCategory,
            SupplementalCategories = categorySelection.SupplementalCategories,
            Keywords = keywordSanitization.Keywords
        };

        // Capacities match the number of keys each list can receive: six missing, five repairable.
        var missingFieldKeys = new List<string>(6);
        var repairableMetadataFieldKeys = new List<string>(5);

        // Final values are rechecked with the same predicates because fallback text can still be
        // short or cut off.
        if (IsWeakTitle(normalizedDraft.Title))
        {
            missingFieldKeys.Add("Title");
            repairableMetadataFieldKeys.Add("Title");
        }
        else if (titleRecovered || titleFilled)
        {
            repairableMetadataFieldKeys.Add("Title");
        }

        if (IsWeakHeadline(normalizedDraft.Headline))
        {
            missingFieldKeys.Add("Headline");
            repairableMetadataFieldKeys.Add("Headline");
        }
        else if (headlineRecovered || headlineFilled)
        {
            repairableMetadataFieldKeys.Add("Headline");
        }

        if (IsWeakDescription(normalizedDraft.Description))
        {
            missingFieldKeys.Add("Description");
            repairableMetadataFieldKeys.Add("Description");
        }
        else if (descriptionRecovered || descriptionFilled)
        {
            repairableMetadataFieldKeys.Add("Description");
        }

        if (string.IsNullOrWhiteSpace(normalizedDraft.PrimaryCategory))
        {
            missingFieldKeys.Add("PrimaryCategoryCode");
            repairableMetadataFieldKeys.Add("PrimaryCategoryCode");
        }
        else if (primaryRecovered)
        {
            repairableMetadataFieldKeys.Add("PrimaryCategoryCode");
        }

        if (normalizedDraft.SupplementalCategories.Count < 3)
        {
            missingFieldKeys.Add("SupplementalCategories");
            repairableMetadataFieldKeys.Add("SupplementalCategories");
        }
        else if (supplementalRecovered)
        {
            repairableMetadataFieldKeys.Add("SupplementalCategories");
        }

        if (normalizedDraft.Keywords.Count == 0)
        {
            missingFieldKeys.Add("Keywords");
        }

        // IsUsable looks only at the three text fields, so a draft lacking categories or keywords
        // can still be usable.
        return new AttributionRecoveryResult
        {
            Draft = normalizedDraft,
            KeywordSanitization = keywordSanitization,
            RecoveryActions = recoveryActions,
            MissingFieldKeys = missingFieldKeys,
            RepairableMetadataFieldKeys = repairableMetadataFieldKeys,
            IsUsable = !IsWeakTitle(normalizedDraft.Title) &&
                      !IsWeakHeadline(normalizedDraft.Headline) &&
                      !IsWeakDescription(normalizedDraft.Description),
            MissingFieldsMessage = missingFieldKeys.Count == 0
                ? string.Empty
                : string.Join(", ", missingFieldKeys)
        };
    }

    /// <summary>
    /// Builds a draft purely from vision facts and settings hints, with no weakness checks, so its
    /// text may still be short. The title prefers subject with location, then subject, scene,
    /// object hint and place hint.
    /// </summary>
    public AttributionMetadataDraft CreateFallbackDraft(
        AttributionVisionFacts facts,
        AttributionPromptSettings settings)
    {
        string title = NormalizeText(FirstNonEmpty(CombineSubjectAndLocation(facts), facts?.Subject, facts?.Scene, settings.ObjectHint, settings.PlaceHint));
        string headline = NormalizeText(FirstNonEmpty(CombineSubjectAndLocation(facts), facts?.Scene, title, settings.PlaceHint));
        string description = BuildFallbackDescription(title, headline, facts);

        // Keyword inputs come from the derived title and headline plus the facts and hints, and
        // are sanitized exactly like model output.
        var keywordSanitization = _keywordSanitizer.Sanitize(
            BuildFallbackKeywordInputs(facts, title, headline, settings),
            settings,
            title,
            headline);

        var categorySelection = AttributionMetadataDraft.NormalizeCategorySelection(
            FirstNonEmpty(settings.ObjectHint, facts?.Subject, facts?.Scene, keywordSanitization.Keywords.FirstOrDefault()),
            BuildFallbackCategoryInputs(facts, settings, keywordSanitization.Keywords),
            3);

        return new AttributionMetadataDraft
        {
            Title = title,
            Headline = headline,
            Description = description,
            PrimaryCategory = categorySelection.PrimaryCategory,
            SupplementalCategories = categorySelection.SupplementalCategories,
            Keywords = keywordSanitization.Keywords
        };
    }

    /// <summary>
    /// Yields raw values in this order, including null or blank ones when facts or hints are
    /// absent; nothing here filters them.
    /// </summary>
    private static IEnumerable<string> BuildFallbackCategoryInputs(
        AttributionVisionFacts? facts,
        AttributionPromptSettings settings,
        IEnumerable<string>? keywords)
    {
        yield return settings.PlaceHint;
        yield return settings.ObjectHint;
        yield return facts?.Location!;
        yield return facts?.Scene!;
        yield return facts?.Style!;

        if (facts?.Objects is not null)
        {
            foreach (string item in facts.Objects)
            {
                yield return item;
            }
        }

        if (keywords is not null)
        {
            foreach (string keyword in keywords.Take(6))
            {
                yield return keyword;
            }
        }
    }

    /// <summary>
    /// Yields the derived title and headline first, then the facts and hints in this order,
    /// including null or blank values.
    /// </summary>
    private static IEnumerable<string> BuildFallbackKeywordInputs(
        AttributionVisionFacts? facts,
        string title,
        string headline,
        AttributionPromptSettings settings)
    {
        yield return title;
        yield return headline;
        yield return facts?.Subject!;
        yield return facts?.Location!;
        yield return facts?.Scene!;
        yield return facts?.Style!;
        yield return settings.PlaceHint;
        yield return settings.ObjectHint;

        if (facts?.Objects is not null)
        {
            foreach (string item in facts.Objects)
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Example: title "Red barn in Iowa", Location "Iowa", Scene "Rural farmland at dusk", Objects
    /// ["hay", "Hay", "fence"] gives "Red barn in Iowa. Rural farmland at dusk. Visible elements
    /// include hay, fence.", because the location already appears in the base line and objects are
    /// deduplicated case-insensitively.
    /// </summary>
    private static string BuildFallbackDescription(string title, string headline, AttributionVisionFacts? facts)
    {
        string baseLine = NormalizeText(FirstNonEmpty(title, headline, facts?.Subject, facts?.Scene));
        if (string.IsNullOrWhiteSpace(baseLine))
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        builder.Append(baseLine);

        string location = NormalizeText(facts?.Location);
        if (!string.IsNullOrWhiteSpace(location) &&
            !baseLine.Contains(location, StringComparison.OrdinalIgnoreCase))
        {
            builder.Append(" in ");
            builder.Append(location);
        }

        builder.Append('.');

        var sentences = new List<string>();
        if (!string.IsNullOrWhiteSpace(facts?.Scene) &&
            !baseLine.Contains(facts!.Scene, StringComparison.OrdinalIgnoreCase))
        {
            sentences.Add(facts.Scene);
        }

        if (facts?.Objects.Count > 0)
        {
            // Keeps up to five distinct non-blank objects, compared after normalization.
            string objects = string.Join(", ", facts.Objects
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => NormalizeText(item))
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(5));

            if (!string.IsNullOrWhiteSpace(objects))
            {
                sentences.Add($"Visible elements include {objects}");
            }
        }

        if (!string.IsNullOrWhiteSpace(facts?.DescriptionNotes))
        {
            sentences.Add(facts.DescriptionNotes!);
        }

        if (sentences.Count > 0)
        {
            builder.Append(' ');
            builder.Append(string.Join(". ", sentences));
            // Adds a final period unless the last sentence already ends with one.
            if (builder[^1] != '.')
            {
                builder.Append('.');
            }
        }

        // Scene and notes are appended without normalization, so this final pass also removes
        // artifact words and trailing connectors they bring in.
        return NormalizeText(builder.ToString());
    }

    /// <summary>
    /// Title and headline need three words and a description six, counted after normalization.
    /// </summary>
    private static bool IsWeakTitle(string? value) =>
        WordCount(value) < 3 || ContainsMetaArtifacts(value) || LooksTruncated(value);

    private static bool IsWeakHeadline(string? value) =>
        WordCount(value) < 3 || ContainsMetaArtifacts(value) || LooksTruncated(value);

    private static bool IsWeakDescription(string? value) =>
        WordCount(value) < 6 || ContainsMetaArtifacts(value) || LooksTruncated(value);

    /// <summary>
    /// Any single prompt word, JSON-style key or fence is enough to flag the text.
    /// </summary>
    private static bool ContainsMetaArtifacts(string? value) =>
        !string.IsNullOrWhiteSpace(value) &&
        (PromptArtifactRegex.IsMatch(value) ||
         StructuredArtifactRegex.IsMatch(value) ||
         value.Contains("```", StringComparison.Ordinal));

    private static bool LooksTruncated(string? value)
    {
        // Blank text counts as truncated as well as too short.
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        string trimmed = value.Trim();
        // An odd combined count of double quotes and backticks, such as one unmatched quote,
        // suggests the text was cut inside a quoted part.
        if (trimmed.Count(ch => ch is '"' or '`') % 2 != 0)
        {
            return true;
        }

        if (trimmed.EndsWith(',') ||
            trimmed.EndsWith(':') ||
            trimmed.EndsWith(';') ||
            trimmed.EndsWith('-'))
        {
            return true;
        }

        // Text ending in a connector word such as "with" is treated as cut off.
        string lastToken = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault() ?? string.Empty;

        return !string.IsNullOrWhiteSpace(lastToken) && BrokenEndingConnectors.Contains(lastToken);
    }

    /// <summary>
    /// Splits only on spaces, so tabs and newlines do not separate words; the inputs checked here
    /// have already been collapsed by NormalizeText.
    /// </summary>
    private static int WordCount(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? 0
            : value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;

    /// <summary>
    /// Returns "subject in location" when both exist, the subject alone when it already contains
    /// the location, and whichever one is present otherwise.
    /// </summary>
    private static string CombineSubjectAndLocation(AttributionVisionFacts? facts)
    {
        string subject = NormalizeText(facts?.Subject);
        string location = NormalizeText(facts?.Location);

        return string.IsNullOrWhiteSpace(subject)
            ? location
            : string.IsNullOrWhiteSpace(location) || subject.Contains(location, StringComparison.OrdinalIgnoreCase)
                ? subject
                : $"{subject} in {location}";
    }

    /// <summary>
    /// Returns the normalized form of the first value that stays non-blank after cleaning, so a
    /// value made only of artifact words is skipped.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (string? value in values)
        {
            string normalized = NormalizeText(value);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Outer quotes are trimmed once, before artifact removal, so quotes exposed afterwards stay.
    /// Fence-contaminated segments must be removed before StructuredArtifactRegex runs, because
    /// that regex replaces fences with spaces and would leave the contaminated text behind.
    /// </summary>
    private static string NormalizeText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string normalized = value.Trim();
        normalized = normalized.Trim('"', '\'', '`');
        normalized = PromptArtifactRegex.Replace(normalized, " ");
        normalized = RemoveFenceContaminatedSegments(normalized);
        normalized = StructuredArtifactRegex.Replace(normalized, " ");
        normalized = normalized
            .Replace("```json", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("```", " ", StringComparison.Ordinal);
        normalized = WhitespaceRegex.Replace(normalized, " ").Trim();

        // Strips connectors repeatedly, so "view of and" becomes "view of" and then "view";
        // "Market, with" becomes "Market".
        while (true)
        {
            string lastToken = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .LastOrDefault() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(lastToken) || !BrokenEndingConnectors.Contains(lastToken))
            {
                break;
            }

            // Slicing by token length works because whitespace is already collapsed and trimmed,
            // so the last token is exactly the tail of the string.
            normalized = normalized[..^lastToken.Length].TrimEnd(' ', ',', ';', ':', '-');
        }

        return normalized;
    }

    private static string RemoveFenceContaminatedSegments(string value)
    {
        // Text without a fence is returned untouched.
        if (string.IsNullOrWhiteSpace(value) || !value.Contains("```", StringComparison.Ordinal))
        {
            return value;
        }

        string cleaned = FenceContaminatedSegmentRegex.Replace(value, match => match.Groups[1].Value);
        if (!cleaned.Contains("```", StringComparison.Ordinal))
        {
            return cleaned;
        }

        // Fences can survive when one match consumed the punctuation the next needed; "a```b,
        // c```d" becomes " c```d" above and " c d" here.
        return cleaned
            .Replace("```json", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("```", " ", StringComparison.Ordinal);
    }
}
