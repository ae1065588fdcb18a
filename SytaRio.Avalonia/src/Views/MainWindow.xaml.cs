using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Collections.Concurrent;
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SytaRio.App.Avalonia.Services;
using SytaRio.App.Avalonia.Controls;
using SytaRio.App.Avalonia.Models;
using SytaRio.Core.Models;
using SytaRio.App.Avalonia.Converters;
using SytaRio.App.Avalonia.Localization;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using SytaRio.Astro.Imaging;
using SytaRio.Core.Engine;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Interfaces;
using SytaRio.Data;
using SytaRio.Data.Connection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Controls.Shapes;
using Path = System.IO.Path;
using System.Diagnostics;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow : Window
{
    private async Task<bool> ConfirmAsync(string title, string message, string confirmLabel = null)
    {
        // Stays false unless the confirm button runs, so Cancel, Escape and closing the window all
        // count as "no".
        var result = false;
        Window dialog = null;
        var dialogWindow = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            MinWidth = 360,
            MinHeight = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var body = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 14
        };

        body.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };
        // The handlers capture dialog before it is assigned; that is fine because it is set before
        // ShowDialog, so no click can arrive while it is still null.
        buttons.Children.Add(CreateDialogButton(Localizer.Tr("Common_Cancel"), () =>
        {
            dialog.Close();
        }, isPrimary: false, isCancel: true));
        // A null confirmLabel falls back to the localized OK text.
        buttons.Children.Add(CreateDialogButton(confirmLabel ?? Localizer.Tr("Common_OK"), () =>
        {
            result = true;
            dialog.Close();
        }));
        body.Children.Add(buttons);

        dialogWindow.Content = body;
        // Must be assigned before ShowDialog, or the button handlers would close a null reference.
        dialog = dialogWindow;

        await dialog.ShowDialog(this);
        return result;
    }

    /// <summary>
    /// isDefault lets Enter trigger the button and isCancel lets Escape trigger it. The action runs
    /// on every click, so a closing action must tolerate the window closing.
    /// </summary>
    private static Button CreateDialogButton(
        string text,
        Action action,
        bool isPrimary = false,
        bool isCancel = false)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 82,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsDefault = isPrimary,
            IsCancel = isCancel
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Accepts only a single path segment: it rejects null or blank, the "." and ".." entries,
    /// invalid file name characters and either separator, so the name cannot leave its parent
    /// folder.
    /// </summary>
    private static bool IsSafeFileName(string name)
    {
        return !string.IsNullOrWhiteSpace(name)
               && name != "."
               && name != ".."
               && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
               && !name.Contains(Path.DirectorySeparatorChar)
               && !name.Contains(Path.AltDirectorySeparatorChar);
    }

    private async Task OpenFolderAsync(MainWindowViewModel viewModel)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            viewModel.ReportOpenFolderFailure(Localizer.Tr("MainWindow_OpenFolder_Err_WindowNotReady"));
            return;
        }

        var storageProvider = topLevel.StorageProvider;
        // Some platforms have no folder picker; report that instead of throwing from the picker
        // call.
        if (!storageProvider.CanPickFolder)
        {
            viewModel.ReportOpenFolderFailure(Localizer.Tr("MainWindow_OpenFolder_Err_NotAvailable"));
            return;
        }

        try
        {
            var folders = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = Localizer.Tr("MainWindowCb_OpenFolder_Title"),
                AllowMultiple = false
            });

            // A cancelled picker gives an empty or null list; that returns quietly without
            // reporting a failure.
            var folder = folders?.FirstOrDefault();
            if (folder is null)
            {
                return;
            }

            // Sandboxed or virtual storage items may have no local path, and the catalog needs a
            // real file system path.
            var fullPath = folder.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                viewModel.ReportOpenFolderFailure(Localizer.Tr("MainWindow_OpenFolder_Err_NotLocalPath"));
                return;
            }

            // The archive view is closed first so it does not stay over the newly opened folder.
            CloseArchiveView();
            await viewModel.OpenChosenFolderAsync(fullPath);
        }
        catch (Exception ex)
        {
            viewModel.ReportOpenFolderFailure(
                "Unable to open folder picker: " + ex.Message);
        }
    }

    private void ReportPendingFeature(string featureName)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.ReportPendingFeature(featureName);
        }
    }

    private void ReportPendingOrError(string message)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.ReportOpenFolderFailure(message);
        }
    }

    /// <summary>
    /// Returns true only when the action finishes. Cancellation returns false with no message, and
    /// any other exception is reported using the title and also returns false. The progress window
    /// is always closed.
    /// </summary>
    private async Task<bool> RunWithProgressWindowAsync(
        string title,
        string preparingMessage,
        int totalSteps,
        bool isCancelable,
        string hint,
        Func<IProgress<OperationProgressUpdate>, CancellationToken, Task> action,
        bool isModal = false)
    {
        // The token source lives until the window is closed in the finally block, so a cancel
        // click never touches a disposed source.
        using var cts = new CancellationTokenSource();
        var progressWindow = new OperationProgressWindow(title, cts);
        progressWindow.SetCancelable(isCancelable);
        progressWindow.SetHint(hint);
        progressWindow.UpdateProgress(preparingMessage, 0, totalSteps);

        // Progress<T> posts to the context that created it, so updates from worker threads reach
        // the window on the UI thread.
        var progress = new Progress<OperationProgressUpdate>(update =>
        {
            var current = update.Completed;
            // A null Total keeps the step count given by the caller.
            var total = update.Total ?? totalSteps;
            progressWindow.UpdateProgress(update.Status, current, total);
        });

        if (isModal)
        {
            // Not awaited on purpose; awaiting the modal would block until it closes, and the
            // action below would never start.
            progressWindow.ShowDialog(this);
        }
        else
        {
            progressWindow.Show(this);
        }
        try
        {
            await action(progress, cts.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_GenericFailedFormat", title, ex.Message));
            return false;
        }
        finally
        {
            progressWindow.MarkCompleted();
            progressWindow.Close();
        }
    }

    private IEngineTransferCoordinator GetDragTransferCoordinator()
    {
        // The service is resolved once and cached. It stays null when no provider is registered,
        // and callers must handle that.
        return dragTransferCoordinator ??= App.Services?.GetService<IEngineTransferCoordinator>();
    }

    private static EngineTransferGrant TryReadTransferGrant(string serialized)
    {
        if (string.IsNullOrWhiteSpace(serialized))
        {
            return null;
        }

        try
        {
            var grant = JsonSerializer.Deserialize<EngineTransferGrant>(serialized);
            // An empty GrantId counts as no grant, the same as blank input or malformed JSON.
            return grant?.GrantId == Guid.Empty ? null : grant;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private async Task<DragSourcePreparation> PrepareDragSourceAsync(
        IReadOnlyList<string> paths,
        bool folders)
    {
        // Clear the state from the previous drag, so a stale handled flag or completion source
        // cannot affect this one.
        localDragDropHandled = false;
        localDragTransferCompletion = null;
        var vm = DataContext as MainWindowViewModel;
        // The watcher suppression is owned by the preparation, so disposing it ends the
        // suppression on every path.
        var preparation = new DragSourcePreparation(this, vm, paths, folders, vm?.BeginFolderWatcherSuppression());
        try
        {
            if (folders && vm is not null)
            {
                foreach (var path in paths)
                {
                    // True when the open folder is the dragged folder or lies inside it. The
                    // catalog is then closed so a move is not blocked by its open handles, and it
                    // is restored later if the drop fails.
                    if (IsFolderAtOrBelow(vm.CurrentFolderPath, path))
                    {
                        preparation.CatalogWasClosed = true;
                        vm.PrepareForFolderMutation(path);
                        await CloseCatalogIfHoldingFolderAsync(vm, path);
                    }
                }
            }
            if (GetDragTransferCoordinator() is { } coordinator)
            {
                // The grant lets another running instance claim these paths. With no coordinator,
                // the drag still goes ahead without a grant.
                preparation.Grant = await coordinator.CreateGrantAsync(paths, folders);
            }
            return preparation;
        }
        catch
        {
            // On failure, release suppression and any grant before rethrowing, so nothing stays
            // held for a drag that never started.
            await preparation.DisposeAsync();
            throw;
        }
    }

#if MAINWINDOW_OLDER_DRAG_COMPLETION // older form of ObserveDragTransferCompletionAsync (MainWindow.cs), which the drag sources call
    private async Task CompleteDragSourceAsync(DragSourcePreparation preparation, DragDropEffects nativeEffect)
    {
        await using var _ = preparation;
        try
        {
            if (!localDragDropHandled)
            {
                // Safety fallback only: normal good and cancelled drops have already produced the
                // exact shared completion and consumed this token immediately.
                try
                {
                    // The outcome comes from the native effect: None counts as cancelled, Move
                    // counts as a move, and any other effect counts as success.
                    await ConfirmDragSourceAsync(
                        preparation,
                        new EngineTransferCompletion(
                            nativeEffect != DragDropEffects.None,
                            nativeEffect == DragDropEffects.Move,
                            nativeEffect == DragDropEffects.None,
                            BuildMovedLayoutStems(preparation.Paths),
                            []),
                        triggerExternalPinCompensation: false,
                        requireSourceRemoval: true);
                }
                catch when (preparation.CatalogWasClosed)
                {
                    try
                    {
                        // Only the first path is used to restore, which matches the single open
                        // folder that caused the close.
                        await RestoreClosedCatalogAsync(preparation.ViewModel, preparation.Paths[0]);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(
                            ex,
                            "Could not restore folder dependencies after external drag. Source={Source}",
                            preparation.Paths.FirstOrDefault());
                    }
                }
            }
        }
        finally
        {
            // Close immediately before publishing the provider IDs; the private staging root is
            // only disposed after those IDs are complete.
            preparation.Dispose();
        }
    }
#endif

    private async Task<IReadOnlyList<string>> TransferPayloadIntoFolderAsync(
        TransferPayload payload,
        string targetFolder)
    {
        // A drop counts as internal only while this instance's own drag press is active; a
        // matching origin id by itself is not enough.
        var isSameEngine = string.Equals(payload.OriginId, transferOriginId, StringComparison.Ordinal)
            && activeDragPress is not null;
        TaskCompletionSource<EngineTransferCompletion> localCompletion = null;
        if (isSameEngine)
        {
            localDragDropHandled = true;
            // RunContinuationsAsynchronously stops the waiting drag source from running inline
            // inside the finally block below when the result is set.
            localCompletion = localDragTransferCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        var completion = new TransferCompletionRecorder();
        IEngineTransferLease transferLease = null;
        IDisposable workAccess = null;
        try
        {
            // Only a drop from another instance with a grant, paths and an existing valid target
            // claims a lease. Internal drops and invalid targets skip the coordinator.
            if (!isSameEngine
                && payload.TransferGrantId is { } grantId
                && payload.Paths.Count > 0
                && !string.IsNullOrWhiteSpace(targetFolder)
                && Directory.Exists(targetFolder)
                && CanTransferEntriesIntoFolder(payload.Paths, targetFolder))
            {
                var coordinator = GetDragTransferCoordinator()
                    ?? throw new InvalidOperationException("The shared transfer coordinator is unavailable.");
                transferLease = await coordinator.ClaimAsync(
                    grantId,
                    payload.Paths,
                    targetFolder,
                    payload.Move);
                workAccess = CatalogWorkAccess.UseProvider(transferLease.CreateWorkAccess());
            }
            return await TransferPayloadIntoFolderCoreAsync(payload, targetFolder, completion);
        }
        catch (Exception ex)
        {
            // Some items may already have been transferred; report them under a cancelled outcome.
            completion.WasCancelled = true;
            ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_TransferFailedFormat", ex.Message));
            // Only targets that still exist are returned, so callers see what really arrived.
            return completion.TransferredTargetPaths.Where(File.Exists).ToArray();
        }
        finally
        {
            // Order matters: publish completion on the lease, release work access, dispose the
            // lease, and only then signal the local source, so it sees a finished transfer.
            var confirmed = completion.ToResult();
            try
            {
                if (transferLease is not null)
                {
                    await transferLease.CompleteAsync(confirmed);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not publish drag transfer completion.");
            }
            finally
            {
                workAccess?.Dispose();
                if (transferLease is not null)
                {
                    try { await transferLease.DisposeAsync(); } catch (Exception ex) { Log.Warning(ex, "Could not release drag transfer access."); }
                }
                // TrySetResult tolerates a source that has already completed.
                localCompletion?.TrySetResult(confirmed);
            }
        }
    }

    /// <summary>
    /// Note the order of arguments: it tests whether path is parent or lies under it. The separator
    /// is appended so that C:\ab is not treated as inside C:\a, while C:\a\b is.
    /// </summary>
    private static bool IsFolderAtOrBelow(string path, string parent)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        return PathsEqual(path, parent)
            || Path.GetFullPath(path).StartsWith(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent)) + Path.DirectorySeparatorChar,
                PathStringComparison);
    }

    private static async Task ReconcilePublishedFolderTransferAsync(
        MainWindowViewModel vm,
        IReadOnlyList<string> sources,
        string target)
    {
        try
        {
            await vm.RefreshAsync();
            await vm.RefreshFolderNodesAsync(
                sources.Select(Path.GetDirectoryName)
                    .Where(path => path is not null)
                    .Select(path => path!)
                    .Append(target));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not refresh folders after a partially completed transfer.");
        }
    }

    private async void DuplicateImagesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        await OpenDuplicateImagesAsync(new DuplicateImageSearchRequest
        {
            FolderPath = (DataContext as MainWindowViewModel)?.CurrentFolderPath
        });
    }

    private async void FindSimilarImagesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        var selectedImages = vm.GetSelectedImages();
        if (selectedImages.Count != 1 || !IsSimilaritySearchImage(selectedImages[0].FilePath))
        {
            return;
        }

        await OpenDuplicateImagesAsync(new DuplicateImageSearchRequest
        {
            Mode = DuplicateImageSearchMode.Similarity,
            ReferenceFilePath = selectedImages[0].FilePath,
            FolderPath = vm.CurrentFolderPath
        });
    }

    internal static bool IsSimilaritySearchImage(string path) =>
        path is not null
        && MediaFileSupport.IsPreviewableImagePath(path)
        && !MediaFileSupport.IsVideoPath(path)
        && !CatalogStoragePathResolver.IsManagedSidecarPath(path);

    private async Task OpenDuplicateImagesAsync(DuplicateImageSearchRequest request)
    {
        // Does nothing while the view model is busy, so scans cannot overlap with other work.
        if (DataContext is not MainWindowViewModel vm || vm.IsBusy)
        {
            return;
        }

#if MAINWINDOW_OLDER_DUPLICATES_HOST // another design of the duplicate window; the built one takes the services and DuplicateWindowCallbacks
        var (folderPath, catalog) = await vm.ResolveSelectedFolderForActionAsync();
        if (folderPath is null || catalog is null)
        {
            return;
        }
        var library = App.Services?.GetRequiredService<ILibraryService>();
        var services = App.Services;
        DuplicateImageResourceSelection resourceSelection = new([], []);
        if (library is not null)
        {
            resourceSelection = await LoadDuplicateResourceExclusionsAsync(library);
        }
        var dialog = new DuplicateImagesWindow(
            folderPath,
            catalog,
            App.Services?.GetRequiredService<IMedia2DocumentReader>(),
            App.Services?.GetRequiredService<XisfThumbnailDocumentLoader>(),
            App.Services?.GetRequiredService<SytaRio.Core.Preview.IRawPreviewService>(),
            App.Services?.GetService<ILogger<DuplicateImagesWindow>>(),
            App.Services?.GetService<IImageFileCommandService>(),
            String.Empty,
            true,
            request,
            App.Services?.GetService<IMediaInspectionService>(),
            group => _ = OpenDuplicatePreviewAsync(this, group.Representative.File),
            resourceSelection,
            async selection =>
            {
                if (library is null)
                {
                    return;
                }

                // Each save waits for the one before it, so saves reach the setting in order and
                // the latest selection wins.
                var previousSave = vm.DuplicateResourceExclusionSaveTask;
                vm.DuplicateResourceExclusionSaveTask = SaveDuplicateResourceExclusionsAsync(previousSave, library, selection);
                var saveTask = vm.DuplicateResourceExclusionSaveTask;
                await saveTask;
            },
            new CatalogPathInspectionService(library),
            () => library?.GetCatalogsAsync(default) ?? Task.FromResult<IReadOnlyList<LibraryCatalog>>([]),
            () => LoadDuplicateResourcePathsAsync(library),
            () => services is null ? null : MediaThumbnailCache.Create(services),
            () => WmfThumbnailRenderService.Create(services));
        dialog.Title = vm.ActivityCatalogAccess is { } access
            ? CatalogAccessMessage.WithRecordedState(dialog.Title, access.Gate.Resource.State)
            : dialog.Title;
        var result = await dialog.ShowDialog<DuplicateImagesResult>(this);
        // Closing without changes releases the activity access rather than completing it.
        if (dialog.CompletedWithoutChanges)
        {
            vm.ResetActivityCatalogAccess();
            return;
        }
        await vm.CompleteActivityCatalogAccessAsync();
        if (Log.IsEnabled(LogEventLevel.Debug))
        {
            Log.Debug("Duplicate image scan finished with selection. Folder={Folder}, FilesToDelete={DeleteCount}, PendingDbCleanup={PendingCount}",
                folderPath,
                result.FilesToDelete.Count,
                result.PendingDatabaseCleanupPaths.Count);
        }
        if (result.HasDatabaseChanges)
        {
            if (library is not null && result.Removed.Count > 0)
            {
                try
                {
                    await SytaRio.App.Avalonia.Services.ImmutablePreviewLineage.RemoveCatalogChildrenForStemsAsync(
                        library,
                        folderPath,
                        result.Removed.Select(file => file.OriginalFullPath).Select(Path.GetFileNameWithoutExtension));
                }
                catch (Exception lineageEx)
                {
                    Log.Warning(lineageEx, "Duplicate image deletion lineage cleanup failed. Folder={Folder}", folderPath);
                }
            }
            string currentPath = vm.CurrentFolderPath;
            await vm.RefreshFolderNodesAsync([folderPath], includeTree: false);
            // The list is reloaded only if the user is still on the scanned folder and the result
            // carries a generation to check against.
            if (string.Equals(currentPath, folderPath, PathStringComparison)
                && result.ExpectedGeneration is { } generation)
            {
                await vm.ReloadChangedFolderListOnlyAsync(folderPath, generation);
            }
        }
#else
        if (App.Services is not { } services || services.GetService<ILibraryService>() is not { } library)
        {
            return;
        }

        // The window reports back through DuplicateWindowCallbacks (MainWindow.Helpers), which needs the
        // window itself, so the open and reveal callbacks read it once it exists.
        DuplicateWindowCallbacks? callbacks = null;
        var resourceSelection = await LoadDuplicateResourceExclusionsAsync(library);
        var dialog = new DuplicateImagesWindow(
            services.GetRequiredService<IDuplicateImageService>(),
            services.GetRequiredService<IDuplicateImageDeletionService>(),
            services.GetService<IDuplicateImageReportStore>(),
            request with
            {
                ExcludedResourcePaths = resourceSelection.ExcludedResourcePaths,
                IncludedResourcePaths = resourceSelection.IncludedResourcePaths
            },
            file => callbacks!.OpenPreviewAsync(file),
            file => callbacks!.RevealInMainWindowAsync(file),
            autoStartReference: true,
            resourcePaths: await LoadDuplicateResourcePathsAsync(library),
            loadIndexedResourcePaths: async _ => await LoadDuplicateResourcePathsAsync(library));
        callbacks = new DuplicateWindowCallbacks(this, library, dialog);
        dialog.ExcludedResourcesChanged += callbacks.OnExclusionsChanged;
        dialog.FilesDeleted += callbacks.OnImagesDeleted;
        dialog.Show(this);
#endif
    }
    private static async Task<string[]> LoadDuplicateResourcePathsAsync(ILibraryService library)
    {
        try
        {
            var catalogs = await library.GetCatalogsAsync().ConfigureAwait(false);
            // OfType<string> drops catalogs whose path could not be made canonical.
            return catalogs
                .Select(catalog => DuplicateImageResourceExclusions.GetCanonicalPath(catalog.FolderPath))
                .OfType<string>()
                .Where(path => !CatalogStoragePathResolver.IsManagedSidecarPath(path))
                .ToArray();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not load indexed resources for duplicate search.");
            return [];
        }
    }

    private static async Task<DuplicateImageResourceSelection> LoadDuplicateResourceExclusionsAsync(ILibraryService library)
    {
        try
        {
            var serialized = await library.GetSettingAsync(DuplicateResourceExclusionsSetting).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(serialized))
            {
                return new DuplicateImageResourceSelection([], []);
            }

            using var document = JsonDocument.Parse(serialized);
            // A bare JSON array is the older format of excluded paths only; it loads with an empty
            // included list.
            if (document.RootElement.ValueKind == JsonValueKind.Array)
            {
                // Preserve exclusions saved before included-location solidification existed.
                var excluded = JsonSerializer.Deserialize<string[]>(document.RootElement) ?? [];
                return new DuplicateImageResourceSelection(excluded, []);
            }

            return JsonSerializer.Deserialize<DuplicateImageResourceSelection>(document.RootElement)
                   ?? new DuplicateImageResourceSelection([], []);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not load duplicate search resource exclusions.");
            return new DuplicateImageResourceSelection([], []);
        }
    }

    private static async Task SaveDuplicateResourceExclusionsAsync(
        Task previousSave,
        ILibraryService library,
        DuplicateImageResourceSelection selection)
    {
        try
        {
            // The previous save never throws, because this method catches its own errors, so a
            // failed save does not block later ones.
            await previousSave.ConfigureAwait(false);
            await library.SetSettingAsync(
                DuplicateResourceExclusionsSetting,
                JsonSerializer.Serialize(selection)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not save duplicate search resource exclusions.");
        }
    }

    private static async Task OpenDuplicatePreviewAsync(Window owner, DuplicateImageFile file)
    {
        var item = ImageFileItem.TryCreateFromDisk(file.FullPath);
        if (item is null)
        {
            return;
        }

        var preview = App.Services?.GetService<ImagePreviewWindow>();
        if (preview is null)
        {
            // The item is disposed on every path, including when no preview window is registered.
            item.Dispose();
            return;
        }

        try
        {
            await preview.ShowImagesAsync([item], item, false);
            await preview.ShowDialog(owner);
        }
        finally
        {
            item.Dispose();
        }
    }

    private async void TrimEdgeArtifactsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        await TrimEdgeArtifactsForSelectionAsync();
    }

}
