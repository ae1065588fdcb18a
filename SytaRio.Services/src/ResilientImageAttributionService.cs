/*
 * Turns an image file into attribution metadata (title, headline, description, categories and
 * keywords) by calling an AI provider in stages. The first stage sends the image and asks for
 * vision facts, and falls back to the caller's hints when no attempt yields useful facts. The
 * second stage sends a text-only request for metadata built from those facts, retries with
 * selective repair prompts, keeps the highest-scoring draft, and turns to the recovery engine's
 * deterministic fallback draft if nothing is usable. The keywords are then re-ranked by the
 * keyword processing service and topped up with extra model requests while fewer than the
 * requested count remain. Two StringBuilders created per call collect every prompt, response and
 * error across all stages, and each returned result copies their contents at that moment.
 */
using System.Text;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
namespace SytaRio.Services;

/// <summary>
/// Holds only injected, read-only collaborators, so an instance keeps no state between calls; all
/// per-call state lives in locals and the two audit buffers passed down to the stage methods.
/// </summary>
public sealed class ResilientImageAttributionService : IImageAttributionService
{
    private readonly IAiProviderClient _aiProviderClient;
    private readonly IGlobalContextService _globalContextService;
    private readonly IKeywordProcessingService _keywordProcessingService;
    private readonly INavigationStateService _navigationStateService;
    /// <summary>
    /// Builds every prompt used here: vision facts, full metadata, selective repair and keyword
    /// top-up.
    /// </summary>
    private readonly SeoFormatterEngine _seoFormatterEngine;
    /// <summary>
    /// Parses raw model text into facts or a metadata draft and reports which parse strategy
    /// succeeded.
    /// </summary>
    private readonly AiAttributionResponseNormalizer _responseNormalizer;
    /// <summary>
    /// Decides whether a draft is usable, lists missing or repairable fields, and produces the
    /// deterministic fallback draft.
    /// </summary>
    private readonly AttributionRecoveryEngine _recoveryEngine;
    private readonly ILogger<ResilientImageAttributionService> _logger;

    public ResilientImageAttributionService(
        IAiProviderClient aiProviderClient,
        IGlobalContextService globalContextService,
        IKeywordProcessingService keywordProcessingService,
        INavigationStateService navigationStateService,
        SeoFormatterEngine seoFormatterEngine,
        AiAttributionResponseNormalizer responseNormalizer,
        AttributionRecoveryEngine recoveryEngine,
        ILogger<ResilientImageAttributionService> logger)
    {
        _aiProviderClient = aiProviderClient;
        _globalContextService = globalContextService;
        _keywordProcessingService = keywordProcessingService;
        _navigationStateService = navigationStateService;
        _seoFormatterEngine = seoFormatterEngine;
        _responseNormalizer = responseNormalizer;
        _recoveryEngine = recoveryEngine;
        _logger = logger;
    }

    /// <summary>
    /// Convenience overload that runs the full pipeline with a default-constructed
    /// AttributionPromptSettings.
    /// </summary>
    public Task<ImageAttributionResult> GenerateMetadataAsync(
        string imagePath,
        CancellationToken ct)
    {
        return GenerateMetadataAsync(imagePath, new AttributionPromptSettings(), ct);
    }

    /// <summary>
    /// Returns a failure result instead of throwing for bad input and for provider
    /// InvalidOperationException or TimeoutException; other exceptions, including cancellation, are
    /// not caught here and reach the caller.
    /// </summary>
    public async Task<ImageAttributionResult> GenerateMetadataAsync(
        string imagePath,
        AttributionPromptSettings settings,
        CancellationToken ct)
    {
        // Null, empty or whitespace paths fail before any provider call, so the result carries no
        // audit text.
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return new ImageAttributionResult { IsSuccess = false, ErrorMessage = "Image path is empty." };
        }

        // The file must exist before the first request is built; a missing file also yields a
        // failure with empty audit text.
        if (!File.Exists(imagePath))
        {
            return new ImageAttributionResult
            {
                IsSuccess = false,
                ErrorMessage = "The selected image file no longer exists."
            };
        }

