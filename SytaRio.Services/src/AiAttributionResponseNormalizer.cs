/*
 * Turns raw AI model text into structured metadata drafts and vision facts. Each public method
 * trims the input and tries three parsers in turn: the whole text as a JSON object, then the first
 * JSON object the extractor finds inside it, then line-based "Field: value" text. The metadata
 * path always passes its result, which may be null, to AiMetadataSelfHealingSanitizer.Repair; that
 * call sets the final draft, strategy and confidence. JSON lookups compare property names to alias
 * lists after both are reduced to lowercase letters and digits. The first matching property in
 * document order supplies the value. The file also declares an exception that carries an HTTP
 * status code.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed class AiAttributionResponseNormalizer
{
    /// <summary>
    /// Accepts optional "-" or "*" bullets and "1." or "2)" numbering before a name of 2 to 41
    /// letters, spaces, underscores or hyphens. For example "1. Main Category: Nature" gives name
    /// "Main Category" and value "Nature". Digits and colons cannot appear in the name, so "Title:
    /// A: B" splits into name "Title" and value "A: B".
    /// </summary>
    private static readonly Regex FieldLineRegex = new(
        @"^\s*(?:[-*]\s*)?(?:\d+[\.\)]\s*)?(?<name>[A-Za-z][A-Za-z _-]{1,40})\s*:\s*(?<value>.+?)\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Used only as the second stage, after the whole response has failed to parse as a JSON
    /// object.
    /// </summary>
    private readonly AiJsonExtractor _jsonExtractor;

    public AiAttributionResponseNormalizer(AiJsonExtractor jsonExtractor)
    {
        _jsonExtractor = jsonExtractor;
    }

    /// <summary>
    /// An empty or whitespace-only response returns at once with strategy "EmptyResponse", and
    /// Repair is skipped. Otherwise the first parser that succeeds wins. If none does, Repair gets
    /// a null draft and the strategy "RawDescriptionFallback".
    /// </summary>
    public AiMetadataNormalizationResult NormalizeMetadataResponse(string rawResponse, AttributionPromptSettings settings)
    {
        var normalizedResponse = rawResponse?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedResponse))
        {
            return new AiMetadataNormalizationResult
            {
                ParseStrategy = "EmptyResponse",
                RawResponse = string.Empty
            };
        }

        AttributionMetadataDraft? parsedDraft = null;
        var parseStrategy = "RawDescriptionFallback";
        var parsedStructuredOutput = false;

        // This succeeds for any JSON object, even one with no recognized properties, so "{}"
        // yields a DirectJson draft whose fields are all empty. The vision-facts path treats the
        // same case differently.
        if (TryParseMetadataJson(normalizedResponse, settings, out var directDraft))
        {
            parsedDraft = directDraft;
            parseStrategy = "DirectJson";
            parsedStructuredOutput = true;
        }
        else
        {
            // Handles replies that wrap JSON in prose or code fences, as long as the extractor can
            // isolate an object.
            var extractedJson = _jsonExtractor.ExtractFirstJsonObject(normalizedResponse);
            if (!string.IsNullOrWhiteSpace(extractedJson) &&
                TryParseMetadataJson(extractedJson, settings, out var wrappedDraft))
            {
                parsedDraft = wrappedDraft;
                parseStrategy = "WrappedJson";
                parsedStructuredOutput = true;
            }
            else
            {
                // Heuristic results count as unstructured, so parsedStructuredOutput stays false
                // here.
                var heuristicDraft = ParseMetadataHeuristically(normalizedResponse, settings);
                if (heuristicDraft is not null)
                {
                    parsedDraft = heuristicDraft;
                    parseStrategy = "HeuristicText";
                }
            }
        }

        // The repair result's strategy and confidence replace the local values.
        // ParsedStructuredOutput in the returned result still comes from which parser succeeded.
        var repair = AiMetadataSelfHealingSanitizer.Repair(
            parsedDraft,
            normalizedResponse,
            settings,
            parseStrategy,
            parsedStructuredOutput);

        return new AiMetadataNormalizationResult
        {
            Draft = repair.Draft,
            ParseStrategy = repair.ParseStrategy,
            ParsedStructuredOutput = parsedStructuredOutput,
            ConfidenceScore = repair.ConfidenceScore,
            UsedFallbackRepair = repair.UsedFallbackRepair,
            RepairActions = repair.RepairActions,
            RawResponse = normalizedResponse
        };
    }

    /// <summary>
    /// Unlike the metadata path, there is no repair step. A JSON object counts as parsed only when
    /// it yields useful content; otherwise the next stage runs. When every stage fails, only
    /// RawResponse is set.
    /// </summary>
    public VisionFactsNormalizationResult NormalizeVisionFactsResponse(string rawResponse)
    {
        var normalizedResponse = rawResponse?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedResponse))
        {
            return new VisionFactsNormalizationResult
            {
                RawResponse = string.Empty
            };
        }

        if (TryParseVisionFactsJson(normalizedResponse, out var directFacts))
        {
            return new VisionFactsNormalizationResult
            {
                Facts = directFacts,
                ParseStrategy = "DirectJson",
                ParsedStructuredOutput = true,
                RawResponse = normalizedResponse
            };
        }

        var extractedJson = _jsonExtractor.ExtractFirstJsonObject(normalizedResponse);
        if (!string.IsNullOrWhiteSpace(extractedJson) &&
            TryParseVisionFactsJson(extractedJson, out var wrappedFacts))
        {
            return new VisionFactsNormalizationResult
            {
                Facts = wrappedFacts,
                ParseStrategy = "WrappedJson",
                ParsedStructuredOutput = true,
                RawResponse = normalizedResponse
            };
        }

        // Returns null when no known field line exists or the fields carry no useful content, and
        // control then falls through to the bare result.
        var heuristicFacts = ParseVisionFactsHeuristically(normalizedResponse);
        if (heuristicFacts is not null)
        {
            return new VisionFactsNormalizationResult
            {
                Facts = heuristicFacts,
                ParseStrategy = "HeuristicText",
                ParsedStructuredOutput = false,
                RawResponse = normalizedResponse
            };
        }

        return new VisionFactsNormalizationResult
        {
            RawResponse = normalizedResponse
        };
    }

    /// <summary>
    /// Only a JsonException counts as a parse failure. A valid non-object root, such as an array or
    /// a string, returns false without throwing.
    /// </summary>
    private static bool TryParseMetadataJson(
        string raw,
        AttributionPromptSettings settings,
        out AttributionMetadataDraft? draft)
    {
        try
        {
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                draft = null;
                return false;
            }

            // "category" appears in both alias lists, so a lone "category" property can feed both
            // the primary value and the supplemental list. NormalizeCategorySelection then
            // reconciles the two. For the supplemental list, the first matching property in the
            // object wins, so {"category":"A","categories":["B"]} uses "A" for both.
            var normalizedCategories = AttributionMetadataDraft.NormalizeCategorySelection(
                ReadStringProperty(
                    root,
                    "primaryCategoryCode", "PrimaryCategoryCode",
                    "primaryCategory", "PrimaryCategory",
                    "mainCategory", "MainCategory",
                    "categoryCode", "CategoryCode", "category", "Category"),
                ReadCategoryProperty(
                    root,
                    "supplementalCategories", "SupplementalCategories",
                    "additionalCategories", "AdditionalCategories",
                    "secondaryCategories", "SecondaryCategories",
                    "categories", "Categories", "category", "Category"));

            // Alias order does not set priority; object order does. Given
            // {"summary":"S","description":"D"}, Description becomes "S".
            draft = new AttributionMetadataDraft
            {
                Title = ReadStringProperty(root, "title", "Title", "name", "Name"),
                Headline = ReadStringProperty(root, "headline", "Headline", "iptc_headline", "iptcHeadline", "IPTC Headline"),
                Description = ReadStringProperty(
                    root,
                    "description", "Description", "caption", "Caption", "summary", "Summary"),
                PrimaryCategory = normalizedCategories.PrimaryCategory,
                SupplementalCategories = normalizedCategories.SupplementalCategories,
                Keywords = ReadKeywordProperty(
                    root,
                    settings,
                    "keywords", "Keywords", "tags", "Tags")
            };

            return true;
        }
        catch (JsonException)
        {
            draft = null;
            return false;
        }
    }

    /// <summary>
    /// The out value is filled even when the method returns false for lack of useful content.
    /// Callers use it only on a true result.
    /// </summary>
    private static bool TryParseVisionFactsJson(string raw, out AttributionVisionFacts? facts)
    {
        try
        {
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                facts = null;
                return false;
            }

            facts = new AttributionVisionFacts
            {
                Subject = ReadStringProperty(root, "subject", "Subject", "mainSubject", "MainSubject"),
                Location = ReadStringProperty(root, "location", "Location", "place", "Place"),
                Scene = ReadStringProperty(root, "scene", "Scene", "setting", "Setting"),
                Objects = ReadStringListProperty(root, "objects", "Objects", "items", "Items", "elements", "Elements"),
                Style = ReadStringProperty(root, "style", "Style", "mood", "Mood"),
                DescriptionNotes = ReadStringProperty(root, "descriptionNotes", "DescriptionNotes", "notes", "Notes", "description", "Description")
            };

            return facts.HasUsefulContent;
        }
        catch (JsonException)
        {
            facts = null;
            return false;
        }
    }

    /// <summary>
    /// Splits the text into trimmed, non-empty lines. Each line that names a known field makes that
    /// field active and appends its value; a repeated field appends instead of replacing. Other
    /// lines extend only Description, Keywords or SupplementalCategories. Lines seen before any
    /// field line are dropped. For example, "Title: Red barn / Description: A barn / in snow /
    /// Keywords: barn, snow" gives Title "Red barn", Description "A barn in snow" and keyword text
    /// "barn, snow".
    /// </summary>
    private static AttributionMetadataDraft? ParseMetadataHeuristically(
        string raw,
        AttributionPromptSettings settings)
    {
        var fieldBuffers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        string? activeField = null;

        foreach (var rawLine in raw.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var match = FieldLineRegex.Match(rawLine);
            if (match.Success)
            {
                var normalizedField = NormalizeMetadataFieldName(match.Groups["name"].Value);
                if (normalizedField is not null)
                {
                    activeField = normalizedField;
                    if (!fieldBuffers.TryGetValue(activeField, out var buffer))
                    {
                        buffer = [];
                        fieldBuffers[activeField] = buffer;
                    }

                    buffer.Add(match.Groups["value"].Value.Trim());
                    continue;
                }
            }

            // A line that matches the pattern but has an unknown name, such as "Note: x", lands
            // here. It is appended whole, "Note: x", when the active field accepts continuation
            // lines.
            if (!string.IsNullOrWhiteSpace(activeField) &&
                fieldBuffers.TryGetValue(activeField, out var continuationBuffer) &&
                (activeField == "Description" ||
                 activeField == "Keywords" ||
                 activeField == "SupplementalCategories"))
            {
                continuationBuffer.Add(rawLine.Trim());
            }
        }

        // An empty buffer set means no recognized field line appeared, which lets the caller fall
        // back to raw-text repair.
        if (fieldBuffers.Count == 0)
        {
            return null;
        }

        // Supplemental categories are parsed from the joined text, so values split across repeated
        // or continuation lines are combined before parsing.
        var normalizedCategories = AttributionMetadataDraft.NormalizeCategorySelection(
            JoinField(fieldBuffers, "PrimaryCategory"),
            AttributionMetadataDraft.ParseCategoryText(JoinField(fieldBuffers, "SupplementalCategories")));

        return new AttributionMetadataDraft
        {
            Title = JoinField(fieldBuffers, "Title"),
            Headline = JoinField(fieldBuffers, "Headline"),
            Description = JoinField(fieldBuffers, "Description"),
            PrimaryCategory = normalizedCategories.PrimaryCategory,
            SupplementalCategories = normalizedCategories.SupplementalCategories,
            Keywords = AttributionMetadataDraft.ParseKeywordText(
                JoinField(fieldBuffers, "Keywords"),
                settings.SingleWordKeywordsOnly)
        };
    }

    /// <summary>
    /// Mirrors the metadata heuristic. Continuation lines extend only DescriptionNotes and Objects,
    /// and a result without useful content is rejected as null.
    /// </summary>
    private static AttributionVisionFacts? ParseVisionFactsHeuristically(string raw)
    {
        var fieldBuffers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        string? activeField = null;

        foreach (var rawLine in raw.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var match = FieldLineRegex.Match(rawLine);
            if (match.Success)
            {
                var normalizedField = NormalizeVisionFactsFieldName(match.Groups["name"].Value);
                if (normalizedField is not null)
                {
                    activeField = normalizedField;
                    if (!fieldBuffers.TryGetValue(activeField, out var buffer))
                    {
                        buffer = [];
                        fieldBuffers[activeField] = buffer;
                    }

                    buffer.Add(match.Groups["value"].Value.Trim());
                    continue;
                }
            }

            if (!string.IsNullOrWhiteSpace(activeField) &&
                fieldBuffers.TryGetValue(activeField, out var continuationBuffer) &&
                (activeField == "DescriptionNotes" || activeField == "Objects"))
            {
                continuationBuffer.Add(rawLine.Trim());
            }
        }

        if (fieldBuffers.Count == 0)
        {
            return null;
        }

        var facts = new AttributionVisionFacts
        {
            Subject = JoinField(fieldBuffers, "Subject"),
            Location = JoinField(fieldBuffers, "Location"),
            Scene = JoinField(fieldBuffers, "Scene"),
            Objects = AttributionMetadataDraft.ParseKeywordText(JoinField(fieldBuffers, "Objects")),
            Style = JoinField(fieldBuffers, "Style"),
            DescriptionNotes = JoinField(fieldBuffers, "DescriptionNotes")
        };

        if (!facts.HasUsefulContent)
        {
            return null;
        }

        return facts;
    }

    /// <summary>
    /// The returned names are the buffer keys that JoinField and the continuation check look up by
    /// literal string. They must stay identical to those literals. Input is canonicalized first, so
    /// "IPTC-Headline" becomes "iptcheadline" and maps to Headline. In text, "category" maps only
    /// to the primary field and "categories" only to the supplemental one.
    /// </summary>
    private static string? NormalizeMetadataFieldName(string rawFieldName)
    {
        return CanonicalizeName(rawFieldName) switch
        {
            "title" or "name" => "Title",
            "headline" or "iptcheadline" => "Headline",
            "description" or "caption" or "summary" => "Description",
            "category" or "maincategory" or "categorycode" or "primarycategorycode" or "primarycategory" => "PrimaryCategory",
            "secondarycategories" or "supplementalcategories" or "additionalcategories" or "categories" => "SupplementalCategories",
            "tags" or "keywords" or "keyword" or "tag" => "Keywords",
            _ => null
        };
    }

    /// <summary>
    /// "description" maps to DescriptionNotes here, and "setting" maps to Scene.
    /// </summary>
    private static string? NormalizeVisionFactsFieldName(string rawFieldName)
    {
        return CanonicalizeName(rawFieldName) switch
        {
            "subject" or "mainsubject" => "Subject",
            "location" or "place" => "Location",
            "setting" or "scene" => "Scene",
            "objects" or "elements" or "items" => "Objects",
            "style" or "mood" => "Style",
            "description" or "notes" or "descriptionnotes" => "DescriptionNotes",
            _ => null
        };
    }

    /// <summary>
    /// Stops at the first property whose name matches any alias. If that value is an object, an
    /// array or null, the result is empty and later aliases are not tried:
    /// {"title":null,"name":"X"} gives an empty Title. Numbers come back as their JSON text, for
    /// example 42 as "42".
    /// </summary>
    private static string ReadStringProperty(JsonElement root, params string[] aliases)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (!MatchesAlias(property.Name, aliases))
            {
                continue;
            }

            return property.Value.ValueKind switch
            {
                JsonValueKind.String => property.Value.GetString()?.Trim() ?? string.Empty,
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => property.Value.ToString().Trim(),
                _ => string.Empty
            };
        }

        return string.Empty;
    }

    /// <summary>
    /// Array items are kept only when they are non-blank strings, and they are neither trimmed nor
    /// re-parsed, so the single-word setting has no effect on them. A string value goes through
    /// keyword text parsing with that setting. Any other kind yields an empty list.
    /// </summary>
    private static IReadOnlyList<string> ReadKeywordProperty(
        JsonElement root,
        AttributionPromptSettings settings,
        params string[] aliases)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (!MatchesAlias(property.Name, aliases))
            {
                continue;
            }

            return property.Value.ValueKind switch
            {
                JsonValueKind.Array => property.Value.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString())
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Select(item => item!)
                    .ToArray(),
                JsonValueKind.String => AttributionMetadataDraft.ParseKeywordText(
                    property.Value.GetString(),
                    settings.SingleWordKeywordsOnly),
                _ => Array.Empty<string>()
            };
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Same shape as the keyword reader, but a string value goes through category text parsing
    /// instead of keyword parsing.
    /// </summary>
    private static IReadOnlyList<string> ReadCategoryProperty(JsonElement root, params string[] aliases)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (!MatchesAlias(property.Name, aliases))
            {
                continue;
            }

            return property.Value.ValueKind switch
            {
                JsonValueKind.Array => property.Value.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString())
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Select(item => item!)
                    .ToArray(),
                JsonValueKind.String => AttributionMetadataDraft.ParseCategoryText(property.Value.GetString()),
                _ => Array.Empty<string>()
            };
        }

        return Array.Empty<string>();
    }

    private static IReadOnlyList<string> ReadStringListProperty(JsonElement root, params string[] aliases)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (!MatchesAlias(property.Name, aliases))
            {
                continue;
            }

            return ReadLooseStringListValue(property.Value);
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Accepts the loosest shapes. Arrays may mix strings, numbers, booleans and objects, and the
    /// result passes through NormalizeCategories. A string is parsed as keyword text. A lone scalar
    /// or object becomes a one-item list. For example, [{"name":"boat"}, 3, "", null] yields
    /// candidates "boat" and "3".
    /// </summary>
    private static IReadOnlyList<string> ReadLooseStringListValue(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Array)
        {
            return AttributionMetadataDraft.NormalizeCategories(
                value.EnumerateArray()
                    .Select(ReadLooseStringValue)
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Select(item => item!)
                    .ToArray());
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            return AttributionMetadataDraft.ParseKeywordText(value.GetString());
        }

        var scalarValue = ReadLooseStringValue(value);
        return string.IsNullOrWhiteSpace(scalarValue)
            ? Array.Empty<string>()
            : AttributionMetadataDraft.NormalizeCategories([scalarValue]);
    }

    /// <summary>
    /// Objects are reduced to a display label. Arrays and null give an empty string, which callers
    /// filter out as blank.
    /// </summary>
    private static string? ReadLooseStringValue(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()?.Trim() ?? string.Empty,
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.ToString().Trim(),
            JsonValueKind.Object => ReadObjectDisplayLabel(value),
            _ => string.Empty
        };
    }

    /// <summary>
    /// The first property in object order that matches any preferred key is chosen, not the
    /// earliest key in this list: {"type":"vehicle","name":"car"} yields "vehicle". A preferred key
    /// with an empty or non-scalar value falls through to the scan below. That scan returns the
    /// first property value that yields text, recursing into nested objects.
    /// </summary>
    private static string? ReadObjectDisplayLabel(JsonElement value)
    {
        var preferred = ReadStringProperty(
            value,
            "name", "label", "object", "item", "element", "title", "type", "category", "value", "text");
        if (!string.IsNullOrWhiteSpace(preferred))
        {
            return preferred;
        }

        foreach (var property in value.EnumerateObject())
        {
            var candidate = ReadLooseStringValue(property.Value);
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                return candidate;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Both sides are canonicalized, so "Primary_Category-Code" matches "primaryCategoryCode". The
    /// ignore-case comparison then acts on text that is already lowercase.
    /// </summary>
    private static bool MatchesAlias(string propertyName, IEnumerable<string> aliases)
    {
        var canonicalName = CanonicalizeName(propertyName);
        foreach (var alias in aliases)
        {
            if (string.Equals(canonicalName, CanonicalizeName(alias), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Keeps only letters and digits, then lowercases with invariant culture. "IPTC Headline",
    /// "iptc_headline" and "iptcHeadline" all become "iptcheadline".
    /// </summary>
    private static string CanonicalizeName(string rawName)
    {
        return new string(rawName.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }

    /// <summary>
    /// Drops blank parts and joins the rest with single spaces. ["A barn", "in snow"] becomes "A
    /// barn in snow", and a missing field becomes an empty string.
    /// </summary>
    private static string JoinField(
        IDictionary<string, List<string>> fieldBuffers,
        string fieldName)
    {
        if (!fieldBuffers.TryGetValue(fieldName, out var values) || values.Count == 0)
        {
            return string.Empty;
        }

        return string.Join(" ", values.Where(value => !string.IsNullOrWhiteSpace(value))).Trim();
    }
}

/// <summary>
/// Carries the HTTP status code of a failed AI endpoint call together with the message. Because it
/// derives from InvalidOperationException, handlers for that base type also catch it.
/// </summary>
internal sealed class AiEndpointRequestException : InvalidOperationException
{
    public AiEndpointRequestException(string message, System.Net.HttpStatusCode statusCode)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public System.Net.HttpStatusCode StatusCode { get; }
}
