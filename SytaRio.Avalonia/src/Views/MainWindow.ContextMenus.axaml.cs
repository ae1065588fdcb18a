/*
 * Wires the main window's menus, toolbar buttons and metadata splitter to the main view model.
 * When the filter menu opens, its value, badge and stock submenus are rebuilt from fresh option
 * lists and current selections, and each item's click sends a toggle or a value back to the view
 * model. The image, folder and release commands first check for a main view model and the needed
 * selection or service, then report problems through ReportPendingOrError or set a localized
 * status message. The splitter drag relies on three fields set on press: the resize flag, the
 * starting width and the starting pointer X.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using SytaRio.App.Avalonia.Controls;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds every filter submenu each time the filter menu opens, so checked marks follow the
    /// view model's current filters. Nested submenus opening inside this menu also reach this
    /// handler, and the source check limits rebuilding to the filter menu itself.
    /// </summary>
    private async void FilterMenuItem_SubmenuOpened(object? sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.Source, FilterMenuItem) ||
            DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // The handler is async void, so failures are caught and logged here. Submenus already
        // rebuilt before a failure keep their new items, and the rest keep their old ones.
        try
        {
            var options = await viewModel.GetCatalogLocalFilterOptionsAsync();

            PopulateFilterValueMenu(FilterFileTypeMenuItem, options.FileTypes, viewModel.CatalogLocalFilterFileType,
                value => viewModel.SetCatalogLocalFilterFileTypeValue(value));
            PopulateFilterValueMenu(FilterDateTakenMenuItem, options.DateTakenValues,
                viewModel.CatalogLocalFilterDateTaken, value => viewModel.SetCatalogLocalFilterDateTakenValue(value));
            PopulateFilterValueMenu(FilterCameraMenuItem, options.CameraModels, viewModel.CatalogLocalFilterCameraModel,
                value => viewModel.SetCatalogLocalFilterCameraModelValue(value));
            PopulateFilterValueMenu(FilterLensMenuItem, options.LensModels, viewModel.CatalogLocalFilterLensModel,
                value => viewModel.SetCatalogLocalFilterLensModelValue(value));
            // The current ISO filter is an int?, so it is turned into a string to match option
            // keys. A clicked key is parsed back: "400" becomes 400, while null or a non-numeric
            // key clears the ISO filter.
            PopulateFilterValueMenu(FilterIsoMenuItem, options.IsoValues,
                viewModel.CatalogLocalFilterIso?.ToString(), value =>
                {
                    viewModel.SetCatalogLocalFilterIsoValue(value != null && int.TryParse(value, out var iso)
                        ? iso
                        : null);
                });
            // Only display texts are localized, and selection is matched on Key. A localized label
            // therefore never affects which item shows as checked.
            PopulateFilterValueMenu(FilterSubmissionReadinessMenuItem,
                LocalizeSubmissionReadiness(options.SubmissionReadinessValues),
                viewModel.CatalogLocalFilterSubmissionReadiness,
                value => viewModel.SetCatalogLocalFilterSubmissionReadinessValue(value));
            PopulateBadgeFilterMenu(FilterBadgesIncludedMenuItem, viewModel, true);
            PopulateBadgeFilterMenu(FilterBadgesExcludedMenuItem, viewModel, false);
            // Stock platforms are fetched only after the value and badge submenus are filled, so a
            // failure here leaves those submenus already rebuilt.
            var platforms = await viewModel.GetStockPlatformsAsync();
            PopulateStockFilterMenu(FilterUploadedToStockMenuItem, viewModel, platforms, uploaded: true);
            PopulateStockFilterMenu(FilterNotUploadedToStockMenuItem, viewModel, platforms, uploaded: false);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to populate catalog filter menu.");
        }
    }

    /// <summary>
    /// Populates a stock-filter checkbox submenu: one toggle item per active stock platform, each
    /// independently selectable. Empty-state message when there are no platforms yet.
    /// </summary>
    private static void PopulateStockFilterMenu(MenuItem parent, MainWindowViewModel viewModel,
        IReadOnlyList<StockPlatformRecord> platforms, bool uploaded)
    {
        // Clearing first keeps repeated openings from piling up duplicate items.
        parent.Items.Clear();
        if (platforms.Count == 0)
        {
            parent.Items.Add(new MenuItem
            {
                Header = "(no stock platforms)",
                IsEnabled = false
            });

            return;
        }

        foreach (var platform in platforms)
        {
            var platformId = platform.StockPlatformId;
            // The checked state is read once, when the item is built. Clicks toggle the view model
            // but do not update this item, and the next opening of the filter menu rebuilds it
            // with the new state.
            var checkedValue = uploaded
                ? viewModel.IsUploadedToStockFilterSelected(platformId)
                : viewModel.IsNotUploadedToStockFilterSelected(platformId);
            var item = new MenuItem
            {
                Header = platform.EffectiveDisplayName,
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = checkedValue
            };
            // Each platform is toggled by its own ID. The uploaded flag picks whether the
            // "uploaded" or the "not uploaded" selection set changes, so the same platform can be
            // toggled in both submenus independently.
            item.Click += (_, _) =>
            {
                if (uploaded)
                {
                    viewModel.ToggleUploadedToStockFilter(platformId);
                }
                else
                {
                    viewModel.ToggleNotUploadedToStockFilter(platformId);
                }
            };
            parent.Items.Add(item);
        }
    }

    /// <summary>
    /// Populates a badge-filter checkbox submenu: one toggle item per supported
    /// badge, each independently selectable. Always has a full static list, unlike folder /
    /// file-type submenus, so no empty-state branch.
    /// </summary>
    private static void PopulateBadgeFilterMenu(MenuItem parent, MainWindowViewModel viewModel, bool included)
    {
        parent.Items.Clear();
        foreach (var option in SupportedBadgeFilterOptions)
        {
            var code = option.Code;
            var checkedValue = included
                ? viewModel.IsIncludedBadgeFilterSelected(code)
                : viewModel.IsExcludedBadgeFilterSelected(code);
            // The header joins the catalog display text and the option's description with a dash.
            var item = new MenuItem
            {
                Header = $"{CatalogBadgeFilterCatalog.GetDisplayText(code)} — {option.Description}",
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = checkedValue
            };
            var capturedCode = code;
            item.Click += (_, _) =>
            {
                if (included)
                {
                    viewModel.ToggleIncludedBadgeFilter(capturedCode);
                }
                else
                {
                    viewModel.ToggleExcludedBadgeFilter(capturedCode);
                }
            };
            parent.Items.Add(item);
        }
    }

    /// <summary>
    /// Localizes the submission-readiness filter's fixed keys into UI display text.
    /// </summary>
    private static IReadOnlyList<CatalogLocalFilterOptionValue> LocalizeSubmissionReadiness(
        IReadOnlyList<CatalogLocalFilterOptionValue> values)
    {
        // Only the readiness "always" key gets the "always" text, and every other key is shown as
        // not ready for commercial submission. Keys, counts and other fields are carried over
        // unchanged by the record copy.
        return values.Select(value => value with
        {
            DisplayText = Localizer.Tr(value.Key == CatalogLocalFilterOptions.SubmissionReadinessAlways ? "CatalogFilter_Readiness_Always" : "CatalogFilter_Readiness_IfFound")
        }).ToList();
    }

    /// <summary>
    /// Builds a single-choice list shown as checkboxes. Clicking the checked item passes null,
    /// which clears the filter, and clicking any other item passes its key. For example, with
    /// current key "jpg", an option with key "JPG" shows as checked, and clicking it applies null.
    /// An empty list gets one disabled placeholder item, and no callback is wired.
    /// </summary>
    private static void PopulateFilterValueMenu(
        MenuItem parent,
        IReadOnlyList<CatalogLocalFilterOptionValue> values,
        string? currentKey,
        Action<string?> apply)
    {
        parent.Items.Clear();
        if (values.Count == 0)
        {
            parent.Items.Add(new MenuItem { Header = "(no values)", IsEnabled = false });

            return;
        }

        foreach (var option in values)
        {
            var key = option.Key;
            // Keys are compared ordinally and case-insensitively. A null current key matches no
            // non-null key.
            var isSelected = string.Equals(key, currentKey, StringComparison.OrdinalIgnoreCase);
            var item = new MenuItem
            {
                Header = $"{option.DisplayText} ({option.Count})",
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = isSelected
            };
            // isSelected is captured at build time, so the click decides between clearing and
            // applying from the state the menu was opened with.
            item.Click += (_, _) => apply(isSelected ? null : key);
            parent.Items.Add(item);
        }
    }

    private void SelectAllMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.SelectAllVisibleImages();
        }
    }

    private void UnselectAllMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.UnselectAllImages();
        }
    }

    private async void OpenPreviewMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            await OpenImagePreviewAsync(viewModel);
        }
    }

    private async void RecreateThumbnailMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // Counting comes first so that an empty selection shows a status message without opening
        // the progress window.
        var total = viewModel.CountThumbnailsToRefresh();
        if (total == 0)
        {
            ReportPendingOrError(Localizer.Tr("MainWindowVm_Status_NoImageSelected"));
            return;
        }

        // rebuilt is updated by the progress callback and holds the last completed count reported.
        // Both status messages below use it.
        var rebuilt = 0;
        // Starts as None and is replaced by the token the progress window passes to the action.
        // Afterwards, checking it tells a user cancellation apart from other incomplete runs. If
        // the action never ran, it stays None and no cancellation message is shown. For example, a
        // cancel after 4 of 10 reports 4 and 10.
        var cancellationToken = CancellationToken.None;
        var completed = await RunWithProgressWindowAsync(
            Localizer.Tr("MainWindow_RecreateThumbnails_Title"),
            Localizer.Tr("MainWindow_RecreateThumbnails_Preparing"),
            total, isCancelable: true,
            hint: null,
            action: async (progress, token) =>
            {
                cancellationToken = token;
                await viewModel.RefreshSelectedThumbnailsAsync((status, done) =>
                    {
                        rebuilt = done;
                        progress.Report(new OperationProgressUpdate(status, done, total));
                    }, token)
                    .ConfigureAwait(true);
            });

        // When the run is neither completed nor cancelled, neither branch runs and the status
        // message is left unchanged.
        if (completed)
        {
            viewModel.StatusMessage =
                Localizer.TrFormat("MainWindow_RecreateThumbnails_DoneFormat", rebuilt);
        }
        else if (cancellationToken.IsCancellationRequested)
        {
            viewModel.StatusMessage =
                Localizer.TrFormat("MainWindow_RecreateThumbnails_CancelledFormat", rebuilt, total);
        }
    }

    private async void ClearReviewBadgeMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // The item's Tag names the one badge to clear.
        var badgeCode = ReviewBadgeMetadata.Normalize((sender as MenuItem)?.Tag as string);
        // A missing Tag, or one that Normalize turns into null, ends the handler silently with no
        // message.
        if (badgeCode is null)
        {
            return;
        }

        var selectedImages = viewModel.GetSelectedImages();
        if (selectedImages.Count == 0)
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_SelectImagesRemoveBadges"));
            return;
        }

        // Only images that carry the chosen badge are sent. The status message reports them as
        // candidates/selected, for example "3/10".
        var candidates = selectedImages
            .Where(image => HasReviewBadge(image, badgeCode))
            .ToList();
        // Selected images exist, but none carries this badge, which also covers a code
        // HasReviewBadge does not recognise.
        if (candidates.Count == 0)
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_SelectedNoRemovableBadges"));
            return;
        }

        try
        {
            // The view model's cleared count is shown alongside the candidate ratio, and the two
            // numbers may differ.
            var cleared = await viewModel.ClearImageBadgeAsync(candidates.Select(image => image.FilePath), badgeCode);
            // Reloads the metadata panel for the paths it already shows. This call is not awaited,
            // so the status message is set without waiting for it.
            MetadataPanel.LoadFilesAsync(MetadataPanel.CurrentFilePaths);
            viewModel.StatusMessage = Localizer.TrFormat("MainWindowCb_Status_LabelsRemovedFormat", cleared, $"{candidates.Count}/{selectedImages.Count}");
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to clear image badges for selected items.");
            ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_RemoveLabelsFailedFormat", ex.Message));
        }
    }

    /// <summary>
    /// Maps a badge code to the image flag it stands for, using an exact, case-sensitive match on
    /// the code's text. Any other code returns false, so its images are never treated as
    /// candidates.
    /// </summary>
    private static bool HasReviewBadge(ImageFileItem image, string badgeCode)
    {
        return badgeCode switch
        {
            "PO" => image.HasPossibleOutOfFocusIssue,
            "PC" => image.HasPossibleCorrectableCompositionIssue,
            "PI" => image.HasPossibleInvalidCompositionIssue,
            "RN" => image.HasRetouchSuggested,
            _ => false
        };
    }

    private async void AttachReleaseMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // Blank paths are dropped, and duplicates are removed without regard to case. Two selected
        // items "C:\a.jpg" and "c:\A.JPG" count as one path, which also keeps the count in the
        // status message down.
        var paths = viewModel.GetSelectedImages()
            .Select(image => image.FilePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (paths.Count == 0)
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_SelectImagesAttachRelease"));
            return;
        }

        // Both services are resolved from the application's service provider. If either is
        // missing, or the provider itself is null, an error is shown and no dialog opens.
        var releaseLibraryService =
            App.Services?.GetService(typeof(IReleaseLibraryService)) as IReleaseLibraryService;
        var imageReleaseService = App.Services?.GetService(typeof(IImageReleaseService)) as IImageReleaseService;
        if (releaseLibraryService == null || imageReleaseService == null)
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_ReleaseServicesUnavailable"));
            return;
        }

        var dialog = new ReleaseBatchAttachWindow(releaseLibraryService, imageReleaseService, paths);
        var applied = await dialog.ShowDialog<bool>(this);
        // Only a true dialog result sets the status message and reloads the metadata panel.
        if (applied)
        {
            viewModel.StatusMessage = Localizer.TrFormat("MainWindowCb_Status_ReleaseAttachedFormat", paths.Count);
            MetadataPanel.LoadFilesAsync(MetadataPanel.CurrentFilePaths);
        }
    }

    private async void RenameImageMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        await RenameSelectedImageAsync();
    }

    private async void DeleteImagesMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        await DeleteSelectedImagesAsync(false);
    }

    /// <summary>
    /// The Cut and Copy handlers share one method: true is passed for cut and false for copy.
    /// </summary>
    private async void CutMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        await CopySelectedImagesToClipboardAsync(true);
    }

    private async void CopyMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        await CopySelectedImagesToClipboardAsync(false);
    }

    private async void PasteMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            // Images are pasted into the folder currently shown in the view model.
            await PasteClipboardEntriesIntoFolderAsync(viewModel.CurrentFolderPath);
        }
    }

    private async void PreviewNewFolderMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // The using declaration keeps the folder-watcher suppression alive until the method exits.
        // It therefore covers both the folder creation and the refresh that follows.
        using var suppression = viewModel.BeginFolderWatcherSuppression();
        await CreateFolderInPathAsync(viewModel.CurrentFolderPath);
        await viewModel.RefreshAsync();
    }

    private async void FolderNewMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        using var suppression = viewModel.BeginFolderWatcherSuppression();
        // The folder whose context menu was opened is preferred. If there is no such node, the new
        // folder goes into the current folder.
        var baseFolderPath = GetFolderContextNode()?.FullPath ?? viewModel.CurrentFolderPath;
        await CreateFolderInPathAsync(baseFolderPath);
        await viewModel.RefreshAsync();
    }

    private async void FolderRefreshMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.RefreshAsync();
        }
    }

    private async void FolderQueueReindexMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var node = GetFolderContextNode();
        // Placeholder nodes, blank paths and folders that no longer exist on disk are all rejected
        // before the indexer is looked up.
        if (node == null || node.IsPlaceholder || string.IsNullOrWhiteSpace(node.FullPath) ||
            !Directory.Exists(node.FullPath))
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_SelectFolderQueue"));
            return;
        }

        var idleIndexer = App.Services?.GetService(typeof(IIdleIndexerService)) as IIdleIndexerService;
        if (idleIndexer == null)
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_IdleIndexerUnavailable"));
            return;
        }

        try
        {
            await idleIndexer.QueueFolderForReindexAsync(node.FullPath);
            // DataContext is checked again after the await, and no status message is set when it
            // is no longer the main view model.
            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.StatusMessage =
                    Localizer.TrFormat("MainWindowCb_Status_QueuedReindexFormat", node.Name);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to queue folder for reindexing.");
            ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_QueueReindexFailedFormat", ex.Message));
        }
    }

    private async void FolderReindexNowMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        var node = GetFolderContextNode();
        if (node == null || node.IsPlaceholder || string.IsNullOrWhiteSpace(node.FullPath) ||
            !Directory.Exists(node.FullPath))
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_SelectFolderReindex"));
            return;
        }

        var idleIndexer = App.Services?.GetService(typeof(IIdleIndexerService)) as IIdleIndexerService;
        if (idleIndexer == null)
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_IdleIndexerUnavailable"));
            return;
        }

        try
        {
            // A "reindexing" status is shown before the await, because reindexing runs to
            // completion before this handler continues.
            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.StatusMessage = Localizer.TrFormat("MainWindowCb_Status_ReindexingFormat", node.Name);
            }

            await idleIndexer.ReindexFolderNowAsync(node.FullPath, null);
            // DataContext is checked again after the long await, so the final message goes to
            // whichever main view model is current at that point.
            if (DataContext is MainWindowViewModel refreshedViewModel)
            {
                refreshedViewModel.StatusMessage =
                    Localizer.TrFormat("MainWindowCb_Status_ReindexedFormat", node.Name);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to reindex folder.");
            ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_ReindexFailedFormat", ex.Message));
        }
    }

    private async void FolderRenameMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        await RenameFolderAsync();
    }

    private async void FolderDeleteMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        await DeleteFolderAsync(false);
    }

    private async void FolderCutMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        await CopySelectedFolderToClipboardAsync(true);
    }

    private async void FolderCopyMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        await CopySelectedFolderToClipboardAsync(false);
    }

    private async void FolderPasteMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // A null path is passed on as it is when no folder node is under the context menu.
        var fallbackFolder = GetFolderContextNode()?.FullPath;
        await PasteClipboardEntriesIntoFolderAsync(fallbackFolder);
    }

    private void SortMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // The menu item's Tag holds the enum member name, and it is parsed without regard to case.
        // A missing Tag or an unknown name leaves the sort unchanged.
        if (DataContext is not MainWindowViewModel viewModel ||
            sender is not Control control ||
            control.Tag is not string tag ||
            !Enum.TryParse<MainWindowViewModel.FileSortField>(tag, true, out var sortField))
        {
            return;
        }

        viewModel.SetSortField(sortField);
    }

    private void SortDirectionMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // The Tag must be "true" or "false", in any case, and "True" sorts descending. Any other
        // value is ignored.
        if (DataContext is not MainWindowViewModel viewModel ||
            sender is not Control control ||
            control.Tag is not string tag ||
            !bool.TryParse(tag, out var descending))
        {
            return;
        }

        viewModel.SetSortDescending(descending);
    }

    private void GroupMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel ||
            sender is not Control control ||
            control.Tag is not string tag ||
            !Enum.TryParse<CatalogLocalGroupingMode>(tag, true, out var groupingMode))
        {
            return;
        }

        viewModel.SetGrouping(groupingMode);
    }

    private void MetadataPanelStateMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        ApplyMetadataPanelStateFromTag(sender);
    }

    private void MetadataPanelStateButton_Click(object? sender, RoutedEventArgs e)
    {
        ApplyMetadataPanelStateFromTag(sender);
    }

    /// <summary>
    /// The menu items and the toolbar buttons both pass their Tag string unparsed to the view
    /// model, so the two stay consistent.
    /// </summary>
    private void ApplyMetadataPanelStateFromTag(object? sender)
    {
        if (DataContext is not MainWindowViewModel viewModel ||
            sender is not Control control ||
            control.Tag is not string tag)
        {
            return;
        }

        viewModel.SetMetadataPanelState(tag);
    }

    /// <summary>
    /// A press records the starting panel width and the pointer X in window coordinates. It then
    /// captures the pointer to the splitter border, so moves keep arriving while the pointer is
    /// dragged outside it.
    /// </summary>
    private void MetadataSplitter_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel || sender is not Border border)
        {
            return;
        }

        isResizingMetadata = true;
        metadataResizeStartWidth = viewModel.MetadataPanelWidth;
        metadataResizeStartX = e.GetPosition(this).X;
        e.Pointer.Capture(border);
        e.Handled = true;
    }

    private void MetadataSplitter_PointerMoved(object? sender, PointerEventArgs e)
    {
        // Moves without a prior press on the splitter are ignored, because the resize flag is set
        // only in the press handler.
        if (!isResizingMetadata || DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        var currentX = e.GetPosition(this).X;
        // Width is the starting width plus the distance moved left. For example, a start width of
        // 300 at X 800, dragged to X 750, requests 350, and dragging right narrows the panel. The
        // view model receives the raw sum.
        var delta = metadataResizeStartX - currentX;
        viewModel.SetMetadataPanelWidth(metadataResizeStartWidth + delta);
        e.Handled = true;
    }

    private void MetadataSplitter_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!isResizingMetadata)
        {
            return;
        }

        isResizingMetadata = false;
        // Releasing the capture lets other controls receive pointer events again.
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    private void MetadataSplitter_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // If capture is lost without a release, for example when another control takes it, the
        // resize flag is cleared so later moves no longer resize the panel.
        isResizingMetadata = false;
    }

    private void ToggleSubfolderStripButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.ToggleSubfolderStrip();
        }
    }
}