        // Shared by every stage and attempt, so a failure result still shows all prompts and
        // responses sent up to the failing attempt.
        var requestAudit = new StringBuilder();
        var responseAudit = new StringBuilder();

        try
        {
            // A null setting counts as disabled; the flag only controls the extra "[AI DEBUG]"
            // logging in the keyword stage.
            var debugLoggingEnabled = await _navigationStateService.GetDebugLoggingEnabledAsync(ct).ConfigureAwait(false) ?? false;
            var globalContext = _globalContextService.GetContext();
            // Facts must come first because the metadata prompt is built from them, and only the
            // facts request attaches the image.
            var factsStage = await ExtractVisionFactsAsync(imagePath, settings, globalContext, requestAudit, responseAudit, ct).ConfigureAwait(false);
            var metadataStage = await GenerateMetadataFromFactsAsync(imagePath, settings, globalContext, factsStage.Facts, requestAudit, responseAudit, ct).ConfigureAwait(false);
            // Reached when even the best metadata attempt is unusable; the fallback draft is built
            // from the facts alone and passed through Recover so it gets the same checks as a
            // model draft.
            if (!metadataStage.Recovery.IsUsable)
            {
                var fallbackDraft = _recoveryEngine.CreateFallbackDraft(factsStage.Facts, settings);
                metadataStage = new MetadataStageResult
                {
                    Normalization = new AiMetadataNormalizationResult
                    {
                        Draft = fallbackDraft,
                        ParseStrategy = "DeterministicFallback",
                        ParsedStructuredOutput = false,
                        RawResponse = string.Empty
                    },
                    Recovery = _recoveryEngine.Recover(fallbackDraft, settings, factsStage.Facts)
                };
                _logger.LogWarning(
                    "AI attribution fell back to deterministic SEO formatting for {ImagePath}. FactsUsable={FactsUsable} FactsStrategy={FactsStrategy}",
                    imagePath,
                    factsStage.Facts.HasUsefulContent,
                    factsStage.ParseStrategy);
            }

            // Checked again because the fallback can also be unusable, for example when the facts
            // stage produced only empty hint values.
            if (!metadataStage.Recovery.IsUsable)
            {
                // Uses a generic message when recovery names no missing fields, otherwise lists
                // them.
                var errorMessage = string.IsNullOrWhiteSpace(metadataStage.Recovery.MissingFieldsMessage)
                    ? "The AI model did not return usable Title, Headline, and Description."
                    : $"The AI model returned incomplete metadata: {metadataStage.Recovery.MissingFieldsMessage}";

                return new ImageAttributionResult
                {
                    IsSuccess = false,
                    ErrorMessage = errorMessage,
                    RawRequest = requestAudit.ToString(),
                    RawResponse = responseAudit.ToString()
                };
            }

            var metadataDraft = metadataStage.Recovery.Draft;
            _logger.LogInformation(
                "AI attribution finalized for {ImagePath}. FactsStrategy={FactsStrategy} MetadataStrategy={MetadataStrategy} ParsedStructured={ParsedStructuredOutput} RecoveryActions={@RecoveryActions} KeywordCleanup={KeywordCleanup} FinalDraft={@FinalDraft}",
                imagePath,
                factsStage.ParseStrategy,
                metadataStage.Normalization.ParseStrategy,
                metadataStage.Normalization.ParsedStructuredOutput,
                metadataStage.Recovery.RecoveryActions,
                metadataStage.Recovery.KeywordSanitization.Summary,
                metadataDraft);

            // Always a success at this point; the keyword stage only replaces Keywords and
            // refreshes the audit text.
            var initialResult = new ImageAttributionResult
            {
                IsSuccess = true,
                ParsedStructuredOutput = metadataStage.Normalization.ParsedStructuredOutput,
                Title = metadataDraft.Title,
                Headline = metadataDraft.Headline,
                Description = metadataDraft.Description,
                PrimaryCategory = metadataDraft.PrimaryCategory,
                SupplementalCategories = metadataDraft.SupplementalCategories,
                Keywords = metadataDraft.Keywords,
                RawRequest = requestAudit.ToString(),
                RawResponse = responseAudit.ToString()
            };

            return await EnsureRequestedKeywordCountAsync(
                imagePath,
                settings,
                factsStage.Facts,
                globalContext,
                initialResult,
                requestAudit,
                responseAudit,
                debugLoggingEnabled,
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            // Catches only these two types, which the stage methods rethrow after their last
            // attempt; the audit captured so far goes back with the error message.
            _logger.LogWarning(ex, "AI metadata generation failed for {ImagePath}", imagePath);
            return new ImageAttributionResult
            {
                IsSuccess = false,
                ErrorMessage = ex.Message,
                RawRequest = requestAudit.ToString(),
                RawResponse = responseAudit.ToString()
            };
        }
    }

