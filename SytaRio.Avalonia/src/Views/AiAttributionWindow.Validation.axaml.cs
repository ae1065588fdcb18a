/*
 * Drives the selected-item editor of the AI attribution window. On a selection change it copies
 * the item's stored result, status hints and quality data into bindable text, brushes and a list,
 * then raises change notifications for the dependent command flags. Validation of the edited
 * fields runs in the background with a debounce: each new schedule cancels the previous token,
 * waits 150 ms, builds a payload from the current edit boxes and maps the issues to a badge, a
 * text report and per-field brushes. The OpenRouter quota summary is refreshed separately, guarded
 * by a generation counter and a re-read of the current provider settings, so that a slow or
 * outdated fetch never overwrites newer text. The shared state is _isApplyingSelectedItemEditor,
 * _selectedItemValidationCts, _providerUsageGeneration and _providerUsageClosed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Converters;
using SytaRio.App.Avalonia.Services;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using Serilog;
using System.ComponentModel;

namespace SytaRio.App.Avalonia.Views;

public partial class AiAttributionWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Both branches end by refreshing the queue summary and raising the same six Can*
    /// notifications, so a change to that list in one branch should be made in the other as well.
    /// </summary>
    private void UpdateSelectedItemEditor()
    {
        // With no selection, every text falls back to its placeholder and the explainability list
        // is emptied. Validation is reset directly instead of scheduled, because there is nothing
        // to validate.
        if (SelectedItem is null)
        {
            SelectedItemSummary = L("AiAttributionWindow_Moderation_SelectItem");
            SelectedItemPreviewPath = string.Empty;
            ModerationStatusText = L("AiAttributionWindow_Moderation_QueueHint");
            SelectedItemErrorText = string.Empty;
            SelectedItemQualityLevelText = L("AiAttributionWindow_Quality_Unavailable");
            SelectedItemQualitySummary = L("AiAttributionWindow_Quality_SelectItemSummary");
            SelectedItemQualityIssuesText = string.Empty;
            SelectedItemQualitySuggestionsText = string.Empty;
            SelectedItemWeakWarningText = string.Empty;
            SelectedItemExplainabilitySummary = L("AiAttributionWindow_Explainability_Unavailable");
            SelectedItemQualityBadgeBrush = CreateQualityBadgeBrush(null);
            ResetSelectedItemValidationState(L("AiAttributionWindow_Validation_SelectItemSummary"));
            SelectedItemExplainabilityItems.Clear();
            OnPropertyChanged(nameof(SelectedItemQualityIssuesHeader));
            OnPropertyChanged(nameof(SelectedItemQualitySuggestionsHeader));
            OnPropertyChanged(nameof(SelectedItemExplainabilityHeader));
            EditedTitle = string.Empty;
            EditedHeadline = string.Empty;
            EditedPrimaryCategory = string.Empty;
            EditedSupplementalCategories = string.Empty;
            EditedDescription = string.Empty;
            EditedKeywords = string.Empty;
            UpdateModerationQueueSummary();
            OnPropertyChanged(nameof(CanSelectPreviousItem));
            OnPropertyChanged(nameof(CanSelectNextItem));
            OnPropertyChanged(nameof(CanApproveAllCurrentJob));
            OnPropertyChanged(nameof(CanRejectAllCurrentJob));
            OnPropertyChanged(nameof(CanApplyAllCurrentJob));
            OnPropertyChanged(nameof(CanRequeueWeakReviewCurrentJob));
            return;
        }

        // The summary shows only the file name, while the preview gets the full path.
        SelectedItemSummary = Path.GetFileName(SelectedItem.FilePath);
        SelectedItemPreviewPath = SelectedItem.FilePath;
        ModerationStatusText = LF("AiAttributionWindow_Moderation_Status_Format", LocalizeAttributionItemStatus(SelectedItem.Status));
        SelectedItemErrorText = AiAttributionMessageText.For(SelectedItem.Error);
        // This runs before the status hints because it sets SelectedItemWeakWarningText. The
        // cancelled and failed hints below fill that text only when it is still blank, so a
        // weak-result explanation takes precedence over them.
        ApplySelectedItemQuality(SelectedItem.AiResult?.QualityResult);

        if (SelectedItem.Status == AttributionItemStatus.Cancelled && string.IsNullOrWhiteSpace(SelectedItemWeakWarningText))
        {
            SelectedItemWeakWarningText = L("AiAttributionWindow_Moderation_CancelledHint");
        }
        else if (SelectedItem.Status == AttributionItemStatus.Failed && string.IsNullOrWhiteSpace(SelectedItemWeakWarningText))
        {
            SelectedItemWeakWarningText = L("AiAttributionWindow_Moderation_FailedHint");
        }

        // While this flag is set, ScheduleSelectedItemValidationRefresh returns at once, so
        // reassigning the six fields does not start six refreshes. The finally block clears the
        // flag even if a setter throws; otherwise validation would stay suppressed for good.
        _isApplyingSelectedItemEditor = true;
        try
        {
            EditedTitle = SelectedItem.Result?.Title ?? string.Empty;
            EditedHeadline = SelectedItem.Result?.Headline ?? string.Empty;
            EditedPrimaryCategory = SelectedItem.Result?.PrimaryCategoryText ?? string.Empty;
            EditedSupplementalCategories = SelectedItem.Result?.SupplementalCategoriesText ?? string.Empty;
            EditedDescription = SelectedItem.Result?.Description ?? string.Empty;
            EditedKeywords = SelectedItem.Result?.KeywordsText ?? string.Empty;
        }
        finally
        {
            _isApplyingSelectedItemEditor = false;
        }
        UpdateModerationQueueSummary();
        OnPropertyChanged(nameof(CanSelectPreviousItem));
        OnPropertyChanged(nameof(CanSelectNextItem));
        OnPropertyChanged(nameof(CanApproveAllCurrentJob));
        OnPropertyChanged(nameof(CanRejectAllCurrentJob));
        OnPropertyChanged(nameof(CanApplyAllCurrentJob));
        OnPropertyChanged(nameof(CanRequeueWeakReviewCurrentJob));
        // A single refresh is scheduled after the flag is cleared, and it validates the newly
        // loaded field values.
        ScheduleSelectedItemValidationRefresh();
    }

    /// <summary>
    /// The explainability list is cleared first, so both branches start from an empty list. A null
    /// quality result shows the missing-payload texts and also clears any weak warning.
    /// </summary>
    private void ApplySelectedItemQuality(MetadataQualityResult? quality)
    {
        SelectedItemExplainabilityItems.Clear();
        if (quality == null)
        {
            SelectedItemQualityLevelText = L("AiAttributionWindow_Quality_Unavailable");
            SelectedItemQualitySummary = L("AiAttributionWindow_Quality_MissingPayload");
            SelectedItemQualityIssuesText = string.Empty;
            SelectedItemQualitySuggestionsText = string.Empty;
            SelectedItemWeakWarningText = string.Empty;
            SelectedItemExplainabilitySummary = L("AiAttributionWindow_Explainability_Unavailable");
            SelectedItemQualityBadgeBrush = CreateQualityBadgeBrush(null);
            OnPropertyChanged(nameof(SelectedItemHasWeakResult));
            OnPropertyChanged(nameof(CanRetrySameModelSelectedItem));
            OnPropertyChanged(nameof(CanApplyWeakSelectedItem));
            OnPropertyChanged(nameof(SelectedItemQualityIssuesHeader));
            OnPropertyChanged(nameof(SelectedItemQualitySuggestionsHeader));
            OnPropertyChanged(nameof(SelectedItemExplainabilityHeader));
            return;
        }

        SelectedItemQualityLevelText = LF("AiAttributionWindow_Quality_Level_Format", FormatQualityLevel(quality.QualityLevel));
        // A non-weak result clears the warning, which is what lets UpdateSelectedItemEditor put a
        // cancelled or failed hint there afterwards.
        SelectedItemWeakWarningText = quality.IsWeakResult
            ? (quality.Explainability.WeakResultExplanation ?? L("AiAttributionWindow_Quality_WeakWarning_Default"))
            : string.Empty;
        SelectedItemQualityBadgeBrush = CreateQualityBadgeBrush(quality.QualityLevel);
        // This shows the explainability summary, or a fallback when it is blank, then a new line
        // with four confidence values in the order overall, keyword, title, description.
        SelectedItemQualitySummary = (string.IsNullOrWhiteSpace(quality.Explainability.Summary)
            ? L("AiAttributionWindow_Explainability_SummaryAvailable")
            : quality.Explainability.Summary)
            + Environment.NewLine
            + LF("AiAttributionWindow_Quality_ConfidenceBreakdown_Format",
                quality.Confidence.OverallConfidence,
                quality.Confidence.KeywordConfidence,
                quality.Confidence.TitleConfidence,
                quality.Confidence.DescriptionConfidence);
        // At most 6 issues, 5 suggestions and 8 explainability items are shown, and extras are
        // dropped without any count. For example, 9 issues produce 6 bullets.
        SelectedItemQualityIssuesText = quality.Issues.Count == 0
            ? L("AiAttributionWindow_Quality_NoIssues")
            : string.Join(Environment.NewLine, quality.Issues.Take(6).Select(issue => $"• {issue.Message}"));
        SelectedItemQualitySuggestionsText = quality.Suggestions.Count == 0
            ? L("AiAttributionWindow_Quality_NoSuggestions")
            : string.Join(Environment.NewLine, quality.Suggestions.Take(5).Select(suggestion => $"• {suggestion}"));
        SelectedItemExplainabilitySummary = string.IsNullOrWhiteSpace(quality.Explainability.Summary)
            ? L("AiAttributionWindow_Explainability_ExpandHint")
            : quality.Explainability.Summary;
        foreach (var item in quality.Explainability.Items.Take(8))
        {
            SelectedItemExplainabilityItems.Add(item);
        }
        // Notifications are raised only after every value is set, so bindings read a consistent
        // state.
        OnPropertyChanged(nameof(SelectedItemHasWeakResult));
        OnPropertyChanged(nameof(CanRetrySameModelSelectedItem));
        OnPropertyChanged(nameof(CanApplyWeakSelectedItem));
        OnPropertyChanged(nameof(SelectedItemQualityIssuesHeader));
        OnPropertyChanged(nameof(SelectedItemQualitySuggestionsHeader));
        OnPropertyChanged(nameof(SelectedItemExplainabilityHeader));
    }

    /// <summary>
    /// Pending counts NeedsReview only, and applied counts both Applied and Completed. Weak counts
    /// every item whose quality is weak, whatever its status, so one item can appear in both
    /// pending and weak.
    /// </summary>
    private void UpdateModerationQueueSummary()
    {
        var pending = Items.Count(item => item.Status == AttributionItemStatus.NeedsReview);
        var applied = Items.Count(item => item.Status is AttributionItemStatus.Applied or AttributionItemStatus.Completed);
        var weakReview = Items.Count(item => item.AiResult?.QualityResult?.IsWeakResult == true);
        // An empty Items list shows the no-items text instead of a summary with all counts at
        // zero.
        ModerationQueueSummaryText = Items.Count == 0
            ? L("AiAttributionWindow_Moderation_NoItems")
            : LF("AiAttributionWindow_Moderation_QueueSummary_Format", Items.Count, pending, applied, weakReview);
        ModerationKeyboardHintText = L("AiAttributionWindow_Moderation_KeyboardHintLong");
        OnPropertyChanged(nameof(CanRequeueWeakReviewCurrentJob));
    }

    /// <summary>
    /// Puts the badge in its unavailable state and gives all six edit fields the Information brush.
    /// The summary text comes from the caller.
    /// </summary>
    private void ResetSelectedItemValidationState(string summary)
    {
        SelectedValidationBadgeText = L("AiAttributionWindow_Validation_Unavailable");
        SelectedValidationSummary = summary;
        SelectedValidationIssuesText = string.Empty;
        SelectedValidationBadgeBrush = CreateValidationBadgeBrush(false, false, true);
        EditedTitleValidationBrush = CreateFieldValidationBrush(ValidationSeverity.Information);
        EditedHeadlineValidationBrush = CreateFieldValidationBrush(ValidationSeverity.Information);
        EditedDescriptionValidationBrush = CreateFieldValidationBrush(ValidationSeverity.Information);
        EditedPrimaryCategoryValidationBrush = CreateFieldValidationBrush(ValidationSeverity.Information);
        EditedSupplementalCategoriesValidationBrush = CreateFieldValidationBrush(ValidationSeverity.Information);
        EditedKeywordsValidationBrush = CreateFieldValidationBrush(ValidationSeverity.Information);
    }

    /// <summary>
    /// This is the debounce. The previous source is cancelled and disposed, and a new token is
    /// issued. An older refresh then stops inside Task.Delay or at the check after ValidateAsync,
    /// without writing anything.
    /// </summary>
    private void ScheduleSelectedItemValidationRefresh()
    {
        if (_isApplyingSelectedItemEditor)
        {
            return;
        }

        _selectedItemValidationCts?.Cancel();
        _selectedItemValidationCts?.Dispose();
        _selectedItemValidationCts = new CancellationTokenSource();
        var ct = _selectedItemValidationCts.Token;
        ObserveBackgroundTask(RefreshSelectedItemValidationAsync(ct), "AI attribution window selected item validation refresh");
    }

    private async Task RefreshSelectedItemValidationAsync(CancellationToken ct)
    {
        try
        {
            // Edits that arrive within 150 ms of each other cancel the earlier waits, so only the
            // last one is validated. ConfigureAwait(true) resumes on the captured context, which
            // the property writes below depend on.
            await Task.Delay(150, ct).ConfigureAwait(true);
            // The selection is checked again after the delay, because it may have been cleared
            // while waiting.
            if (SelectedItem is null)
            {
                ResetSelectedItemValidationState(L("AiAttributionWindow_Validation_SelectItemSummary"));
                return;
            }

            // The payload is built from the edit boxes at this moment, after the delay, not from
            // the values at scheduling time.
            var request = new MetadataValidationRequest
            {
                Provider = SelectedValidationProvider,
                Payload = BuildValidationPayload(SelectedItem)
            };

            var result = await _metadataValidationService.ValidateAsync(request, ct).ConfigureAwait(true);
            // A cancellation or a cleared selection during validation discards the result, so a
            // superseded refresh never overwrites a newer one.
            if (ct.IsCancellationRequested || SelectedItem is null)
            {
                return;
            }

            // The catalogue is optional. Without it, DescribeIssues lists the raw issues without
            // rule reports.
            var catalogue = _stockRuleCatalog is null
                ? null
                : await _stockRuleCatalog.GetAsync(CancellationToken.None);

            ApplySelectedItemValidation(result, catalogue);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other failure shows the failed badge with the exception message, and the field
            // brushes go back to Information so that no stale severity colours remain.
            SelectedValidationBadgeText = L("AiAttributionWindow_Validation_Failed");
            SelectedValidationSummary = ex.Message;
            SelectedValidationIssuesText = string.Empty;
            SelectedValidationBadgeBrush = CreateValidationBadgeBrush(true, false, false);
            EditedTitleValidationBrush = CreateFieldValidationBrush(ValidationSeverity.Information);
            EditedHeadlineValidationBrush = CreateFieldValidationBrush(ValidationSeverity.Information);
            EditedDescriptionValidationBrush = CreateFieldValidationBrush(ValidationSeverity.Information);
            EditedPrimaryCategoryValidationBrush = CreateFieldValidationBrush(ValidationSeverity.Information);
            EditedSupplementalCategoriesValidationBrush = CreateFieldValidationBrush(ValidationSeverity.Information);
            EditedKeywordsValidationBrush = CreateFieldValidationBrush(ValidationSeverity.Information);
        }
    }

    /// <summary>
    /// Each call increments the generation, and only the call holding the latest generation may
    /// publish. Once the window is closed, nothing is fetched.
    /// </summary>
    private async Task RefreshOpenRouterQuotaSummaryAsync(AiProviderSettings providerSettings)
    {
        if (_providerUsageClosed)
        {
            return;
        }

        var generation = ++_providerUsageGeneration;
        IsDirectOpenAiProvider = AiProviderSettingsInspector.IsDirectOpenAi(providerSettings);
        // For providers other than OpenRouter, the summary is blank, except for direct OpenAI,
        // which gets a balance-unavailable text.
        if (!string.Equals(AiBackendKinds.Normalize(providerSettings.ActiveProviderKind), "openrouter", StringComparison.Ordinal))
        {
            OpenRouterQuotaSummary = IsDirectOpenAiProvider
                ? L("AI_ProviderUsage_OpenAiBalanceUnavailable")
                : string.Empty;
            return;
        }

        try
        {
            var openRouterSettings = providerSettings.OpenRouter;
            if (string.IsNullOrWhiteSpace(openRouterSettings.ApiKey))
            {
                OpenRouterQuotaSummary = L("AiAttributionWindow_Quota_ApiKeyMissing");
                return;
            }

            // The fetch cannot be cancelled, so both the success and the error path check
            // CanPublishProviderUsageAsync before writing.
            var usageInfo = await _openRouterUsageService.GetUsageInfoAsync(openRouterSettings, null, false, CancellationToken.None)
                .ConfigureAwait(true);
            if (await CanPublishProviderUsageAsync(generation, providerSettings).ConfigureAwait(true))
            {
                OpenRouterQuotaSummary = BuildOpenRouterQuotaSummary(usageInfo, providerSettings);
            }
        }
        catch (Exception ex)
        {
            if (await CanPublishProviderUsageAsync(generation, providerSettings).ConfigureAwait(true))
            {
                OpenRouterQuotaSummary = LF("AiAttributionWindow_Quota_Error_Format", ex.Message);
            }
        }
    }

    /// <summary>
    /// Returns false when the window is closed or a newer refresh has started. Without a navigation
    /// service, the settings cannot be re-read and publishing is allowed.
    /// </summary>
    private async Task<bool> CanPublishProviderUsageAsync(int generation, AiProviderSettings requested)
    {
        if (_providerUsageClosed || generation != _providerUsageGeneration)
        {
            return false;
        }
        if (_navigationStateService is null)
        {
            return true;
        }

        AiProviderSettings current;
        try
        {
            current = await _navigationStateService.GetAiProviderSettingsAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch
        {
            // If the current settings cannot be read, nothing is published.
            return false;
        }

        // The guard is repeated because closing or a newer refresh may have happened during the
        // await.
        if (_providerUsageClosed || generation != _providerUsageGeneration)
        {
            return false;
        }
        // If the provider kind, API key, base URL, vision model or minimum balance changed since
        // the fetch began, a fresh refresh starts with the current settings and increments the
        // generation. False is returned so the old result is dropped. For example, a key edited
        // during the fetch discards that fetch's text.
        if (AiBackendKinds.Normalize(current.ActiveProviderKind) != "openrouter"
            || !string.Equals(current.OpenRouter.ApiKey, requested.OpenRouter.ApiKey, StringComparison.Ordinal)
            || !string.Equals(current.OpenRouter.BaseUrl, requested.OpenRouter.BaseUrl, StringComparison.Ordinal)
            || !string.Equals(current.OpenRouter.ResolveVisionModelId(), requested.OpenRouter.ResolveVisionModelId(), StringComparison.Ordinal)
            || current.OpenRouter.EffectiveMinimumOpenRouterBalance != requested.OpenRouter.EffectiveMinimumOpenRouterBalance)
        {
            await RefreshOpenRouterQuotaSummaryAsync(current).ConfigureAwait(true);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Free models get request counts and tier. Paid use gets balance against the minimum
    /// threshold. Optional suffixes are appended in a fixed order.
    /// </summary>
    private static string BuildOpenRouterQuotaSummary(
        OpenRouterUsageInfo usageInfo,
        AiProviderSettings providerSettings)
    {
        var providerName = AiProviderSettingsInspector.GetActiveProviderDisplayName(providerSettings);
        if (usageInfo.IsFreeModel)
        {
            // IsFreeTierAccount is nullable: true gives the free tier, false the paid-history
            // tier, and null the unknown tier.
            var tierText = usageInfo.IsFreeTierAccount switch
            {
                true => L("AiAttributionWindow_Quota_Tier_Free"),
                false => L("AiAttributionWindow_Quota_Tier_PaidHistory"),
                _ => L("AiAttributionWindow_Quota_Tier_Unknown")
            };
            // The arguments are requests in the last minute, the estimated per-minute limit and
            // requests today. Each optional suffix below is added only when its value is present
            // or non-blank.
            var summary = LF(
                "AiAttributionWindow_Quota_Base_Format",
                usageInfo.LocalTrackedFreeRequestsLastMinute,
                usageInfo.EstimatedFreeRequestsPerMinuteLimit,
                usageInfo.LocalTrackedFreeRequestsToday);
            if (usageInfo.EstimatedFreeRequestsPerDayLimit.HasValue)
            {
                summary += LF("AiAttributionWindow_Quota_DailyLimit_Suffix", usageInfo.EstimatedFreeRequestsPerDayLimit.Value);
            }
            summary += LF("AiAttributionWindow_Quota_Tier_Suffix", tierText);
            if (usageInfo.EstimatedRemainingFreeRequestsToday.HasValue)
            {
                summary += LF("AiAttributionWindow_Quota_RemainingToday_Suffix", usageInfo.EstimatedRemainingFreeRequestsToday.Value);
            }
            if (!string.IsNullOrWhiteSpace(usageInfo.EstimatedFreeRequestsPerMinuteLimitSource))
            {
                summary += LF("AiAttributionWindow_Quota_Source_Suffix", usageInfo.EstimatedFreeRequestsPerMinuteLimitSource);
            }
            // This compares the raw kind without case or normalization, so the suffix naming the
            // active provider appears only when the kind is not some casing of "openrouter".
            if (!string.Equals(providerSettings.ActiveProviderKind, "openrouter", StringComparison.OrdinalIgnoreCase))
            {
                summary += LF("AiAttributionWindow_Quota_ActiveProvider_Suffix", providerName);
            }
            if (usageInfo.CreditLimitRemaining.HasValue)
            {
                summary += LF("AiAttributionWindow_Quota_KeyLimitRemaining_Suffix", usageInfo.CreditLimitRemaining.Value);
            }

            return summary + L("AiAttributionWindow_Common_Period");
        }

        // The balance is formatted invariantly with two decimals, and a missing balance shows "-".
        // For example, a balance of 3.456 with a threshold of 1 shows 3.46 and 1.00.
        var paidSummary = LF("AiAttributionWindow_Quota_Paid_Format", usageInfo.CurrentBalance?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "-", usageInfo.MinimumBalanceThreshold.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        // The rate suffix is added only when a positive per-minute limit is known.
        if (usageInfo.EstimatedFreeRequestsPerMinuteLimit > 0)
        {
            paidSummary += LF("AiAttributionWindow_Quota_Paid_Rate_Suffix", usageInfo.LocalTrackedFreeRequestsLastMinute, usageInfo.EstimatedFreeRequestsPerMinuteLimit);
        }
        if (!string.IsNullOrWhiteSpace(usageInfo.StatusMessage))
        {
            paidSummary = $"{paidSummary} {usageInfo.StatusMessage.Trim()}";
        }
        if (!string.Equals(providerSettings.ActiveProviderKind, "openrouter", StringComparison.OrdinalIgnoreCase))
        {
            paidSummary += LF("AiAttributionWindow_Quota_ActiveProvider_Suffix", providerName);
        }

        // Trim removes the edge whitespace that the concatenations above can leave.
        return paidSummary.Trim();
    }

    /// <summary>
    /// The payload uses the window's edit boxes, not the item's stored result, so unsaved edits are
    /// what gets validated. The item supplies only the file path and the AI place, subject and
    /// scene, which are null when AiResult is null. IsEditorial is always false.
    /// </summary>
    private StockMetadataPayload BuildValidationPayload(AttributionItemRecord item)
    {
        var primaryCategory = AttributionMetadataDraft.NormalizePrimaryCategoryCode(EditedPrimaryCategory);
        var supplementalCategories = AttributionMetadataDraft.ParseCategoryText(EditedSupplementalCategories, 3);
        var keywords = AttributionMetadataDraft.ParseKeywordText(EditedKeywords, false);
        return new StockMetadataPayload
        {
            FilePath = item.FilePath,
            Metadata = new FinalMetadata
            {
                Title = EditedTitle?.Trim() ?? string.Empty,
                Headline = EditedHeadline?.Trim() ?? string.Empty,
                Description = EditedDescription?.Trim() ?? string.Empty,
                PrimaryCategory = primaryCategory,
                SupplementalCategories = supplementalCategories,
                Keywords = keywords,
                Place = item.AiResult?.MetadataResult.Place,
                Subject = item.AiResult?.MetadataResult.Subject,
                Scene = item.AiResult?.MetadataResult.Scene
            },
            Location = item.AiResult?.MetadataResult.Place,
            IsEditorial = false
        };
    }

    private void ApplySelectedItemValidation(ValidationResult result, StockRuleCatalogue? catalogue)
    {
        // Issues are grouped by field name without regard to case, keeping the largest
        // ValidationSeverity value per field. For example, a Keywords warning and a Keywords error
        // give the Keywords field the Error value.
        var severityByField = result.Issues
            .GroupBy(issue => issue.Field, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Max(issue => issue.Severity), StringComparer.OrdinalIgnoreCase);

        // Errors outrank warnings in both the badge and the summary. With 2 errors and 5 warnings,
        // the badge shows the error count 2.
        SelectedValidationBadgeText = result.ErrorCount > 0
            ? LF("AiAttributionWindow_Validation_ErrorCount_Format", result.ErrorCount)
            : result.WarningCount > 0
                ? LF("AiAttributionWindow_Validation_WarningCount_Format", result.WarningCount)
                : L("AiAttributionWindow_Validation_Ready");
        SelectedValidationSummary = result.ErrorCount > 0
            ? LF("AiAttributionWindow_Validation_BlockingSummary_Format", FormatStockProvider(SelectedValidationProvider))
            : result.WarningCount > 0
                ? LF("AiAttributionWindow_Validation_WarningSummary_Format", FormatStockProvider(SelectedValidationProvider))
                : LF("AiAttributionWindow_Validation_PassedSummary_Format", FormatStockProvider(SelectedValidationProvider));
        SelectedValidationIssuesText = DescribeIssues(result, catalogue);
        SelectedValidationBadgeBrush = CreateValidationBadgeBrush(
            result.ErrorCount > 0,
            result.WarningCount > 0,
            false);
        EditedTitleValidationBrush = CreateFieldValidationBrush(GetFieldSeverity(severityByField, nameof(FinalMetadata.Title)));
        EditedHeadlineValidationBrush = CreateFieldValidationBrush(GetFieldSeverity(severityByField, nameof(FinalMetadata.Headline)));
        EditedDescriptionValidationBrush = CreateFieldValidationBrush(GetFieldSeverity(severityByField, nameof(FinalMetadata.Description)));
        // Both category editors read the single "Categories" key, so they always share a colour.
        EditedPrimaryCategoryValidationBrush = CreateFieldValidationBrush(GetFieldSeverity(severityByField, "Categories"));
        EditedSupplementalCategoriesValidationBrush = CreateFieldValidationBrush(GetFieldSeverity(severityByField, "Categories"));
        EditedKeywordsValidationBrush = CreateFieldValidationBrush(GetFieldSeverity(severityByField, nameof(FinalMetadata.Keywords)));
    }

    /// <summary>
    /// Without a catalogue, raw issues are listed with their severity, and the no-issues text
    /// appears only when there are no issues at all.
    /// </summary>
    private static string DescribeIssues(ValidationResult result, StockRuleCatalogue? catalogue)
    {
        var lines = new List<string>();
        if (catalogue is null)
        {
            lines.AddRange(result.Issues
                .Take(ListedIssueLimit)
                .Select(issue => $"{Bullet} [{issue.Severity}] {issue.Message}"));
            AppendRemainder(lines, result.Issues.Count);
            return lines.Count == 0
                ? L("AiAttributionWindow_Validation_NoIssues")
                : string.Join(Environment.NewLine, lines);
        }

        // The report is built against today's local date.
        var report = ValidationReporting.Describe(result, catalogue, DateOnly.FromDateTime(DateTime.Now));
        lines.AddRange(report.Issues
            .Take(ListedIssueLimit)
            .Select(DescribeIssue));
        AppendRemainder(lines, report.Issues.Count);

        // With a catalogue, the no-issues line still comes before any rule-set notes, so the text
        // never starts with the notes.
        if (lines.Count == 0)
        {
            lines.Add(L("AiAttributionWindow_Validation_NoIssues"));
        }

        // The notes follow a blank line that separates them from the issue list.
        var snapshotNotes = RuleSetNotes(report);
        if (snapshotNotes.Count > 0)
        {
            lines.Add(string.Empty);
            lines.AddRange(snapshotNotes);
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Matches the Take(ListedIssueLimit) used by callers: with 11 issues, 8 lines are shown and this
    /// adds a line for the remaining 3.
    /// </summary>
    private static void AppendRemainder(List<string> lines, int total)
    {
        var remainder = total - ListedIssueLimit;
        if (remainder > 0)
        {
            lines.Add(LF("AiAttributionWindow_Validation_MoreIssues_Format", remainder));
        }
    }

    /// <summary>
    /// Blocks takes precedence over IsBlockingWaived. Otherwise the bare severity is shown. Each
    /// line ends with the rule id and its provenance.
    /// </summary>
    private static string DescribeIssue(ValidationIssueReport report)
    {
        var strictness = report.Blocks
            ? $"{report.Issue.Severity}, {L("AiAttributionWindow_Validation_Blocks")}"
            : report.IsBlockingWaived
                ? $"{report.Issue.Severity}, {L("AiAttributionWindow_Validation_BlockingWaived")}"
                : report.Issue.Severity.ToString();

        return $"{Bullet} [{strictness}] {report.Issue.Message}  ({report.Issue.RuleId} · {DescribeProvenance(report)})";
    }
}
