/*
 * Supplies the main window's derived display state: the search status line, the local grouping and
 * filter labels, the sort flags and the card and strip sizes. It also starts the window, decodes
 * thumbnails and keeps the open folder's item list in step with the catalog index. Loader and
 * catalog callbacks may arrive off the UI thread, so they post their work to the UI dispatcher.
 * Stale work is dropped by comparing thumbnailSessionId, folderLoadGeneration and the current
 * folder. allImages, filesByPath, selectedItems and thumbnailViewportItems are the shared
 * collections that reconciliation edits and the thumbnail path reads.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.Services;
using SytaRio.App.Avalonia.Views;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using Serilog;

namespace SytaRio.App.Avalonia.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// The checks run in order and the first match wins: empty outside search mode, a busy message
    /// while searching, then a prompt if nothing has been searched or the query is blank, then no
    /// results. Otherwise it shows the count, using the capped wording with SearchResultCap when
    /// searchResultsCapped is set.
    /// </summary>
    public string SearchStatusText =>
        !IsSearchMode ? string.Empty :
        IsSearching ? Localizer.Tr("MainWindow_Search_Searching") :
        !HasSearched || string.IsNullOrWhiteSpace(SearchQuery) ? Localizer.Tr("MainWindow_Search_TypeToSearch") :
        CurrentImageCount == 0 ? Localizer.Tr("MainWindow_Search_NoResults") :
        !searchResultsCapped
            ? Localizer.TrFormat("MainWindow_Search_ResultsFormat", CurrentImageCount)
            : Localizer.TrFormat("MainWindow_Search_ResultsCappedFormat", CurrentImageCount, SearchResultCap);

    /// <summary>
    /// Each grouping label shows the number of groups in PreviewGroups; mode None and any unlisted
    /// mode give an empty label.
    /// </summary>
    public string CatalogLocalGroupingLabel => CurrentCatalogLocalGrouping switch
    {
        CatalogLocalGroupingMode.FileType => Localizer.TrFormat("MainWindow_GroupLabel_FileTypeFormat", PreviewGroups.Count),
        CatalogLocalGroupingMode.DateTaken => Localizer.TrFormat("MainWindow_GroupLabel_DateTakenFormat", PreviewGroups.Count),
        CatalogLocalGroupingMode.CameraModel => Localizer.TrFormat("MainWindow_GroupLabel_CameraFormat", PreviewGroups.Count),
        CatalogLocalGroupingMode.LensModel => Localizer.TrFormat("MainWindow_GroupLabel_LensFormat", PreviewGroups.Count),
        CatalogLocalGroupingMode.Iso => Localizer.TrFormat("MainWindow_GroupLabel_IsoFormat", PreviewGroups.Count),
        _ => string.Empty
    };
    public bool IsCatalogLocalGroupingActive => CurrentCatalogLocalGrouping != CatalogLocalGroupingMode.None;
    public bool IsCatalogLocalGroupingNone => CurrentCatalogLocalGrouping == CatalogLocalGroupingMode.None;
    /// <summary>
    /// The grid counts as ungrouped only outside search mode, so search results never take this
    /// flag even with grouping None.
    /// </summary>
    public bool IsGridUngrouped => !IsSearchMode && CurrentCatalogLocalGrouping == CatalogLocalGroupingMode.None;
    public bool IsCatalogLocalGroupingByFileType => CurrentCatalogLocalGrouping == CatalogLocalGroupingMode.FileType;
    public bool IsCatalogLocalGroupingByDateTaken => CurrentCatalogLocalGrouping == CatalogLocalGroupingMode.DateTaken;
    public bool IsCatalogLocalGroupingByCamera => CurrentCatalogLocalGrouping == CatalogLocalGroupingMode.CameraModel;
    public bool IsCatalogLocalGroupingByLens => CurrentCatalogLocalGrouping == CatalogLocalGroupingMode.LensModel;
    public bool IsCatalogLocalGroupingByIso => CurrentCatalogLocalGrouping == CatalogLocalGroupingMode.Iso;

    /// <summary>
    /// A text filter holding only whitespace counts as unset. The ISO filter counts once it has any
    /// value, and each badge or stock set counts once it has at least one entry.
    /// </summary>
    public bool HasActiveCatalogLocalFilters =>
        !string.IsNullOrWhiteSpace(CatalogLocalFilterFileType) ||
        !string.IsNullOrWhiteSpace(CatalogLocalFilterDateTaken) ||
        !string.IsNullOrWhiteSpace(CatalogLocalFilterCameraModel) ||
        !string.IsNullOrWhiteSpace(CatalogLocalFilterLensModel) ||
        CatalogLocalFilterIso.HasValue ||
        !string.IsNullOrWhiteSpace(CatalogLocalFilterSubmissionReadiness) ||
        includedBadgeFilterCodes.Count > 0 ||
        excludedBadgeFilterCodes.Count > 0 ||
        uploadedToStockFilterIds.Count > 0 ||
        notUploadedToStockFilterIds.Count > 0;

    /// <summary>
    /// True when the filter summary or the grouping label has something to show.
    /// </summary>
    public bool HasCatalogLocalFilterPresentation =>
        HasActiveCatalogLocalFilters || IsCatalogLocalGroupingActive;

    /// <summary>
    /// Builds one line from every active filter in a fixed order: type, date, camera, lens, ISO,
    /// readiness, included badges, excluded badges, uploaded, not uploaded. For example, a file
    /// type of JPG plus ISO 400 gives "Filtered — Type: JPG, ISO: 400", and no active filter gives
    /// an empty string.
    /// </summary>
    public string CatalogLocalFilterSummaryText
    {
        get
        {
            var parts = new System.Collections.Generic.List<string>(5);
            if (!string.IsNullOrWhiteSpace(CatalogLocalFilterFileType))
            {
                parts.Add($"Type: {CatalogLocalFilterFileType}");
            }

            if (!string.IsNullOrWhiteSpace(CatalogLocalFilterDateTaken))
            {
                parts.Add($"Date: {CatalogLocalFilterDateTaken}");
            }

            if (!string.IsNullOrWhiteSpace(CatalogLocalFilterCameraModel))
            {
                parts.Add($"Camera: {CatalogLocalFilterCameraModel}");
            }

            if (!string.IsNullOrWhiteSpace(CatalogLocalFilterLensModel))
            {
                parts.Add($"Lens: {CatalogLocalFilterLensModel}");
            }

            if (CatalogLocalFilterIso is { } iso)
            {
                parts.Add($"ISO: {iso}");
            }

            if (!string.IsNullOrWhiteSpace(CatalogLocalFilterSubmissionReadiness))
            {
                // Each underscore in the readiness value is shown as a space.
                parts.Add($"Readiness: {CatalogLocalFilterSubmissionReadiness.Replace('_', ' ')}");
            }

            if (includedBadgeFilterCodes.Count > 0)
            {
                // Each included code is shown by its display text and marked with a plus, so two
                // codes read "Badges: +A +B"; excluded codes get the minus form below.
                parts.Add("Badges: +" + string.Join(" +", includedBadgeFilterCodes.Select(CatalogBadgeFilterCatalog.GetDisplayText)));
            }

            if (excludedBadgeFilterCodes.Count > 0)
            {
                parts.Add("Badges: −" + string.Join(" −", excludedBadgeFilterCodes.Select(CatalogBadgeFilterCatalog.GetDisplayText)));
            }

            if (uploadedToStockFilterIds.Count > 0)
            {
                parts.Add("Uploaded to " + StockFilterNames(uploadedToStockFilterIds));
            }

            if (notUploadedToStockFilterIds.Count > 0)
            {
                parts.Add("Not uploaded to " + StockFilterNames(notUploadedToStockFilterIds));
            }

            return parts.Count == 0 ? string.Empty : "Filtered — " + string.Join(", ", parts);
        }
    }
    public bool IsSortUnsorted => CurrentSortField == FileSortField.Unsorted;
    public bool IsSortCustom => CurrentSortField == FileSortField.Custom;
    public bool IsSortByFileName => CurrentSortField == FileSortField.FileName;
    public bool IsSortBySize => CurrentSortField == FileSortField.Size;
    public bool IsSortByImageType => CurrentSortField == FileSortField.ImageType;
    public bool IsSortByModifiedDate => CurrentSortField == FileSortField.ModifiedDate;
    public bool IsSortByImageTakenTime => CurrentSortField == FileSortField.ImageTakenTime;
    /// <summary>
    /// One-shot flags read appliedOneShotSortField, not CurrentSortField, so a one-shot sort and
    /// the saved sort field are reported separately.
    /// </summary>
    public bool IsOneShotSortByFileName => appliedOneShotSortField == FileSortField.FileName;
    public bool IsOneShotSortBySize => appliedOneShotSortField == FileSortField.Size;
    public bool IsOneShotSortByImageType => appliedOneShotSortField == FileSortField.ImageType;
    public bool IsOneShotSortByModifiedDate => appliedOneShotSortField == FileSortField.ModifiedDate;
    public bool IsOneShotSortByImageTakenTime => appliedOneShotSortField == FileSortField.ImageTakenTime;
    /// <summary>
    /// An applied one-shot field takes precedence over the current field. Direction does not apply
    /// to Custom or Diskorder, so both direction flags are false for those orders.
    /// </summary>
    public bool IsSortDirectionApplicable => (appliedOneShotSortField ?? CurrentSortField) is not (FileSortField.Custom or FileSortField.Diskorder);
    public bool IsSortForward => IsSortDirectionApplicable && !IsSortDescending;
    public bool IsSortBackward => IsSortDirectionApplicable && IsSortDescending;

    /// <summary>
    /// The card is 46 units taller than the thumbnail width; for a width of 160 that gives 206, and
    /// the panel cells below become 168 by 214.
    /// </summary>
    public double ItemHeight => ThumbnailWidth + 46;
    public double FolderCardWidth => FolderCardIconSizes.CardWidth(SubfolderIconSize);
    public double FolderCardHeight => FolderCardWidth + 40;
    /// <summary>
    /// Fits two rows of folder cards with 2 units after each row plus 2 more; a card height of 140
    /// gives (142 × 2) + 2 = 286.
    /// </summary>
    public double SubfolderStripMaxHeight => (FolderCardHeight + 2) * 2 + 2;
    public double PanelItemWidth => ThumbnailWidth + 8;
    public double PanelItemHeight => ItemHeight + 8;

    /// <summary>
    /// Runs only once: the flag is set before the first await, so a second call made while the
    /// first is still running returns at once. View state is restored before the tree roots load,
    /// and both happen before any startup folder opens.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        if (isInitialized)
        {
            return;
        }

        isInitialized = true;
        await RestoreViewStateAsync(ct);
        await LoadFolderTreeRootsAsync(ct);
        // The removable-media monitor starts even when there is no navigation state service to
        // supply a startup folder.
        removableMediaMonitor?.Start();
        if (navigationStateService is null)
        {
            return;
        }

        var startupFolder = await navigationStateService.GetStartupFolderAsync(ct);
        // The saved startup folder opens only if it still exists on disk; otherwise the status
        // asks the user to open a folder.
        if (!string.IsNullOrWhiteSpace(startupFolder) && System.IO.Directory.Exists(startupFolder))
        {
            await LoadFolderAsync(startupFolder, ct);
        }
        else
        {
            StatusMessage = Localizer.Tr("MainWindowVm_Status_OpenFolderToBegin");
        }
    }

    public void ReportOpenFolderFailure(string message)
    {
        StatusMessage = message;
    }

    public void ReportPendingFeature(string featureName)
    {
        StatusMessage = Localizer.TrFormat("MainWindowVm_Status_NotPortedFormat", featureName);
    }

    /// <summary>
    /// Makes the loader post its UI work to the dispatcher at Background priority and routes its
    /// loaded, failed and progress callbacks to this class. It also builds the debounce timer that
    /// flushes queued thumbnail requests on each tick; the timer is not started here.
    /// </summary>
    private void ConfigureThumbnailLoader(IThumbnailLoader loader)
    {
        loader.SetUiDispatcher(action => Dispatcher.UIThread.Post(action, DispatcherPriority.Background));
        loader.SetThumbnailLoadedCallback(OnThumbnailLoaded);
        loader.SetThumbnailFailedCallback(OnThumbnailFailed);
        loader.SetThumbnailProgressCallback(OnThumbnailProgress);
        thumbnailRequestTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(ThumbnailRequestDebounceMs),
        };
        thumbnailRequestTimer.Tick += (_, _) => FlushThumbnailRequests();
    }

    /// <summary>
    /// Returns true only when it starts a decode. It returns false for an older session, an
    /// untracked path, an item that is not realized or not in the viewport, or an item that already
    /// shows this thumbnail path. The decode itself is not awaited.
    /// </summary>
    private bool OnThumbnailLoaded(long sessionId, string filePath, string thumbnailPath)
    {
        if (sessionId != thumbnailSessionId)
        {
            return false;
        }

        if (!TryGetTrackedImage(filePath, out var image) || image is null)
        {
            return false;
        }

        if (!image.IsRealized || !thumbnailViewportItems.Contains(image) || image.IsThumbnailFromPath(thumbnailPath))
        {
            return false;
        }

        _ = DecodeAndApplyThumbnailAsync(image, thumbnailPath, sessionId);
        return true;
    }

    /// <param name="forceReload">Bypass the
    /// <see cref="ImageFileItem.IsThumbnailFromPath"/> guard. Used after a
    /// catalog scan regenerates a thumbnail PNG in place: the path string is
    /// unchanged but the file content is new, and the guard would otherwise
    /// skip the redecode and leave a stale decoded bitmap on screen.</param>
    private async Task DecodeAndApplyThumbnailAsync(
        ImageFileItem image,
        string thumbnailPath,
        long sessionId,
        bool forceReload = false)
    {
        // The decode width is the thumbnail width rounded up and clamped to 96–512: 150.2 gives
        // 151, 60 gives 96 and 800 gives 512.
        var targetWidth = Math.Clamp((int)Math.Ceiling(ThumbnailWidth), 96, 512);
        Bitmap decoded;
        try
        {
            // The file is read and decoded on the thread pool. Any failure, such as a missing or
            // unreadable file, ends the call quietly and leaves the current thumbnail in place.
            decoded = await Task.Run(() =>
            {
                using var stream = File.OpenRead(thumbnailPath);
                return Bitmap.DecodeToWidth(stream, targetWidth, BitmapInterpolationMode.HighQuality);
            });
        }
        catch
        {
            return;
        }

        // These checks are repeated because the session, realization or viewport may have changed
        // during the decode; a bitmap that will not be applied is disposed here, since no item
        // will own it.
        if (sessionId != thumbnailSessionId
            || !image.IsRealized
            || !thumbnailViewportItems.Contains(image)
            || (!forceReload && image.IsThumbnailFromPath(thumbnailPath)))
        {
            decoded.Dispose();
            return;
        }

        image.SetDecodedThumbnail(decoded, thumbnailPath);
    }

    /// <summary>
    /// Decodes a thumbnail the same way as above but applies it whether or not the item is realized
    /// or in the viewport, and with no session check. Items with no file path, blank paths and,
    /// unless forced, an already shown path are skipped.
    /// </summary>
    private async Task AssignThumbnailFromFileAsync(ImageFileItem image, string thumbnailPath, bool forceReload = false)
    {
        if (image is null || string.IsNullOrWhiteSpace(image.FilePath) || string.IsNullOrWhiteSpace(thumbnailPath))
        {
            return;
        }

        if (!forceReload && image.IsThumbnailFromPath(thumbnailPath))
        {
            return;
        }

        var targetWidth = Math.Clamp((int)Math.Ceiling(ThumbnailWidth), 96, 512);
        var decodePath = thumbnailPath;

        Bitmap decoded;
        try
        {
            decoded = await Task.Run(() =>
            {
                using var stream = File.OpenRead(decodePath);
                return Bitmap.DecodeToWidth(stream, targetWidth, BitmapInterpolationMode.HighQuality);
            });
        }
        catch
        {
            return;
        }

        image.SetDecodedThumbnail(decoded, thumbnailPath);
    }

    /// <summary>
    /// Failures from an older session or for an untracked file are ignored. Otherwise the status
    /// names the file and adds the exception message when there is one.
    /// </summary>
    private void OnThumbnailFailed(long sessionId, string filePath, Exception? exception)
    {
        if (sessionId != thumbnailSessionId || !TryGetTrackedImage(filePath, out var image) || image is null)
        {
            return;
        }

        StatusMessage = exception is null
            ? "Thumbnail unavailable: " + image.FileName
            : "Thumbnail failed for " + image.FileName + ": " + exception.Message;
    }

    /// <summary>
    /// Drives the shared progress bar with the thumbnail producer's count of
    /// completed thumbnails, and hides it once the last remaining one lands
    /// and the loader has no more work for the session.
    /// </summary>
    private void OnThumbnailProgress(long sessionId, int completed, int total)
    {
        if (sessionId != thumbnailSessionId)
        {
            return;
        }

        // Negative totals are treated as zero, and completed is clamped into 0..total; for
        // example, 12 of 10 becomes 10 of 10.
        var safeTotal = Math.Max(total, 0);
        var safeCompleted = safeTotal > 0
            ? Math.Clamp(completed, 0, safeTotal)
            : Math.Max(completed, 0);

        // With no total there is nothing to measure, so the bar is hidden and reset to a 0-of-100
        // state.
        if (safeTotal <= 0)
        {
            IsProgressVisible = false;
            Progress = 0;
            ProgressMaximum = 100;
            return;
        }

        ProgressMaximum = safeTotal;
        Progress = safeCompleted;
        // The bar stays up even when all counted thumbnails are done, as long as the loader still
        // reports work for this session.
        IsProgressVisible = safeCompleted < safeTotal
            || thumbnailLoader?.HasWork(sessionId) == true;
        if (IsProgressVisible)
        {
            StatusMessage = Localizer.TrFormat(
                "MainWindowVm_Status_LoadedThumbsFormat",
                CurrentImageCount,
                safeCompleted,
                safeTotal);
        }
        else if (!string.IsNullOrWhiteSpace(CurrentFolderPath))
        {
            StatusMessage = Localizer.TrFormat(
                "MainWindowVm_Status_LoadedFromFormat",
                CurrentImageCount,
                CurrentFolderPath);
        }
    }

    /// <summary>
    /// Drops events for other folders before posting. The posted handler checks again, because the
    /// open folder can change before the dispatcher runs it.
    /// </summary>
    private void CatalogService_ScanProgress(object? sender, ScanProgressEventArgs e)
    {
        if (!IsCurrentFolder(e.FolderPath))
        {
            return;
        }

        Dispatcher.UIThread.Post(() => ApplyCatalogScanProgress(e), DispatcherPriority.Background);
    }

    private void ApplyCatalogScanProgress(ScanProgressEventArgs e)
    {
        if (!IsCurrentFolder(e.FolderPath))
        {
            return;
        }

        // At a terminal phase the preview stops showing as busy. The bar and status are reset only
        // if the thumbnail loader is idle, so thumbnail progress keeps the bar otherwise. A
        // "Complete" phase (any case) reports the image count; any other terminal phase shows its
        // own name.
        if (IsTerminalScanPhase(e.Phase))
        {
            IsPreviewAreaBusy = false;
            if (thumbnailLoader?.HasWork(thumbnailSessionId) != true)
            {
                IsProgressVisible = false;
                Progress = 0;
                ProgressMaximum = 100;
                StatusMessage = string.Equals(e.Phase, "Complete", StringComparison.OrdinalIgnoreCase)
                    ? $"Indexing complete: {CurrentImageCount} image(s)"
                    : e.Phase;
            }
        }
        else
        {
            IsPreviewAreaBusy = true;
            // With an unknown total the bar runs 0 of 100 and the status shows just the phase. A
            // known total clamps progress, so 30 of 20 reads as 20/20.
            ProgressMaximum = e.Total > 0 ? e.Total : 100;
            Progress = e.Total > 0 ? Math.Clamp(e.Current, 0, e.Total) : 0;
            IsProgressVisible = true;
            StatusMessage = e.Total > 0
                ? $"{e.Phase} {Progress:0}/{ProgressMaximum:0}..."
                : e.Phase;
        }
    }

    /// <summary>
    /// An indexed file may have its thumbnail rewritten at the same path, so a visible, realized
    /// item is redecoded with forceReload. Rows with a blank relative path, or for a file the view
    /// does not track, are ignored.
    /// </summary>
    private void CatalogService_FileIndexed(object? sender, CatalogFileIndexedEventArgs e)
    {
        if (!IsCurrentFolder(e.FolderPath) || string.IsNullOrWhiteSpace(e.File.RelativePath))
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (!IsCurrentFolder(e.FolderPath))
            {
                return;
            }

            var fullPath = NormalizePath(Path.Combine(e.FolderPath, e.File.RelativePath));
            if (!TryGetTrackedImage(fullPath, out var image) || image is null)
            {
                return;
            }

            if (image.IsRealized
                && thumbnailViewportItems.Contains(image)
                && !string.IsNullOrWhiteSpace(e.ThumbnailPath))
            {
                _ = DecodeAndApplyThumbnailAsync(image, e.ThumbnailPath, thumbnailSessionId, forceReload: true);
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Catalog updates for the open folder schedule a reconcile on the UI thread; the reconcile
    /// runs without being awaited.
    /// </summary>
    private void CatalogService_CatalogUpdated(object? sender, string folderPath)
    {
        if (!IsCurrentFolder(folderPath))
        {
            return;
        }

        Dispatcher.UIThread.Post(
            () => _ = ReconcileCurrentFolderWithCatalogAsync(folderPath),
            DispatcherPriority.Background);
    }

    /// <summary>
    /// Reads the total file count, then fetches every grid row in one call. It turns the rows into
    /// normalized full paths on the thread pool and compares them with allImages. Items missing
    /// from the catalog are removed and new rows become items. Nothing happens in search mode or
    /// without a catalog service, and after each await the work stops if the folder changed or
    /// folderLoadGeneration moved on.
    /// </summary>
    private async Task ReconcileCurrentFolderWithCatalogAsync(string folderPath)
    {
        if (catalogService is null || IsSearchMode)
        {
            return;
        }

        var normalizedFolderPath = NormalizePath(folderPath);
        var generation = Interlocked.Read(ref folderLoadGeneration);
        try
        {
            var totalCount = await catalogService.GetFileCountAsync();
            if (!IsCurrentFolder(folderPath) || generation != Interlocked.Read(ref folderLoadGeneration))
            {
                return;
            }
            // An empty catalog skips the row query, so every current item will count as removed.
            var catalogRows = totalCount > 0
                ? await catalogService.GetFilesForGridAsync(0, totalCount)
                : Array.Empty<CatalogFile>();
            if (!IsCurrentFolder(folderPath) || generation != Interlocked.Read(ref folderLoadGeneration))
            {
                return;
            }

            var prepared = await Task.Run(() =>
            {
                // Paths are kept in a case-insensitive set, so item paths that differ only in
                // letter case from a catalog path are not removed.
                var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var rows = new List<(string FullPath, CatalogFile File)>(catalogRows.Count);
                foreach (var row in catalogRows)
                {
                    var fullPath = NormalizePath(Path.Combine(normalizedFolderPath, row.RelativePath));
                    paths.Add(fullPath);
                    rows.Add((fullPath, row));
                }

                return (paths, rows);
            });
            if (!IsCurrentFolder(folderPath) || generation != Interlocked.Read(ref folderLoadGeneration))
            {
                return;
            }

            var catalogPaths = prepared.paths;
            // Each current item's path is normalized before the lookup, matching how the catalog
            // paths were built.
            var removed = allImages.Where(image =>
                !catalogPaths.Contains(NormalizePath(image.FilePath))).ToList();

            var added = new List<ImageFileItem>();
            foreach (var (fullPath, file) in prepared.rows)
            {
                // Existing items keep their instance and decoded thumbnail; only the AI draft,
                // review badge and stored-draft flags are refreshed from the row, and an item read
                // from disk before the catalog held it is hydrated with the row's id and order.
                if (filesByPath.TryGetValue(fullPath, out var existing))
                {
                    if (!existing.IsHydrated)
                    {
                        existing.Hydrate(fullPath, file.Size, file.Modified, file.FileId, file.CustomOrder);
                    }

                    ApplyAiDraftPresentation(existing, file.AiMetadataJson);
                    ApplyReviewBadgePresentation(existing, file.AppMetadataJson);
                    existing.HasStoredMetadataDraft = file.MetadataDraft;
                }
                else
                {
                    var item = new ImageFileItem();
                    item.SetCardSize(ThumbnailWidth, ItemHeight);
                    item.Hydrate(
                        fullPath,
                        file.Size,
                        file.Modified,
                        file.FileId,
                        file.CustomOrder);
                    ApplyAiDraftPresentation(item, file.AiMetadataJson);
                    ApplyReviewBadgePresentation(item, file.AppMetadataJson);
                    item.HasStoredMetadataDraft = file.MetadataDraft;
                    added.Add(item);
                }
            }

            // Only added or removed items count as a change; refreshing the fields of existing
            // items does not rebuild the presentation.
            var changed = added.Count > 0 || removed.Count > 0;
            // A removed item leaves the list, the path map and the selection, and SelectedImage is
            // cleared if it was that item, before the item is disposed.
            foreach (var item in removed)
            {
                allImages.Remove(item);
                filesByPath.Remove(NormalizePath(item.FilePath));
                selectedItems.Remove(item);
                if (SelectedImage == item)
                {
                    SelectedImage = null;
                }

                item.Dispose();
            }

            foreach (var item in added)
            {
                allImages.Add(item);
                RegisterTrackedImage(item);
            }

            // Stored version badges are refreshed on every reconcile, whether or not the item list
            // changed.
            RefreshStoredVersionBadgesAsync();

            // With no membership change, only pending companion placements are applied. The status
            // is replaced only when the thumbnail loader is idle, so its progress message is not
            // overwritten.
            if (!changed)
            {
                ApplyPendingCompanionPlacements();
                if (thumbnailLoader?.HasWork(thumbnailSessionId) != true)
                {
                    StatusMessage = Localizer.TrFormat(
                        "MainWindowVm_Status_CatalogIndexUpdatedFormat",
                        CurrentImageCount);
                }
                return;
            }

            // When filters or grouping are shown, the reload is scheduled instead of applied at
            // once. Otherwise, unsorted views first get their disk order recomputed, and then the
            // presentation is rebuilt.
            if (HasCatalogLocalFilterPresentation)
            {
                ScheduleCatalogLocalFilterReload();
            }
            else
            {
                if (CurrentSortField == FileSortField.Unsorted)
                {
                    await AssignDiskOrderAsync(allImages, CancellationToken.None);
                }

                ApplyPresentation();
            }

            ApplyPendingCompanionPlacements();

            StatusMessage = Localizer.TrFormat(
                "MainWindowVm_Status_CatalogIndexUpdatedFormat",
                CurrentImageCount);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Cancellation ends the reconcile silently; any other error is logged as a warning and
            // not rethrown.
            Log.Warning(ex, "Failed to reconcile the open folder with the catalog after a scan.");
        }
    }

    /// <summary>
    /// Does nothing while the catalog view is blocked or no folder is open.
    /// </summary>
    public Task ReconcileEngineStateAsync()
        => !IsCatalogViewBlocked && !string.IsNullOrWhiteSpace(CurrentFolderPath)
            ? ReconcileCurrentFolderWithCatalogAsync(CurrentFolderPath)
            : Task.CompletedTask;

    /// <summary>
    /// A blocked catalog view reloads the folder it was blocked on. A folder that no longer exists
    /// falls back to its nearest existing ancestor, and if none exists the tree roots reload and
    /// the status reports that the folder is gone.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        if (IsCatalogViewBlocked && !string.IsNullOrWhiteSpace(BlockedCatalogFolderPath))
        {
            await LoadFolderAsync(BlockedCatalogFolderPath, ct);
            return;
        }

        var folder = CurrentFolderPath;
        if (string.IsNullOrWhiteSpace(folder))
        {
            StatusMessage = Localizer.Tr("MainWindowVm_Status_NoFolderOpen");
            return;
        }

        if (!System.IO.Directory.Exists(folder))
        {
            var ancestor = FindNearestExistingAncestor(folder);
            if (string.IsNullOrWhiteSpace(ancestor))
            {
                await LoadFolderTreeRootsAsync(ct);
                StatusMessage = Localizer.Tr("MainWindowVm_Status_FolderGone");
                return;
            }

            folder = ancestor;
        }

        await LoadFolderAsync(folder, ct);
    }

    /// <summary>
    /// Skips blank and repeated paths, comparing case-insensitively, and refreshes in sequence only
    /// the tree nodes whose children were already loaded.
    /// </summary>
    public async Task RefreshFolderNodesAsync(IEnumerable<string> folderPaths, CancellationToken ct = default)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folderPath in folderPaths)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || !seen.Add(folderPath))
            {
                continue;
            }

            var node = FindFolderNode(folderPath);
            if (node?.IsLoaded == true)
            {
                await LoadFolderChildrenAsync(node, forceRefresh: true, ct);
            }
        }
    }

    public Task ReloadFolderTreeAsync(CancellationToken ct = default)
    {
        return LoadFolderTreeRootsAsync(ct);
    }

    /// <summary>
    /// Keeps at most one watcher per path string, guarded by folderTreeWatcherGate, and skips
    /// network paths. Only the folder's direct entries are watched. A path that is missing, or a
    /// watcher that fails to start, is skipped silently, leaving the folder unwatched.
    /// </summary>
    public void WatchExpandedFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || IsNetworkPath(path))
        {
            return;
        }

        lock (folderTreeWatcherGate)
        {
            if (folderTreeWatchers.ContainsKey(path))
            {
                return;
            }

            try
            {
                if (!System.IO.Directory.Exists(path))
                {
                    return;
                }

                // Size and LastWrite are included in the filter, so content changes raise Changed
                // as well as name changes.
                var watcher = new FileSystemWatcher(path)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName
                        | NotifyFilters.DirectoryName
                        | NotifyFilters.Size
                        | NotifyFilters.LastWrite
                };
                watcher.Created += OnFolderTreeWatcherChanged;
                watcher.Deleted += OnFolderTreeWatcherChanged;
                watcher.Renamed += OnFolderTreeWatcherChanged;
                watcher.Changed += OnFolderTreeWatcherChanged;
                watcher.Error += OnFolderTreeWatcherError;
                watcher.EnableRaisingEvents = true;
                folderTreeWatchers[path] = watcher;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Removes and disposes the watcher under the same lock used to create it. An unwatched or
    /// blank path does nothing, and errors from Dispose are swallowed.
    /// </summary>
    public void UnwatchExpandedFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        lock (folderTreeWatcherGate)
        {
            if (folderTreeWatchers.Remove(path, out var watcher))
            {
                try
                {
                    watcher.Dispose();
                }
                catch
                {
                }
            }
        }
    }
}