    /// <summary>
    /// Tries up to EffectiveModelAttemptCount times and returns at the first response whose facts
    /// have useful content. A response without useful facts just moves on to the next attempt,
    /// while an exception is rethrown only on the last attempt. If the count is zero or less, no
    /// request is made and the hint-based facts are used at once.
    /// </summary>
    private async Task<VisionFactsStageResult> ExtractVisionFactsAsync(
        string imagePath,
        AttributionPromptSettings settings,
        string globalContext,
        StringBuilder requestAudit,
        StringBuilder responseAudit,
        CancellationToken ct)
    {
        // Remembers the latest normalized response even when it was not useful, only so the
        // fallback can report its parse strategy.
        VisionFactsNormalizationResult? lastNormalization = null;
        var maxAttempts = settings.EffectiveModelAttemptCount;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            // The attempt number and total are passed to the prompt builder along with settings
            // and the global context.
            var prompt = _seoFormatterEngine.BuildVisionFactsPrompt(settings, globalContext, attempt, maxAttempts);
            AppendAuditSection(requestAudit, "VisionFactsPrompt", attempt, prompt);

            try
            {
                // This is the only request in the pipeline that attaches the image path.
                var rawResponse = await _aiProviderClient.GenerateAsync(prompt, [imagePath], settings, ct).ConfigureAwait(false);
                AppendAuditSection(responseAudit, "VisionFactsResponse", attempt, rawResponse);

                var normalization = _responseNormalizer.NormalizeVisionFactsResponse(rawResponse);
                lastNormalization = normalization;
                _logger.LogInformation(
                    "AI attribution facts attempt {Attempt}/{MaxAttempts} for {ImagePath}. ParseStrategy={ParseStrategy} ParsedStructured={ParsedStructuredOutput} HasUsefulFacts={HasUsefulFacts}",
                    attempt,
                    maxAttempts,
                    imagePath,
                    normalization.ParseStrategy,
                    normalization.ParsedStructuredOutput,
                    normalization.Facts.HasUsefulContent);
                if (normalization.Facts.HasUsefulContent)
                {
                    return new VisionFactsStageResult
                    {
                        Facts = normalization.Facts,
                        ParseStrategy = normalization.ParseStrategy,
                        ParsedStructuredOutput = normalization.ParsedStructuredOutput
                    };
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
            {
                AppendAuditException(responseAudit, "VisionFactsError", attempt, ex);
                // On the final attempt the exception goes up to GenerateMetadataAsync, which turns
                // it into a failure result.
                if (attempt >= maxAttempts)
                {
                    throw;
                }

                _logger.LogWarning(ex, "AI attribution facts attempt {Attempt}/{MaxAttempts} failed for {ImagePath}. Retrying.", attempt, maxAttempts, imagePath);
            }
        }

        // Fallback facts come from the caller's hints. A PromptHint made only of whitespace trims
        // to an empty string, not null, so ContextHint is used only when PromptHint is null.
        var facts = new AttributionVisionFacts
        {
            Subject = settings.ObjectHint?.Trim() ?? string.Empty,
            Location = settings.PlaceHint?.Trim() ?? string.Empty,
            Scene = settings.PromptHint?.Trim() ?? settings.ContextHint?.Trim() ?? string.Empty
        };

        _logger.LogWarning(
            "AI attribution facts extraction returned no usable structured facts for {ImagePath}. Using context fallback. LastStrategy={LastStrategy}",
            imagePath,
            lastNormalization?.ParseStrategy ?? "Unparsed");
        // The strategy is "ContextFallback" only when no response was ever normalized, which
        // happens only with a non-positive attempt count.
        return new VisionFactsStageResult
        {
            Facts = facts,
            ParseStrategy = lastNormalization?.ParseStrategy ?? "ContextFallback",
            ParsedStructuredOutput = lastNormalization?.ParsedStructuredOutput ?? false
        };
    }

    /// <summary>
    /// Runs up to EffectiveModelAttemptCount metadata attempts and returns at once when a draft is
    /// usable and needs no repair. Otherwise it keeps the highest-scoring attempt and returns it
    /// after the loop, even if that draft is still unusable. An exception on the last attempt is
    /// rethrown, which discards any earlier best result.
    /// </summary>
    private async Task<MetadataStageResult> GenerateMetadataFromFactsAsync(
        string imagePath,
        AttributionPromptSettings settings,
        string globalContext,
        AttributionVisionFacts facts,
        StringBuilder requestAudit,
        StringBuilder responseAudit,
        CancellationToken ct)
    {
        // Best attempt so far by ScoreRecovery; it is both the return value after the loop and the
        // baseline for repair prompts.
        MetadataStageResult? bestResult = null;
        var maxAttempts = settings.EffectiveModelAttemptCount;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            // Repair mode needs an earlier result with some content that recovery flags for
            // repair. If attempt 1 threw, bestResult is still null, so attempt 2 sends a full
            // prompt again.
            var useRepairMode = attempt > 1 &&
                                bestResult != null &&
                                ScoreRecovery(bestResult.Recovery) > 0 &&
                                bestResult.Recovery.NeedsMetadataRepair;

            // A repair prompt carries the current best draft and only its repairable field keys,
            // so the model is asked to fill just those fields.
            var prompt = useRepairMode
                ? _seoFormatterEngine.BuildMetadataRepairPrompt(
                    settings,
                    globalContext,
                    facts,
                    bestResult!.Recovery.Draft,
                    bestResult.Recovery.RepairableMetadataFieldKeys,
                    attempt,
                    maxAttempts)
                : _seoFormatterEngine.BuildMetadataPrompt(settings, globalContext, facts, attempt, maxAttempts);
            AppendAuditSection(requestAudit, useRepairMode ? "MetadataRepairPrompt" : "MetadataPrompt", attempt, prompt);

            try
            {
                // Text-only request; the image is not sent again, and the facts travel inside the
                // prompt.
                var rawResponse = await _aiProviderClient.GenerateAsync(prompt, settings, ct).ConfigureAwait(false);
                AppendAuditSection(responseAudit, useRepairMode ? "MetadataRepairResponse" : "MetadataResponse", attempt, rawResponse);

                var normalization = _responseNormalizer.NormalizeMetadataResponse(rawResponse, settings);
                // Merging keeps every baseline field the repair was not asked for or left blank,
                // so a partial repair answer cannot erase fields that were already good.
                if (useRepairMode)
                {
                    normalization = MergeRepairNormalization(
                        bestResult!.Normalization,
                        bestResult.Recovery.Draft,
                        bestResult.Recovery.RepairableMetadataFieldKeys,
                        normalization);
                }

                // Recovery reruns on the merged draft, so usability and missing fields reflect the
                // combined result rather than the repair response alone.
                var recovery = _recoveryEngine.Recover(normalization.Draft, settings, facts);
                _logger.LogInformation(
                    "AI attribution metadata attempt {Attempt}/{MaxAttempts} for {ImagePath}. RepairMode={RepairMode} ParseStrategy={ParseStrategy} ParsedStructured={ParsedStructuredOutput} IsUsable={IsUsable} MissingFields={MissingFields} RecoveryActions={@RecoveryActions} KeywordCleanup={KeywordCleanup}",
                    attempt,
                    maxAttempts,
                    imagePath,
                    useRepairMode ? "SelectiveRepair" : "FullMetadata",
                    normalization.ParseStrategy,
                    normalization.ParsedStructuredOutput,
                    recovery.IsUsable,
                    recovery.MissingFieldsMessage,
                    recovery.RecoveryActions,
                    recovery.KeywordSanitization.Summary);

                var attemptResult = new MetadataStageResult
                {
                    Normalization = normalization,
                    Recovery = recovery
                };

                // A usable draft that still needs repair does not end the loop; it competes as
                // bestResult and the loop keeps trying.
                if (recovery.IsUsable && !recovery.NeedsMetadataRepair)
                {
                    return attemptResult;
                }

                // Strictly greater keeps the earlier attempt on ties; for example, two attempts
                // that both score 14 leave the first one as bestResult.
                if (bestResult == null || ScoreRecovery(attemptResult.Recovery) > ScoreRecovery(bestResult.Recovery))
                {
                    bestResult = attemptResult;
                }

                _logger.LogWarning(
                    "AI attribution response missing recoverable fields for {ImagePath} on attempt {Attempt}/{MaxAttempts}: {MissingFields}. ParseStrategy={ParseStrategy}",
                    imagePath,
                    attempt,
                    maxAttempts,
                    recovery.MissingFieldsMessage,
                    normalization.ParseStrategy);
            }
            catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
            {
                AppendAuditException(responseAudit, useRepairMode ? "MetadataRepairError" : "MetadataError", attempt, ex);
                // Only the last attempt rethrows; earlier failures are logged and recorded in the
                // audit, and the loop goes on.
                if (attempt >= maxAttempts)
                {
                    throw;
                }

                _logger.LogWarning(
                    ex,
                    "AI attribution metadata attempt {Attempt}/{MaxAttempts} failed for {ImagePath}. RepairMode={RepairMode}. Retrying.",
                    attempt,
                    maxAttempts,
                    imagePath,
                    useRepairMode ? "SelectiveRepair" : "FullMetadata");
            }
        }

        // bestResult can be null only when the attempt count is zero or less; the empty result
        // then goes through the caller's IsUsable check and fallback.
        return bestResult ?? new MetadataStageResult
        {
            Normalization = new AiMetadataNormalizationResult(),
            Recovery = new AttributionRecoveryResult()
        };
    }

