/*
 * Generates stock-photo metadata (title, headline, description, categories and keywords) for one
 * image file by prompting a local LLM with the image attached and parsing its reply.
 * GenerateMetadataAsync builds a single base prompt from the global context and the per-request
 * settings. It calls the model up to three times, adding a retry notice whenever Title, Headline
 * or Description come back blank. Each reply passes through a parse cascade: whole-text JSON, then
 * the outermost brace-delimited substring, then "Field: value" lines. A reply that passes
 * validation has its keywords handed to the keyword processing service, which normalizes and ranks
 * them before the result is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// Implements IImageAttributionService with no mutable state of its own; every call gets its debug
/// flag, global context and prompt afresh, so concurrent calls share only the injected services.
/// </summary>
[Obsolete("Legacy implementation kept for reference. The application uses ResilientImageAttributionService via DI.")]
public sealed class ImageAttributionService : IImageAttributionService
{
    /// <summary>
    /// Counts every model call, not only the retries, so a value of 3 means at most three
    /// GenerateAsync calls per image.
    /// </summary>
    private const int MaxIncompleteResponseAttempts = 3;
    private readonly ILocalLlmService _localLlmService;
    private readonly IGlobalContextService _globalContextService;
    private readonly IKeywordProcessingService _keywordProcessingService;
    private readonly INavigationStateService _navigationStateService;
    private readonly ILogger<ImageAttributionService> _logger;

    public ImageAttributionService(
        ILocalLlmService localLlmService,
        IGlobalContextService globalContextService,
        IKeywordProcessingService keywordProcessingService,
        INavigationStateService navigationStateService,
        ILogger<ImageAttributionService> logger)
    {
        _localLlmService = localLlmService;
        _globalContextService = globalContextService;
        _keywordProcessingService = keywordProcessingService;
        _navigationStateService = navigationStateService;
        _logger = logger;
    }

    public Task<ImageAttributionResult> GenerateMetadataAsync(string imagePath, CancellationToken ct)
    {
        // Uses a freshly constructed AttributionPromptSettings, so whatever defaults that type's
        // constructor sets decide the language, style, tone and keyword count.
        return GenerateMetadataAsync(imagePath, new AttributionPromptSettings(), ct);
    }

    public async Task<ImageAttributionResult> GenerateMetadataAsync(string imagePath, AttributionPromptSettings settings, CancellationToken ct)
    {
        // Both guards return a failed result rather than throwing, so a missing file never reaches
        // the model and never enters the try block.
        if (string.IsNullOrWhiteSpace(imagePath))
            return new ImageAttributionResult { IsSuccess = false, ErrorMessage = "Image path is empty." };
        if (!File.Exists(imagePath))
            return new ImageAttributionResult { IsSuccess = false, ErrorMessage = "The selected image file no longer exists." };

        try
        {
            // The comparison with true treats a null or false setting the same way, so debug
            // logging is on only when the flag is explicitly enabled.
            var debugLoggingEnabled = await _navigationStateService.GetDebugLoggingEnabledAsync(ct).ConfigureAwait(false) == true;
            // The base prompt is built once and reused as the prefix of every retry prompt, so the
            // global context is read only once per call even if the model is asked three times.
            var basePrompt = BuildPrompt(settings, _globalContextService.GetContext());
            var missingFieldsMessage = string.Empty;

            for (var attempt = 1; attempt <= MaxIncompleteResponseAttempts; attempt++)
            {
                // Attempt 1 sends the plain prompt, and later attempts send the same prompt with a
                // notice naming the fields that the previous reply left empty.
                var prompt = attempt == 1
                    ? basePrompt
                    : BuildIncompleteResponseRetryPrompt(basePrompt, missingFieldsMessage, attempt, MaxIncompleteResponseAttempts);

                var raw = await _localLlmService.GenerateAsync(prompt, [imagePath], ct).ConfigureAwait(false);
                // Parsing never throws for malformed replies; an empty reply yields
                // IsSuccess=false with no title, which then fails validation below and consumes an
                // attempt like any other incomplete reply.
                var parsed = ParseAttributionResponse(raw, settings);

                // Only Title, Headline and Description decide whether to retry; missing categories
                // or too few keywords are accepted at this point.
                if (TryValidateRequiredFields(parsed, out var attemptMissingFieldsMessage))
                {
                    if (debugLoggingEnabled)
                    {
                        // The requested count is logged after the same 5–100 clamp used by the
                        // prompt, so for example a setting of 3 is logged as 5.
                        _logger.LogInformation(
                            "[AI DEBUG] Keyword post-processing initial parse {ImagePath} requested={RequestedCount} singleWordOnly={SingleWordOnly} parsedStructured={ParsedStructuredOutput} rawKeywordCount={RawKeywordCount} keywords={@Keywords}",
                            imagePath,
                            Math.Clamp(settings.KeywordsCount, 5, 100),
                            settings.SingleWordKeywordsOnly,
                            parsed.ParsedStructuredOutput,
                            parsed.Keywords.Count,
                            parsed.Keywords);
                    }

                    var initialResult = new ImageAttributionResult
                    {
                        IsSuccess = parsed.IsSuccess,
                        ErrorMessage = parsed.ErrorMessage,
                        ParsedStructuredOutput = parsed.ParsedStructuredOutput,
                        Title = parsed.Title,
                        Headline = parsed.Headline,
                        Description = parsed.Description,
                        PrimaryCategory = parsed.PrimaryCategory,
                        SupplementalCategories = parsed.SupplementalCategories,
                        Keywords = parsed.Keywords,
                        RawRequest = basePrompt,
                        RawResponse = parsed.RawResponse
                    };

                    // Keyword ranking runs only on a reply that passed validation; that step
                    // returns either this result unchanged or a copy with the processed keyword
                    // list.
                    return await EnsureRequestedKeywordCountAsync(imagePath, settings, initialResult, debugLoggingEnabled, ct).ConfigureAwait(false);
                }

                // Kept across iterations so the next retry prompt and the final error message name
                // the fields missing from the most recent attempt.
                missingFieldsMessage = attemptMissingFieldsMessage;
                _logger.LogWarning(
                    "AI attribution response missing required fields for {ImagePath} on attempt {Attempt}/{MaxAttempts}: {MissingFields}. ParsedStructured={ParsedStructuredOutput}{NewLine}{RawResponse}",
                    imagePath,
                    attempt,
                    MaxIncompleteResponseAttempts,
                    attemptMissingFieldsMessage,
                    parsed.ParsedStructuredOutput,
                    Environment.NewLine,
                    parsed.RawResponse ?? string.Empty);
            }

            // Reached only after all three attempts came back without the required fields; the
            // error message names the fields missing from the last attempt.
            return new ImageAttributionResult
            {
                IsSuccess = false,
                ErrorMessage = string.IsNullOrWhiteSpace(missingFieldsMessage)
                    ? "The AI model did not return Title, Headline, and Description."
                    : $"The AI model returned an incomplete response: {missingFieldsMessage}"
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            _logger.LogWarning(ex, "AI metadata generation failed for {ImagePath}", imagePath);
            return new ImageAttributionResult { IsSuccess = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Assembles the prompt in a fixed order: global context, then user hints, then the
    /// instructions and the JSON shape. The clamp keeps the requested keyword minimum between 5 and
    /// 100, so 0 becomes 5 and 250 becomes 100.
    /// </summary>
    private static string BuildPrompt(AttributionPromptSettings settings, string globalContext)
    {
        var keywordCount = Math.Clamp(settings.KeywordsCount, 5, 100);
        var builder = new StringBuilder();
        AppendGlobalContext(builder, globalContext);
        AppendUserContext(builder, settings);

        builder.AppendLine("You are a stock photography metadata generator.");
        builder.AppendLine();
        builder.AppendLine("You DO have access to the attached image.");
        builder.AppendLine("Use the image itself as the primary source of truth.");
        builder.AppendLine("If the context is weak, stay conservative and do not invent highly specific facts.");
        builder.AppendLine();
        // A blank language setting falls back to English, and anything else is passed through
        // trimmed.
        builder.AppendLine($"Language: {NormalizeFreeText(settings.Language, "English")}");
        builder.AppendLine($"Style: {MapStyle(settings.Style)}");
        builder.AppendLine($"Tone: {MapTone(settings.Tone)}");
        if (!string.IsNullOrWhiteSpace(settings.RequiredKeywords))
            builder.AppendLine($"Required keywords: {settings.RequiredKeywords.Trim()}");
        if (!string.IsNullOrWhiteSpace(settings.ExcludedKeywords))
            builder.AppendLine($"Excluded keywords: {settings.ExcludedKeywords.Trim()}");
        builder.AppendLine();
        builder.AppendLine("Produce:");
        builder.AppendLine("1. Title (short, descriptive)");
        builder.AppendLine("2. IPTC Headline (short editorial-style headline)");
        builder.AppendLine("3. Primary Category Code (choose one code from the approved list)");
        // The prompt always asks for exactly three supplemental categories, matching the limit of
        // 3 that the parsers pass to NormalizeCategorySelection.
        builder.AppendLine("4. Supplemental Categories (exactly 3 distinct free-text additional categories)");
        builder.AppendLine("5. Description (1-2 sentences)");
        builder.AppendLine($"6. Keywords (minimum {keywordCount} keywords in the JSON array)");
        builder.AppendLine();
        builder.AppendLine("Rules:");
        builder.AppendLine("- Title, headline, primaryCategoryCode, supplementalCategories, and description are mandatory and must never be empty");
        builder.AppendLine("- primaryCategoryCode must be one of: ACE, CLJ, DIS, FIN, EDU, EVN, HTH, HUM, LAB, LIF, POL, REL, SCI, SOI, SPO");
        builder.AppendLine("- supplementalCategories must contain exactly 3 entries");
        builder.AppendLine("- return 1 primaryCategoryCode plus 3 supplementalCategories, for a total of 4 category outputs");
        builder.AppendLine("- no generic words like 'image' or 'photo'");
        builder.AppendLine("- keywords must be relevant and specific");
        builder.AppendLine("- avoid duplicates");
        // The two branches differ in what counts as one keyword, and the single-word flag is
        // passed again to the keyword parsers and the keyword processing service, so prompt and
        // post-processing apply the same rule.
        if (settings.SingleWordKeywordsOnly)
        {
            builder.AppendLine("- every keyword must be exactly one unique word");
            builder.AppendLine("- do not use phrases, multi-word tags, or comma-separated sublists inside one keyword");
            builder.AppendLine($"- return at least {keywordCount} unique single-word keywords");
            builder.AppendLine("- more are allowed only when they are all relevant, distinct, and clearly supported by the image");
        }
        else
        {
            builder.AppendLine("- one keyword entry may be either a single word or a multi-word phrase");
            builder.AppendLine("- each array item counts as exactly one keyword, even if it is a phrase");
            builder.AppendLine($"- return at least {keywordCount} unique keyword entries");
            builder.AppendLine("- more are allowed only when they are all relevant, distinct, and clearly supported by the image");
        }
        // The property names in this template are the ones TryParseStructuredJson reads first; the
        // parser also accepts a few alternative names as fallbacks.
        builder.AppendLine("- output ONLY valid JSON in this exact shape:");
        builder.AppendLine("{");
        builder.AppendLine("  \"title\": \"...\",");
        builder.AppendLine("  \"headline\": \"...\",");
        builder.AppendLine("  \"primaryCategoryCode\": \"...\",");
        builder.AppendLine("  \"supplementalCategories\": [\"...\", \"...\", \"...\"],");
        builder.AppendLine("  \"description\": \"...\",");
        builder.AppendLine("  \"keywords\": [\"...\", \"...\"]");
        builder.AppendLine("}");
        return builder.ToString();
    }

    /// <summary>
    /// The capacity estimate of the base length plus 256 only presizes the builder; a longer notice
    /// still fits because StringBuilder grows as needed.
    /// </summary>
    private static string BuildIncompleteResponseRetryPrompt(string basePrompt, string missingFieldsMessage, int attempt, int maxAttempts)
    {
        var builder = new StringBuilder(basePrompt.Length + 256);
        // TrimEnd strips trailing line breaks from the base prompt so that exactly one blank line
        // separates it from the retry notice.
        builder.AppendLine(basePrompt.TrimEnd());
        builder.AppendLine();
        builder.AppendLine("IMPORTANT: Your previous response was invalid.");
        // The missing-fields line is omitted when the message is blank, leaving only the generic
        // notice and the attempt counter such as "Retry attempt: 2/3".
        if (!string.IsNullOrWhiteSpace(missingFieldsMessage))
            builder.AppendLine($"Missing or empty fields: {missingFieldsMessage}");
        builder.AppendLine($"Retry attempt: {attempt}/{maxAttempts}");
        builder.AppendLine("Return the full JSON object again.");
        builder.AppendLine("Do not omit title, headline, or description.");
        builder.AppendLine("Do not add markdown, code fences, explanations, or any text outside the JSON object.");
        return builder.ToString();
    }

    /// <summary>
    /// Builds a follow-up prompt that asks only for extra keywords, listing the existing ones for
    /// the model to avoid. The count is clamped to 1–100, so asking for 0 still requests 1 and
    /// asking for 500 requests 100.
    /// </summary>
    private static string BuildKeywordTopUpPrompt(AttributionPromptSettings settings, string globalContext, IReadOnlyList<string> existingKeywords, int missingCount)
    {
        var count = Math.Clamp(missingCount, 1, 100);
        var builder = new StringBuilder();
        AppendGlobalContext(builder, globalContext);
        AppendUserContext(builder, settings);
        builder.AppendLine("You are continuing stock photography metadata generation for the same attached image.");
        builder.AppendLine("Generate only additional keywords that are not already present in the existing list.");
        builder.AppendLine("Use the attached image itself as the primary source of truth.");
        builder.AppendLine();
        builder.AppendLine($"Language: {NormalizeFreeText(settings.Language, "English")}");
        builder.AppendLine($"Style: {MapStyle(settings.Style)}");
        builder.AppendLine($"Tone: {MapTone(settings.Tone)}");
        if (!string.IsNullOrWhiteSpace(settings.RequiredKeywords))
            builder.AppendLine($"Required keywords: {settings.RequiredKeywords.Trim()}");
        if (!string.IsNullOrWhiteSpace(settings.ExcludedKeywords))
            builder.AppendLine($"Excluded keywords: {settings.ExcludedKeywords.Trim()}");
        builder.AppendLine();
        builder.AppendLine("Existing keywords to avoid duplicating:");
        // An empty list is written as "(none)" so the section header is never followed by a blank
        // line.
        builder.AppendLine(existingKeywords.Count == 0 ? "(none)" : string.Join(", ", existingKeywords));
        builder.AppendLine();
        builder.AppendLine($"Return exactly {count} ADDITIONAL keyword entries in JSON.");
        builder.AppendLine("Do not repeat any existing keyword or near-duplicate.");
        if (settings.SingleWordKeywordsOnly)
        {
            builder.AppendLine("- every returned keyword must be exactly one unique word");
            builder.AppendLine("- do not use phrases or multi-word tags");
        }
        else
        {
            builder.AppendLine("- each returned array item may be either one word or one multi-word phrase");
            builder.AppendLine("- each array item counts as exactly one keyword entry");
        }
        builder.AppendLine("- output ONLY valid JSON in this exact shape:");
        builder.AppendLine("{");
        builder.AppendLine("  \"keywords\": [\"...\", \"...\"]");
        builder.AppendLine("}");
        return builder.ToString();
    }

    /// <summary>
    /// Blank or null context adds nothing, not even the separating blank line, so the prompt then
    /// starts directly with the user hints or the instructions.
    /// </summary>
    private static void AppendGlobalContext(StringBuilder builder, string globalContext)
    {
        if (string.IsNullOrWhiteSpace(globalContext))
            return;

        builder.AppendLine(globalContext.Trim());
        builder.AppendLine();
    }

    /// <summary>
    /// Writes the optional Place, Object and Prompt hints under one header, and writes nothing at
    /// all when all three are blank.
    /// </summary>
    private static void AppendUserContext(StringBuilder builder, AttributionPromptSettings settings)
    {
        var place = NormalizeOptionalContext(settings.PlaceHint);
        var obj = NormalizeOptionalContext(settings.ObjectHint);
        // PromptHint takes precedence; ContextHint is used only when PromptHint is null, empty or
        // whitespace, and the two are never both written.
        var prompt = NormalizeOptionalContext(settings.PromptHint) ?? NormalizeOptionalContext(settings.ContextHint);

        if (place is null && obj is null && prompt is null)
            return;

        builder.AppendLine("User-provided context:");
        if (place is not null)
            builder.AppendLine($"Place: {place}");
        if (obj is not null)
            builder.AppendLine($"Object: {obj}");
        if (prompt is not null)
            builder.AppendLine($"Prompt: {prompt}");
        builder.AppendLine();
        // The instruction to keep place and object names verbatim is added only when at least one
        // of them was supplied; a prompt hint alone does not trigger it.
        if (place is not null || obj is not null)
        {
            builder.AppendLine("Use the provided Place and Object names organically and explicitly in the Title, IPTC Headline, and Description whenever they are supplied.");
            builder.AppendLine("Do not omit them, replace them with synonyms, or generalize them away.");
        }
        // The casing rules are written whenever any hint is present, including a prompt hint
        // alone.
        builder.AppendLine("If you reuse names, titles, brands, places, objects, or other proper nouns from the user-provided context in the Title, IPTC Headline, or Description, preserve their original capitalization and casing exactly as written by the user.");
        builder.AppendLine("Do not normalize, lowercase, or restyle the casing of such names.");
        builder.AppendLine("If the user-provided context gives a concrete relevant subject name or title, prefer to use it in the Title.");
        builder.AppendLine();
    }

    /// <summary>
    /// Collapses whitespace-only input to null so the callers can use ?? and null checks to test
    /// presence.
    /// </summary>
    private static string? NormalizeOptionalContext(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string NormalizeFreeText(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// Any style value not listed here, including Neutral or an out-of-range enum value, is written
    /// as "Neutral".
    /// </summary>
    private static string MapStyle(AttributionPromptStyle style) => style switch
    {
        AttributionPromptStyle.Seo => "SEO",
        AttributionPromptStyle.Minimal => "Minimal",
        AttributionPromptStyle.Creative => "Creative",
        _ => "Neutral"
    };

    /// <summary>
    /// Tones other than Commercial and Emotional fall back to "Factual".
    /// </summary>
    private static string MapTone(AttributionPromptTone tone) => tone switch
    {
        AttributionPromptTone.Commercial => "Commercial",
        AttributionPromptTone.Emotional => "Emotional",
        _ => "Factual"
    };

    /// <summary>
    /// Despite the name, this method requests no extra keywords from the model. It passes the
    /// model's keywords and the clamped count to the keyword processing service and adopts that
    /// service's list, order included, as the final keywords.
    /// </summary>
    private async Task<ImageAttributionResult> EnsureRequestedKeywordCountAsync(
        string imagePath,
        AttributionPromptSettings settings,
        ImageAttributionResult initialResult,
        bool debugLoggingEnabled,
        CancellationToken ct)
    {
        // A failed initial result is returned untouched, so its error message and empty fields
        // reach the caller without keyword processing.
        if (!initialResult.IsSuccess)
        {
            if (debugLoggingEnabled)
                _logger.LogInformation("[AI DEBUG] Keyword post-processing skipped for {ImagePath} because initial attribution failed: {ErrorMessage}", imagePath, initialResult.ErrorMessage ?? "(no error message)");
            return initialResult;
        }

        // This uses the same 5–100 clamp as BuildPrompt, so the processing service receives the
        // same target that the model was asked for.
        var requestedCount = Math.Clamp(settings.KeywordsCount, 5, 100);
        // The list is copied so that the service receives a separate List instance, and the debug
        // log can compare the raw keywords with the final ones.
        var rawInitialKeywords = initialResult.Keywords.ToList();
        List<KeywordScore> processed;
        try
        {
            processed = await _keywordProcessingService.ProcessKeywordsAsync(
                imagePath,
                rawInitialKeywords,
                requestedCount,
                settings.SingleWordKeywordsOnly,
                ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Keyword post-processing failed for {ImagePath}; returning the model keywords without CLIP re-ranking.",
                imagePath);
            return initialResult;
        }

        // Only the keyword text is kept; the scores appear only in the debug log below.
        var finalKeywords = processed
            .Select(item => item.Keyword)
            .ToList();

        if (debugLoggingEnabled)
        {
            _logger.LogInformation(
                "[AI DEBUG] Keyword post-processing normalized and ranked set for {ImagePath} requested={RequestedCount} singleWordOnly={SingleWordOnly} rawCount={RawCount} finalCount={FinalCount} rawKeywords={@RawKeywords} finalKeywords={@FinalKeywords} scoredKeywords={@ScoredKeywords}",
                imagePath,
                requestedCount,
                settings.SingleWordKeywordsOnly,
                rawInitialKeywords.Count,
                finalKeywords.Count,
                rawInitialKeywords,
                finalKeywords,
                processed.Select(item => new { item.Keyword, item.ClipScore }).ToList());
        }

        // Copies every other field from the initial result and replaces only Keywords, because the
        // result is built with object initializers rather than changed in place.
        return new ImageAttributionResult
        {
            IsSuccess = initialResult.IsSuccess,
            ErrorMessage = initialResult.ErrorMessage,
            ParsedStructuredOutput = initialResult.ParsedStructuredOutput,
            Title = initialResult.Title,
            Headline = initialResult.Headline,
            Description = initialResult.Description,
            PrimaryCategory = initialResult.PrimaryCategory,
            SupplementalCategories = initialResult.SupplementalCategories,
            Keywords = finalKeywords,
            RawRequest = initialResult.RawRequest,
            RawResponse = initialResult.RawResponse
        };
    }

    /// <summary>
    /// Tries three parse strategies in order: the whole reply as JSON, then the outermost
    /// brace-delimited substring as JSON, then "Field: value" lines. If none yields anything, the
    /// method returns a success with only RawResponse set; that result then fails
    /// TryValidateRequiredFields in the caller and is retried.
    /// </summary>
    private static ImageAttributionResult ParseAttributionResponse(string response, AttributionPromptSettings settings)
    {
        // Both a null reply and a whitespace-only reply end up as an empty string here and produce
        // the failed result below.
        var raw = response?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
            return new ImageAttributionResult { IsSuccess = false, ErrorMessage = "The local model returned an empty response." };

        if (TryParseStructuredJson(raw, settings, out var structured))
            return structured;

        // Handles replies that wrap the JSON in prose or code fences. For example, for the reply
        // "```json\n{...}\n```" the first parse fails, while the substring from the first '{' to
        // the last '}' parses cleanly.
        var embeddedJson = ExtractJsonObject(raw);
        if (!string.IsNullOrWhiteSpace(embeddedJson) && TryParseStructuredJson(embeddedJson, settings, out structured))
        {
            // The copy keeps every parsed field but sets RawResponse to the full reply rather than
            // the extracted substring, so logs show exactly what the model sent.
            return new ImageAttributionResult
            {
                IsSuccess = structured.IsSuccess,
                ErrorMessage = structured.ErrorMessage,
                ParsedStructuredOutput = structured.ParsedStructuredOutput,
                Title = structured.Title,
                Headline = structured.Headline,
                Description = structured.Description,
                PrimaryCategory = structured.PrimaryCategory,
                SupplementalCategories = structured.SupplementalCategories,
                Keywords = structured.Keywords,
                RawResponse = raw
            };
        }

        var heuristic = ParseHeuristicText(raw, settings);
        if (heuristic is not null)
            return heuristic;

        return new ImageAttributionResult
        {
            IsSuccess = true,
            ParsedStructuredOutput = false,
            RawResponse = raw
        };
    }

    /// <summary>
    /// Returns false only for text that is not valid JSON or whose root is not an object. Any JSON
    /// object succeeds, even one with none of the expected properties; in that case the fields come
    /// back empty and validation in the caller rejects the result.
    /// </summary>
    private static bool TryParseStructuredJson(string raw, AttributionPromptSettings settings, out ImageAttributionResult result)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                result = null!;
                return false;
            }

            // A property that is missing or holds a non-string value, such as a number or an
            // array, is read as an empty string rather than causing a failure.
            var title = root.TryGetProperty("title", out var titleElement) && titleElement.ValueKind == JsonValueKind.String
                ? titleElement.GetString() ?? string.Empty
                : string.Empty;
            var headline = root.TryGetProperty("headline", out var headlineElement) && headlineElement.ValueKind == JsonValueKind.String
                ? headlineElement.GetString() ?? string.Empty
                : string.Empty;
            var description = root.TryGetProperty("description", out var descElement) && descElement.ValueKind == JsonValueKind.String
                ? descElement.GetString() ?? string.Empty
                : string.Empty;
            // The primary category and the candidate list are read separately, with their own
            // fallback property names, and then combined into a final selection with a limit of 3
            // supplemental entries.
            var categorySelection = AttributionMetadataDraft.NormalizeCategorySelection(
                ReadPrimaryCategory(root),
                ParseCategories(root),
                3);
            var keywords = ParseKeywords(root, settings.SingleWordKeywordsOnly);

            result = new ImageAttributionResult
            {
                IsSuccess = true,
                ParsedStructuredOutput = true,
                Title = title.Trim(),
                Headline = headline.Trim(),
                Description = description.Trim(),
                PrimaryCategory = categorySelection.PrimaryCategory,
                SupplementalCategories = categorySelection.SupplementalCategories,
                Keywords = keywords,
                RawResponse = raw
            };
            return true;
        }
        catch (JsonException)
        {
            result = null!;
            return false;
        }
    }

    /// <summary>
    /// Accepts keywords either as a JSON array, of which only the string items are kept, or as one
    /// delimited string. Any other kind, such as an object or a number, yields an empty list, as
    /// does a missing property.
    /// </summary>
    private static IReadOnlyList<string> ParseKeywords(JsonElement root, bool singleWordOnly)
    {
        if (!root.TryGetProperty("keywords", out var keywordsElement))
            return Array.Empty<string>();

        if (keywordsElement.ValueKind == JsonValueKind.Array)
        {
            return AttributionMetadataDraft.NormalizeKeywords(keywordsElement.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString())
                .ToArray(), singleWordOnly);
        }

        if (keywordsElement.ValueKind == JsonValueKind.String)
            return AttributionMetadataDraft.ParseKeywordText(keywordsElement.GetString(), singleWordOnly);

        return Array.Empty<string>();
    }

    /// <summary>
    /// Takes everything from the first '{' to the last '}' inclusive, so "Here: {\"title\":\"x\"}
    /// thanks" yields {"title":"x"}. Two separate objects in one reply produce a span covering
    /// both, which fails to parse and falls through to the line-based parser.
    /// </summary>
    private static string? ExtractJsonObject(string raw)
    {
        var start = raw.IndexOf('{');
        var end = raw.LastIndexOf('}');
        if (start < 0 || end <= start)
            return null;

        return raw[start..(end + 1)];
    }

    /// <summary>
    /// Scans each non-empty trimmed line for a known field prefix, compared case-insensitively, and
    /// takes the text after the first colon. A later line with the same prefix overwrites an
    /// earlier one. Returns null when no line produced any field, which tells the caller to use its
    /// bare fallback.
    /// </summary>
    private static ImageAttributionResult? ParseHeuristicText(string raw, AttributionPromptSettings settings)
    {
        var lines = raw
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToArray();
        if (lines.Length == 0)
            return null;

        string title = string.Empty;
        string headline = string.Empty;
        string description = string.Empty;
        string category = string.Empty;
        IReadOnlyList<string> categories = Array.Empty<string>();
        IReadOnlyList<string> keywords = Array.Empty<string>();

        foreach (var line in lines)
        {
            // The order of the checks matters: the "primary category code" prefix is tested before
            // the shorter "category" one, and "supplemental categories" is tested separately
            // because it does not start with "category".
            if (line.StartsWith("title", StringComparison.OrdinalIgnoreCase))
                title = ExtractFieldValue(line);
            else if (line.StartsWith("headline", StringComparison.OrdinalIgnoreCase))
                headline = ExtractFieldValue(line);
            else if (line.StartsWith("primary category code", StringComparison.OrdinalIgnoreCase)
                     || line.StartsWith("primary category", StringComparison.OrdinalIgnoreCase)
                     || line.StartsWith("category code", StringComparison.OrdinalIgnoreCase)
                     || line.StartsWith("category", StringComparison.OrdinalIgnoreCase))
                category = ExtractFieldValue(line);
            else if (line.StartsWith("supplemental categories", StringComparison.OrdinalIgnoreCase)
                     || line.StartsWith("additional categories", StringComparison.OrdinalIgnoreCase)
                     || line.StartsWith("categories", StringComparison.OrdinalIgnoreCase))
                categories = AttributionMetadataDraft.ParseCategoryText(ExtractFieldValue(line), 3);
            else if (line.StartsWith("description", StringComparison.OrdinalIgnoreCase))
                description = ExtractFieldValue(line);
            else if (line.StartsWith("keywords", StringComparison.OrdinalIgnoreCase))
                keywords = AttributionMetadataDraft.ParseKeywordText(ExtractFieldValue(line), settings.SingleWordKeywordsOnly);
        }

        // A result is produced only if at least one field or list came out non-empty, so prose
        // with no recognised field lines returns null.
        if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(headline) && string.IsNullOrWhiteSpace(description) && string.IsNullOrWhiteSpace(category) && categories.Count == 0 && keywords.Count == 0)
            return null;

        var normalizedCategorySelection = AttributionMetadataDraft.NormalizeCategorySelection(category, categories, 3);

        return new ImageAttributionResult
        {
            IsSuccess = true,
            ParsedStructuredOutput = false,
            Title = title,
            Headline = headline,
            Description = description,
            PrimaryCategory = normalizedCategorySelection.PrimaryCategory,
            SupplementalCategories = normalizedCategorySelection.SupplementalCategories,
            Keywords = keywords,
            RawResponse = raw
        };
    }

    /// <summary>
    /// Looks up the primary category under three property names in a fixed order:
    /// primaryCategoryCode, then primaryCategory, then category. For an array under "category" it
    /// takes the first non-blank string, so ["", "SCI", "EDU"] gives "SCI". If none is found it
    /// returns an empty string.
    /// </summary>
    private static string ReadPrimaryCategory(JsonElement root)
    {
        if (root.TryGetProperty("primaryCategoryCode", out var primaryCategoryCodeElement) && primaryCategoryCodeElement.ValueKind == JsonValueKind.String)
            return primaryCategoryCodeElement.GetString() ?? string.Empty;

        if (root.TryGetProperty("primaryCategory", out var primaryCategoryElement) && primaryCategoryElement.ValueKind == JsonValueKind.String)
            return primaryCategoryElement.GetString() ?? string.Empty;

        if (root.TryGetProperty("category", out var categoryElement))
        {
            if (categoryElement.ValueKind == JsonValueKind.String)
                return categoryElement.GetString() ?? string.Empty;
            if (categoryElement.ValueKind == JsonValueKind.Array)
                return categoryElement.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString())
                    .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item)) ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// The first of supplementalCategories, categories and category that exists as an array or a
    /// string wins. An empty array still wins, so {"supplementalCategories": [], "categories":
    /// ["x"]} yields an empty list. A property of any other type is skipped in favour of the next
    /// name.
    /// </summary>
    private static IReadOnlyList<string> ParseCategories(JsonElement root)
    {
        if (TryParseCategoryListProperty(root, "supplementalCategories", out var supplementalCategories))
            return supplementalCategories;

        if (TryParseCategoryListProperty(root, "categories", out var categories))
            return categories;

        if (TryParseCategoryListProperty(root, "category", out var category))
            return category;

        return Array.Empty<string>();
    }

    /// <summary>
    /// Returns true whenever the property exists as an array or a string, even if no usable entries
    /// remain; that is what stops ParseCategories from trying the next name.
    /// </summary>
    private static bool TryParseCategoryListProperty(JsonElement root, string propertyName, out IReadOnlyList<string> values)
    {
        if (!root.TryGetProperty(propertyName, out var element))
        {
            values = Array.Empty<string>();
            return false;
        }

        if (element.ValueKind == JsonValueKind.Array)
        {
            // Drops items that are not strings and blank strings, but keeps duplicates and the
            // original order, and applies no count limit at this stage.
            values = element.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item!)
                .ToArray();
            return true;
        }

        if (element.ValueKind == JsonValueKind.String)
        {
            // The string form is split with int.MaxValue as its limit argument, whereas the
            // line-based parser passes 3 for the same call.
            values = AttributionMetadataDraft.ParseCategoryText(element.GetString(), int.MaxValue);
            return true;
        }

        values = Array.Empty<string>();
        return false;
    }

    /// <summary>
    /// Splits at the first colon only, so "Title: Dawn: Harbor" yields "Dawn: Harbor". A line
    /// without a colon, such as "Title Dawn", yields an empty string.
    /// </summary>
    private static string ExtractFieldValue(string line)
    {
        var separator = line.IndexOf(':');
        if (separator < 0)
            return string.Empty;
        return line[(separator + 1)..].Trim();
    }

    /// <summary>
    /// Checks only Title, Headline and Description, in that order. The message lists the blank ones
    /// joined with commas, for example "Headline, Description", and is empty when all three are
    /// present.
    /// </summary>
    private static bool TryValidateRequiredFields(ImageAttributionResult result, out string missingFieldsMessage)
    {
        var missingFields = new List<string>(3);

        if (string.IsNullOrWhiteSpace(result.Title))
            missingFields.Add(nameof(ImageAttributionResult.Title));
        if (string.IsNullOrWhiteSpace(result.Headline))
            missingFields.Add(nameof(ImageAttributionResult.Headline));
        if (string.IsNullOrWhiteSpace(result.Description))
            missingFields.Add(nameof(ImageAttributionResult.Description));

        missingFieldsMessage = missingFields.Count == 0
            ? string.Empty
            : string.Join(", ", missingFields);

        return missingFields.Count == 0;
    }
}
