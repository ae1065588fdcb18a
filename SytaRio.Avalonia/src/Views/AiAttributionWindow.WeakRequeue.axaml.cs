/*
 * Re-checks the selected job's items that need review and requeues those whose stored AI draft is
 * still weak. The handler first passes a series of gates in order: a selected job, at least one
 * such item, the trial feature check, a configured active provider, user confirmation and, for
 * jobs that write to files, an originals notice. Each draft is then quality-analysed. Weak drafts
 * are cleared and requeued together, and strong ones are saved with their quality result. The
 * window then refreshes and shows a count summary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Converters;
using SytaRio.App.Avalonia.Services;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Astro;
using SytaRio.Core.Models;
using SytaRio.Data;

namespace SytaRio.App.Avalonia.Views;

public partial class AiAttributionWindow : Window, INotifyPropertyChanged
{
    private async Task OnQueueRequeueWeakAiTaggingResultsClick(object? sender, RoutedEventArgs e)
    {
        var currentJob = SelectedJob;
        if (currentJob is null)
        {
            return;
        }

        // The list is copied with ToList, so a later refresh of Items cannot change which items
        // this loop walks.
        var weakItems = Items
            .Where(item => item.Status == AttributionItemStatus.NeedsReview)
            .ToList();
        if (weakItems.Count == 0)
        {
            return;
        }

        if (!await TrialFeatureGuard.EnsureAllowedAsync(this, "ai.tagging").ConfigureAwait(true))
        {
            return;
        }

        var activeSettings = await _navigationStateService.GetAiProviderSettingsAsync().ConfigureAwait(true);
        if (!AiProviderSettingsInspector.IsActiveProviderConfigured(activeSettings))
        {
            await ShowInfoAsync(
                L("AiAttributionWindow_Message_ConfigureProviderFirst"),
                L("AiAttributionWindow_Title")).ConfigureAwait(true);
            return;
        }

        var confirmed = await ShowConfirmAsync(
            LF(
                "AiAttributionWindow_Moderation_RequeueWeak_Confirm_Format",
                weakItems.Count,
                Environment.NewLine),
            L("AiAttributionWindow_Moderation_RequeueWeak_Title")).ConfigureAwait(true);
        if (!confirmed)
        {
            return;
        }

        if (WritesToFilesAutomatically(currentJob)
            && !await OriginalsChangeNotice.EnsureAcknowledgedAsync(this).ConfigureAwait(true))
        {
            return;
        }

        // Requeued items run with settings built for the provider active now, not necessarily the
        // job's original provider.
        var jobSettings = CreateJobSettingsForCurrentActiveProvider(currentJob.Settings, activeSettings!);
        var requeueFileIds = new List<Guid>();
        var requeueFilePaths = new List<string>();
        // Both maps are keyed by file path without regard to case, so two items whose paths differ
        // only in case share one entry, and the later item wins.
        var requeuePreservedPendingStateByPath = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var preservedErrorStateByPath = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var analyzedCount = 0;
        var keptCount = 0;
        var failedCount = 0;

        // The finally block restores the default cursor even when the requeue or refresh throws.
        Cursor = new Cursor(StandardCursorType.Wait);
        try
        {
            foreach (var item in weakItems)
            {
                // A failing item is counted and the loop moves on. If analysis succeeds but the
                // save throws, that item counts as both analysed and failed.
                try
                {
                    var storedDraft = await _catalogService
                        .GetAiMetadataDraftAsync(item.CatalogDatabasePath, item.RelativePath, CancellationToken.None)
                        .ConfigureAwait(true);
                    // When no draft is stored, one is built from the queue item and the job's
                    // prompt. If that also yields nothing, the item is kept without analysis.
                    var draftForAnalysis = storedDraft ?? CreateStoredDraftFromQueueItem(item, currentJob.Settings.Prompt);
                    if (draftForAnalysis is null)
                    {
                        keptCount++;
                        continue;
                    }

                    var quality = await AnalyzeStoredAiDraftQualityAsync(_aiQualityPipelineService, _autoContextService, item.FilePath, draftForAnalysis, CancellationToken.None)
                        .ConfigureAwait(true);
                    analyzedCount++;
                    if (quality.IsWeakResult)
                    {
                        // The stored draft is cleared when there is one, so the built fallback is
                        // only saved back when nothing was stored.
                        var clearedDraft = AiPromptDraftHelper.ClearGeneratedStatePreservingPrompt(storedDraft ?? draftForAnalysis);
                        await _catalogService.SaveAiMetadataDraftAsync(
                            item.CatalogDatabasePath,
                            item.RelativePath,
                            clearedDraft,
                            CancellationToken.None).ConfigureAwait(true);
                        requeueFileIds.Add(item.FileId);
                        requeueFilePaths.Add(item.FilePath);
                        // These flags record whether the cleared draft still has values or an
                        // error, so the preview badges can show the right state after requeue.
                        requeuePreservedPendingStateByPath[item.FilePath] =
                            clearedDraft?.Result.HasAnyValues ?? false;
                        preservedErrorStateByPath[item.FilePath] = clearedDraft?.HasError ?? false;
                        continue;
                    }

                    await _catalogService.SaveAiMetadataDraftAsync(
                        item.CatalogDatabasePath,
                        item.RelativePath,
                        CreateStoredDraftWithQualityResult(draftForAnalysis, quality),
                        CancellationToken.None).ConfigureAwait(true);
                    keptCount++;
                }
                catch
                {
                    failedCount++;
                }
            }

            // One batched requeue call covers all weak items, and none is made when nothing was
            // weak.
            if (requeueFileIds.Count > 0)
            {
                await _queueService.RequeueItemsWithSettingsAsync(
                    currentJob.JobId,
                    requeueFileIds,
                    jobSettings,
                    CancellationToken.None).ConfigureAwait(true);
                RaisePreviewBadgeStateChanged(requeueFilePaths, requeuePreservedPendingStateByPath, preservedErrorStateByPath);
            }

            await RefreshLocalAiConfigurationAsync().ConfigureAwait(true);
            await RefreshAllAsync().ConfigureAwait(true);
        }
        finally
        {
            Cursor = Cursor.Default;
        }

        // The summary is only reached when nothing escaped the try block. For example, with three
        // items (one requeued, one kept and one whose draft fetch threw), it reads analysed 2,
        // requeued 1, kept 1, failed 1.
        await ShowInfoAsync(
            string.Join(
                Environment.NewLine,
                LF("AiAttributionWindow_Moderation_RequeueWeak_Result_Analyzed", analyzedCount),
                LF("AiAttributionWindow_Moderation_RequeueWeak_Result_Requeued", requeueFileIds.Count),
                LF("AiAttributionWindow_Moderation_RequeueWeak_Result_Kept", keptCount),
                LF("AiAttributionWindow_Moderation_RequeueWeak_Result_Failed", failedCount)),
            L("AiAttributionWindow_Moderation_RequeueWeak_Title")).ConfigureAwait(true);
    }
}
