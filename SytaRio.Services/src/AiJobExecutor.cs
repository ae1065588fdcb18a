/*
 * Processes one queued AI attribution item per call. It picks the job's earliest Processing item,
 * builds prompt settings for that file, and obtains metadata in one of two ways: it reuses a
 * stored draft in Resume mode, or it calls the media attribution service and then runs the keyword
 * and quality pipelines. The result is saved to the job store and to the catalog draft. The item
 * is then marked Skipped (draft only), marked NeedsReview, or applied through the apply service.
 * Before each step that touches the file, ResolveCurrentItemAsync rereads the item so a file moved
 * mid-run is followed. Catalog writes and completed applies raise ItemCommitted, and the
 * OpenRouter quota or usage snapshot is refreshed after the file unless a provider or entitlement
 * exception escaped.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// Dependencies arrive through the primary constructor. The queue store serves both as the item and
/// job store and, through AiJobStorage, as the job result store.
/// </summary>
internal sealed class AiJobExecutor(
    AttributionQueueStore store,
    AttributionApplyService applyService,
    IMediaAttributionService mediaAttributionService,
    IKeywordPipelineService keywordPipelineService,
    IAiQualityPipelineService qualityPipelineService,
    IAutoContextService autoContextService,
    ICatalogService catalogService,
    IGeoPlaceResolverService geoPlaceResolverService,
    INavigationStateService navigationStateService,
    IOpenRouterQuotaService openRouterQuotaService,
    IOpenRouterUsageService openRouterUsageService,
    ILogger<AiJobExecutor> logger,
    ITrialFeatureGate? featureGate = null) : IAiJobExecutor
{
    /// <summary>
    /// Raised from RaiseItemCommitted with status Skipped and kind DraftStored after every catalog
    /// draft save, Failed and FailureRecorded after a failure is recorded, and the item's final
    /// status with RatingApplied after an apply that ends Completed. A non-moderated success
    /// therefore raises it twice: first DraftStored, then RatingApplied.
    /// </summary>
    public event EventHandler<AttributionItemCommittedEventArgs>? ItemCommitted;

    /// <summary>
    /// Exposes the same store instance through IAiJobStorageService, which is used to read and save
    /// per-file AiJobResult records.
    /// </summary>
    private IAiJobStorageService AiJobStorage => store;

    /// <summary>
    /// Handles at most one item per call. A missing job throws InvalidOperationException. A job
    /// with no item in Processing status returns without doing anything.
    /// </summary>
    public async Task ExecuteAsync(Guid jobId, CancellationToken ct = default)
    {
        var job = await store.GetJobAsync(jobId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Queued AI job '{jobId}' was not found.");
        var items = await store.GetItemsAsync(jobId, ct).ConfigureAwait(false);
        // If several items are in Processing status, only the one with the lowest QueueOrder is
        // handled in this call.
        var processingItem = items
            .Where(item => item.Status == AttributionItemStatus.Processing)
            .OrderBy(item => item.QueueOrder)
            .FirstOrDefault();

        // This return and any exception thrown before the try block skip the finally clause, so no
        // quota refresh happens for them.
        if (processingItem is null)
        {
            logger.LogDebug("AI job {JobId} had no processing item to execute.", jobId);
            return;
        }

        // The entitlement check runs only after it is confirmed that there is work to do. It is
        // repeated before every later generation or apply step, so a gate that changes mid-run
        // stops the item at the next step.
        AiTaggingEntitlementDeniedException.ThrowIfDenied(featureGate);
        // Requiring the file here means a file that vanished between queueing and execution raises
        // FileNotFoundException before any prompt or network work starts.
        processingItem = await ResolveCurrentItemAsync(processingItem, requireExistingFile: true, ct).ConfigureAwait(false);
        // Auto-context resolution (GPS -> Place) and similarly file-bound hints are per-file, so the
        // prompt is rebuilt for every item rather than reused for the whole job.
        var effectivePromptSettings = await BuildEffectivePromptSettingsAsync(processingItem.FilePath, job.Settings.Prompt, ct).ConfigureAwait(false);
        logger.LogInformation(
            "AI executor processing item {ItemId} for job {JobId}. FilePath={FilePath} Mode={Mode}",
            processingItem.ItemId,
            job.JobId,
            processingItem.FilePath,
            job.Mode);

        // Read by the finally clause. Only the five rethrowing catch blocks clear it, so other
        // failures still refresh the quota, such as a FileNotFoundException from relocation or a
        // pipeline error.
        var shouldRefreshQuotaAfterFile = true;
        try
        {
            if (processingItem.Result is not null && processingItem.Status == AttributionItemStatus.Processing)
            {
                // The attribution result came back before but the item status was never finalized, so the
                // stored result is saved to the catalog and applied again instead of requesting a new one.
                processingItem = await ResolveCurrentItemAsync(processingItem, requireExistingFile: true, ct).ConfigureAwait(false);
                // No generated result exists on this path, so SaveDraftToCatalogAsync stores empty
                // raw request and response text and marks the output as parsed. The quality result
                // comes from the item's earlier AI result, if it has one.
                await SaveDraftToCatalogAsync(processingItem, effectivePromptSettings, processingItem.Result, processingItem.AiResult?.QualityResult, generatedResult: null, ct).ConfigureAwait(false);
                AiTaggingEntitlementDeniedException.ThrowIfDenied(featureGate);
                var existingOutcome = await applyService.ApplyAsync(processingItem, processingItem.Result, job.Settings, ct).ConfigureAwait(false);
                // The status is written together with the stored result, so the final record
                // carries the same draft that was applied.
                await store.SetItemStatusAsync(processingItem.ItemId, existingOutcome.FinalStatus, processingItem.Result, existingOutcome.Message, ct).ConfigureAwait(false);
                if (existingOutcome.FinalStatus == AttributionItemStatus.Completed)
                {
                    RaiseItemCommitted(processingItem, existingOutcome.FinalStatus, AttributionItemCommittedKind.RatingApplied, hasStoredAiDraft: processingItem.Result.HasAnyValues, hasStoredAiError: false);
                }

                return;
            }

            // When the apply service reports that the item should be skipped, no model call is
            // made and no draft is stored. The item is simply marked Skipped with no result.
            if (await applyService.ShouldSkipAsync(processingItem, job.Settings, ct).ConfigureAwait(false))
            {
                await store.SetItemStatusAsync(processingItem.ItemId, AttributionItemStatus.Skipped, null, "Skipped: metadata already contains attribution values.", ct).ConfigureAwait(false);
                return;
            }

            AttributionMetadataDraft? draft = null;
            AiJobResult? queueResult = null;
            ImageAttributionResult? generatedResult = null;

            // Resume mode first tries a draft already stored for the job. Only when none is found
            // does the code fall through to a fresh model call below.
            if (job.Mode == AttributionJobMode.Resume)
            {
                draft = await store.GetReusableDraftAsync(job.JobId, ct).ConfigureAwait(false);
                if (draft is not null)
                {
                    // Takes the first persisted result of the job, if there is one.
                    // CloneQueueResult copies its metadata, keywords, confidence and quality, but
                    // rebinds the job, file and path to the current item. With no persisted
                    // result, the result is built from the draft alone.
                    var existingPersistedResult = (await AiJobStorage.GetJobResultsAsync(job.JobId, ct).ConfigureAwait(false))
                        .FirstOrDefault();
                    queueResult = CloneQueueResult(existingPersistedResult, processingItem, draft);
                }
            }

            if (draft is null)
            {
                processingItem = await ResolveCurrentItemAsync(processingItem, requireExistingFile: true, ct).ConfigureAwait(false);
                AiTaggingEntitlementDeniedException.ThrowIfDenied(featureGate);
                // The model call receives the per-file prompt settings, including any Place
                // resolved from GPS, and not the raw job settings.
                generatedResult = await mediaAttributionService.GenerateMetadataAsync(processingItem.FilePath, effectivePromptSettings, ct).ConfigureAwait(false);
                if (!generatedResult.IsSuccess)
                {
                    // A blank provider error message is replaced with a fixed text, so the stored
                    // failure and the item status always carry a readable reason.
                    var errorMessage = string.IsNullOrWhiteSpace(generatedResult.ErrorMessage)
                        ? "The AI model returned no usable metadata."
                        : generatedResult.ErrorMessage!;
                    // The file is not required here, so the failure can still be recorded in the
                    // catalog when the file disappeared during generation.
                    processingItem = await ResolveCurrentItemAsync(processingItem, requireExistingFile: false, ct).ConfigureAwait(false);
                    await SaveFailureToCatalogAsync(processingItem, effectivePromptSettings, errorMessage, generatedResult, ct).ConfigureAwait(false);
                    // With auto-requeue on, the item goes to the tail of the queue instead of
                    // becoming Failed. The failure is still written to the catalog first, and the
                    // status change is left to the store call.
                    if (job.Settings.Execution.AutoRequeueFailedItems)
                    {
                        logger.LogInformation(
                            "AI executor auto-requeued failed item {ItemId} to the end of the job queue. FilePath={FilePath}",
                            processingItem.ItemId,
                            processingItem.FilePath);
                        await store.RequeueFailedItemToQueueTailAsync(processingItem.ItemId, ct).ConfigureAwait(false);
                        return;
                    }

                    await store.SetItemStatusAsync(processingItem.ItemId, AttributionItemStatus.Failed, null, errorMessage, ct).ConfigureAwait(false);
                    return;
                }

                // Re-resolved after the model call, since the call may take long enough for the
                // file to be moved.
                processingItem = await ResolveCurrentItemAsync(processingItem, requireExistingFile: true, ct).ConfigureAwait(false);
                var keywordRequest = await BuildKeywordPipelineRequestAsync(processingItem, effectivePromptSettings, ct).ConfigureAwait(false);
                AiTaggingEntitlementDeniedException.ThrowIfDenied(featureGate);
                // Videos bypass the keyword pipeline. Their model keywords are wrapped as
                // low-confidence accepted scores by ReuseVideoKeywords. Images go through the
                // pipeline with the request's target count.
                var keywordResult = MediaFileSupport.IsVideoPath(processingItem.FilePath)
                    ? ReuseVideoKeywords(generatedResult, keywordRequest.TargetCount)
                    : await keywordPipelineService.ProcessAsync(keywordRequest, ct).ConfigureAwait(false);
                // Blank keywords are dropped and duplicates are removed case-insensitively,
                // keeping the first spelling. For example, scores for "Beach", "beach" and " "
                // yield ["Beach"].
                var finalKeywords = keywordResult.FinalKeywords
                    .Select(score => score.Keyword)
                    .Where(keyword => !string.IsNullOrWhiteSpace(keyword))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // If the pipeline kept nothing, the model's own keywords are used instead. This
                // fallback only drops blank entries; it neither trims nor deduplicates them.
                if (finalKeywords.Length == 0)
                {
                    finalKeywords = generatedResult.Keywords
                        .Where(keyword => !string.IsNullOrWhiteSpace(keyword))
                        .ToArray();
                }

                var finalMetadata = new FinalMetadata
                {
                    Title = generatedResult.Title,
                    Headline = generatedResult.Headline,
                    Description = generatedResult.Description,
                    PrimaryCategory = generatedResult.PrimaryCategory,
                    SupplementalCategories = generatedResult.SupplementalCategories,
                    Keywords = finalKeywords
                };
                // The quality pipeline sees the final keywords, the full keyword pipeline result,
                // the prompt context with its structured auto-context, and a generation record
                // built from the raw model output.
                var qualityResult = await qualityPipelineService.AnalyzeAsync(
                    BuildQualityAnalysisRequest(processingItem.FilePath, finalMetadata, keywordResult, keywordRequest.PromptContext, keywordRequest.PromptContext.StructuredAutoContext, CreateGenerationResult(generatedResult, finalMetadata)),
                    ct).ConfigureAwait(false);

                // The draft mirrors finalMetadata field for field. It is the object that gets
                // stored in the catalog, written to the item status and applied.
                draft = new AttributionMetadataDraft
                {
                    Title = finalMetadata.Title,
                    Headline = finalMetadata.Headline,
                    Description = finalMetadata.Description,
                    PrimaryCategory = finalMetadata.PrimaryCategory,
                    SupplementalCategories = finalMetadata.SupplementalCategories,
                    Keywords = finalMetadata.Keywords
                };
                queueResult = new AiJobResult
                {
                    JobId = processingItem.JobId,
                    FileId = processingItem.FileId,
                    RelativePath = processingItem.RelativePath,
                    MetadataResult = finalMetadata,
                    FinalKeywords = keywordResult.FinalKeywords,
                    Confidence = MapConfidenceLevel(qualityResult),
                    QualityResult = qualityResult,
                    RequiresReview = job.Settings.Execution.ModerateBeforeApplying
                };
            }

            queueResult ??= CloneQueueResult(null, processingItem, draft);
            // The file is not required at this point. The item is refreshed only so that the job,
            // file and relative path written below reflect any relocation.
            processingItem = await ResolveCurrentItemAsync(processingItem, requireExistingFile: false, ct).ConfigureAwait(false);
            // Rebuilt on every path so the ids and path come from the current item record.
            // RequiresReview always follows the current ModerateBeforeApplying setting, even when
            // a persisted result from Resume carried a different value.
            queueResult = new AiJobResult
            {
                JobId = processingItem.JobId,
                FileId = processingItem.FileId,
                RelativePath = processingItem.RelativePath,
                MetadataResult = queueResult.MetadataResult,
                FinalKeywords = queueResult.FinalKeywords,
                Confidence = queueResult.Confidence,
                QualityResult = queueResult.QualityResult,
                RequiresReview = job.Settings.Execution.ModerateBeforeApplying
            };

            // Both saves happen before the draft-only and moderation branches, so every outcome
            // from here on has a persisted job result and catalog draft.
            await AiJobStorage.SaveResultAsync(queueResult, ct).ConfigureAwait(false);
            await SaveDraftToCatalogAsync(processingItem, effectivePromptSettings, draft, queueResult.QualityResult, generatedResult, ct).ConfigureAwait(false);

            // Draft-only takes precedence over moderation. The item ends Skipped but keeps the
            // draft in its status record.
            if (job.Settings.Execution.StoreDraftOnly)
            {
                await store.SetItemStatusAsync(processingItem.ItemId, AttributionItemStatus.Skipped, draft, "AI draft stored in catalog.", ct).ConfigureAwait(false);
                return;
            }

            // Under moderation the draft is kept for review and nothing is written to the file.
            if (job.Settings.Execution.ModerateBeforeApplying)
            {
                await store.SetItemStatusAsync(processingItem.ItemId, AttributionItemStatus.NeedsReview, draft, null, ct).ConfigureAwait(false);
                return;
            }

            // The file must exist again right before writing to it. If the file was moved,
            // ResolveCurrentItemAsync returns the record whose path exists.
            processingItem = await ResolveCurrentItemAsync(processingItem, requireExistingFile: true, ct).ConfigureAwait(false);
            AiTaggingEntitlementDeniedException.ThrowIfDenied(featureGate);
            var outcome = await applyService.ApplyAsync(processingItem, draft, job.Settings, ct).ConfigureAwait(false);
            await store.SetItemStatusAsync(processingItem.ItemId, outcome.FinalStatus, draft, outcome.Message, ct).ConfigureAwait(false);
            if (outcome.FinalStatus == AttributionItemStatus.Completed)
            {
                RaiseItemCommitted(processingItem, outcome.FinalStatus, AttributionItemCommittedKind.RatingApplied, hasStoredAiDraft: draft.HasAnyValues, hasStoredAiError: false);
            }
        }
        catch (AiProviderBillingException)
        {
            shouldRefreshQuotaAfterFile = false;
            throw;
        }
        catch (OpenAiAttributionModelUnsupportedException)
        {
            shouldRefreshQuotaAfterFile = false;
            throw;
        }
        catch (AiTaggingEntitlementDeniedException)
        {
            shouldRefreshQuotaAfterFile = false;
            throw;
        }
        catch (OpenRouterQuotaUnavailableException)
        {
            shouldRefreshQuotaAfterFile = false;
            throw;
        }
        catch (OpenRouterUsageUnavailableException)
        {
            shouldRefreshQuotaAfterFile = false;
            throw;
        }
        finally
        {
            // The entitlement gate is checked again so a denied gate also skips the refresh.
            // processingItem is the latest resolved record, so the refresh log shows the file's
            // current path.
            if (shouldRefreshQuotaAfterFile && AiTaggingEntitlementDeniedException.IsAllowed(featureGate))
            {
                await RefreshOpenRouterQuotaAfterProcessedFileAsync(processingItem.FilePath).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Builds the keyword pipeline input from two auto-context lookups, a structured result and the
    /// plain form, plus file facts and the per-file prompt settings. Generation settings are left
    /// at their defaults, and the target count is the prompt's effective keyword count.
    /// </summary>
    private async Task<KeywordPipelineRequest> BuildKeywordPipelineRequestAsync(
        AttributionItemRecord item,
        AttributionPromptSettings promptSettings,
        CancellationToken ct)
    {
        var structuredAutoContext = await autoContextService.BuildResultAsync(item.FilePath, ct).ConfigureAwait(false);
        var autoContext = await autoContextService.BuildAsync(item.FilePath, ct).ConfigureAwait(false);
        // FileSizeBytes becomes null when the file is not on disk, instead of throwing.
        var fileInfo = new System.IO.FileInfo(item.FilePath);
        var promptContext = new PromptContext
        {
            ImageInfo = new PromptImageInfo
            {
                FilePath = item.FilePath,
                FileName = System.IO.Path.GetFileName(item.FilePath),
                Extension = System.IO.Path.GetExtension(item.FilePath),
                MediaKind = ResolveMediaKind(item.FilePath),
                FileSizeBytes = fileInfo.Exists ? fileInfo.Length : null
            },
            AutoContext = autoContext,
            StructuredAutoContext = structuredAutoContext,
            UserHint = promptSettings.PromptHint,
            StyleId = GetStyleId(promptSettings.Style),
            AiMode = promptSettings.AiMode,
            Style = promptSettings.Style,
            Mode = promptSettings.Tone
        };

        var generationSettings = new KeywordGenerationSettings();
        return new KeywordPipelineRequest
        {
            ImagePath = item.FilePath,
            PromptContext = promptContext,
            PromptSettings = promptSettings,
            GenerationSettings = generationSettings,
            TargetCount = promptSettings.EffectiveKeywordsCount
        };
    }

    /// <summary>
    /// Resolves the prompt settings to use for one specific file. When the prompt has no user-entered
    /// Place, the file's own GPS coordinates are resolved to a Place and used as the PlaceHint so the
    /// model can anchor the image to a real location. The configured single value is used unchanged for
    /// every file when the user already supplied a Place.
    /// </summary>
    private async Task<AttributionPromptSettings> BuildEffectivePromptSettingsAsync(string filePath, AttributionPromptSettings promptSettings, CancellationToken ct)
    {
        // A user-entered Place always wins. Whitespace-only values count as absent, so GPS
        // resolution runs for them.
        if (!string.IsNullOrWhiteSpace(promptSettings.PlaceHint))
        {
            return promptSettings;
        }

        try
        {
            // Any exception from the resolver, cancellation included, is logged as a warning and
            // the unchanged settings are returned. A failed Place lookup never stops the item.
            var placeResolution = await geoPlaceResolverService.ResolveAsync(filePath, ct).ConfigureAwait(false);
            if (!placeResolution.CanApplyPlace)
            {
                return promptSettings;
            }

            // The resolved Place replaces the hint only when the resolver reports it can be
            // applied.
            return ClonePromptSettingsWithPlaceHint(promptSettings, placeResolution.Place!);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to resolve automatic Place for {FilePath}.", filePath);
            return promptSettings;
        }
    }

    /// <summary>
    /// Runs from the finally clause with CancellationToken.None, so it still completes after the
    /// job token is cancelled. Every exception is caught and logged, so a refresh failure never
    /// changes the item's outcome.
    /// </summary>
    private async Task RefreshOpenRouterQuotaAfterProcessedFileAsync(string filePath)
    {
        try
        {
            var providerSettings = await navigationStateService.GetAiProviderSettingsAsync(CancellationToken.None).ConfigureAwait(false);
            // Only an active provider named "openrouter" (compared case-insensitively) with a
            // non-blank API key triggers a refresh. Any other provider returns at once.
            if (!string.Equals(providerSettings.ActiveProviderKind, "openrouter", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(providerSettings.OpenRouter.ApiKey))
            {
                return;
            }

            // Free models refresh the rate-limit quota snapshot. Paid models refresh the balance
            // and usage information instead.
            if (openRouterUsageService.IsFreeModel(providerSettings.OpenRouter, null))
            {
                logger.LogInformation("Refreshing OpenRouter quota snapshot after completed file processing. FilePath={FilePath}", filePath);
                var snapshot = await openRouterQuotaService.GetSnapshotAsync(providerSettings.OpenRouter, true, CancellationToken.None).ConfigureAwait(false);
                logger.LogInformation(
                    "OpenRouter quota snapshot refreshed after file processing. FilePath={FilePath} MinuteUsage={MinuteUsage}/{MinuteLimit} TodayUsage={TodayUsage}{DailyLimitSuffix}",
                    filePath,
                    snapshot.LocalTrackedFreeRequestsLastMinute,
                    snapshot.EstimatedFreeRequestsPerMinuteLimit,
                    snapshot.LocalTrackedFreeRequestsToday,
                    snapshot.EstimatedFreeRequestsPerDayLimit.HasValue ? $"/{snapshot.EstimatedFreeRequestsPerDayLimit.Value}" : string.Empty);
            }
            else
            {
                logger.LogInformation("Refreshing OpenRouter paid usage snapshot after completed file processing. FilePath={FilePath}", filePath);
                var paidUsage = await openRouterUsageService.GetUsageInfoAsync(providerSettings.OpenRouter, null, false, CancellationToken.None).ConfigureAwait(false);
                logger.LogInformation(
                    "OpenRouter paid usage snapshot refreshed after file processing. FilePath={FilePath} Balance={Balance} Threshold={Threshold} LastRefreshUtc={LastRefreshUtc} BlockReason={BlockReason} MinuteUsage={MinuteUsage}/{MinuteLimit}",
                    filePath,
                    paidUsage.CurrentBalance,
                    paidUsage.MinimumBalanceThreshold,
                    paidUsage.LastRefreshUtc,
                    paidUsage.BlockReason,
                    paidUsage.LocalTrackedFreeRequestsLastMinute,
                    paidUsage.EstimatedFreeRequestsPerMinuteLimit);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to refresh OpenRouter quota snapshot after file processing for {FilePath}", filePath);
        }
    }

    /// <summary>
    /// Rereads the item by ItemId, falling back to the given record when the store returns nothing.
    /// When the file must exist, the current path is preferred. If that path is missing but the
    /// earlier, different path still exists, as in a move that is not yet finished, the earlier
    /// record is returned. If neither path exists, FileNotFoundException is thrown with the current
    /// path.
    /// </summary>
    private async Task<AttributionItemRecord> ResolveCurrentItemAsync(
        AttributionItemRecord item,
        bool requireExistingFile,
        CancellationToken ct)
    {
        var currentItem = await store.GetItemAsync(item.ItemId, ct).ConfigureAwait(false) ?? item;
        // All three paths are compared case-insensitively. A difference is only logged here; what
        // gets returned is decided below.
        if (!string.Equals(currentItem.FilePath, item.FilePath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(currentItem.CatalogDatabasePath, item.CatalogDatabasePath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(currentItem.RelativePath, item.RelativePath, StringComparison.OrdinalIgnoreCase))
        {
            logger.LogInformation(
                "AI executor detected relocated file during attribution. ItemId={ItemId} OldPath={OldPath} NewPath={NewPath} OldRelativePath={OldRelativePath} NewRelativePath={NewRelativePath}",
                item.ItemId,
                item.FilePath,
                currentItem.FilePath,
                item.RelativePath,
                currentItem.RelativePath);
        }

        // Callers that only need fresh ids and paths, such as failure recording and result
        // building, get the store's record even when the file is gone.
        if (!requireExistingFile)
        {
            return currentItem;
        }

        if (File.Exists(currentItem.FilePath))
        {
            return currentItem;
        }

        if (!string.Equals(currentItem.FilePath, item.FilePath, StringComparison.OrdinalIgnoreCase) &&
            File.Exists(item.FilePath))
        {
            return item;
        }

        throw new FileNotFoundException("The source file was moved or deleted during AI attribution and is no longer available.", currentItem.FilePath);
    }

    /// <summary>
    /// Writes the draft to the catalog under the item's catalog database and relative path. Both
    /// error fields are cleared, so a success overwrites an earlier failure. Without a generated
    /// result, the raw request and response are stored as empty strings and the output counts as
    /// parsed.
    /// </summary>
    private async Task SaveDraftToCatalogAsync(
        AttributionItemRecord item,
        AttributionPromptSettings promptSettings,
        AttributionMetadataDraft draft,
        MetadataQualityResult? qualityResult,
        ImageAttributionResult? generatedResult,
        CancellationToken ct)
    {
        await catalogService.SaveAiMetadataDraftAsync(
            item.CatalogDatabasePath,
            item.RelativePath,
            new StoredAiMetadataDraft
            {
                Prompt = CreateStoredAiMetadataPrompt(promptSettings),
                Result = draft,
                RawRequest = generatedResult?.RawRequest ?? string.Empty,
                RawResponse = generatedResult?.RawResponse ?? string.Empty,
                ParsedStructuredOutput = generatedResult?.ParsedStructuredOutput ?? true,
                GeneratedAtUtc = DateTime.UtcNow,
                QualityResult = qualityResult,
                ErrorMessage = null,
                ErrorOccurredAtUtc = null
            },
            ct).ConfigureAwait(false);

        // Reports DraftStored with status Skipped no matter what final status the item receives
        // afterwards.
        RaiseItemCommitted(
            item,
            AttributionItemStatus.Skipped,
            AttributionItemCommittedKind.DraftStored,
            hasStoredAiDraft: draft.HasAnyValues,
            hasStoredAiError: false);
    }

    /// <summary>
    /// Records a failure without losing earlier successful work. The previous result, quality
    /// result and generation time are kept. The raw request and response come from the new attempt
    /// when they are non-blank and from the previous draft otherwise. The parsed flag falls back
    /// from the new result to the previous draft, then to false.
    /// </summary>
    private async Task SaveFailureToCatalogAsync(
        AttributionItemRecord item,
        AttributionPromptSettings promptSettings,
        string errorMessage,
        ImageAttributionResult? generatedResult,
        CancellationToken ct)
    {
        // Reads the existing draft first so that a failed retry does not wipe an earlier usable
        // draft.
        var existingDraft = await catalogService.GetAiMetadataDraftAsync(
            item.CatalogDatabasePath,
            item.RelativePath,
            ct).ConfigureAwait(false);

        var storedDraft = new StoredAiMetadataDraft
        {
            Prompt = CreateStoredAiMetadataPrompt(promptSettings),
            Result = existingDraft?.Result ?? new AttributionMetadataDraft(),
            RawRequest = string.IsNullOrWhiteSpace(generatedResult?.RawRequest) ? existingDraft?.RawRequest ?? string.Empty : generatedResult!.RawRequest,
            RawResponse = string.IsNullOrWhiteSpace(generatedResult?.RawResponse) ? existingDraft?.RawResponse ?? string.Empty : generatedResult!.RawResponse,
            ParsedStructuredOutput = generatedResult?.ParsedStructuredOutput ?? existingDraft?.ParsedStructuredOutput ?? false,
            GeneratedAtUtc = existingDraft?.GeneratedAtUtc ?? DateTime.UtcNow,
            QualityResult = existingDraft?.QualityResult,
            ErrorMessage = string.IsNullOrWhiteSpace(errorMessage) ? "The AI model returned no usable metadata." : errorMessage.Trim(),
            ErrorOccurredAtUtc = DateTime.UtcNow
        };

        await catalogService.SaveAiMetadataDraftAsync(
            item.CatalogDatabasePath,
            item.RelativePath,
            storedDraft,
            ct).ConfigureAwait(false);

        // Raised even when the item is about to be auto-requeued rather than marked Failed.
        // HasStoredAiDraft reflects whatever older result was kept.
        RaiseItemCommitted(
            item,
            AttributionItemStatus.Failed,
            AttributionItemCommittedKind.FailureRecorded,
            hasStoredAiDraft: storedDraft.Result.HasAnyValues,
            hasStoredAiError: true);
    }

    /// <summary>
    /// Builds the prompt record stored with the per-file draft, so a tagged file carries a record of
    /// which prompt produced it. Language is not included.
    /// </summary>
    private static StoredAiMetadataPrompt CreateStoredAiMetadataPrompt(AttributionPromptSettings promptSettings)
    {
        // Besides Language, this record also leaves out Style, Tone, the required and excluded
        // keywords, and ContextHint. MaxTokens is taken from EffectiveMaxTokens here, while the
        // clone below copies the raw MaxTokens.
        return new StoredAiMetadataPrompt
        {
            KeywordsCount = promptSettings.KeywordsCount,
            MaxTokens = promptSettings.EffectiveMaxTokens,
            ModelRetryRequests = promptSettings.ModelRetryRequests,
            KeywordTopUpRequests = promptSettings.KeywordTopUpRequests,
            SingleWordKeywordsOnly = promptSettings.SingleWordKeywordsOnly,
            AiMode = promptSettings.AiMode,
            PlaceHint = promptSettings.PlaceHint,
            ObjectHint = promptSettings.ObjectHint,
            PromptHint = promptSettings.PromptHint
        };
    }

    /// <summary>
    /// Returns a copy of the attribution prompt settings with the PlaceHint replaced by a Place
    /// resolved from one specific file's GPS coordinates. Every other field is carried over unchanged.
    /// </summary>
    private static AttributionPromptSettings ClonePromptSettingsWithPlaceHint(AttributionPromptSettings promptSettings, string placeHint)
    {
        // The new hint is trimmed, and a blank one becomes null. Any property of
        // AttributionPromptSettings that is not listed here falls back to its default for files
        // that get a resolved Place.
        return new AttributionPromptSettings
        {
            KeywordsCount = promptSettings.KeywordsCount,
            MaxTokens = promptSettings.MaxTokens,
            ModelRetryRequests = promptSettings.ModelRetryRequests,
            KeywordTopUpRequests = promptSettings.KeywordTopUpRequests,
            SingleWordKeywordsOnly = promptSettings.SingleWordKeywordsOnly,
            Language = promptSettings.Language,
            AiMode = promptSettings.AiMode,
            Style = promptSettings.Style,
            Tone = promptSettings.Tone,
            RequiredKeywords = promptSettings.RequiredKeywords,
            ExcludedKeywords = promptSettings.ExcludedKeywords,
            PlaceHint = string.IsNullOrWhiteSpace(placeHint) ? null : placeHint.Trim(),
            ObjectHint = promptSettings.ObjectHint,
            PromptHint = promptSettings.PromptHint,
            ContextHint = promptSettings.ContextHint,
            ContextHintIsAuthoritative = promptSettings.ContextHintIsAuthoritative
        };
    }

    /// <summary>
    /// With a persisted result, its content is kept and only the ids and path come from the item.
    /// Otherwise a result is synthesized from the draft. For example, keywords ["sea", "sky"]
    /// become two accepted scores with FinalScore 0 and Medium confidence, with an overall Medium
    /// confidence and no quality result.
    /// </summary>
    private static AiJobResult CloneQueueResult(AiJobResult? existingResult, AttributionItemRecord item, AttributionMetadataDraft draft)
    {
        if (existingResult is not null)
        {
            return new AiJobResult
            {
                JobId = item.JobId,
                FileId = item.FileId,
                RelativePath = item.RelativePath,
                MetadataResult = existingResult.MetadataResult,
                FinalKeywords = existingResult.FinalKeywords,
                Confidence = existingResult.Confidence,
                QualityResult = existingResult.QualityResult,
                RequiresReview = existingResult.RequiresReview
            };
        }

        return new AiJobResult
        {
            JobId = item.JobId,
            FileId = item.FileId,
            RelativePath = item.RelativePath,
            MetadataResult = new FinalMetadata
            {
                Title = draft.Title,
                Headline = draft.Headline,
                Description = draft.Description,
                PrimaryCategory = draft.PrimaryCategory,
                SupplementalCategories = draft.SupplementalCategories,
                Keywords = draft.Keywords
            },
            FinalKeywords = draft.Keywords.Select(keyword => new KeywordScore
            {
                Keyword = keyword,
                FinalScore = 0,
                ConfidenceLevel = ConfidenceLevel.Medium,
                Accepted = true
            }).ToArray(),
            Confidence = ConfidenceLevel.Medium,
            QualityResult = null,
            RequiresReview = false
        };
    }

    /// <summary>
    /// The quality request's keywords are the pipeline's final keywords. The target count is read
    /// back from the pipeline's debug info by ResolveTargetKeywordCount.
    /// </summary>
    private static QualityAnalysisRequest BuildQualityAnalysisRequest(
        string filePath,
        FinalMetadata metadata,
        KeywordPipelineResult keywordResult,
        PromptContext promptContext,
        AutoContextResult autoContext,
        AiGenerationResult generationResult)
    {
        return new QualityAnalysisRequest
        {
            FilePath = filePath,
            Metadata = metadata,
            Keywords = keywordResult.FinalKeywords,
            KeywordPipelineResult = keywordResult,
            PromptContext = promptContext,
            AutoContext = autoContext,
            GenerationResult = generationResult,
            TargetKeywordCount = ResolveTargetKeywordCount(keywordResult)
        };
    }

    /// <summary>
    /// Converts the raw model output into the generation record the quality pipeline expects. Blank
    /// keywords are removed before indexing, so Position counts only the kept entries. For example,
    /// [" Sea ", "", "Sky"] gives Position 0 with Text " Sea " and NormalizedText "sea", then
    /// Position 1 with "sky".
    /// </summary>
    private static AiGenerationResult CreateGenerationResult(ImageAttributionResult generatedResult, FinalMetadata metadata)
    {
        return new AiGenerationResult
        {
            Prompt = generatedResult.RawRequest,
            RawResponse = generatedResult.RawResponse,
            ParsedStructuredOutput = generatedResult.ParsedStructuredOutput,
            Metadata = metadata,
            KeywordCandidates = generatedResult.Keywords
                .Where(keyword => !string.IsNullOrWhiteSpace(keyword))
                .Select((keyword, index) => new KeywordCandidate
                {
                    Text = keyword,
                    NormalizedText = keyword.Trim().ToLowerInvariant(),
                    Source = "generation",
                    InitialWeight = 1.0,
                    Position = index,
                    Keyword = keyword
                })
                .ToArray()
        };
    }

    /// <summary>
    /// Maps a pipeline quality level onto the keyword-level confidence recorded in the AI job result. A pipeline
    /// VeryGood/Good result is recorded as high confidence, Insufficient/Unusable as low, everything in between
    /// as medium.
    /// </summary>
    private static ConfidenceLevel MapConfidenceLevel(MetadataQualityResult qualityResult)
    {
        // Any quality level not listed, including one added later, maps to Medium.
        return qualityResult.QualityLevel switch
        {
            QualityLevel.VeryGood or QualityLevel.Good => ConfidenceLevel.High,
            QualityLevel.Insufficient or QualityLevel.Unusable => ConfidenceLevel.Low,
            _ => ConfidenceLevel.Medium
        };
    }

    /// <summary>
    /// Keywords are trimmed and deduplicated case-insensitively, then marked accepted with Low
    /// confidence. GeneratedCount counts the raw list, blanks included. For example, ["Sea", "sea
    /// ", " "] with target 30 gives GeneratedCount 3, FinalCount 1 and IsInsufficient true. The
    /// targetCount debug entry is what ResolveTargetKeywordCount later reads.
    /// </summary>
    private static KeywordPipelineResult ReuseVideoKeywords(ImageAttributionResult generatedResult, int targetCount)
    {
        var keywords = generatedResult.Keywords
            .Where(keyword => !string.IsNullOrWhiteSpace(keyword))
            .Select(keyword => keyword.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(keyword => new KeywordScore
            {
                Keyword = keyword,
                Accepted = true,
                ConfidenceLevel = ConfidenceLevel.Low,
                Reason = "Generated from representative video frames; not CLIP-scored."
            })
            .ToArray();

        return new KeywordPipelineResult
        {
            GeneratedCount = generatedResult.Keywords.Count,
            FilteredCount = keywords.Length,
            FinalCount = keywords.Length,
            FinalKeywords = keywords,
            IsInsufficient = keywords.Length < targetCount,
            DebugInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["targetCount"] = targetCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["source"] = "video-attribution"
            }
        };
    }

    /// <summary>
    /// Uses the pipeline's "targetCount" debug entry when it parses to a positive integer. A
    /// missing, unparsable, zero or negative value falls back to 40.
    /// </summary>
    private static int ResolveTargetKeywordCount(KeywordPipelineResult keywordResult)
    {
        if (keywordResult.DebugInfo.TryGetValue("targetCount", out var targetText)
            && int.TryParse(targetText, out var targetCount)
            && targetCount > 0)
        {
            return targetCount;
        }
        return 40;
    }

    /// <summary>
    /// Media kind (image or video) inferred from the file's extension.
    /// </summary>
    private static string ResolveMediaKind(string filePath)
    {
        // This is decided from the extension alone and independently of the IsVideoPath check in
        // ExecuteAsync. For example, "clip.MOV" gives "mov" and so "video", while a file with no
        // extension or an unlisted one such as "heic" counts as "image".
        var extension = System.IO.Path.GetExtension(filePath);
        if (string.IsNullOrWhiteSpace(extension))
        {
            return "image";
        }

        return extension.TrimStart('.').ToLowerInvariant() switch
        {
            "mp4" or "mov" or "avi" or "mkv" or "wmv" or "webm" => "video",
            _ => "image"
        };
    }

    private static string GetStyleId(AttributionPromptStyle style)
    {
        // Any style not listed, including values added later, maps to "adobe".
        return style switch
        {
            AttributionPromptStyle.Shutterstock => "shutterstock",
            AttributionPromptStyle.Minimal => "minimal",
            AttributionPromptStyle.Editorial => "editorial",
            _ => "adobe"
        };
    }

    /// <summary>
    /// Event delivery never disturbs processing. The empty catch swallows any subscriber exception,
    /// so catalog saves and applies are not failed by a handler. Because the event is a multicast
    /// delegate, a throwing handler still stops the handlers after it from running.
    /// </summary>
    private void RaiseItemCommitted(
        AttributionItemRecord item,
        AttributionItemStatus status,
        AttributionItemCommittedKind kind,
        bool hasStoredAiDraft,
        bool hasStoredAiError)
    {
        try
        {
            ItemCommitted?.Invoke(this, new AttributionItemCommittedEventArgs
            {
                JobId = item.JobId,
                ItemId = item.ItemId,
                FilePath = item.FilePath,
                Status = status,
                Kind = kind,
                HasStoredAiDraft = hasStoredAiDraft,
                HasStoredAiError = hasStoredAiError
            });
        }
        catch
        {
        }
    }
}
