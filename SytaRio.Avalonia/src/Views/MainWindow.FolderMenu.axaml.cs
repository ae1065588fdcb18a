using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SytaRio.App.Avalonia.Controls;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System;
using System.IO;
using Serilog;
using System.Threading.Tasks;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow : global::Avalonia.Controls.Window
{
    private void RefreshSafeWriteMenuItems(FolderNode? node, bool isHostOrGroup)
    {
        var policy = App.Services?.GetService<ISafeWritePolicy>();
        var showsSafeWrites = policy is not null
            && !isHostOrGroup
            && node is not null
            && !node.IsPlaceholder
            && !string.IsNullOrWhiteSpace(node.FullPath);
        FolderCtxSafeWrites.IsVisible = showsSafeWrites;
        FolderCtxSafeWritesPropagate.IsVisible = showsSafeWrites;
        FolderCtxSepSafeWrites.IsVisible = showsSafeWrites;

        // Full file version history. Plain filesystem folders only, like safe writes. The setting
        // only applies inside a catalog, so a folder outside every catalog gets the entry disabled.
        var versions = App.Services?.GetService<IFileVersionService>();
        var canShowVersions = versions is not null && !isHostOrGroup && node is not null && !node.IsPlaceholder && !string.IsNullOrWhiteSpace(node.FullPath);
        // The catalog check only runs when the entry is shown at all. The null-forgiving on node
        // relies on canShowVersions having already checked it.
        var underCatalog = canShowVersions && IsInsideACatalog(node!.FullPath);
        FolderCtxFullFileVersions.IsVisible = canShowVersions;
        // A folder outside every catalog keeps the entry visible but disabled, and its header
        // changes to explain why.
        FolderCtxFullFileVersions.IsEnabled = underCatalog;
        FolderCtxFullFileVersions.Header = underCatalog
            ? Localizer.Tr("MainWindow_FolderTreeContext_FullFileVersions")
            : Localizer.Tr("MainWindow_FolderTreeContext_FullFileVersionsNoCatalog");
        if (underCatalog)
        {
            // The catalog setting is read synchronously while the menu is being built. A failed
            // read leaves the entry unchecked rather than stopping the menu from opening.
            try { FolderCtxFullFileVersions.IsChecked = versions!.IsFullFileVersioningEnabledAsync(node!.FullPath!).GetAwaiter().GetResult(); }
            catch (Exception ex) { Log.Warning(ex, "Could not read the full-file version setting for '{FolderPath}'.", node!.FullPath); FolderCtxFullFileVersions.IsChecked = false; }
        }
        else FolderCtxFullFileVersions.IsChecked = false;

        // The early return comes after the version-history section, so that entry is still set up
        // for folders where safe writes are hidden.
        if (!showsSafeWrites)
        {
            return;
        }

        var resolution = policy!.Resolve(node!.FullPath!);
        FolderCtxSafeWrites.IsChecked = resolution.Enabled;

        var nested = 0;
        // If counting fails, nested stays 0 and the plain header is shown instead of the count.
        try { nested = policy.CountNestedRulesAsync(node.FullPath!).GetAwaiter().GetResult(); }
        catch (Exception ex) { Log.Warning(ex, "Could not count nested safe-write rules for '{FolderPath}'.", node.FullPath); }
        FolderCtxSafeWritesPropagate.Header = nested > 0
            ? Localizer.TrFormat("MainWindow_FolderTreeContext_SafeWritesPropagateFormat", nested)
            : Localizer.Tr("MainWindow_FolderTreeContext_SafeWritesPropagate");
    }

    private async void FolderFullFileVersionsMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var node = GetFolderContextNode();
        var versions = App.Services?.GetService<IFileVersionService>();
        if (node is null || versions is null || string.IsNullOrWhiteSpace(node.FullPath))
        {
            return;
        }

        // By the time Click fires, the checkable item has already toggled, so IsChecked holds the
        // state being asked for.
        var enabling = FolderCtxFullFileVersions.IsChecked;
        try
        {
            // Turning it on needs confirmation first.
            if (enabling && !await ConfirmFullFileVersionsAsync(node.FullPath))
            {
                // When the user declines, the check mark is reset, because the item has already
                // toggled to on.
                FolderCtxFullFileVersions.IsChecked = false;
                return;
            }

            await versions.SetFullFileVersioningAsync(node.FullPath, enabling);
        }
        catch (Exception ex)
        {
            // The check mark is flipped back so the menu does not claim a state that failed to
            // save.
            FolderCtxFullFileVersions.IsChecked = !enabling;
            ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_FullFileVersionsFailedFormat", ex.Message));
        }
    }

    /// <summary>
    /// Confirm before the per-folder full-file switch goes on: name the folder, give its size when it can
    /// be measured, and say when the catalog's versioning will be switched on too. The size walk runs off
    /// the dispatcher so the whole message arrives in one go.
    /// </summary>
    private async Task<bool> ConfirmFullFileVersionsAsync(string folderPath)
    {
        // Measuring the folder can be slow, so it runs on the thread pool. Only files directly in
        // the folder are counted, not subfolders.
        var bytes = await Task.Run(() => TryMeasureFolderBytes(folderPath));
        var message = bytes is { } measured
            ? Localizer.TrFormat("FullFileVersions_ConfirmWithSizeFormat", folderPath, ByteSizeFormatter.Format(measured))
            : Localizer.TrFormat("FullFileVersions_ConfirmFormat", folderPath);
        message += Environment.NewLine + Environment.NewLine + Localizer.Tr("FullFileVersions_NotABackupNote");

        var versions = App.Services?.GetService<IFileVersionService>();
        if (versions is not null)
        {
            try
            {
                // The note about also enabling catalog versioning is added only when catalog
                // versioning is off. If that can't be read, the note is left out.
                if (!await versions.IsVersioningEnabledAsync(folderPath))
                {
                    message += Environment.NewLine + Environment.NewLine + Localizer.Tr("FullFileVersions_ConfirmAlsoEnablesCatalog");
                }
            }
            catch (Exception ex) { Log.Debug(ex, "Could not read the catalog versioning switch for '{FolderPath}'.", folderPath); }
        }

        return await ConfirmAsync(Localizer.Tr("FullFileVersions_ConfirmTitle"), message, Localizer.Tr("FullFileVersions_ConfirmAccept"));
    }

    /// <summary>
    /// True when the catalog that owns the folder has a database on disk, so the menu can tell a folder
    /// outside every catalog apart instead of silently doing nothing.
    /// </summary>
    private static bool IsInsideACatalog(string folderPath)
    {
        try
        {
            // The catalog root is resolved first, then its database path. The folder counts as
            // inside a catalog only when that database file exists.
            return File.Exists(CatalogStoragePathResolver.ResolveDatabasePath(CatalogStoragePathResolver.ResolveCatalogRootForPath(folderPath), false));
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not tell whether '{FolderPath}' is inside a catalog.", folderPath);
            return false;
        }
    }

    // Best-effort size of the tracked media files directly inside a folder. Errors are logged and give
    // null - an unreadable folder just loses the size from the warning.
    private static long? TryMeasureFolderBytes(string folderPath)
    {
        try
        {
            // Only tracked media files are summed. An empty folder gives 0, not null.
            return new DirectoryInfo(folderPath)
                .EnumerateFiles("*", SearchOption.TopDirectoryOnly)
                .Where(file => MediaFileSupport.IsTrackedMediaPath(file.FullName))
                .Sum(file => file.Length);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not measure '{FolderPath}' for the full-file version warning.", folderPath);
            return null;
        }
    }

    private async void FolderSafeWritesMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var node = GetFolderContextNode();
        var policy = App.Services?.GetService<ISafeWritePolicy>();
        if (node is null || policy is null || string.IsNullOrWhiteSpace(node.FullPath))
        {
            return;
        }

        // The check mark has already toggled, so it holds the value to store. This applies to this
        // folder alone.
        try { await policy.SetAsync(node.FullPath!, FolderCtxSafeWrites.IsChecked, applyToNested: false); }
        catch (Exception ex) { ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_SafeWritesFailedFormat", ex.Message)); }
    }

    private async void FolderSafeWritesPropagateMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var node = GetFolderContextNode();
        var policy = App.Services?.GetService<ISafeWritePolicy>();
        if (node is null || policy is null || string.IsNullOrWhiteSpace(node.FullPath))
        {
            return;
        }

        // Re-apply this folder's resolved value and push it down to the nested folders.
        try { await policy.SetAsync(node.FullPath!, policy.Resolve(node.FullPath!).Enabled, applyToNested: true); }
        catch (Exception ex) { ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_SafeWritesFailedFormat", ex.Message)); }
    }

    private async void FolderEjectMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var node = GetFolderContextNode();
        if (node is null || !node.IsRemovableMedia || string.IsNullOrWhiteSpace(node.FullPath))
        {
            return;
        }

        var ejector = App.Services?.GetService<IMediaEjectService>();
        if (ejector is null)
        {
            return;
        }

        // EjectAsync reports failure through its return value. Both outcomes are shown as status
        // messages.
        if (await ejector.EjectAsync(node.FullPath))
        {
            // Let the monitor know now, so the tree drops the (now nonexistent) volume immediately
            // rather than waiting for its next scan.
            App.Services?.GetService<IRemovableMediaMonitor>()?.RequestRefresh();
            ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Status_EjectedFormat", node.Name));
        }
        else
        {
            ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_EjectFailedFormat", node.Name));
        }
    }

    private async void FolderTreeRemoveNetworkMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        var node = folderContextNode;
        // Only manually added network hosts can be removed. Discovered hosts never get this far.
        if (node is null || !node.IsNetworkHost || !node.IsManualNetworkResource || string.IsNullOrWhiteSpace(node.FullPath))
        {
            return;
        }

        var confirmed = await ConfirmAsync(
            Localizer.Tr("MainWindow_Dialog_RemoveNetwork_Title"),
            Localizer.TrFormat("MainWindow_Dialog_RemoveNetwork_ConfirmFormat", node.FullPath));
        if (!confirmed)
        {
            return;
        }

        await viewModel.RemoveManualNetworkResourceAsync(node.FullPath);
    }

    private async void BreadcrumbButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel
            && sender is global::Avalonia.Controls.Control { Tag: FolderNode node })
        {
            // The archive view is closed first so it does not stay over the folder the crumb opens.
            CloseArchiveView();
            await viewModel.NavigateToBreadcrumbAsync(node);
        }
    }

    private void BreadcrumbHost_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel
            || viewModel.IsEditingBreadcrumbPath)
        {
            return;
        }

        // Clicking an actual breadcrumb button navigates (its own Click handler); we only turn
        // clicks on the bar background's empty stretch into the edit box.
        if (e.Source is global::Avalonia.Visual source
            && source.FindAncestorOfType<Button>(true) is not null)
        {
            return;
        }

        if (!viewModel.HasCurrentFolder)
        {
            // No folder open - the bar is empty; don't open an edit box.
            return;
        }

        viewModel.StartBreadcrumbEdit();

        // Focus the edit box once the switch to edit mode has settled, and select the whole prefilled path.
        Dispatcher.UIThread.Post(() =>
        {
            BreadcrumbPathTextBox.Focus();
            BreadcrumbPathTextBox.SelectAll();
        }, DispatcherPriority.Input);
    }

    private void BreadcrumbPathTextBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        // A commit in progress moves focus itself; don't cancel the edit under it.
        if (isCommittingBreadcrumbPath)
        {
            return;
        }

        if (DataContext is MainWindowViewModel viewModel && viewModel.IsEditingBreadcrumbPath)
        {
            viewModel.CancelBreadcrumbEdit();
        }
    }

    private async void SubfolderCard_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel
            || sender is not global::Avalonia.Controls.Control { Tag: FolderNode node })
        {
            return;
        }

        await NavigateGuardedAsync(() => viewModel.NavigateToSubfolderAsync(node));
        // Handled is set only after navigation ends, since the await gives control back to the
        // caller first.
        e.Handled = true;
    }

    private void SubfolderCard_DragOver(object? sender, DragEventArgs e)
    {
        if (sender is global::Avalonia.Controls.Control { Tag: FolderNode node })
        {
            ApplyFolderDropFeedback(e, node);
        }
    }

    private void SubfolderCard_DragLeave(object? sender, DragEventArgs e)
    {
        ClearDropTargetState();
        e.DragEffects = DragDropEffects.None;
    }

    private async void SubfolderCard_Drop(object? sender, DragEventArgs e)
    {
        if (sender is global::Avalonia.Controls.Control { Tag: FolderNode node })
        {
            await DropEntriesIntoFolderAsync(e, node.FullPath);
        }
        ClearDropTargetState();
    }

    private void FolderTreeView_DragOver(object? sender, DragEventArgs e)
    {
        // When there is no node under the pointer, the drop falls back to the folder that owns the
        // context menu.
        var node = FindDataContext<FolderNode>(e.Source as global::Avalonia.Controls.Control) ?? GetFolderContextNode();
        ApplyFolderDropFeedback(e, node);
    }

    private void FolderTreeView_DragLeave(object? sender, DragEventArgs e)
    {
        ClearDropTargetState();
        e.DragEffects = DragDropEffects.None;
    }

    private async void FolderTreeView_Drop(object? sender, DragEventArgs e)
    {
        var node = FindDataContext<FolderNode>(e.Source as global::Avalonia.Controls.Control) ?? GetFolderContextNode();
        // Drops onto archive locations are refused outright, and the drag state is cleared before
        // returning.
        if (node?.IsArchiveLocation == true)
        {
            ClearDropTargetState();
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        // node can be null here. In that case a null target path is passed on.
        await DropEntriesIntoFolderAsync(e, node?.FullPath);
        ClearDropTargetState();
    }

    private void ImageRepeater_Loaded(object? sender, RoutedEventArgs e)
    {
        if (sender is not global::Avalonia.Controls.ItemsRepeater repeater)
        {
            return;
        }

        // Loaded can fire again for the same repeater. The check stops a second SizeChanged
        // subscription and a second set of layout hooks.
        if (!this.imageRepeaters.Contains(repeater))
        {
            this.imageRepeaters.Add(repeater);
            repeater.SizeChanged += this.ImageRepeater_SizeChanged;
            if (repeater.Layout is Controls.GalleryGridLayout galleryLayout)
            {
                galleryLayout.GetTiming = () => this.gridLayoutTiming;
                galleryLayout.Arranged = this.QueueThumbnailViewportUpdate;
            }
        }

        this.ApplyRepeaterCellSize(repeater);
    }

    private void ImageRepeater_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (sender is global::Avalonia.Controls.ItemsRepeater repeater)
        {
            this.ApplyRepeaterCellSize(repeater);
        }
    }

    private void ImageRepeater_Detached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is global::Avalonia.Controls.ItemsRepeater repeater)
        {
            repeater.SizeChanged -= this.ImageRepeater_SizeChanged;
            this.imageRepeaters.Remove(repeater);
            // The viewport entry is dropped together with the repeater, so a detached repeater
            // adds no items. The update that follows re-sends the shrunk visible set.
            this.imageRepeaterViewports.Remove(repeater);
            if (repeater.Layout is Controls.GalleryGridLayout galleryLayout)
            {
                // The layout's callbacks are unhooked so a detached layout no longer calls back
                // into this window.
                galleryLayout.GetTiming = null;
                galleryLayout.Arranged = null;
            }
            this.QueueThumbnailViewportUpdate();
        }
    }

    private void ImageRepeater_EffectiveViewportChanged(object? sender, global::Avalonia.Layout.EffectiveViewportChangedEventArgs e)
    {
        if (sender is global::Avalonia.Controls.ItemsRepeater repeater)
        {
            this.imageRepeaterViewports[repeater] = e.EffectiveViewport;
            this.QueueThumbnailViewportUpdate();
        }
    }

    private void QueueThumbnailViewportUpdate()
    {
        // Many viewport and arrange events in one frame collapse into a single posted update. The
        // flag is cleared at the start of the update, so a change made during it can queue another
        // pass.
        if (this.thumbnailViewportUpdatePosted)
        {
            return;
        }

        this.thumbnailViewportUpdatePosted = true;
        // The update is posted at Loaded priority so it runs after layout has settled, when the
        // child bounds are valid.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(this.UpdateThumbnailViewport, global::Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void UpdateThumbnailViewport()
    {
        // The flag is reset before any early return. Otherwise a missing view model would block
        // every later update.
        this.thumbnailViewportUpdatePosted = false;
        if (this.DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // Collect the realized items inside each repeater's effective viewport, plus those in the
        // cache strip above and below it for preloading. A partially visible card counts as visible.
        var visibleItems = new HashSet<ImageFileItem>();
        var preloadItems = new HashSet<ImageFileItem>();
        foreach (var (repeater, viewport) in this.imageRepeaterViewports)
        {
            // A hidden repeater, or one whose viewport is empty or not finite, adds nothing. This
            // keeps NaN or infinite rectangles out of the intersection tests.
            if (!repeater.IsEffectivelyVisible || viewport.Width <= 0 || viewport.Height <= 0
                || !double.IsFinite(viewport.X) || !double.IsFinite(viewport.Y)
                || !double.IsFinite(viewport.Width) || !double.IsFinite(viewport.Height))
            {
                continue;
            }

            // The effective viewport is grown by half of VerticalCacheLength viewport-heights on
            // each side. With a 600 px viewport and a cache length of 2, that is 600 px above and
            // 600 px below.
            var preloadInset = viewport.Height * repeater.VerticalCacheLength / 2;
            var extendedViewport = viewport.Inflate(new global::Avalonia.Thickness(0, preloadInset));
            var repeaterViewport = new global::Avalonia.Rect(repeater.Bounds.Size);
            if (!extendedViewport.Intersects(repeaterViewport))
            {
                continue;
            }

            foreach (global::Avalonia.Controls.Control child in repeater.Children)
            {
                // Only children that are realized, arranged and still owned by the repeater count.
                // A recycled element has an index below zero, and its stale bounds must not mark
                // an item visible.
                if (child.DataContext is not ImageFileItem item || !item.IsRealized
                    || !child.IsArrangeValid || !extendedViewport.Intersects(child.Bounds)
                    || repeater.GetElementIndex(child) < 0)
                {
                    continue;
                }

                if (viewport.Intersects(child.Bounds))
                {
                    visibleItems.Add(item);
                }
                else
                {
                    preloadItems.Add(item);
                }
            }
        }

        // Preload items are merged into the visible set, so the view model gets one set of
        // candidates. The split only decides which set an item lands in first.
        visibleItems.UnionWith(preloadItems);

        if (this.gridLayoutTiming is { } timing)
        {
            timing.ThumbnailCandidates = visibleItems.Count;
        }

        viewModel.UpdateThumbnailViewport(visibleItems);
    }

    private void UpdateAllRepeaterCellSizes()
    {
        foreach (var repeater in this.imageRepeaters)
        {
            this.ApplyRepeaterCellSize(repeater);
        }
    }

    private void ApplyRepeaterCellSize(global::Avalonia.Controls.ItemsRepeater repeater)
    {
        if (repeater.Layout is not global::Avalonia.Layout.UniformGridLayout layout
            || this.DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // The cell width starts from the panel item width the view model asks for. When the repeater
        // is wider than one cell, the cells are widened so the columns that fit fill the row edge to
        // edge instead of leaving an empty margin. Re-run on every repeater SizeChanged.
        var basePanelWidth = Math.Max(1d, viewModel.PanelItemWidth);
        var bounds = repeater.Bounds.Width;
        if (bounds > basePanelWidth)
        {
            // Spacings between cells contribute to the row, so the cell width we target has to
            // account for them rather than dividing the full width by the column count. We mirror
            // the layout's own count/extent formulas: N = floor((width + hSpacing) / (cell + hSpacing))
            // and extent(N) = N * cell + (N - 1) * hSpacing.
            var hSpacing = layout.MinColumnSpacing;
            // Worked example: with a 1000 px repeater, a 300 px base cell and 10 px spacing, the
            // column count is floor(1010 / 310) = 3.
            var thumbnailColumns = Math.Max(1, (int)Math.Floor((bounds + hSpacing) / (basePanelWidth + hSpacing)));
            // The row then holds 3 cells and 2 gaps, so each cell is (1000 - 20) / 3 ≈ 326.7 px
            // and the row fills exactly 1000 px.
            var widthAtThumbnailColumns = (bounds - (hSpacing * (thumbnailColumns - 1))) / thumbnailColumns;
            // The cell width is never taken below the view model's width, so cells only ever grow
            // to fill the row.
            layout.MinItemWidth = Math.Max(basePanelWidth, widthAtThumbnailColumns);
        }
        else
        {
            layout.MinItemWidth = basePanelWidth;
        }

        layout.MinItemHeight = viewModel.PanelItemHeight;
    }

    private void ImageRepeater_ElementPrepared(object? sender, ItemsRepeaterElementPreparedEventArgs e)
    {
        if (e.Element is global::Avalonia.Controls.Control { DataContext: ImageFileItem item })
        {
            // Marking the item realized is what lets UpdateThumbnailViewport consider it for a
            // thumbnail.
            this.gridLayoutTiming?.RecordPrepared(e.Index);
            item.Realize();
        }
    }

    private void ImageRepeater_ElementClearing(object? sender, ItemsRepeaterElementClearingEventArgs e)
    {
        if (e.Element is global::Avalonia.Controls.Control { DataContext: ImageFileItem item })
        {
            if (this.gridLayoutTiming is { } timing)
            {
                // The counter is for the layout timing only. It is updated only when timing is
                // being recorded.
                timing.Cleared++;
            }

            // Tell the view model the item's element is being recycled.
            if (this.DataContext is MainWindowViewModel viewModel)
            {
                viewModel.OnImageRecycled(item);
            }
        }
    }

    // True for a short time after a mouse-down closed the preview, so the click that follows
    // doesn't reopen it.
    private static bool IsPreviewCloseClickGuardActive => Environment.TickCount64 - PreviewMouseCloseTick < PreviewCloseClickGuardMs;
}
