using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Serilog;
using SytaRio.App.Avalonia.Controls;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.Services;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow : Window
{

    /// <summary>
    /// Re-evaluates the selected images and updates their weak AI tags.
    /// </summary>
    private async Task RemoveWeakAiFromSelectedAsync()
    {
        if (DataContext is not MainWindowViewModel vm)
            return;

        var catalogService = App.Services?.GetService<ICatalogService>();
        var qualityPipeline = App.Services?.GetService<IAiQualityPipelineService>();
        var autoContextService = App.Services?.GetService<IAutoContextService>();
        if (catalogService == null || qualityPipeline == null || autoContextService == null)
        {
            ReportPendingOrError(Localizer.Tr("MainWindow_RemoveWeakAi_Unavailable"));
            return;
        }

        // Blank paths are dropped and duplicates are merged ignoring case, so a file listed twice
        // is evaluated once; this count drives both the confirmation wording and the progress
        // total.
        var selectedPaths = vm.GetSelectedImagePaths()
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (selectedPaths.Count == 0)
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_NoImagesSelected"));
            return;
        }

        var confirmed = await ConfirmAsync(
            Localizer.Tr("MainWindow_RemoveWeakAi_Title"),
            selectedPaths.Count == 1
                ? Localizer.Tr("MainWindow_RemoveWeakAi_ConfirmSingle")
                : Localizer.TrFormat("MainWindow_RemoveWeakAi_ConfirmMultipleFormat", selectedPaths.Count),
            confirmLabel: null);

        if (!confirmed)
            return;

#if MAINWINDOW_OLDER_WEAK_AI_TAGS // another design (weak-AI catalogue tags); RemoveWeakAiRun is the built pass
        var analyzed = 0;
        var removed = 0;
        var kept = 0;
        var skipped = 0;
        var failed = 0;
        var updated = new List<(string Path, bool IsWeakAi, bool IsWeakNima)>();

        // Cancelling returns false instead of throwing. Catalog
        // writes made before the cancel stay in place, but none of the collected view-model
        // updates or the summary are applied.
        var progressCompleted = await RunWithProgressWindowAsync(
            Localizer.Tr("MainWindow_RemoveWeakAi_Title"),
            Localizer.Tr("MainWindow_RemoveWeakAi_Preparing"),
            selectedPaths.Count,
            isCancelable: true,
            hint: Localizer.Tr("MainWindow_RemoveWeakAi_Hint"),
            action: async (progress, token) =>
            {
                var current = 0;
                foreach (var path in selectedPaths)
                {
                    // Cancellation is checked only between files. This check sits outside the
                    // per-file try, so it is what actually ends the loop.
                    token.ThrowIfCancellationRequested();

                    progress.Report(new OperationProgressUpdate
                    {
                        ProcessedCount = current,
                        TotalCount = selectedPaths.Count,
                        Message = Localizer.Tr("MainWindow_RemoveWeakAi_Evaluating"),
                        CurrentFileName = Path.GetFileName(path)
                    });

                    try
                    {
                        // The options snapshot is taken per file, so option changes made while the
                        // loop runs apply to the files that follow.
                        var fileOptions = autoContextService.GetCurrentOptionsSnapshot();
                        var qualityEvaluation = await qualityPipeline.EvaluateAsync(path, fileOptions, token);
                        var lowQuality = qualityEvaluation.IsWeakAi;
                        var lowQualityNima = qualityEvaluation.IsWeakNima;
                        var existing = await catalogService.GetFileMetadataAsync(path);
                        var hasAcceptedAutoWeakAiTag = catalogService.HasAcceptedAutoWeakAiTag(existing);
                        var hasAcceptedAutoWeakNimaTag = catalogService.HasAcceptedAutoWeakNimaTag(existing);
                        var tagCategory = MainWindowViewModel.GetConfiguredAutoWeakTagCategory();
                        var tagName = MainWindowViewModel.GetConfiguredAutoWeakTagName(qualityEvaluation);
                        var hasLowConfidenceReview = qualityEvaluation.HasLowConfidenceHallucination;

                        // Either weakness flag adds a single tag, whose name depends on the
                        // evaluation, and both local flags are raised so the visual state matches
                        // the tag just written.
                        if (lowQuality || lowQualityNima)
                        {
                            var wantsWeakAi = catalogService.ResolveCorrectionFeedbackTransform(hasAcceptedAutoWeakAiTag, false) == CorrectionFeedbackTransform.Accepted;
                            var wantsWeakNima = catalogService.ResolveCorrectionFeedbackTransform(hasAcceptedAutoWeakNimaTag, false) == CorrectionFeedbackTransform.Accepted;
                            var hasCurrentTagForQuality = (lowQuality && hasAcceptedAutoWeakAiTag)
                                || (lowQualityNima && hasAcceptedAutoWeakNimaTag);
                            // The review note is added only when the low-confidence flag is set
                            // and no matching weak tag was already present; if the evaluation has
                            // hallucination reason codes, the weak-AI feedback must also resolve
                            // to Accepted.
                            var confidenceBecameReviewable = hasLowConfidenceReview
                                && !hasCurrentTagForQuality
                                && (!qualityEvaluation.HasHallucinationReasonCodes || wantsWeakAi);

                            await catalogService.AddFileTagWithCategoryAsync(path, tagCategory, tagName);
                            if (lowQuality)
                                hasAcceptedAutoWeakAiTag = true;
                            if (lowQualityNima)
                                hasAcceptedAutoWeakNimaTag = true;
                            if (confidenceBecameReviewable)
                            {
                                await ApplyLowConfidenceReviewNoteAsync(
                                    catalogService,
                                    path,
                                    OcrMarkerPolicy.OcrHintPrefix + OcrMarkerPolicy.LowConfidenceHallucinationNote,
                                    OcrMarkerPolicy.LowConfidenceHallucinationTagName);
                            }

                            updated.Add((
                                path,
                                catalogService.ShouldUseWeakAiVisual(hasAcceptedAutoWeakAiTag, false),
                                catalogService.ShouldUseWeakNimaVisual(hasAcceptedAutoWeakNimaTag, false)));
                            // This simulates the weak-AI tag being manually approved and asks
                            // whether it would still count as an accepted auto tag. A file that
                            // would not count is tallied as removed, otherwise as kept.
                            if (!catalogService.HasAcceptedAutoWeakAiTag(new Dictionary<string, string>(existing, StringComparer.OrdinalIgnoreCase)
                                {
                                    [$"{tagCategory}/{MainWindowViewModel.WeakAiTagName}"] = ((int)FileTagState.ManualApproved).ToString()
                                }))
                            {
                                removed++;
                            }
                            else
                            {
                                kept++;
                            }
                        }
                        else
                        {
                            // A good-quality file only clears tags when feedback resolution asks
                            // for Clear; otherwise its current tags are kept as they are.
                            var wantsWeakAi = catalogService.ResolveCorrectionFeedbackTransform(hasAcceptedAutoWeakAiTag, true) == CorrectionFeedbackTransform.Clear;
                            var wantsWeakNima = catalogService.ResolveCorrectionFeedbackTransform(hasAcceptedAutoWeakNimaTag, true) == CorrectionFeedbackTransform.Clear;
                            if (!wantsWeakAi && !wantsWeakNima)
                            {
                                kept++;
                            }
                            else
                            {
                                // Only tags currently present are removed, so a file carrying just
                                // the weak-NIMA tag gets a single removal call.
                                if (hasAcceptedAutoWeakAiTag)
                                    await catalogService.RemoveFileTagAsync(path, tagCategory, MainWindowViewModel.WeakAiTagName);
                                if (hasAcceptedAutoWeakNimaTag)
                                    await catalogService.RemoveFileTagAsync(path, tagCategory, MainWindowViewModel.WeakNimaTagName);

                                updated.Add((path, catalogService.ShouldUseWeakAiVisual(false, false), catalogService.ShouldUseWeakNimaVisual(false, false)));
                                removed++;
                            }
                        }

                        analyzed++;
                    }
                    catch
                    {
                        failed++;
                    }

                    current++;
                    progress.Report(new OperationProgressUpdate
                    {
                        ProcessedCount = current,
                        TotalCount = selectedPaths.Count,
                        Message = Localizer.Tr("MainWindow_RemoveWeakAi_InProgress")
                    });
                }
            });

        if (!progressCompleted)
            return;

        // View-model state is updated only after the progress window finishes and only for files
        // whose tags were written; failed files keep their previous visual state.
        foreach (var (path, isWeakAi, isWeakNima) in updated)
            vm.UpdateAiDraftStateByPath(path, isWeakAi, isWeakNima);
#else
        // The pass itself is RemoveWeakAiRun (MainWindow.Helpers): stored AI drafts are re-analysed and
        // weak results cleared; the counts feed the summary below.
        var run = new RemoveWeakAiRun(selectedPaths, catalogService, qualityPipeline, autoContextService);
        var progressCompleted = await RunWithProgressWindowAsync(
            Localizer.Tr("MainWindow_RemoveWeakAi_Title"),
            Localizer.Tr("MainWindow_RemoveWeakAi_Preparing"),
            selectedPaths.Count,
            isCancelable: true,
            hint: Localizer.Tr("MainWindow_RemoveWeakAi_Hint"),
            action: run.RunAsync);

        if (!progressCompleted)
            return;

        foreach (var (path, hasDraft, hasError) in run.Updated)
            vm.UpdateAiDraftStateByPath(path, hasDraft, hasError);

        var (analyzed, removed, kept, skipped, failed) = (run.Analyzed, run.Removed, run.Kept, run.Skipped, run.Failed);

#endif
        // The metadata panel reloads its current files so it shows the changed tags. A reload
        // failure is ignored so the summary is still reported.
        if (removed > 0 || kept > 0)
        {
            try
            {
                await MetadataPanel.LoadFilesAsync(MetadataPanel.CurrentFilePaths, CancellationToken.None);
            }
            catch
            {
            }
        }

        ReportPendingOrError(Localizer.TrFormat(
            "MainWindow_RemoveWeakAi_CompletedFormat",
            analyzed,
            removed,
            kept,
            skipped,
            failed));
    }
}