    /// <summary>
    /// Re-ranks the model keywords through the keyword processing service, then asks the model for
    /// more keywords while fewer than EffectiveKeywordsCount remain and top-up requests are left.
    /// All fields other than Keywords and the audit text are copied from initialResult.
    /// </summary>
    private async Task<ImageAttributionResult> EnsureRequestedKeywordCountAsync(
        string imagePath,
        AttributionPromptSettings settings,
        AttributionVisionFacts facts,
        string globalContext,
        ImageAttributionResult initialResult,
        StringBuilder requestAudit,
        StringBuilder responseAudit,
        bool debugLoggingEnabled,
        CancellationToken ct)
    {
        // The only caller passes a success, but a failed input is returned as a copy with
        // refreshed audit text and no keyword work.
        if (!initialResult.IsSuccess)
        {
            if (debugLoggingEnabled)
            {
                _logger.LogInformation(
                    "[AI DEBUG] Keyword post-processing skipped for {ImagePath} because initial attribution failed: {ErrorMessage}",
                    imagePath,
                    initialResult.ErrorMessage ?? "(no error message)");
            }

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
                Keywords = initialResult.Keywords,
                RawRequest = requestAudit.ToString(),
                RawResponse = responseAudit.ToString()
            };
        }

        var requestedCount = settings.EffectiveKeywordsCount;
        var rawInitialKeywords = initialResult.Keywords.ToList();
        List<KeywordScore> scoredKeywords;
        // Every exception except the billing and unsupported-model types is caught, and
        // cancellation counts too, so any such failure returns the model's keywords unranked. The
        // two excluded types also pass the outer catch and reach the caller.
        try
        {
            scoredKeywords = await _keywordProcessingService.ProcessKeywordsAsync(
                imagePath,
                rawInitialKeywords,
                requestedCount,
                settings.SingleWordKeywordsOnly,
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not AiProviderBillingException
                                   && ex is not OpenAiAttributionModelUnsupportedException)
        {
            _logger.LogWarning(
                ex,
                "Keyword post-processing failed for {ImagePath}; returning the model keywords without CLIP re-ranking.",
                imagePath);
            // Returns the original object, so its audit text is the snapshot from before this
            // method ran.
            return initialResult;
        }

        // Keeps the ranked order returned by the service; the top-up step appends to this list and
        // ranks it again.
        var mergedKeywords = scoredKeywords.Select(item => item.Keyword).ToList();

        if (debugLoggingEnabled)
        {
            _logger.LogInformation(
                "[AI DEBUG] Keyword post-processing normalized and ranked set for {ImagePath} requested={RequestedCount} singleWordOnly={SingleWordOnly} rawCount={RawCount} finalCount={FinalCount} rawKeywords={@RawKeywords} finalKeywords={@FinalKeywords} scoredKeywords={@ScoredKeywords}",
                imagePath,
                requestedCount,
                settings.SingleWordKeywordsOnly,
                rawInitialKeywords.Count,
                mergedKeywords.Count,
                rawInitialKeywords,
                mergedKeywords,
                scoredKeywords.Select(item => new { item.Keyword, item.ClipScore }).ToList());
        }

        // Example: 30 requested and 22 ranked, with 3 top-up requests allowed, gives a first
        // prompt asking for 8 more; the loop stops early once the count reaches 30.
        if (mergedKeywords.Count < requestedCount && settings.EffectiveKeywordTopUpRequests > 0)
        {
            for (var attempt = 1; attempt <= settings.EffectiveKeywordTopUpRequests; attempt++)
            {
                if (mergedKeywords.Count >= requestedCount)
                {
                    break;
                }

                // Recomputed each pass because the previous rescoring may have changed the list
                // length.
                var missingKeywordCount = requestedCount - mergedKeywords.Count;
                // The current keywords go into the prompt along with the facts and context, so the
                // model can see which keywords already exist.
                var prompt = _seoFormatterEngine.BuildKeywordTopUpPrompt(settings, globalContext, facts, mergedKeywords, missingKeywordCount);
                AppendAuditSection(requestAudit, "KeywordTopUpPrompt", attempt, prompt);

                try
                {
                    var rawResponse = await _aiProviderClient.GenerateAsync(prompt, settings, ct).ConfigureAwait(false);
                    AppendAuditSection(responseAudit, "KeywordTopUpResponse", attempt, rawResponse);

                    // The top-up response is parsed with the metadata normalizer, but only its
                    // Keywords are used.
                    var topUpNormalization = _responseNormalizer.NormalizeMetadataResponse(rawResponse, settings);
                    var combinedKeywords = mergedKeywords
                        .Concat(topUpNormalization.Draft.Keywords)
                        .ToList();

                    // The combined list is ranked again as a whole with the same requested count,
                    // so earlier keywords may be reordered or dropped, not just appended to.
                    var rescored = await _keywordProcessingService.ProcessKeywordsAsync(
                        imagePath,
                        combinedKeywords,
                        requestedCount,
                        settings.SingleWordKeywordsOnly,
                        ct).ConfigureAwait(false);

                    // The scores are replaced only after the whole attempt succeeds, so a failure
                    // keeps the previous ranked list.
                    scoredKeywords = rescored;
                    mergedKeywords = scoredKeywords.Select(item => item.Keyword).ToList();
                    _logger.LogInformation(
                        "AI keyword top-up attempt {Attempt}/{MaxAttempts} for {ImagePath}. ParseStrategy={ParseStrategy} ParsedStructured={ParsedStructuredOutput} AddedCandidates={AddedCandidates} FinalCount={FinalCount} RequestedCount={RequestedCount}",
                        attempt,
                        settings.EffectiveKeywordTopUpRequests,
                        imagePath,
                        topUpNormalization.ParseStrategy,
                        topUpNormalization.ParsedStructuredOutput,
                        topUpNormalization.Draft.Keywords.Count,
                        mergedKeywords.Count,
                        requestedCount);
                }
                catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
                {
                    // A provider error ends all top-up attempts with no retry; the keywords ranked
                    // so far are kept.
                    _logger.LogWarning(
                        ex,
                        "AI keyword top-up attempt {Attempt}/{MaxAttempts} failed for {ImagePath}.",
                        attempt,
                        settings.EffectiveKeywordTopUpRequests,
                        imagePath);
                    break;
                }
                catch (Exception ex) when (ex is not AiProviderBillingException
                                           && ex is not OpenAiAttributionModelUnsupportedException)
                {
                    // Catches other failures, mainly from rescoring, except the billing and
                    // unsupported-model types; it likewise stops topping up and keeps the previous
                    // list.
                    _logger.LogWarning(
                        ex,
                        "Keyword top-up post-processing failed for {ImagePath} on attempt {Attempt}/{MaxAttempts}.",
                        imagePath,
                        attempt,
                        settings.EffectiveKeywordTopUpRequests);
                    break;
                }
            }
        }

        // Audit text is read again here so the result includes any top-up prompts and responses.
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
            Keywords = mergedKeywords,
            RawRequest = requestAudit.ToString(),
            RawResponse = responseAudit.ToString()
        };
    }

    /// <summary>
    /// Output of the facts stage, carried forward so the final log and the fallback path can report
    /// how the facts were obtained.
    /// </summary>
    private sealed class VisionFactsStageResult
    {
        public AttributionVisionFacts Facts { get; init; } = new();

        public string ParseStrategy { get; init; } = "Unparsed";

        public bool ParsedStructuredOutput { get; init; }
    }

    /// <summary>
    /// Pairs the parsed draft with its recovery verdict so that both repair prompts and the final
    /// result use the same attempt.
    /// </summary>
    private sealed class MetadataStageResult
    {
        public AiMetadataNormalizationResult Normalization { get; init; } = new();

        public AttributionRecoveryResult Recovery { get; init; } = new();
    }

    /// <summary>
    /// Writes a header such as "[MetadataPrompt Attempt 2]", then the trimmed content, then a blank
    /// line; null content leaves an empty line.
    /// </summary>
    private static void AppendAuditSection(StringBuilder builder, string sectionName, int attempt, string? content)
    {
        builder.AppendLine($"[{sectionName} Attempt {attempt}]");
        builder.AppendLine(content?.Trim() ?? string.Empty);
        builder.AppendLine();
    }

    /// <summary>
    /// Same layout as an audit section, using the exception message or, if that is null, the
    /// exception type name.
    /// </summary>
    private static void AppendAuditException(StringBuilder builder, string sectionName, int attempt, Exception ex)
    {
        builder.AppendLine($"[{sectionName} Attempt {attempt}]");
        builder.AppendLine(ex.Message?.Trim() ?? ex.GetType().Name);
        builder.AppendLine();
    }

    /// <summary>
    /// Ranks partial drafts by weighted field presence, with at most 20 points. Example: title,
    /// description, 2 supplemental categories and 10 keywords give 3 + 4 + 2 + 5 = 14. A score of 0
    /// blocks repair mode, because an empty draft has nothing to repair.
    /// </summary>
    private static int ScoreRecovery(AttributionRecoveryResult recovery)
    {
        var score = 0;
        if (!string.IsNullOrWhiteSpace(recovery.Draft.Title))
        {
            score += 3;
        }

        if (!string.IsNullOrWhiteSpace(recovery.Draft.Headline))
        {
            score += 3;
        }

        if (!string.IsNullOrWhiteSpace(recovery.Draft.Description))
        {
            score += 4;
        }

        if (!string.IsNullOrWhiteSpace(recovery.Draft.PrimaryCategory))
        {
            score += 2;
        }

        score += Math.Min(3, recovery.Draft.SupplementalCategories.Count);
        score += Math.Min(5, recovery.Draft.Keywords.Count);
        return score;
    }

    /// <summary>
    /// Builds a combined normalization for a repair attempt. For example, a baseline strategy "X"
    /// and a blank repair strategy give "X+SelectiveRepair(Unparsed)". The result counts as
    /// structured if either side was, and RawResponse comes only from the repair.
    /// </summary>
    private static AiMetadataNormalizationResult MergeRepairNormalization(
        AiMetadataNormalizationResult baselineNormalization,
        AttributionMetadataDraft baselineDraft,
        IReadOnlyList<string> requestedFieldKeys,
        AiMetadataNormalizationResult repairNormalization)
    {
        var mergedDraft = MergeMetadataRepairDraft(baselineDraft, repairNormalization.Draft, requestedFieldKeys);
        var baselineStrategy = string.IsNullOrWhiteSpace(baselineNormalization.ParseStrategy)
            ? "Unparsed"
            : baselineNormalization.ParseStrategy;
        var repairStrategy = string.IsNullOrWhiteSpace(repairNormalization.ParseStrategy)
            ? "Unparsed"
            : repairNormalization.ParseStrategy;

        return new AiMetadataNormalizationResult
        {
            Draft = mergedDraft,
            ParseStrategy = $"{baselineStrategy}+SelectiveRepair({repairStrategy})",
            ParsedStructuredOutput = baselineNormalization.ParsedStructuredOutput || repairNormalization.ParsedStructuredOutput,
            RawResponse = repairNormalization.RawResponse
        };
    }

    /// <summary>
    /// Replaces a baseline field only when its key was requested and the repair value is not blank,
    /// and keys match case-insensitively. The primary category is requested under
    /// "PrimaryCategoryCode". Keywords always stay from the baseline.
    /// </summary>
    private static AttributionMetadataDraft MergeMetadataRepairDraft(
        AttributionMetadataDraft baselineDraft,
        AttributionMetadataDraft repairDraft,
        IReadOnlyList<string> requestedFieldKeys)
    {
        // A null key list becomes empty, so the merge then returns the baseline values unchanged.
        var requestedKeys = new HashSet<string>(requestedFieldKeys ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);

        var title = baselineDraft.Title;
        if (requestedKeys.Contains("Title") && !string.IsNullOrWhiteSpace(repairDraft.Title))
        {
            title = repairDraft.Title;
        }

        var headline = baselineDraft.Headline;
        if (requestedKeys.Contains("Headline") && !string.IsNullOrWhiteSpace(repairDraft.Headline))
        {
            headline = repairDraft.Headline;
        }

        var description = baselineDraft.Description;
        if (requestedKeys.Contains("Description") && !string.IsNullOrWhiteSpace(repairDraft.Description))
        {
            description = repairDraft.Description;
        }

        var primaryCategory = baselineDraft.PrimaryCategory;
        if (requestedKeys.Contains("PrimaryCategoryCode") && !string.IsNullOrWhiteSpace(repairDraft.PrimaryCategory))
        {
            primaryCategory = repairDraft.PrimaryCategory;
        }

        // Supplemental categories are swapped only for a non-empty list at least as long as the
        // baseline; for example, a baseline of 2 and a repair of 1 keeps the baseline.
        IReadOnlyList<string> supplementalCategories = baselineDraft.SupplementalCategories;
        if (requestedKeys.Contains("SupplementalCategories") &&
            repairDraft.SupplementalCategories.Count > 0 &&
            repairDraft.SupplementalCategories.Count >= baselineDraft.SupplementalCategories.Count)
        {
            supplementalCategories = repairDraft.SupplementalCategories;
        }

        return new AttributionMetadataDraft
        {
            Title = title,
            Headline = headline,
            Description = description,
            PrimaryCategory = primaryCategory,
            SupplementalCategories = supplementalCategories,
            Keywords = baselineDraft.Keywords
        };
    }
}
