/*
 * Supports the main window with archive navigation, handler and filter factories, storage lookups,
 * scroll clamping and small nested helper classes. Path navigation checks the disk on a worker
 * thread, then acts only if the archive view is still the requesting browser. The factory methods
 * fix their arguments into closures, so each returned handler or predicate carries its own
 * options. The duplicate-images callbacks route that window's requests back into this window and
 * its view model. The weak-AI run walks selected paths one at a time, saving each draft and
 * counting each outcome while reporting progress.
 */
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Interactivity;
using global::Avalonia.Platform.Storage;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow : Window
{

    /// <summary>
    /// When the path is an existing file, the archive opens at its root (empty inner path) and is
    /// selected in the tree. Otherwise the archive view closes, and the nearest existing ancestor
    /// folder is opened when one is found.
    /// </summary>
    private async Task HandlePathNavigationRequestAsync(MainWindowViewModel vm, string path, object? browser)
    {
        var (canOpen, fallbackDirectory) = await Task.Run(() => File.Exists(path)
            ? (CanOpen: true, FallbackDirectory: (string?)null)
            : (CanOpen: false, FallbackDirectory: MainWindowViewModel.FindNearestExistingAncestor(path)));

        // The check comes after the await, so a request from another browser is dropped without
        // opening or closing anything, even though the disk lookup already ran.
        if (!ReferenceEquals(browser, ArchiveView))
            return;

        if (canOpen)
        {
            ShowArchiveFolder(vm, path, "", true);
            await SelectArchiveFolderInTreeAsync(vm, path, "");
        }
        else
        {
            CloseArchiveView();
            if (fallbackDirectory is not null)
                await vm.OpenChosenFolderAsync(fallbackDirectory);
        }
    }

    /// <summary>
    /// The branch on uploaded is taken at each click, but the id is fixed when the handler is
    /// built.
    /// </summary>
    private static EventHandler<RoutedEventArgs> CreateStockFilterToggleHandler(
        MainWindowViewModel viewModel,
        bool uploaded,
        Guid id) =>
        (_, _) =>
        {
            if (uploaded)
            {
                viewModel.ToggleUploadedToStockFilter(id);
                return;
            }

            viewModel.ToggleNotUploadedToStockFilter(id);
        };

    /// <summary>
    /// A click on the option that is already selected passes null, which clears it; any other click
    /// passes its key.
    /// </summary>
    private static EventHandler<RoutedEventArgs> CreateOptionToggleHandler(
        Action<string?> apply,
        string key,
        bool isSelected) =>
        (_, _) => apply(isSelected ? null : key);

    /// <summary>
    /// The checks short-circuit in order, so File.Exists is reached only for badged items with a
    /// non-blank path.
    /// </summary>
    private static Func<ImageFileItem, bool> CreateReviewBadgeFileFilter(string badgeCode) =>
        image => HasReviewBadge(image, badgeCode)
            && !string.IsNullOrWhiteSpace(image.FilePath)
            && File.Exists(image.FilePath);

    /// <summary>
    /// Any exception from the profile switch or the status update is logged as a warning and not
    /// rethrown. The status message changes only when the data context is the main view model.
    /// </summary>
    private EventHandler<RoutedEventArgs> CreateValidationProfileHandler(
        IReleaseLibraryService library,
        ReleaseValidationProfileRecord profile,
        string code) =>
        async (_, _) =>
        {
            try
            {
                await library.SetActiveValidationProfileAsync(code);
                if (DataContext is MainWindowViewModel vm)
                    vm.StatusMessage = Localizer.TrFormat("MainWindowCb_Status_ActiveProfileFormat", profile.DisplayName);

                // The metadata panel reloads its current file paths after the profile has been
                // set.
                MetadataPanel.LoadFilesAsync(MetadataPanel.CurrentFilePaths);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to set active validation profile.");
            }
        };

    private static async Task<List<IStorageItem>> ResolveStorageItemsAsync(
        IStorageProvider storageProvider,
        IReadOnlyList<string> paths)
    {
        // Results keep the input order, but paths that are neither a file nor a folder, or that
        // the provider cannot resolve, are left out. The list can therefore be shorter than paths.
        var items = new List<IStorageItem>(paths.Count);
        foreach (string path in paths)
        {
            IStorageItem? item;
            if (File.Exists(path))
                item = await storageProvider.TryGetFileFromPathAsync(path);
            else if (Directory.Exists(path))
                item = await storageProvider.TryGetFolderFromPathAsync(path);
            else
                item = null;

            if (item is not null)
                items.Add(item);
        }

        return items;
    }

    /// <summary>
    /// Example: extent 1000 and viewport 400 give a max of 600. Pinning, or asking for 800, yields
    /// 600, while asking for 200 yields 200. When content is shorter than the viewport, Math.Max
    /// keeps the max at 0.
    /// </summary>
    private void ApplyMainScrollOffset(bool pinToBottom, double offsetY)
    {
        double maxOffset = Math.Max(0d, MainScrollViewer.Extent.Height - MainScrollViewer.Viewport.Height);
        double target = pinToBottom ? maxOffset : Math.Min(offsetY, maxOffset);
        MainScrollViewer.Offset = new Vector(MainScrollViewer.Offset.X, target);
    }

    /// <summary>
    /// Result stays null until Accept or Cancel runs. Accept trims the text, so whitespace-only
    /// input gives an empty string rather than null. Dialog must be assigned first for Complete to
    /// close the window.
    /// </summary>
    private sealed class TextPromptState(TextBox textBox)
    {
        public Window? Dialog { get; set; }

        public string? Result { get; private set; }

        public void Cancel() => Complete(null);

        public void Accept() => Complete(textBox.Text);

        public void Complete(string? value)
        {
            Result = value?.Trim();
            Dialog?.Close();
        }

        /// <summary>
        /// Once attached, the box takes focus with its text selected, so typing replaces any
        /// default value.
        /// </summary>
        public void OnTextBoxAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            textBox.Focus();
            textBox.SelectAll();
        }
    }

    private sealed class DuplicateWindowCallbacks(
        MainWindow owner,
        ILibraryService library,
        DuplicateImagesWindow window)
    {
        public Task<DuplicateImageResourceSelection> LoadExclusionsAsync() =>
            LoadDuplicateResourceExclusionsAsync(library);

        public Task<string[]> LoadResourcePathsAsync() =>
            LoadDuplicateResourcePathsAsync(library);

        public Task OpenPreviewAsync(DuplicateImageFile file) =>
            OpenDuplicatePreviewAsync(window, file);

        /// <summary>
        /// Scrolling happens only when the reveal returns an image. The window is activated either
        /// way, unless the data context is not the main view model.
        /// </summary>
        public async Task RevealInMainWindowAsync(DuplicateImageFile file)
        {
            if (owner.DataContext is not MainWindowViewModel viewModel)
                return;

            await owner.NavigateGuardedAsync(async () =>
            {
                var image = await viewModel.RevealInFolderAsync(file.FullPath);
                if (image is not null)
                    owner.ScrollSelectedImageIntoView();
            });

            owner.Activate();
        }

        public void OnExclusionsChanged(object? sender, DuplicateImageResourceSelection selection)
        {
            // The task currently held in the field is handed to the next save, and the field is
            // then replaced with the new task.
            var previousSave = owner._duplicateResourceSave;
            owner._duplicateResourceSave = Task.Run(
                () => SaveDuplicateResourceExclusionsAsync(previousSave, library, selection));
        }

        public void OnImagesDeleted(IReadOnlyList<string> paths)
        {
            try
            {
                if (owner.DataContext is MainWindowViewModel ownerVm)
                {
                    // For example, "C:\A.jpg" and "c:\a.jpg" count as the same path on Windows but
                    // not on other systems.
                    StringComparer comparer = OperatingSystem.IsWindows()
                        ? StringComparer.OrdinalIgnoreCase
                        : StringComparer.Ordinal;
                    ownerVm.RemoveImagesByPath(paths.ToHashSet(comparer));
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not refresh the grid after deleting duplicate images.");
            }
        }
    }

    /// <summary>
    /// Nothing happens when no tree container is found for the node.
    /// </summary>
    private void FocusFolderTreeNode(FolderNode node)
    {
        var container = FindFolderTreeContainer(node);
        if (container is null)
            return;

        container.BringIntoView();
        container.Focus();
    }

    /// <summary>
    /// Each path ends in exactly one of Skipped, Removed, Kept or Failed. Analyzed also counts
    /// drafts whose later save failed. Updated records only removed or kept paths. Continuations
    /// run with ConfigureAwait(false), so the counters are updated off the calling context.
    /// </summary>
    private sealed class RemoveWeakAiRun(
        List<string> selectedPaths,
        ICatalogService catalogService,
        IAiQualityPipelineService? qualityPipeline,
        IAutoContextService autoContextService)
    {
        public int Analyzed { get; private set; }

        public int Removed { get; private set; }

        public int Kept { get; private set; }

        public int Skipped { get; private set; }

        public int Failed { get; private set; }

        public List<(string Path, bool HasText, bool HasError)> Updated { get; } = new();

        public async Task RunAsync(IProgress<OperationProgressUpdate> progress, CancellationToken ct)
        {
            for (int index = 0; index < selectedPaths.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                string path = selectedPaths[index];
                string fileName = Path.GetFileName(path);
                // Progress counts finished items. For the second of three paths, it reports 1
                // while analysing and 2 once that path is done.
                progress.Report(new OperationProgressUpdate(
                    Localizer.TrFormat("MainWindow_RemoveWeakAi_ProgressAnalysingFormat", fileName),
                    index,
                    null));

                try
                {
                    StoredAiMetadataDraft? draft = await catalogService.GetAiMetadataDraftAsync(path, ct).ConfigureAwait(false);
                    // Covers a missing draft, a draft without a result, and a result with no
                    // values.
                    if (draft?.Result?.HasAnyValues != true)
                    {
                        Skipped++;
                        progress.Report(new OperationProgressUpdate(
                            Localizer.TrFormat("MainWindow_RemoveWeakAi_ProgressSkippedFormat", fileName),
                            index + 1,
                            null));
                        continue;
                    }

                    MetadataQualityResult quality = await StoredAiDraftQuality
                        .AnalyzeAsync(qualityPipeline, autoContextService, path, draft, ct)
                        .ConfigureAwait(false);
                    Analyzed++;

                    if (quality.IsWeakResult)
                    {
                        var cleared = AiPromptDraftHelper.ClearGeneratedStatePreservingPrompt(draft);
                        await catalogService.SaveAiMetadataDraftAsync(path, cleared, ct).ConfigureAwait(false);
                        Removed++;
                        // The null-conditionals record a null cleared draft as having no text and
                        // no error.
                        Updated.Add((path, cleared?.Result.HasAnyValues ?? false, cleared?.HasError ?? false));
                        progress.Report(new OperationProgressUpdate(
                            Localizer.TrFormat("MainWindow_RemoveWeakAi_ProgressRemovedFormat", fileName),
                            index + 1,
                            null));
                    }
                    else
                    {
                        // A result that is not weak is saved back with its quality result
                        // attached.
                        var withQuality = StoredAiDraftQuality.WithQualityResult(draft, quality);
                        await catalogService.SaveAiMetadataDraftAsync(path, withQuality, ct).ConfigureAwait(false);
                        Kept++;
                        Updated.Add((path, withQuality.Result.HasAnyValues, withQuality.HasError));
                        progress.Report(new OperationProgressUpdate(
                            Localizer.TrFormat("MainWindow_RemoveWeakAi_ProgressKeptFormat", fileName),
                            index + 1,
                            null));
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation stops the whole run instead of being counted as a failure. Any
                    // other exception is counted as a failure, and the loop moves on to the next
                    // path.
                    throw;
                }
                catch
                {
                    Failed++;
                    progress.Report(new OperationProgressUpdate(
                        Localizer.TrFormat("MainWindow_RemoveWeakAi_ProgressFailedFormat", fileName),
                        index + 1,
                        null));
                }
            }
        }
    }

    /// <summary>
    /// The service check runs first, so File.Exists is called only for supported sources.
    /// </summary>
    private static Func<string, bool> CreateWatermarkSourceFilter(IWatermarkService service) =>
        path => service.IsSupportedSource(path) && File.Exists(path);

}
