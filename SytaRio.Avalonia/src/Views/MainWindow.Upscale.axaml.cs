/*
 * Runs the x4 upscale command on the selected images and reports the outcome, plus the watermark
 * menu, watermark progress text and the keyboard gesture that opens another UI window. An upscale
 * run filters the selection to existing, upscalable files and checks trial access, services and
 * the installed model pack. It then reserves each path in _upscaleInFlight, loads settings and
 * upscales file by file inside a cancelable progress window while the folder watcher is
 * suppressed. Service progress is turned into localized updates by MapUpscaleProgress and
 * MapBatchProgress, and BuildBatchSummary composes the final message once reservations are
 * released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Services;
using SytaRio.Core.Interfaces;
using SytaRio.Services.VisualIntelligence;
using UpscaleMemoryPlanner = SytaRio.Services.Imaging.UpscaleMemoryPlanner;
using Serilog;
using SytaRio.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using static SytaRio.App.Avalonia.Localization.Localizer;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Passing true forces the legacy neural-only mode for this run; false keeps whatever mode the
    /// stored settings hold.
    /// </summary>
    private async Task UpscaleSelectedImageAsync(bool legacyNeuralOnly)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        if (!await TrialFeatureGuard.EnsureAllowedAsync(this, "ai.upscale"))
        {
            return;
        }

        var selected = viewModel.GetSelectedImages();

        var paths = selected
            .Where(i => File.Exists(i.FilePath) && UpscaleOutputNaming.IsUpscalable(i.FilePath))
            .Select(i => i.FilePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Counts both missing or non-upscalable files and case-insensitive duplicates of the same
        // path, e.g. 5 selected with 2 missing and 1 repeated path gives 2 paths and 3 skipped.
        int skippedCount = selected.Count - paths.Count;

        if (paths.Count == 0)
        {
            ReportPendingOrError(Tr(selected.Count == 0
                ? "MainWindow_UpscaleX4_SelectOneJpeg"
                : "MainWindow_UpscaleX4_NoUpscalable"));
            return;
        }

        var services = App.Services;
        var upscaleService = services?.GetService<IUpscaleService>();
        var catalog = services?.GetService<ICatalogService>();
        if (upscaleService is null || catalog is null)
        {
            ReportPendingOrError(Tr("MainWindow_UpscaleX4_Unavailable"));
            return;
        }

        // Without the availability service or the model pack, the user is offered the packages tab
        // in settings instead, and the command ends either way.
        var upscaleAvail = services?.GetService<IUpscaleAvailabilityService>();
        if (upscaleAvail is null || !upscaleAvail.UpscaleAvailable)
        {
            var install = await ConfirmAsync(
                Tr("MainWindow_UpscaleX4_PackNotInstalled_Title"),
                Tr("MainWindow_UpscaleX4_PackNotInstalled_Message"));
            if (install)
            {
                await OpenSettingsToAiProviderTabAsync(packagesTab: true);
            }

            return;
        }

        // Add is the filter, so a path is kept only if this call adds it; paths already held by
        // another run are dropped, and ToList makes the reservation happen right here rather than
        // lazily.
        var reserved = paths.Where(_upscaleInFlight.Add).ToList();
        if (reserved.Count == 0)
        {
            ReportPendingOrError(Tr("MainWindow_UpscaleX4_Busy"));
            return;
        }

        var settingsStore = services?.GetService<IUpscaleSettingsStore>();
        // ConfigureAwait(true) keeps the rest of the method on the UI thread, which the dialogs
        // and progress window below need.
        var settings = settingsStore is null
            ? UpscaleSettings.Default
            : await settingsStore.LoadAsync().ConfigureAwait(true);
        if (legacyNeuralOnly)
        {
            settings = settings with { Mode = UpscaleUserMode.LegacyNeuralOnly };
        }

        // Read back from the settings after any override rather than from the parameter, so the
        // service gets the mode actually in effect.
        bool effectiveLegacy = settings.LegacyNeuralOnly;

        var succeeded = new List<UpscaleResult>();
        int renamedCount = 0;
        // The finally block releases every reserved path even when the run is canceled or throws,
        // otherwise those files would stay blocked as busy.
        try
        {
            // The suppression scope is disposed when the block exits, so output files written
            // during the batch do not reach the folder watcher.
            using (viewModel.BeginFolderWatcherSuppression())
            {
                int total = reserved.Count;
                await RunWithProgressWindowAsync(Tr("MainWindow_UpscaleX4_Title"),
                    Tr("MainWindow_UpscaleX4_Preparing"), 100,
                    isCancelable: true,
                    Tr("MainWindow_UpscaleX4_Hint"),
                    async (progress, ct) =>
                    {
                        for (int index = 0; index < total; index++)
                        {
                            // Cancellation is checked before each file, so the remaining files are
                            // never started once the user cancels.
                            ct.ThrowIfCancellationRequested();
                            string sourcePath = reserved[index];
                            string fileName = Path.GetFileName(sourcePath);
                            string outputPath = UpscaleOutputNaming.NextNonCollidingPath(
                                UpscaleOutputNaming.BuildResultPath(sourcePath));

                            // Plans for a 4x output; when the plan needs disk, declining the
                            // warning skips only this file, which still counts as attempted but
                            // not as succeeded.
                            var plan = UpscaleMemoryPlanner.Plan(sourcePath, 4);
                            if (plan.UseDisk &&
                                !await ConfirmAsync(Tr("MainWindow_UpscaleX4_Title"),
                                    TrFormat("MainWindow_UpscaleX4_DiskWarnFormat",
                                        plan.OutputWidth, plan.OutputHeight,
                                        FormatGb(plan.EstimatedBytes), FormatGb(plan.AvailableBytes))))
                            {
                                continue;
                            }

                            // The for loop's variable is shared across iterations, so the progress
                            // callback captures this copy to keep the correct file position.
                            int fileIndex = index;
                            var reporter = new Progress<UpscaleProgress>(p =>
                                progress.Report(MapBatchProgress(p, fileIndex, total, fileName)));
                            // Marks the output path as a self-write for the catalog until the end
                            // of this iteration, when the using variable is disposed.
                            using var selfWrite = catalog.BeginSelfWrite(outputPath);
                            try
                            {
                                var result = await upscaleService.UpscaleAsync(
                                        sourcePath, outputPath,
                                        preferDisk: plan.UseDisk,
                                        progress: reporter,
                                        cancellationToken: ct,
                                        pipelineMode: settings.PipelineMode,
                                        legacyNeuralOnly: effectiveLegacy,
                                        settings: settings)
                                    .ConfigureAwait(true);
                                if (result is not null)
                                {
                                    succeeded.Add(result);
                                    // A different returned path means the service wrote elsewhere
                                    // than requested; the comparison is ordinal, so a case-only
                                    // difference also counts as renamed.
                                    if (!string.Equals(result.OutputPath, outputPath, StringComparison.Ordinal))
                                    {
                                        renamedCount++;
                                    }
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception ex) when (ct.IsCancellationRequested)
                            {
                                Log.Debug(ex, "Upscale x4 canceled for {FilePath}", sourcePath);
                                throw new OperationCanceledException(ct);
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex, "Upscale x4 failed for {FilePath}", sourcePath);
                            }
                        }
                    });
            }
        }
        finally
        {
            foreach (var s in reserved)
            {
                _upscaleInFlight.Remove(s);
            }
        }

        // The view model is refreshed only when at least one output was produced.
        if (succeeded.Count > 0)
        {
            await viewModel.RefreshAsync();
        }

        // Attempted is the reserved count, so files declined at the disk warning are included,
        // e.g. 3 reserved, 1 declined and 2 done reads as 2 of 3.
        ReportPendingOrError(BuildBatchSummary(succeeded, reserved.Count, skippedCount, renamedCount));
    }

    /// <summary>
    /// A single successful file gets a message naming its scale and output file; every other case
    /// reports succeeded out of attempted, with skipped and renamed sentences appended when their
    /// counts are positive.
    /// </summary>
    private static string BuildBatchSummary(IReadOnlyList<UpscaleResult> succeeded, int attempted,
        int skippedCount, int renamedCount)
    {
        string text;
        if (attempted == 1 && succeeded.Count == 1)
        {
            text = TrFormat("MainWindow_UpscaleX4_CompletedFormat", succeeded[0].Scale,
                Path.GetFileName(succeeded[0].OutputPath));
        }
        else
        {
            text = TrFormat("MainWindow_UpscaleX4_BatchCompletedFormat", succeeded.Count, attempted);
        }

        if (skippedCount > 0)
        {
            text += " " + TrFormat("MainWindow_UpscaleX4_BatchSkippedFormat", skippedCount);
        }

        // The renamed note is left out for a single file, since the single-file message already
        // shows the actual output name.
        if (renamedCount > 0 && attempted > 1)
        {
            text += " " + TrFormat("MainWindow_UpscaleX4_BatchRenamedFormat", renamedCount);
        }

        return text;
    }

    /// <summary>
    /// Only batches of two or more get a prefix with the 1-based position, total and file name,
    /// e.g. the second of three files shows position 2 of 3 before the phase text.
    /// </summary>
    private static OperationProgressUpdate MapBatchProgress(UpscaleProgress p, int fileIndex, int total,
        string fileName)
    {
        var update = MapUpscaleProgress(p);
        if (total <= 1)
        {
            return update;
        }

        string prefix = TrFormat("MainWindow_UpscaleX4_BatchItemFormat", fileIndex + 1, total, fileName);
        var result = update with { Status = prefix + " — " + update.Status };
        return result;
    }

    /// <summary>
    /// Translates each upscale phase into localized status text; phases with no measurable progress
    /// report 0 of 0, while download, tile and saving phases pass their counters through.
    /// </summary>
    private static OperationProgressUpdate MapUpscaleProgress(UpscaleProgress p)
    {
        switch (p.Phase)
        {
            case UpscalePhase.DownloadingModel:
            {
                // A known positive total shows downloaded and total megabytes; otherwise only the
                // downloaded amount is shown, and the progress total is passed as null when not
                // positive.
                string status = p.TotalBytes is > 0
                    ? TrFormat("MainWindow_UpscaleX4_DownloadingFormat",
                        p.CurrentFile ?? string.Empty,
                        FormatMb(p.DownloadedBytes),
                        FormatMb(p.TotalBytes.Value))
                    : TrFormat("MainWindow_UpscaleX4_DownloadingUnknownFormat",
                        p.CurrentFile ?? string.Empty,
                        FormatMb(p.DownloadedBytes));
                return new OperationProgressUpdate(status, p.Completed, p.Total > 0 ? p.Total : null);
            }

            case UpscalePhase.LoadingImage:
                return new OperationProgressUpdate(Tr("MainWindow_UpscaleX4_Phase_Analyzing"), 0, 0);
            case UpscalePhase.ClassifyingType:
                return new OperationProgressUpdate(Tr("MainWindow_UpscaleX4_Phase_ClassifyingType"), 0, 0);
            case UpscalePhase.QualityAssessment:
                return new OperationProgressUpdate(Tr("MainWindow_UpscaleX4_Phase_QualityAssessment"), 0, 0);
            case UpscalePhase.ModelSelection:
                return new OperationProgressUpdate(Tr("MainWindow_UpscaleX4_Phase_ModelSelection"), 0, 0);
            case UpscalePhase.LoadingModel:
                return new OperationProgressUpdate(Tr("MainWindow_UpscaleX4_LoadingModel"), 0, 0);
            case UpscalePhase.RunningModel:
                return new OperationProgressUpdate(
                    TrFormat("MainWindow_UpscaleX4_TileFormat", p.Completed, p.Total),
                    p.Completed,
                    p.Total);
            case UpscalePhase.ClassicalUpsample:
                return new OperationProgressUpdate(Tr("MainWindow_UpscaleX4_Phase_ClassicalPreparation"), 0, 0);
            case UpscalePhase.NaturalnessAnalysis:
                return new OperationProgressUpdate(Tr("MainWindow_UpscaleX4_Phase_NaturalnessAnalysis"), 0, 0);
            case UpscalePhase.ArtifactCheck:
                return new OperationProgressUpdate(Tr("MainWindow_UpscaleX4_Phase_ArtifactCheck"), 0, 0);
            case UpscalePhase.Blending:
                return new OperationProgressUpdate(Tr("MainWindow_UpscaleX4_Phase_Blending"), 0, 0);
            case UpscalePhase.Saving:
                return new OperationProgressUpdate(Tr("MainWindow_UpscaleX4_Saving"), p.Completed, p.Total);
            // Any phase not listed above falls back to the preparing text.
            default:
                return new OperationProgressUpdate(Tr("MainWindow_UpscaleX4_Preparing"), 0, 0);
        }
    }

    /// <summary>
    /// Megabytes with one decimal in invariant culture, e.g. 5242880 bytes gives "5.0" with a
    /// period on every locale.
    /// </summary>
    private static string FormatMb(long bytes) =>
        (bytes / 1024.0 / 1024.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Same as FormatMb in gigabytes, e.g. 1610612736 bytes gives "1.5".
    /// </summary>
    private static string FormatGb(long bytes) =>
        (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Shows the watermark item only when the service resolves and at least one selected item has a
    /// non-blank path the service accepts as a source.
    /// </summary>
    private void UpdateWatermarkMenuVisibility(IReadOnlyList<ImageFileItem>? selected)
    {
        if (PreviewCtxWatermark is null)
        {
            return;
        }

        var watermarks = App.Services?.GetService<IWatermarkService>();
        PreviewCtxWatermark.IsVisible = watermarks is not null
            && selected is not null
            && selected.Any(item => !string.IsNullOrWhiteSpace(item.FilePath)
                && watermarks.IsSupportedSource(item.FilePath));
    }

    private async void WatermarkMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        await WatermarkSelectionAsync();
    }

    private async void UpscaleMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // The stored upscale mode applies; only a caller asking for the legacy mode overrides it.
        await UpscaleSelectedImageAsync(legacyNeuralOnly: false);
    }

    private static OperationProgressUpdate MapWatermarkProgress(WatermarkProgress p)
    {
        // Completed + 1 gives the 1-based position of the file being processed; any other phase
        // shows the finalizing text with the same counters.
        if (p.Phase == WatermarkPhase.Processing)
        {
            return new OperationProgressUpdate(
                TrFormat("MainWindow_Watermark_ProgressFormat", p.Completed + 1, p.Total,
                    Path.GetFileName(p.CurrentFile ?? string.Empty)),
                p.Completed,
                p.Total);
        }

        return new OperationProgressUpdate(Tr("MainWindow_Watermark_Finalizing"), p.Completed, p.Total);
    }

    private async void Window_NewWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Events already handled by another handler, or other keys, are left alone.
        if (e.Handled || !IsNewWindowGesture(e))
        {
            return;
        }

        // Marked handled before the await so later handlers do not act on the same key press.
        e.Handled = true;
        await OpenNewWindowAsync();
    }

    private async Task OpenNewWindowAsync()
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // Cancellation is ignored silently, while any other failure, including the process not
        // starting, is logged and reported as a startup error.
        try
        {
            await viewModel.TryOpenNewWindowAsync(
                token =>
                {
                    // The Process object is disposed right after start; this releases only the
                    // handle, not the started process.
                    using var process = Process.Start(
                        SytaRio.App.Avalonia.Bootstrap.EngineProcessLauncher.CreateUiStartInfo(token))
                        ?? throw new IOException("The desktop window process could not be started.");
                });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not open another SytaRio UI.");
            ReportPendingOrError(Tr("Engine_StartupError_Message"));
        }
    }

    /// <summary>
    /// Control with W, without Alt or Meta, while Shift is not checked, so Ctrl+Shift+W also
    /// matches. The physical key position is preferred, and the logical key is used only when the
    /// platform reports no physical key.
    /// </summary>
    internal static bool IsNewWindowGesture(KeyEventArgs e) =>
        e.KeyModifiers.HasFlag(KeyModifiers.Control) &&
        !e.KeyModifiers.HasFlag(KeyModifiers.Alt) &&
        !e.KeyModifiers.HasFlag(KeyModifiers.Meta) &&
        (e.PhysicalKey == PhysicalKey.W ||
         (e.PhysicalKey == PhysicalKey.None && e.Key == Key.W));
}
