/*
 * Backs the moderation side of the AI attribution window: it turns validation reports into
 * localized provenance and rule-set notes, maps quality and severity levels to badge brushes, and
 * handles the buttons and keyboard shortcuts that enqueue attribution jobs and approve, apply,
 * reject or regenerate generated items. Enqueueing checks the selection, a trial feature gate and
 * provider configuration, saves prompt settings and per-selection hints, builds a request from the
 * UI toggles, asks for confirmation and then hands the request to the queue service. Moderation
 * actions work on SelectedItem or the Items list against SelectedJob and send edited fields
 * through BuildEditedMetadata. Each action that reaches the moderation service ends with
 * RefreshAllAsync, so the lists show the service's new state. When a job writes to files, the
 * originals-change notice must be acknowledged before any approve or apply.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

public partial class AiAttributionWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Returns the "source unknown" text when the report has no rule or is not sourced; otherwise
    /// the format is chosen by freshness. Any freshness other than NeverChecked or Stale uses the
    /// "checked" format. Verified dates use the current culture's short date pattern ("d") and
    /// become an empty string when missing.
    /// </summary>
    private static string DescribeProvenance(ValidationIssueReport report)
    {
        StockRuleDescriptor? rule = report.Rule;
        if (rule == null || !report.IsSourced)
            return L("AiAttributionWindow_Validation_SourceUnknown");

        // The origin label prefers the source title, then the URL, then an empty string, so a
        // sourced rule with neither still gets a note with a blank origin.
        string origin = rule.SourceTitle ?? rule.SourceUrl ?? string.Empty;
        return report.Freshness switch
        {
            StockRuleFreshness.NeverChecked => LF(
                "AiAttributionWindow_Validation_SourceNeverChecked_Format",
                origin),
            StockRuleFreshness.Stale => LF(
                "AiAttributionWindow_Validation_SourceStale_Format",
                origin,
                rule.VerifiedDate?.ToString("d") ?? string.Empty),
            _ => LF(
                "AiAttributionWindow_Validation_SourceChecked_Format",
                origin,
                rule.VerifiedDate?.ToString("d") ?? string.Empty),
        };
    }

    /// <summary>
    /// Builds zero to two notes. The first comes from a priority chain: a missing rule set wins
    /// over never-verified rules, which win over stale rules. For example, a loaded set with 2
    /// never-verified and 5 stale rules reports only the never-checked count. The list comes back
    /// empty when the set is loaded and has no never-verified, stale or waived rules.
    /// </summary>
    private static List<string> RuleSetNotes(ValidationReport report)
    {
        var notes = new List<string>();
        if (!report.RuleSetLoaded)
                notes.Add(L("AiAttributionWindow_Validation_RuleSetMissing"));
        else if (report.NeverVerifiedRules > 0)
                notes.Add(LF(
                    "AiAttributionWindow_Validation_RuleSetNeverChecked_Format",
                    report.RuleSetVersion,
                    report.NeverVerifiedRules,
                    report.TotalRules));
        else if (report.StaleRules > 0)
                notes.Add(LF(
                    "AiAttributionWindow_Validation_RuleSetStale_Format",
                    report.RuleSetVersion,
                    report.StaleRules));
        // The waived note is independent of the chain above, so it is added even when the rule set
        // is reported as not loaded.
        if (report.WaivedRules > 0)
                notes.Add(LF(
                    "AiAttributionWindow_Validation_RuleSetWaived_Format",
                    report.WaivedRules));
        return notes;
    }

    /// <summary>
    /// A null or unlisted level falls to the neutral fallback. Low uses the same RGB values as
    /// Error in CreateFieldValidationBrush, Medium the same as Warning, and Excellent the same as
    /// the no-issue validation badge, so these badges match visually.
    /// </summary>
    private static IBrush CreateQualityBadgeBrush(QualityLevel? level)
    {
        Color color = level switch
        {
            QualityLevel.Excellent => Color.FromRgb(37, 99, 69),
            QualityLevel.High => Color.FromRgb(54, 116, 72),
            QualityLevel.Medium => Color.FromRgb(161, 98, 7),
            QualityLevel.Low => Color.FromRgb(185, 28, 28),
            QualityLevel.VeryLow => Color.FromRgb(127, 29, 29),
            _ => Color.FromRgb(82, 82, 82)
        };

        // A new fully opaque brush is created on every call; none are cached.
        return new SolidColorBrush(color, 1d);
    }

    /// <summary>
    /// A field with no entry in the lookup counts as Info, which CreateFieldValidationBrush draws
    /// with the same fallback colour as any other non-error, non-warning field.
    /// </summary>
    private static ValidationSeverity GetFieldSeverity(
        IReadOnlyDictionary<string, ValidationSeverity> severityLookup,
        string fieldName)
    {
        return severityLookup.TryGetValue(fieldName, out ValidationSeverity severity)
            ? severity
            : ValidationSeverity.Info;
    }

    /// <summary>
    /// Only Error and Warning get their own colours; Info and every other severity share the
    /// fallback.
    /// </summary>
    private static IBrush CreateFieldValidationBrush(ValidationSeverity severity)
    {
        Color color = severity switch
        {
            ValidationSeverity.Error => Color.FromRgb(185, 28, 28),
            ValidationSeverity.Warning => Color.FromRgb(161, 98, 7),
            _ => Color.FromRgb(106, 106, 106)
        };

        return new SolidColorBrush(color, 1d);
    }

    /// <summary>
    /// Precedence is unavailable, then errors, then warnings. For example, hasErrors true with
    /// isUnavailable true still yields the neutral unavailable colour.
    /// </summary>
    private static IBrush CreateValidationBadgeBrush(
        bool hasErrors,
        bool hasWarnings,
        bool isUnavailable)
    {
        Color color = isUnavailable
            ? Color.FromRgb(82, 82, 82)
            : hasErrors
                ? Color.FromRgb(185, 28, 28)
                : hasWarnings
                    ? Color.FromRgb(161, 98, 7)
                    : Color.FromRgb(37, 99, 69);

        return new SolidColorBrush(color, 1d);
    }

    /// <summary>
    /// An enum value without a case falls back to its raw name from ToString, which is not
    /// localized.
    /// </summary>
    private static string FormatQualityLevel(QualityLevel level)
    {
        return level switch
        {
            QualityLevel.VeryLow => L("AiAttributionWindow_QualityLevel_VeryLow"),
            QualityLevel.Low => L("AiAttributionWindow_QualityLevel_Low"),
            QualityLevel.Medium => L("AiAttributionWindow_QualityLevel_Medium"),
            QualityLevel.High => L("AiAttributionWindow_QualityLevel_High"),
            QualityLevel.Excellent => L("AiAttributionWindow_QualityLevel_Excellent"),
            _ => level.ToString()
        };
    }

    /// <summary>
    /// Named providers return literal brand strings that are not localized; only unlisted providers
    /// get the localized generic label.
    /// </summary>
    private static string FormatStockProvider(StockProviderType provider)
    {
        return provider switch
        {
            StockProviderType.Adobe => "Adobe Stock",
            StockProviderType.Freepik => "Freepik",
            StockProviderType.Getty => "Getty",
            StockProviderType.Shutterstock => "Shutterstock",
            StockProviderType.Storyblocks => "Storyblocks",
            _ => L("AiAttributionWindow_StockProvider_Generic")
        };
    }

    /// <summary>
    /// Each gate below returns without enqueueing: an empty selection (with a message), the
    /// "ai.tagging" trial check, and an unconfigured active provider (with a message).
    /// ConfigureAwait(true) keeps every continuation on the UI thread, because the code after each
    /// await reads window properties and controls.
    /// </summary>
    private async void EnqueueSelectionButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_selection.Count == 0)
        {
            await ShowInfoAsync(
                L("AiAttributionWindow_Message_SelectFilesFirst"),
                L("AiAttributionWindow_Title")).ConfigureAwait(true);
            return;
        }

        if (!await TrialFeatureGuard.EnsureAllowedAsync(this, "ai.tagging").ConfigureAwait(true))
        {
            return;
        }

        AiProviderSettings providerSettings = await _navigationStateService.GetAiProviderSettingsAsync().ConfigureAwait(true);
        if (!AiProviderSettingsInspector.IsActiveProviderConfigured(providerSettings))
        {
            await ShowInfoAsync(
                L("AiAttributionWindow_Message_ConfigureProviderFirst"),
                L("AiAttributionWindow_Title")).ConfigureAwait(true);
            return;
        }

        string? placeHint = null;
        // A place is looked up only when the user left the hint blank and one place can fit the
        // whole job: a single file, or shared-context mode, where the first file's place stands
        // for the batch. Several files in per-image mode get no looked-up place. The result is
        // neither persisted nor shown; it only feeds this job's prompt settings.
        if (string.IsNullOrWhiteSpace(NormalizeOptionalText(PlaceHintText)) &&
            _selection.Count > 0 &&
            (_selection.Count == 1 || !IsPerImageMode))
            placeHint = await TryResolvePlaceForFileAsync(
                _selection[0].FilePath,
                persistResolvedValue: false,
                updateUi: false,
                CancellationToken.None).ConfigureAwait(true);

        AttributionPromptSettings promptSettings = BuildPromptSettingsFromUi(placeHint);
        // The saves happen before the confirmation dialog, so the current prompt settings and
        // selection hints stay saved even if the user then cancels.
        await SavePromptSettingsNowAsync().ConfigureAwait(true);
        await SaveSelectionPromptHintsNowAsync(CancellationToken.None).ConfigureAwait(true);

        // The request takes its mode and execution flags from the current UI toggles and its
        // provider and model from the active provider settings.
        AttributionJobRequest request = new()
        {
            Mode = IsPerImageMode
                ? AttributionJobMode.PerImage
                : AttributionJobMode.SharedContextBatch,
            Settings = new AttributionJobSettings
            {
                ProviderType = AiProviderSettingsInspector.GetActiveProviderDisplayName(providerSettings),
                ModelName = AiProviderSettingsInspector.GetActiveModelId(providerSettings),
                Prompt = promptSettings,
                Execution = new AttributionExecutionSettings
                {
                    ModerateBeforeApplying = ModerateBeforeApplying,
                    AutoRequeueFailedItems = AutoRequeueFailedItems,
                    OverwriteExistingMetadata = OverwriteExistingMetadata,
                    SkipAlreadyFilledFiles = SkipAlreadyFilledFiles,
                    WriteToFile = WriteToFile
                }
            },
            Items = _selection
        };

        // ConfirmBatchEnqueueAsync shows a dialog only for more than one file; a single file
        // passes straight through.
        if (!await ConfirmBatchEnqueueAsync(request).ConfigureAwait(true))
        {
            return;
        }

        // The acknowledgement is needed here only when results go straight to files without
        // review. Moderated jobs ask for it later, when an item is approved or applied.
        if (WriteToFile
            && !ModerateBeforeApplying
            && !await OriginalsChangeNotice.EnsureAcknowledgedAsync(this))
        {
            return;
        }

        // After refreshing, the new job is selected by id. If the refreshed Jobs list does not
        // contain it, SelectedJob becomes null.
        AttributionJobRecord job = await _queueService.EnqueueJobAsync(request).ConfigureAwait(true);
        await RefreshAllAsync().ConfigureAwait(true);
        SelectedJob = Jobs.FirstOrDefault(item => item.JobId == job.JobId);
    }

    /// <summary>
    /// Works only with exactly one selected file and behind the "geo" trial check.
    /// </summary>
    private async void LocatePlaceHintButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_selection.Count != 1)
        {
            return;
        }

        if (!await TrialFeatureGuard.EnsureAllowedAsync(this, "geo").ConfigureAwait(true))
        {
            return;
        }

        // Unlike the enqueue path, this writes the resolved place back into the hint box and
        // keeps it as the user's own hint.
        await TryResolvePlaceForFileAsync(_selection[0].FilePath, persistResolvedValue: true, updateUi: true, CancellationToken.None).ConfigureAwait(true);
    }

    /// <summary>
    /// These button handlers share the same helpers as the keyboard shortcuts, so the guards and
    /// refresh behaviour match.
    /// </summary>
    private async void ApproveButton_Click(object? sender, RoutedEventArgs e)
    {
        await ApproveSelectedItemAsync().ConfigureAwait(true);
    }

    private async void RejectButton_Click(object? sender, RoutedEventArgs e)
    {
        await RejectSelectedItemAsync().ConfigureAwait(true);
    }

    private async void ApplyButton_Click(object? sender, RoutedEventArgs e)
    {
        await ApplySelectedItemAsync().ConfigureAwait(true);
    }

    private async void RegenerateButton_Click(object? sender, RoutedEventArgs e)
    {
        await RegenerateSelectedItemAsync().ConfigureAwait(true);
    }

    private async void RetryWeakResultButton_Click(object? sender, RoutedEventArgs e)
    {
        await RetrySelectedItemSameModelAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The status check is left to CanApplyWeakSelectedItem rather than repeated here. The
    /// acknowledgement is also requested when no job is selected, because WritesToFiles treats a
    /// null job as writing.
    /// </summary>
    private async void ApplyWeakResultButton_Click(object? sender, RoutedEventArgs e)
    {
        if (!CanApplyWeakSelectedItem || SelectedItem is null)
        {
            return;
        }

        if (WritesToFiles(SelectedJob)
            && !await OriginalsChangeNotice.EnsureAcknowledgedAsync(this))
        {
            return;
        }

        await _moderationService.ApplyAsync(
            SelectedItem.JobId,
            SelectedItem.FileId,
            BuildEditedMetadata()).ConfigureAwait(true);
        await RefreshAllAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Steps through Items by one; see MoveModerationSelection for the clamping at either end.
    /// </summary>
    private void PreviousItemButton_Click(object? sender, RoutedEventArgs e)
    {
        MoveModerationSelection(-1);
    }

    private void NextItemButton_Click(object? sender, RoutedEventArgs e)
    {
        MoveModerationSelection(1);
    }

    private async void ApproveAllButton_Click(object? sender, RoutedEventArgs e)
    {
        // Only review (NeedsReview) and balance-paused items can be approved. Items in other
        // states are left untouched.
        List<AttributionItemRecord> itemsToApprove = Items
            .Where(item =>
                item.Status == AttributionItemStatus.NeedsReview ||
                item.Status == AttributionItemStatus.PausedDueToBalance)
            .ToList();
        // Approvals are sent with SelectedJob's id, not each item's own JobId. Unlike single
        // approval, no edited metadata is passed.
        if (itemsToApprove.Count == 0 || SelectedJob is null)
        {
            return;
        }

        if (WritesToFiles(SelectedJob)
            && !await OriginalsChangeNotice.EnsureAcknowledgedAsync(this))
        {
            return;
        }

        // Items are approved one at a time in list order, each call awaited before the next, with
        // a single refresh at the end.
        foreach (AttributionItemRecord item in itemsToApprove)
        {
            await _moderationService.ApproveAsync(SelectedJob.JobId, item.FileId).ConfigureAwait(true);
        }

        await RefreshAllAsync().ConfigureAwait(true);
    }

    private async void RequeueWeakReviewButton_Click(object? sender, RoutedEventArgs e)
    {
        await OnQueueRequeueWeakAiTaggingResultsClick(sender, e).ConfigureAwait(true);
    }

    /// <summary>
    /// Uses the same status filter as approve-all, but with no confirmation dialog; only the file
    /// acknowledgement can stop it.
    /// </summary>
    private async void ApplyAllButton_Click(object? sender, RoutedEventArgs e)
    {
        List<AttributionItemRecord> itemsToApply = Items
            .Where(item =>
                item.Status == AttributionItemStatus.NeedsReview ||
                item.Status == AttributionItemStatus.PausedDueToBalance)
            .ToList();
        if (itemsToApply.Count == 0 || SelectedJob is null)
        {
            return;
        }

        if (WritesToFiles(SelectedJob)
            && !await OriginalsChangeNotice.EnsureAcknowledgedAsync(this))
        {
            return;
        }

        foreach (AttributionItemRecord item in itemsToApply)
        {
            await _moderationService.ApplyAsync(SelectedJob.JobId, item.FileId).ConfigureAwait(true);
        }

        await RefreshAllAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Rejecting writes nothing to files, so no acknowledgement is asked; a confirmation showing
    /// the item count is asked instead.
    /// </summary>
    private async void RejectAllButton_Click(object? sender, RoutedEventArgs e)
    {
        List<AttributionItemRecord> itemsToReject = Items
            .Where(item =>
                item.Status == AttributionItemStatus.NeedsReview ||
                item.Status == AttributionItemStatus.PausedDueToBalance)
            .ToList();
        if (itemsToReject.Count == 0 || SelectedJob is null)
        {
            return;
        }

        if (!await ShowConfirmAsync(
            LF("AiAttributionWindow_Moderation_RejectAll_Confirm_Format", itemsToReject.Count),
            L("AiAttributionWindow_Moderation_RejectAll_Title")).ConfigureAwait(true))
            return;

        // Every rejected item gets the same localized reason text.
        foreach (AttributionItemRecord item in itemsToReject)
            await _moderationService.RejectAsync(
                SelectedJob.JobId,
                item.FileId,
                L("AiAttributionWindow_Moderation_RejectAll_Reason")).ConfigureAwait(true);

        await RefreshAllAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The first matching combination runs and marks the event handled. Modifiers are compared
    /// exactly, so Ctrl+Shift+Enter reaches apply instead of being taken by the Ctrl+Enter approve
    /// branch.
    /// </summary>
    private async void AiAttributionWindow_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.F5 && e.KeyModifiers == KeyModifiers.None)
        {
            await RefreshAllAsync().ConfigureAwait(true);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F && e.KeyModifiers == KeyModifiers.Control)
        {
            FocusPreferredEditor();
            e.Handled = true;
            return;
        }

        // Escape closes the window only when the key did not come from a text or combo box, so
        // Escape typed inside an editor is left to that control.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && !IsEditableInputSource(e.Source))
        {
            Close();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Down && e.KeyModifiers == KeyModifiers.Control)
        {
            MoveModerationSelection(1);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up && e.KeyModifiers == KeyModifiers.Control)
        {
            MoveModerationSelection(-1);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.Control)
        {
            await ApproveSelectedItemAsync().ConfigureAwait(true);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter && e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift))
        {
            await ApplySelectedItemAsync().ConfigureAwait(true);
            e.Handled = true;
            return;
        }

        // Ctrl+R retries with the same model when that is allowed and otherwise falls back to a
        // full regeneration.
        if (e.Key == Key.R && e.KeyModifiers == KeyModifiers.Control)
        {
            if (CanRetrySameModelSelectedItem)
            {
                await RetrySelectedItemSameModelAsync().ConfigureAwait(true);
            }
            else
            {
                await RegenerateSelectedItemAsync().ConfigureAwait(true);
            }

            e.Handled = true;
            return;
        }

        if (e.Key == Key.Delete && e.KeyModifiers == KeyModifiers.Control)
        {
            await RejectSelectedItemAsync().ConfigureAwait(true);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Text fields are trimmed; categories and keywords are parsed from their edited text by the
    /// draft helpers, with the arguments shown.
    /// </summary>
    private FinalMetadata BuildEditedMetadata()
    {
        return new FinalMetadata
        {
            Title = EditedTitle.Trim(),
            Headline = EditedHeadline.Trim(),
            Description = EditedDescription.Trim(),
            PrimaryCategory = AttributionMetadataDraft.NormalizePrimaryCategoryCode(EditedPrimaryCategory),
            SupplementalCategories = AttributionMetadataDraft.ParseCategoryText(EditedSupplementalCategories, 3),
            Keywords = AttributionMetadataDraft.ParseKeywordText(EditedKeywords, false)
        };
    }

    /// <summary>
    /// Returns -1 both when nothing is selected and when the selected item is not in Items, because
    /// IndexOf returns -1 on a miss.
    /// </summary>
    private int GetSelectedItemIndex()
    {
        return SelectedItem is null
            ? -1
            : Items.IndexOf(SelectedItem);
    }

    /// <summary>
    /// For example, with 5 items at index 4 and delta +1, the clamp gives 4, so nothing changes and
    /// focus stays put. At index 2 with delta -1, item 1 is selected and the title editor is
    /// focused. With no current selection, the first item is selected without moving focus.
    /// </summary>
    private void MoveModerationSelection(int delta)
    {
        if (Items.Count == 0 || delta == 0)
        {
            return;
        }

        int currentIndex = GetSelectedItemIndex();
        if (currentIndex < 0)
        {
            SelectedItem = Items.FirstOrDefault();
            return;
        }

        int nextIndex = Math.Clamp(currentIndex + delta, 0, Items.Count - 1);
        if (nextIndex == currentIndex)
        {
            return;
        }

        SelectedItem = Items[nextIndex];
        FocusPreferredEditor();
    }

    /// <summary>
    /// Focuses the title only when it is visible and enabled; SelectAll makes the next keystrokes
    /// replace the whole title.
    /// </summary>
    private void FocusPreferredEditor()
    {
        if (EditedTitleTextBox.IsVisible && EditedTitleTextBox.IsEnabled)
        {
            EditedTitleTextBox.Focus();
            EditedTitleTextBox.SelectAll();
        }
    }

    /// <summary>
    /// Checking ancestors also catches inner template parts of a TextBox or ComboBox. A source that
    /// is not a Visual counts as not editable.
    /// </summary>
    private static bool IsEditableInputSource(object? source)
    {
        if (source is not Visual visual)
        {
            return false;
        }

        return visual is TextBox ||
               visual is ComboBox ||
               visual.FindAncestorOfType<TextBox>() is not null ||
               visual.FindAncestorOfType<ComboBox>() is not null;
    }

    /// <summary>
    /// Single-file requests skip the dialog and count as confirmed.
    /// </summary>
    private async Task<bool> ConfirmBatchEnqueueAsync(AttributionJobRequest request)
    {
        if (_selection.Count <= 1)
            return true;

        // A blank provider or model name is shown with a localized default label instead.
        string providerName = string.IsNullOrWhiteSpace(request.Settings.ProviderType)
            ? L("AiAttributionWindow_Batch_Confirm_ActiveProvider")
            : request.Settings.ProviderType;
        string modelName = string.IsNullOrWhiteSpace(request.Settings.ModelName)
            ? L("AiAttributionWindow_Batch_Confirm_DefaultModel")
            : request.Settings.ModelName;
        string modeText = request.Mode == AttributionJobMode.SharedContextBatch
            ? L("AiAttributionWindow_Batch_Confirm_Mode_Shared")
            : L("AiAttributionWindow_Batch_Confirm_Mode_PerImage");
        AttributionPromptSettings prompt = request.Settings.Prompt;

        int baseGenerationCount = request.Mode == AttributionJobMode.SharedContextBatch
            ? 1
            : _selection.Count;
        // Each generation may use one base request plus the configured retries and keyword
        // top-ups. For example, 10 images in per-image mode with 2 retries and 1 top-up give 4
        // requests per generation and at most 40 in all. In shared mode the same settings give 4.
        int maxRequestsPerGeneration = 1 + prompt.ModelRetryRequests + prompt.KeywordTopUpRequests;
        int maxRequestCount = baseGenerationCount * maxRequestsPerGeneration;

        string message = string.Join(
            Environment.NewLine,
            L("AiAttributionWindow_Batch_Confirm_Intro"),
            string.Empty,
            LF("AiAttributionWindow_Batch_Confirm_Images_Format", _selection.Count),
            LF("AiAttributionWindow_Batch_Confirm_Mode_Format", modeText),
            LF(
                "AiAttributionWindow_Batch_Confirm_Moderation_Format",
                ModerateBeforeApplying
                    ? L("AiAttributionWindow_Batch_Confirm_Moderation_Review")
                    : L("AiAttributionWindow_Batch_Confirm_Moderation_Direct")),
            LF(
                "AiAttributionWindow_Batch_Confirm_FailedHandling_Format",
                AutoRequeueFailedItems
                    ? L("AiAttributionWindow_Batch_Confirm_FailedHandling_Requeue")
                    : L("AiAttributionWindow_Batch_Confirm_FailedHandling_LeaveFailed")),
            LF("AiAttributionWindow_Batch_Confirm_Provider_Format", providerName),
            LF("AiAttributionWindow_Batch_Confirm_Model_Format", modelName),
            LF("AiAttributionWindow_Batch_Confirm_BaseGenerations_Format", baseGenerationCount),
            LF("AiAttributionWindow_Batch_Confirm_MaxRequests_Format", maxRequestCount),
            string.Empty,
            L("AiAttributionWindow_Batch_Confirm_Continue"));

        return await ShowConfirmAsync(
            message,
            L("AiAttributionWindow_Batch_Confirm_Title")).ConfigureAwait(true);
    }

    /// <summary>
    /// Sends the edited fields as the approved metadata, so edits made in the form replace the
    /// generated draft.
    /// </summary>
    private async Task ApproveSelectedItemAsync()
    {
        // Only review items (a moderated job's generated drafts) or balance-paused items can be
        // moderated. Anything else does nothing.
        if (SelectedItem is null || SelectedItem.Status is not (AttributionItemStatus.NeedsReview or AttributionItemStatus.PausedDueToBalance))
        {
            return;
        }

        if (WritesToFiles(SelectedJob)
            && !await OriginalsChangeNotice.EnsureAcknowledgedAsync(this))
        {
            return;
        }

        await _moderationService.ApproveAsync(
            SelectedItem.JobId,
            SelectedItem.FileId,
            BuildEditedMetadata()).ConfigureAwait(true);
        await RefreshAllAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Uses the same status guard as approve; no file acknowledgement is asked, and a fixed
    /// localized reason is recorded.
    /// </summary>
    private async Task RejectSelectedItemAsync()
    {
        if (SelectedItem is null || SelectedItem.Status is not (AttributionItemStatus.NeedsReview or AttributionItemStatus.PausedDueToBalance))
        {
            return;
        }

        await _moderationService.RejectAsync(
            SelectedItem.JobId,
            SelectedItem.FileId,
            L("AiAttributionWindow_Moderation_RejectSingle_Reason")).ConfigureAwait(true);
        await RefreshAllAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// A null job counts as writing to files, so callers ask for the acknowledgement when no job is
    /// selected.
    /// </summary>
    private static bool WritesToFiles(AttributionJobRecord? job)
    {
        return job?.Settings.Execution.WriteToFile ?? true;
    }

    /// <summary>
    /// True for a null job, or when the job writes to files without moderation first.
    /// </summary>
    private static bool WritesToFilesAutomatically(AttributionJobRecord? job)
    {
        return job is null ||
               (job.Settings.Execution.WriteToFile &&
                !job.Settings.Execution.ModerateBeforeApplying);
    }

    /// <summary>
    /// Same guard and acknowledgement as approve, but calls ApplyAsync with the edited metadata
    /// instead of ApproveAsync.
    /// </summary>
    private async Task ApplySelectedItemAsync()
    {
        if (SelectedItem is null || SelectedItem.Status is not (AttributionItemStatus.NeedsReview or AttributionItemStatus.PausedDueToBalance))
        {
            return;
        }

        if (WritesToFiles(SelectedJob)
            && !await OriginalsChangeNotice.EnsureAcknowledgedAsync(this))
        {
            return;
        }

        await _moderationService.ApplyAsync(
            SelectedItem.JobId,
            SelectedItem.FileId,
            BuildEditedMetadata()).ConfigureAwait(true);
        await RefreshAllAsync().ConfigureAwait(true);
    }
}
