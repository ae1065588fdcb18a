/*
 * Asks an AI provider for keyword candidates for one image and turns its reply into weighted
 * KeywordCandidate records. GenerateCandidatesAsync clamps the target, works out how many
 * candidates to request, and joins the prompt builder's layered context with a file-based
 * instruction template. It then calls the provider up to the configured attempt count and keeps
 * the largest parsed list. Parsing tries JSON first, on the whole reply and then on the first
 * object the extractor finds, and otherwise reads the raw text as a keyword list. The template
 * text is cached per path and reread when the file's last-write time differs from the cached one.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class AiKeywordGenerator : IAiKeywordGenerator
{
    private const string AiPromptsDirectoryName = "AiPrompts";
    private const string TemplatesDirectoryName = "Templates";
    private const string KeywordGenerationTemplateFileName = "keyword-generation.txt";
    private readonly IAiProviderClient _aiProviderClient;
    private readonly IPromptBuilderService _promptBuilderService;
    private readonly AiJsonExtractor _jsonExtractor;
    private readonly ILogger<AiKeywordGenerator> _logger;
    private readonly string _aiPromptsRoot;
    /// <summary>
    /// Keyed by full template path, ignoring case; each entry pairs the trimmed content with the
    /// last-write ticks seen when it was read, so a changed file is detected without rereading it
    /// on every call.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedTextFile> _fileCache = new(StringComparer.OrdinalIgnoreCase);

    public AiKeywordGenerator(
        IAiProviderClient aiProviderClient,
        IPromptBuilderService promptBuilderService,
        AiJsonExtractor jsonExtractor,
        ILogger<AiKeywordGenerator> logger)
    {
        _aiProviderClient = aiProviderClient;
        _promptBuilderService = promptBuilderService;
        _jsonExtractor = jsonExtractor;
        _logger = logger;
        // Resolved once per instance; the template path is combined from this root on each call.
        _aiPromptsRoot = ResolveDirectory(AiPromptsDirectoryName);
    }

    public async Task<IReadOnlyList<KeywordCandidate>> GenerateCandidatesAsync(
        KeywordGenerationRequest image,
        int targetCount,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentException.ThrowIfNullOrWhiteSpace(image.ImagePath);

        // Out-of-range targets are pulled into 5..49, e.g. 3 becomes 5 and 80 becomes 49; all
        // later checks use this value, not the caller's.
        var effectiveTargetCount = Math.Clamp(targetCount, min: 5, max: 49);
        // Never below the effective target, so the model is asked for at least as many keywords as
        // are needed.
        var requestedCandidateCount = CalculateRequestedCandidateCount(effectiveTargetCount, image.GenerationSettings);
        var layeredContextPrompt = await _promptBuilderService
            .BuildPromptAsync(image.PromptContext, cancellationToken)
            .ConfigureAwait(false);
        // Read after the context prompt and before any provider call; a missing or empty template
        // throws here, so no model request is made.
        var instructionTemplate = await ReadRequiredTextAsync(
            Path.Combine(_aiPromptsRoot, TemplatesDirectoryName, KeywordGenerationTemplateFileName),
            cancellationToken).ConfigureAwait(false);

        var prompt = BuildPrompt(
            layeredContextPrompt: layeredContextPrompt,
            instructionTemplate,
            image.PromptSettings,
            effectiveTargetCount,
            requestedCandidateCount);
        // If this count is below 1 the loop body never runs and the empty list below is returned.
        var maxAttempts = image.PromptSettings.EffectiveModelAttemptCount;
        // Replaced only by a strictly larger list, so on a tie the earlier attempt's result is
        // kept.
        IReadOnlyList<KeywordCandidate> bestCandidates = Array.Empty<KeywordCandidate>();

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            var rawResponse = await _aiProviderClient.GenerateAsync(
                prompt,
                imagePaths: [image.ImagePath],
                image.PromptSettings,
                cancellationToken).ConfigureAwait(false);
            var candidates = ParseCandidates(
                rawResponse,
                image.PromptSettings.SingleWordKeywordsOnly,
                requestedCandidateCount,
                _jsonExtractor);

            // The same prompt is sent on every attempt; only the model's reply varies.
            if (candidates.Count > bestCandidates.Count)
            {
                bestCandidates = candidates;
            }

            // Retry only while below the target and attempts remain; when the last attempt is still
            // below the target, the largest list from any attempt is returned.
            var needsRetry = candidates.Count < effectiveTargetCount && attempt < maxAttempts;
            _logger.LogInformation(
                "AI keyword generation attempt {Attempt}/{MaxAttempts} completed for {ImagePath}. TargetCount={TargetCount} RequestedCandidates={RequestedCandidates} ReturnedCandidates={ReturnedCandidates} NeedsRetry={NeedsRetry}",
                attempt,
                maxAttempts,
                image.ImagePath,
                effectiveTargetCount,
                requestedCandidateCount,
                candidates.Count,
                needsRetry);

            // No retry is needed either because the target was met, in which case this attempt's
            // list is returned at once, or because this was the last attempt.
            if (!needsRetry)
            {
                if (candidates.Count >= effectiveTargetCount)
                {
                    return candidates;
                }

                // The last attempt fell short, so control leaves the loop and the largest list
                // from any attempt is returned.
                break;
            }

            _logger.LogWarning(
                "AI keyword generation returned too few valid keywords for {ImagePath}; retrying. TargetCount={TargetCount} ReturnedCandidates={ReturnedCandidates}",
                image.ImagePath,
                effectiveTargetCount,
                candidates.Count);
        }

        _logger.LogInformation(
            "AI keyword generation completed for {ImagePath} using best available result after retries. TargetCount={TargetCount} RequestedCandidates={RequestedCandidates} ReturnedCandidates={ReturnedCandidates}",
            image.ImagePath,
            effectiveTargetCount,
            requestedCandidateCount,
            bestCandidates.Count);

        return bestCandidates;
    }

    /// <summary>
    /// Requests target times the multiplier, capped by the maximum, but never less than the target.
    /// With target 20 and multiplier 3, a maximum of 50 gives min(60, 50) = 50; a maximum of 10
    /// gives min(60, 10) = 10, raised back to 20. Null settings fall back to a default
    /// KeywordGenerationSettings.
    /// </summary>
    internal static int CalculateRequestedCandidateCount(
        int targetCount,
        KeywordGenerationSettings? generationSettings)
    {
        var settings = generationSettings ?? new KeywordGenerationSettings();
        var candidateLimit = Math.Min(
            targetCount * settings.EffectiveCandidateMultiplier,
            settings.EffectiveMaxGeneratedCandidates);
        return Math.Max(targetCount, candidateLimit);
    }

    /// <summary>
    /// Keeps the parsed order, skips entries whose normalized text is blank, and stops once the
    /// requested count of candidates is collected. Position and weight come from the index in the
    /// parsed list, so skipped entries leave gaps in Position.
    /// </summary>
    internal static IReadOnlyList<KeywordCandidate> ParseCandidates(
        string rawResponse,
        bool singleWordOnly,
        int requestedCandidateCount,
        AiJsonExtractor? jsonExtractor = null)
    {
        var parsedKeywords = TryParseJsonCandidates(rawResponse, singleWordOnly, jsonExtractor)
                             ?? ParseFallbackCandidates(rawResponse, singleWordOnly);
        if (parsedKeywords.Count == 0)
        {
            return Array.Empty<KeywordCandidate>();
        }

        // A zero or negative request still allows one candidate and keeps the weight formula from
        // dividing by zero.
        var totalRequestedCandidates = Math.Max(1, requestedCandidateCount);
        var results = new List<KeywordCandidate>(Math.Min(parsedKeywords.Count, totalRequestedCandidates));

        for (var i = 0; i < parsedKeywords.Count && results.Count < totalRequestedCandidates; i++)
        {
            var text = parsedKeywords[i];
            var normalized = KeywordNormalizationService.NormalizeKeywordText(text);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                continue;
            }

            // Weight uses the parsed index, not the number kept so far. With 50 requested, index 0
            // gives 1.0, index 10 gives 1 - 10/49 ≈ 0.80, and index 49 gives 0.
            var weight = ComputeInitialWeight(i, totalRequestedCandidates);
            results.Add(new KeywordCandidate
            {
                Text = text,
                NormalizedText = normalized,
                Source = "generation",
                InitialWeight = weight,
                Keyword = text,
                Position = i,
                IsFallback = false,
                GenerationScore = weight
            });
        }

        return results;
    }

    /// <summary>
    /// Puts the trimmed context prompt and a blank line before the template, then fills its
    /// placeholders by exact ordinal match. Empty required or excluded sections become empty
    /// strings, and the final result is trimmed. Counts are formatted with the invariant culture so
    /// digits do not depend on the machine's locale.
    /// </summary>
    private static string BuildPrompt(
        string layeredContextPrompt,
        string instructionTemplate,
        AttributionPromptSettings promptSettings,
        int targetCount,
        int requestedCandidateCount)
    {
        var builder = new StringBuilder(layeredContextPrompt.Length + instructionTemplate.Length + 256);

        if (!string.IsNullOrWhiteSpace(layeredContextPrompt))
        {
            builder.AppendLine(layeredContextPrompt.Trim());
            builder.AppendLine();
        }

        builder.Append(instructionTemplate
            .Replace("{{language}}", NormalizeLanguage(promptSettings.Language), StringComparison.Ordinal)
            .Replace("{{target_count}}", targetCount.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{{generation_count}}", requestedCandidateCount.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{{keyword_format_rule}}", BuildKeywordFormatRule(promptSettings.SingleWordKeywordsOnly), StringComparison.Ordinal)
            .Replace("{{required_keywords_section}}", BuildRequiredKeywordsSection(promptSettings.RequiredKeywords), StringComparison.Ordinal)
            .Replace("{{excluded_keywords_section}}", BuildExcludedKeywordsSection(promptSettings.ExcludedKeywords), StringComparison.Ordinal));

        return builder.ToString().Trim();
    }

    /// <summary>
    /// A blank language falls back to English; any other value is passed through trimmed.
    /// </summary>
    private static string NormalizeLanguage(string? language)
    {
        return string.IsNullOrWhiteSpace(language)
            ? "English"
            : language.Trim();
    }

    private static string BuildKeywordFormatRule(bool singleWordOnly)
    {
        return singleWordOnly
            ? "Each keyword must be exactly one unique word. Do not return phrases."
            : "Keywords may be single words or short multi-word phrases when they carry distinct meaning.";
    }

    private static string BuildRequiredKeywordsSection(string? requiredKeywords)
    {
        return string.IsNullOrWhiteSpace(requiredKeywords)
            ? string.Empty
            : "Required keywords to include when visually justified: " + requiredKeywords.Trim();
    }

    private static string BuildExcludedKeywordsSection(string? excludedKeywords)
    {
        return string.IsNullOrWhiteSpace(excludedKeywords)
            ? string.Empty
            : "Excluded keywords to avoid: " + excludedKeywords.Trim();
    }

    /// <summary>
    /// Null tells the caller no usable JSON list was found, so the plain-text fallback runs. A JSON
    /// keyword list that parses to nothing also ends here as null. Without an extractor, only the
    /// whole reply is tried as JSON.
    /// </summary>
    private static IReadOnlyList<string>? TryParseJsonCandidates(
        string rawResponse,
        bool singleWordOnly,
        AiJsonExtractor? jsonExtractor)
    {
        if (string.IsNullOrWhiteSpace(rawResponse))
        {
            return null;
        }

        if (TryReadJsonCandidateList(rawResponse, singleWordOnly, out var directValues))
        {
            return directValues;
        }

        var extractedObject = jsonExtractor?.ExtractFirstJsonObject(rawResponse);
        if (!string.IsNullOrWhiteSpace(extractedObject)
            && TryReadJsonCandidateList(extractedObject, singleWordOnly, out var extractedValues))
        {
            return extractedValues;
        }

        return null;
    }

    /// <summary>
    /// Malformed JSON is swallowed and reported as false. An object root is searched for a
    /// keyword-named property, an array root is read directly, and any other root kind yields
    /// false.
    /// </summary>
    private static bool TryReadJsonCandidateList(string rawJson, bool singleWordOnly, out IReadOnlyList<string> values)
    {
        try
        {
            using var document = JsonDocument.Parse(rawJson);
            var root = document.RootElement;

            if (root.ValueKind == JsonValueKind.Object
                && TryGetKeywordArray(root, singleWordOnly, out values))
            {
                return true;
            }

            if (root.ValueKind == JsonValueKind.Array)
            {
                values = ParseKeywordArray(root, singleWordOnly);
                return values.Count > 0;
            }
        }
        catch (JsonException)
        {
        }

        values = Array.Empty<string>();
        return false;
    }

    /// <summary>
    /// The first keyword-named property holding an array or a string decides the result; if it
    /// yields no values, false is returned without looking at later properties. Keyword-named
    /// properties of other kinds are skipped.
    /// </summary>
    private static bool TryGetKeywordArray(JsonElement root, bool singleWordOnly, out IReadOnlyList<string> values)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (!IsKeywordPropertyName(property.Name))
            {
                continue;
            }

            if (property.Value.ValueKind == JsonValueKind.Array)
            {
                values = ParseKeywordArray(property.Value, singleWordOnly);
                return values.Count > 0;
            }

            if (property.Value.ValueKind == JsonValueKind.String)
            {
                // A single string value is split by the shared keyword text parser, so one
                // comma-separated string can yield several keywords.
                values = AttributionMetadataDraft.ParseKeywordText(property.Value.GetString(), singleWordOnly);
                return values.Count > 0;
            }
        }

        values = Array.Empty<string>();
        return false;
    }

    /// <summary>
    /// String items may each expand into several keywords through the shared parser. Object items
    /// contribute their first keyword-named string property, and any other item kinds, including
    /// nested arrays, are ignored.
    /// </summary>
    private static IReadOnlyList<string> ParseKeywordArray(
        JsonElement array,
        bool singleWordOnly)
    {
        var values = new List<string>();
        foreach (var item in array.EnumerateArray())
        {
            switch (item.ValueKind)
            {
                case JsonValueKind.String:
                    values.AddRange(AttributionMetadataDraft.ParseKeywordText(item.GetString(), singleWordOnly));
                    break;

                case JsonValueKind.Object:
                    var nestedValue = ReadKeywordObjectValue(item);
                    if (!string.IsNullOrWhiteSpace(nestedValue))
                    {
                        values.AddRange(AttributionMetadataDraft.ParseKeywordText(nestedValue, singleWordOnly));
                    }
                    break;
            }
        }

        return values;
    }

    /// <summary>
    /// Returns the first keyword-named property holding a string, trimmed; an empty string means
    /// none was found, and the caller then adds nothing.
    /// </summary>
    private static string ReadKeywordObjectValue(JsonElement item)
    {
        foreach (var property in item.EnumerateObject())
        {
            if (!IsKeywordPropertyName(property.Name))
            {
                continue;
            }

            if (property.Value.ValueKind == JsonValueKind.String)
            {
                return property.Value.GetString()?.Trim() ?? string.Empty;
            }
        }

        return string.Empty;
    }

    private static bool IsKeywordPropertyName(string propertyName)
    {
        // Strips every non-letter, non-digit character and lowercases, so "Key_Words" matches as
        // "keywords" and "TAG" as "tag".
        var normalizedName = new string(propertyName.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        return normalizedName is "keywords" or "keyword" or "tags" or "tag" or "text";
    }

    /// <summary>
    /// Treats the entire reply as keyword text; a blank reply yields an empty list, which
    /// ParseCandidates returns as no candidates.
    /// </summary>
    private static IReadOnlyList<string> ParseFallbackCandidates(string rawResponse, bool singleWordOnly)
    {
        if (string.IsNullOrWhiteSpace(rawResponse))
        {
            return Array.Empty<string>();
        }

        return AttributionMetadataDraft.ParseKeywordText(rawResponse, singleWordOnly);
    }

    /// <summary>
    /// Falls linearly from 1 at the first index to 0 at index count - 1; the clamp keeps any index
    /// at or past that end at 0.
    /// </summary>
    private static double ComputeInitialWeight(int index, int count)
    {
        if (count <= 1)
        {
            return 1d;
        }

        return Math.Clamp(1d - (double)index / (count - 1), 0d, 1d);
    }

    /// <summary>
    /// Checks existence before reading the timestamp. A cached entry is reused only when its ticks
    /// match the file's current last-write time exactly. Empty content throws and is not cached, so
    /// a later call rereads the file.
    /// </summary>
    private async Task<string> ReadRequiredTextAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"Prompt resource file was not found: '{path}'.", path);
        }

        var lastWriteTicks = File.GetLastWriteTimeUtc(path).Ticks;
        if (_fileCache.TryGetValue(path, out var cached) && cached.LastWriteTicks == lastWriteTicks)
        {
            return cached.Content;
        }

        var content = (await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false)).Trim();
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new InvalidOperationException($"Prompt resource is empty: '{path}'.");
        }

        _fileCache[path] = new CachedTextFile(lastWriteTicks, content);
        return content;
    }

    private static string ResolveDirectory(string directoryName)
    {
        return AiContentDirectory.Resolve(directoryName);
    }

    /// <summary>
    /// Ticks are stored as a long so a cache hit needs only one integer comparison.
    /// </summary>
    private sealed record CachedTextFile(long LastWriteTicks, string Content);
}
