/*
 * Handles the main window's events: queuing an AI metadata draft for one file, reacting to
 * view-model property changes, deferring the window close until background work has stopped,
 * tracking window bounds and title-bar dragging, menu and caption buttons, and the folder tree's
 * selection, expansion, drag and context menu. Several flags are shared across handlers and need a
 * set order. shutdownRunning and shutdownFinished turn the first Close into a cancelled request,
 * and a later Close into the real one. isApplyingFolderTreeSelection keeps programmatic tree
 * selections from navigating. folderDragCandidate and folderDragStartArgs carry a press until it
 * becomes either a drag or a selection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SytaRio.Astro;
using SytaRio.Core;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.Services;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Services;
using SytaRio.Services.Archives;
using SytaRio.Services.Imaging;
using Microsoft.Extensions.DependencyInjection;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>
    /// Resolves three services and checks that the active AI provider is configured. It then builds
    /// a selection holding just this image and merges the shared prompt settings with hints from
    /// any stored draft before queuing one native-mode job. Every failure path reports a localized
    /// message and returns without queuing anything.
    /// </summary>
    private async Task GenerateAiDraftForSingleFileAsync(ImageFileItem image)
    {
        var queueService = App.Services?.GetService<IAttributionQueueService>();
        var navigationStateService = App.Services?.GetService<INavigationStateService>();
        var catalogService = App.Services?.GetService<ICatalogService>();

        // App.Services itself may be null, so any missing service, or no container at all, lands
        // here.
        if (queueService is null || navigationStateService is null || catalogService is null)
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_AiGenUnavailable"));
            return;
        }

        var aiSettings = await navigationStateService.GetAiProviderSettingsAsync().ConfigureAwait(true);

        // Without a configured provider nothing is queued; the settings tab opens only when the
        // dialog returns true.
        if (!AiProviderSettingsInspector.IsActiveProviderConfigured(aiSettings))
        {
            if (await ShowAiSetupRequiredDialogAsync().ConfigureAwait(true))
                await OpenSettingsToAiProviderTabAsync().ConfigureAwait(true);

            return;
        }

        IReadOnlyList<AttributionSourceFile> selection;

        try
        {
            // The collection expression wraps the single image. Any exception while mapping it is
            // logged and reported instead of escaping to the caller.
            selection = await BuildAttributionSelectionAsync([image]).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to prepare AI generation for {FilePath}.", image.FilePath);
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_CannotPrepareAiGen"));
            return;
        }

        // An empty selection is reported with the "file must be indexed" message rather than
        // queuing a job with no items.
        if (selection.Count == 0)
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_FileMustBeIndexed"));
            return;
        }

        var sharedSettings = await navigationStateService.GetAttributionPromptSettingsAsync().ConfigureAwait(true);
        // The draft may be null, in which case all three hints come out null in the merged prompt
        // settings.
        var existingDraft = await catalogService.GetAiMetadataDraftAsync(image.FilePath).ConfigureAwait(true);
        var promptSettings = BuildPromptSettingsWithHints(sharedSettings, existingDraft?.Prompt);
        // The execution flags keep only a draft (StoreDraftOnly, WriteToFile false) and still
        // process a file that already has metadata (SkipAlreadyFilledFiles false).
        var request = new AttributionJobRequest
        {
            Mode = AttributionJobMode.Native,
            Settings = new AttributionJobSettings
            {
                ProviderType = AiProviderSettingsInspector.GetActiveProviderDisplayName(aiSettings),
                ModelName = AiProviderSettingsInspector.GetActiveModelId(aiSettings),
                Prompt = promptSettings,
                Execution = new AttributionExecutionSettings
                {
                    StoreDraftOnly = true,
                    ModerateBeforeApplying = false,
                    SkipAlreadyFilledFiles = false,
                    WriteToFile = false
                }
            },
            Items = selection
        };

        try
        {
            // The queue is started before the job is enqueued; an exception from either call is
            // logged and shown with its message.
            queueService.Start();
            await queueService.EnqueueJobAsync(request).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to queue AI generation for {FilePath}.", image.FilePath);
            ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_StartAiGenFailedFormat", ex.Message));
        }
    }

    /// <summary>
    /// Copies every shared setting as is and replaces only the place, object and prompt hints with
    /// the stored draft's values. ContextHint still comes from the shared settings. A null hints
    /// argument yields three null hints.
    /// </summary>
    private static AttributionPromptSettings BuildPromptSettingsWithHints(
        AttributionPromptSettings shared,
        StoredAiMetadataPrompt? hints)
    {
        return new AttributionPromptSettings
        {
            KeywordsCount = shared.KeywordsCount,
            MaxTokens = shared.MaxTokens,
            ModelRetryRequests = shared.ModelRetryRequests,
            KeywordTopUpRequests = shared.KeywordTopUpRequests,
            SingleWordKeywordsOnly = shared.SingleWordKeywordsOnly,
            Language = shared.Language,
            AiMode = shared.AiMode,
            Style = shared.Style,
            Tone = shared.Tone,
            RequiredKeywords = shared.RequiredKeywords,
            ExcludedKeywords = shared.ExcludedKeywords,
            PlaceHint = NormalizeHintValue(hints?.PlaceHint),
            ObjectHint = NormalizeHintValue(hints?.ObjectHint),
            PromptHint = NormalizeHintValue(hints?.PromptHint),
            ContextHint = shared.ContextHint,
            ContextHintIsAuthoritative = shared.ContextHintIsAuthoritative,
        };
    }

    /// <summary>
    /// Blank or whitespace-only hints become null, others are trimmed; for example "  harbour "
    /// becomes "harbour" and "   " becomes null.
    /// </summary>
    private static string? NormalizeHintValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A cell-size change only resizes the repeater cells and returns early, skipping the badge
        // and selection checks below.
        if (e.PropertyName is nameof(MainWindowViewModel.PanelItemWidth) or nameof(MainWindowViewModel.PanelItemHeight))
        {
            UpdateAllRepeaterCellSizes();
            return;
        }

        // Safe-write indicator under the folder selector tracks the current folder.
        if (e.PropertyName == nameof(MainWindowViewModel.CurrentFolderPath))
            RefreshCurrentFolderSafeWriteBadge();

        if (e.PropertyName == nameof(MainWindowViewModel.CurrentFolderFullFileVersionsBadge))
            RefreshCurrentFolderFullFileVersionsBadge();

        // From here on only selection changes matter; they reload the metadata panel.
        if (e.PropertyName != nameof(MainWindowViewModel.SelectedFileCount)
            && e.PropertyName != nameof(MainWindowViewModel.SelectedImage))
        {
            return;
        }

        if (DataContext is not MainWindowViewModel viewModel)
            return;

        // Aborting the previous pending operation means rapid selection changes end in a single
        // load for the latest selection. Background priority lets higher-priority UI work run
        // first.
        pendingMetadataLoad?.Abort();
        pendingMetadataLoad = Dispatcher.UIThread.InvokeAsync(
            () =>
            {
                // The selection is read when the callback runs, not when the event fired, so it
                // reflects the state at load time.
                var selectedImages = viewModel.GetSelectedImages();

                if (selectedImages.Count == 0)
                {
                    MetadataPanel.ShowSelectionMessage(
                        Localizer.Tr("MetadataDockPanel_Default_FileName"),
                        Localizer.Tr("MetadataDockPanel_Default_StatusMessage"));
                    return;
                }

                var selectedPaths = selectedImages.Select(img => img.FilePath).ToList();
                MetadataPanel.LoadFilesAsync(selectedPaths);
            },
            DispatcherPriority.Background);
    }

    /// <summary>
    /// Checks run in a fixed order: a pending drag transfer defers the close, a finished shutdown
    /// lets it through, and otherwise the close is cancelled and shutdown starts at most once.
    /// </summary>
    private void MainWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        if (isAwaitingDragTransferCompletion)
        {
            // Defer the close until the pending drag transfer has completed.
            closeAfterDragTransfer = true;
            e.Cancel = true;
            return;
        }

        if (shutdownFinished)
        {
            return; // window is actually closing now
        }

        e.Cancel = true; // defer close until all background work is stopped

        if (shutdownRunning)
        {
            return;
        }

        // Set before scheduling so that repeated close requests during shutdown are only
        // cancelled.
        shutdownRunning = true;
        App.ScheduleDesktopShutdown(ShutDownAsync);
    }

    /// <summary>
    /// Runs the desktop shutdown with this window's stop step and the pending-update callbacks. The
    /// finally block sets shutdownFinished even when shutdown fails, so the Close it issues passes
    /// the shutdownFinished check in MainWindow_Closing and the window really closes.
    /// </summary>
    private async Task ShutDownAsync()
    {
        try
        {
            await App.RunDesktopShutdownAsync(
                this,
                StopWindowAsync,
                TryClaimPendingUpdate,
                LaunchPendingUpdateInstallerIfNeededAsync).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "The orderly desktop shutdown could not finish.");
        }
        finally
        {
            shutdownFinished = true;
            Close();
        }
    }

    /// <summary>
    /// setHint receives a localization key for the shutdown progress text. The layout is saved
    /// first, while the window still holds it, then the archive view closes and the view model's
    /// watchers and sessions stop. It finishes by awaiting any catalog navigation still running.
    /// </summary>
    private async Task StopWindowAsync(Action<string> setHint)
    {
        setHint("Shutdown_Step_Layout");
        await PersistWindowLayoutAsync().ConfigureAwait(true);
        CloseArchiveView();
        if (DataContext is MainWindowViewModel viewModel)
        {
            // Detach view-model events before stopping its background work.
            viewModel.FolderTreeSelectionRequested -= ViewModel_FolderTreeSelectionRequested;
            viewModel.TreeArchiveInvalidated -= ViewModel_TreeArchiveInvalidated;
            viewModel.TreeArchiveRejected -= ViewModel_TreeArchiveRejected;
            viewModel.StopFolderWatcher();        // stops current-folder FSW loop
            viewModel.StopAllFolderTreeWatchers(); // stops left-panel FSW tasks
            viewModel.StopTrialWatch();
            viewModel.StopEngineCatalogSession();
            await viewModel.WaitForCatalogNavigationToStopAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Only positions reached in the Normal state, and not those set while a saved layout is
    /// applied, are kept as the restorable position.
    /// </summary>
    private void MainWindow_PositionChanged(object? sender, PixelPointEventArgs e)
    {
        if (WindowState != WindowState.Normal || isApplyingWindowLayout)
            return;

        lastNormalWindowPosition = e.Point;
        hasLastNormalWindowBounds = true;

        if (!isTitleBarDragging)
            return;

        // Dragging the title bar to the top edge of the screen maximizes the window.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        // There is a 4-pixel tolerance: with a working area starting at Y = 0, a window top at Y ≤
        // 4 maximizes. Clearing the drag flag stops the check from firing again.
        if (screen is not null && e.Point.Y <= screen.WorkingArea.Y + 4)
        {
            isTitleBarDragging = false;
            WindowState = WindowState.Maximized;
        }
    }

    /// <summary>
    /// Records the client size under the same conditions as the position, so a maximized size never
    /// replaces the Normal size.
    /// </summary>
    private void MainWindow_Resized(object? sender, WindowResizedEventArgs e)
    {
        if (WindowState != WindowState.Normal || isApplyingWindowLayout)
            return;

        lastNormalWindowSize = e.ClientSize;
        hasLastNormalWindowBounds = true;
    }

    private async void NewWindowMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        await OpenNewWindowAsync().ConfigureAwait(true);
    }

    private async void OpenFolderMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            await OpenFolderAsync(viewModel).ConfigureAwait(true);
        }
    }

    private async void RefreshMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.RefreshAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// GetRequiredService throws when SettingsWindow is not registered; that exception, and any
    /// from the dialog, is reported. A null container simply opens nothing.
    /// </summary>
    private async void SettingsMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var settingsWindow = App.Services?.GetRequiredService<SettingsWindow>();
            if (settingsWindow is not null)
            {
                await settingsWindow.ShowDialog(this).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_OpenSettingsFailedFormat", ex.Message));
        }
    }

    private void ExitMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void MinimizeButton_Click(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeRestoreButton_Click(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void CloseWindowButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// A drag that starts on a maximized window first restores it under the pointer. The dragging
    /// flag lets MainWindow_PositionChanged maximize again at the top edge.
    /// </summary>
    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        if (WindowState == WindowState.Maximized)
            RestoreMaximizedUnderPointer(e);

        isTitleBarDragging = true;
        BeginMoveDrag(e);
    }

    /// <summary>
    /// Keeps the pointer at the same relative horizontal spot on the restored window. For example,
    /// a press at X = 960 on a 1920-wide window gives a fraction of 0.5. With a Normal width of
    /// 1000 and scaling 1.5, the window's left edge lands 750 pixels left of the pointer. The Y
    /// offset keeps the pointer's height in the title bar, clamped to 0.
    /// </summary>
    private void RestoreMaximizedUnderPointer(PointerPressedEventArgs e)
    {
        var pointerWithinWindow = e.GetPosition(this);
        // Width is floored at 1 so the division below cannot divide by zero.
        var widthAtPress = Math.Max(1.0, Bounds.Width);
        var anchorFraction = Math.Clamp(pointerWithinWindow.X / widthAtPress, 0.0, 1.0);

        // Prefer the last known Normal size; fall back to half of the maximized bounds.
        var normalWidth = hasLastNormalWindowBounds && lastNormalWindowSize.Width > 0
            ? lastNormalWindowSize.Width
            : Bounds.Width / 2;
        var normalHeight = hasLastNormalWindowBounds && lastNormalWindowSize.Height > 0
            ? lastNormalWindowSize.Height
            : Bounds.Height / 2;

        // The screen point is taken before the state change, because PointToScreen depends on
        // where the window currently is.
        var pointerOnScreen = this.PointToScreen(pointerWithinWindow);
        var dpiScale = RenderScaling;

        WindowState = WindowState.Normal;
        Width = normalWidth;
        Height = normalHeight;

        var newAbsoluteX = pointerOnScreen.X - (int)(anchorFraction * normalWidth * dpiScale);
        var newAbsoluteY = pointerOnScreen.Y - (int)(pointerWithinWindow.Y * dpiScale);
        Position = new PixelPoint(newAbsoluteX, Math.Max(newAbsoluteY, 0));
    }

    /// <summary>
    /// The order matters: the source check, then clearing the context node, then the
    /// programmatic-selection guard, then navigation. Archive nodes show their archive folder, real
    /// folders navigate, and placeholders, virtual groups or a cleared selection do nothing.
    /// </summary>
    private async void FolderTreeView_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
            return;

        // The context menu's own SelectionChanged bubbles up to the tree; only the tree's own
        // selection change counts.
        if (!ReferenceEquals(e.Source, FolderTreeView))
            return;

        // Any right-click target is forgotten on a selection change so the context menu never acts
        // on a stale node; while that menu is open it stays (the press refocuses the tree, which
        // selects its selected node again).
        if (FolderTreeView.ContextMenu?.IsOpen != true)
            folderContextNode = null;

        if (isApplyingFolderTreeSelection)
            return;

        var newNode = e.AddedItems?.OfType<FolderNode>().FirstOrDefault();
        var archiveFilePath = newNode?.ArchivePath;

        if (archiveFilePath is not null)
        {
            // Cancels any earlier archive tree navigation so it cannot finish after this one.
            archiveTreeNavigation?.Cancel();
            await NavigateGuardedAsync(() =>
            {
                ShowArchiveFolder(viewModel, archiveFilePath, newNode!.ArchiveDirectory, false);
                return Task.CompletedTask;
            }).ConfigureAwait(true);
        }
        else if (newNode is { IsPlaceholder: false, IsVirtualGroup: false })
        {
            CloseArchiveView(); // leaving an archive tree for a real folder
            await NavigateGuardedAsync(() => viewModel.NavigateToFolderNodeAsync(newNode)).ConfigureAwait(true);
        }
    }

    private void ViewModel_FolderTreeSelectionRequested(object? sender, FolderNode? node)
    {
        // Mirror a tree selection requested by the view model. While an archive tree
        // is displayed, only selections inside that archive are applied.
        var displayedArchive = ArchiveView;
        if (displayedArchive is not null)
        {
            // A null node, or one outside the displayed archive, gives a different ArchivePath and
            // is ignored.
            if (!string.Equals(node?.ArchivePath, displayedArchive.ArchivePath, PathStringComparison))
                return;
        }

        // The flag makes the SelectionChanged raised by this assignment skip navigation; the
        // finally block resets it even if the assignment throws.
        isApplyingFolderTreeSelection = true;

        try
        {
            FolderTreeView.SelectedItem = node;
        }
        finally
        {
            isApplyingFolderTreeSelection = false;
        }
    }

    /// <summary>
    /// Awaits a navigation so that no exception escapes the async void handlers that call it.
    /// </summary>
    private async Task NavigateGuardedAsync(Func<Task> navigate)
    {
        try
        {
            await navigate().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // folder navigation preempted by a newer selection - expected
        }
        catch (Exception ex)
        {
            // Fire-and-forget navigation failed outside the command path; surface it
            // instead of dropping the exception with the discarded task.
            Serilog.Log.Error(ex, "Navigation failed.");
            ReportPendingOrError(Localizer.TrFormat("MainWindow_Status_NavigationFailedFormat", ex.Message));
        }
    }

    /// <summary>
    /// Loads the expanded node's children, then starts watching its folder.
    /// </summary>
    private async void FolderTreeViewItem_Expanded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel
            || e.Source is not TreeViewItem item
            || item.DataContext is not FolderNode node)
            return;

        await NavigateGuardedAsync(() => viewModel.EnsureFolderChildrenAsync(node)).ConfigureAwait(true);

        // Watch only folders that are still expanded; archive locations have nothing
        // for the file-system watcher to watch.
        if (!node.IsArchiveLocation && node.IsExpanded)
            viewModel.WatchExpandedFolder(node.FullPath);
    }

    private void FolderTreeViewItem_Collapsed(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel
            && e.Source is TreeViewItem item
            && item.DataContext is FolderNode node)
        {
            // Archive nodes are never watched (see the Expanded handler), so collapsing one only
            // cancels its pending expansion.
            if (node.IsArchiveLocation)
            {
                viewModel.CancelArchiveTreeExpansion(node);
                return;
            }

            viewModel.UnwatchExpandedFolder(node.FullPath);
        }
    }

    /// <summary>
    /// A right-click picks the node for the context menu and opens it. A left press on a node only
    /// records a drag candidate. Marking it handled stops the tree from selecting on press, because
    /// selection waits for release or is replaced by a drag.
    /// </summary>
    private void FolderTreeView_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(FolderTreeView);

        if (point.Properties.IsRightButtonPressed)
        {
            var contextNode = FindDataContext<FolderNode>(e.Source as Control);
            if (contextNode is null)
                return;

            folderContextNode = contextNode;
            OpenFolderTreeContextMenu();
            e.Handled = true;
            return;
        }

        if (!point.Properties.IsLeftButtonPressed)
            return;

        // Clicks on the expander toggle are left to the tree.
        if ((e.Source as Visual)?.FindAncestorOfType<ToggleButton>(true) is not null)
            return;

        // Selection happens on release, so a press can still start a drag.
        var node = FindDataContext<FolderNode>(e.Source as Control);

        if (node is null || node.IsPlaceholder)
            return;

        folderDragCandidate = node;
        folderDragStartArgs = e;
        folderDragStartPoint = point.Position;
        e.Handled = true;
    }

    /// <summary>
    /// Starts a drag only while a candidate exists, no drag is active and the left button is still
    /// down.
    /// </summary>
    private async void FolderTreeView_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (folderDragCandidate is null || folderDragStartArgs is null || activeDragPress is not null)
            return;

        if (!e.GetCurrentPoint(FolderTreeView).Properties.IsLeftButtonPressed)
            return;

        var current = e.GetPosition(FolderTreeView);

        // Movement under 6 pixels on both axes is ignored. A move of (5, 3) does nothing, while
        // (7, 0) starts the drag.
        if (Math.Abs(current.X - folderDragStartPoint.X) < 6 && Math.Abs(current.Y - folderDragStartPoint.Y) < 6)
            return;

        await TryStartFolderDragAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The candidate is cleared on every release. A release that follows a drag started by this
    /// same press does not select, and only a left-button press without a drag selects the node.
    /// </summary>
    private void FolderTreeView_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        var node = folderDragCandidate;
        var transferWasActive = activeDragPress is not null && ReferenceEquals(activeDragPress, folderDragStartArgs);
        folderDragCandidate = null;
        folderDragStartArgs = null;

        if (transferWasActive || node is null || e.InitialPressMouseButton != MouseButton.Left)
            return;

        SelectFolderNode(node);
        e.Handled = true;
    }

    private void SelectFolderNode(FolderNode node)
    {
        FolderTreeView.SelectedItem = node;
    }

    /// <summary>
    /// Catches right-clicks on the label itself, which may not reach the tree's own pointer
    /// handler.
    /// </summary>
    private void FolderNodeText_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Remember the node for the context menu opened by a right-click on the label.
        if (sender is Control { Tag: FolderNode node })
        {
            if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
                folderContextNode = node;
        }
    }

    /// <summary>
    /// Shows no menu for archive locations. Network hosts and virtual groups hide the
    /// file-operation items. The remove item appears only for a manually added network host, and
    /// eject only for removable media. With no node, isVirtual is false, so the file items stay
    /// visible.
    /// </summary>
    private void OpenFolderTreeContextMenu()
    {
        if (FolderTreeView.ContextMenu is not { } menu)
            return;

        var node = folderContextNode;
        if (node?.IsArchiveLocation == true)
            return;

        var isVirtual = node?.IsNetworkHost == true || node?.IsVirtualGroup == true;
        var isManualNetworkRoot = node?.IsNetworkHost == true && node.IsManualNetworkResource;
        FolderCtxNew.IsVisible = !isVirtual;
        FolderCtxCut.IsVisible = !isVirtual;
        FolderCtxCopy.IsVisible = !isVirtual;
        FolderCtxPaste.IsVisible = !isVirtual;
        FolderCtxSep1.IsVisible = !isVirtual;
        FolderCtxQueueReindex.IsVisible = !isVirtual;
        FolderCtxReindexNow.IsVisible = !isVirtual;
        UpdateFolderAstroVisibility(node);
        FolderCtxSep2.IsVisible = !isVirtual;
        FolderCtxRename.IsVisible = !isVirtual;
        FolderCtxDelete.IsVisible = !isVirtual;
        FolderCtxSep3.IsVisible = !isVirtual;
        FolderCtxAnalyze.IsVisible = !isVirtual;
        FolderCtxSepNetwork.IsVisible = isManualNetworkRoot;
        FolderCtxRemoveNetwork.IsVisible = isManualNetworkRoot;
        var isRemovableMedia = node?.IsRemovableMedia == true;
        FolderCtxSepEject.IsVisible = isRemovableMedia;
        FolderCtxEject.IsVisible = isRemovableMedia;
        RefreshSafeWriteMenuItems(node, isVirtual);

        // Reopen the menu at the pointer.
        menu.Close();
        menu.Placement = PlacementMode.Pointer;
        menu.Open(FolderTreeView);
    }

    /// <summary>
    /// None hides the badge, Protected shows it at full opacity, and any other value shows it
    /// dimmed to 0.45.
    /// </summary>
    private void RefreshCurrentFolderSafeWriteBadge()
    {
        if (DataContext is not MainWindowViewModel viewModel)
            return;

        var badge = viewModel.CurrentFolderSafeWriteBadge;
        CurrentFolderSafeWriteBadge.IsVisible = badge != SafeWriteBadge.None;
        CurrentFolderSafeWriteBadge.Opacity = badge == SafeWriteBadge.Protected ? 1.0 : 0.45;
    }

    /// <summary>
    /// Same scheme as the safe-write badge: None hides it, Detected is fully opaque, and any other
    /// value is dimmed.
    /// </summary>
    private void RefreshCurrentFolderFullFileVersionsBadge()
    {
        if (DataContext is not MainWindowViewModel viewModel)
            return;

        var badge = viewModel.CurrentFolderFullFileVersionsBadge;
        CurrentFolderFullFileVersionsBadge.IsVisible = badge != FullFileVersionsBadge.None;
        CurrentFolderFullFileVersionsBadge.Opacity = badge == FullFileVersionsBadge.Detected ? 1.0 : 0.45;
    }
}
