/*
 * Loads a folder into the image grid, from the catalog when it already lists files for that
 * folder, otherwise by listing the disk. Each call cancels the previous load's token source, takes
 * a new generation number, and re-checks IsActiveFolderLoad after every await so a superseded load
 * returns before touching shared grid state. When an engine catalog session exists, the engine
 * navigation gate is held for the whole call and released in the finally block. Network paths are
 * re-registered first, and a bare server path stops after navigation is updated. Both loading
 * routes may end by starting an incremental catalog scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;
using SytaRio.Core.Models;
using SytaRio.Services;
using SytaRio.App.Avalonia.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SytaRio.App.Avalonia.Models;
using SytaRio.Core;

namespace SytaRio.App.Avalonia.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Opens an image folder and loads it into the grid.
    /// </summary>
    public async Task LoadFolderAsync(string folderPath, CancellationToken ct = default)
    {
        StopCatalogAvailabilityWatch();

        // Cancelling the previous source makes that load's pending awaits observe cancellation;
        // the new source is linked to the caller's token, so either side can cancel this load.
        folderLoadCts?.Cancel();
        folderLoadCts?.Dispose();
        folderLoadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var folderLoadCt = folderLoadCts.Token;
        // A newer call takes the next number (this load gets 4, the next gets 5); every checkpoint
        // passes this load's number to IsActiveFolderLoad and returns when it reports false.
        var loadGeneration = Interlocked.Increment(ref folderLoadGeneration);
        // Set only after WaitAsync succeeds, so a wait cancelled before acquiring the gate never
        // leads to a Release in the finally block.
        var engineNavigationGateHeld = false;
        try
        {
            if (engineCatalogSession != null)
            {
                // Held until the finally block, so engine catalog navigation for this load does
                // not interleave with another load's.
                await engineNavigationGate.WaitAsync(folderLoadCt).ConfigureAwait(true);
                engineNavigationGateHeld = true;
                // When the engine does not grant the catalog view (busy, connection lost, or a newer
                // load took over), the folder stays blocked and the rest of the disk and catalog
                // path is skipped entirely.
                if (IsActiveFolderLoad(loadGeneration)
                    && !await TryOpenEngineCatalogViewAsync(folderPath, loadGeneration, folderLoadCt).ConfigureAwait(true))
                {
                    return;
                }
            }

            // The selected-image load is cancelled and the grid, metadata and selection are
            // cleared before any new items are added, so nothing from the previous folder shows up
            // in the new one.
            selectedImageLoadCts?.Cancel();
            selectedImageLoadCts?.Dispose();
            selectedImageLoadCts = null;
            StartThumbnailSession(folderLoadCt);
            ClearImages();
            ClearMetadataRows();
            SelectedImage = null;
            // Queued companion placements belong to the previous folder's items and are dropped
            // with them.
            pendingCompanionPlacements.Clear();

            // Network connections disappear once idle, so ask again while opening the folder.
            if (IsNetworkPath(folderPath) && folderTreeService is not null)
            {
                // Visibility is checked before registration, so only a server already listed as a
                // real child of the virtual group root gets its node refreshed afterwards.
                var normalizedNetworkPath = NormalizeUncServerPath(folderPath);
                var alreadyVisible = TrySplitUncPath(folderPath, out var networkServerPath, out _)
                    && FolderTree.FirstOrDefault(node => node.IsVirtualGroup) is { } networkRoot
                    && networkRoot.Children.Any(child => !child.IsPlaceholder && IsSamePath(child.FullPath, networkServerPath));
                try
                {
                    // A registration failure is only logged; the load still goes on to list the
                    // path.
                    await folderTreeService.EnsureManualNetworkResourceAsync(normalizedNetworkPath, folderLoadCt).ConfigureAwait(true);
                }
                catch (Exception registrationException)
                {
                    Serilog.Log.Warning(registrationException, "Failed to register manual network resource {Path}.", normalizedNetworkPath);
                }

                if (!IsActiveFolderLoad(loadGeneration))
                {
                    return;
                }

                if (alreadyVisible)
                {
                    await RefreshNetworkRootAsync(folderLoadCt, expand: true).ConfigureAwait(true);
                }

                // A path naming only a server has no folder to list, so it shows the resource
                // status, clears the busy indicators and updates navigation without locking,
                // watching or touching the catalog.
                if (IsUncServerPath(folderPath))
                {
                    CurrentFolderPath = normalizedNetworkPath;
                    StatusMessage = Localizer.TrFormat("MainWindowVm_Status_NetworkResourceFormat", normalizedNetworkPath);
                    IsPreviewAreaBusy = false;
                    IsProgressVisible = false;
                    await UpdateFolderNavigationAsync(normalizedNetworkPath, folderLoadCt).ConfigureAwait(true);
                    RefreshNavigationCounters();
                    return;
                }
            }

            // For a missing folder the current path is cleared, the watcher stopped and the folder
            // lock released, leaving the grid empty from the clearing above.
            if (!Directory.Exists(folderPath))
            {
                if (!IsActiveFolderLoad(loadGeneration))
                {
                    return;
                }

                StatusMessage = Localizer.TrFormat("MainWindowVm_Status_FolderNotFoundFormat", folderPath);
                CurrentFolderPath = null;
                folderWatcher?.Stop();
                openFolderLockService?.Release();
                RefreshNavigationCounters();
                return;
            }

            // The normalized form is the one used for the lock, catalog, watcher and saved last
            // folder.
            var normalizedFolderPath = NormalizePath(folderPath);
            CurrentFolderPath = normalizedFolderPath;
            openFolderLockService?.Lock(normalizedFolderPath);
            StatusMessage = Localizer.TrFormat("MainWindowVm_Status_OpeningFormat", normalizedFolderPath);
            IsPreviewAreaBusy = true;
            IsProgressVisible = true;
            Progress = 0;
            ProgressMaximum = 100;
            // The sort state is restored before rows are loaded, because CurrentSortField decides
            // below whether disk order must be assigned.
            await RestoreCatalogSortStateAsync(normalizedFolderPath, folderLoadCt).ConfigureAwait(true);
            if (!IsActiveFolderLoad(loadGeneration))
            {
                return;
            }

            await UpdateFolderNavigationAsync(normalizedFolderPath, folderLoadCt).ConfigureAwait(true);
            if (!IsActiveFolderLoad(loadGeneration))
            {
                return;
            }

            var catalogState = await OpenCatalogForFolderAsync(normalizedFolderPath, folderLoadCt).ConfigureAwait(true);
            if (!IsActiveFolderLoad(loadGeneration))
            {
                return;
            }

            // Watching begins only once the catalog for the folder is open.
            folderWatcher?.Watch(normalizedFolderPath);

            // Without a catalog service the count is 0, which sends the load down the disk listing
            // path.
            var catalogFileCount = catalogService is not null
                ? await catalogService.GetFileCountAsync(folderLoadCt).ConfigureAwait(true)
                : 0;
            if (!IsActiveFolderLoad(loadGeneration))
            {
                return;
            }

            if (catalogService is not null && catalogFileCount > 0)
            {
                // All rows are fetched in one page from offset 0; a catalog count of 1200 means a
                // single request for 1200 rows.
                var totalRows = catalogFileCount;
                // Card size is read here on the UI thread so the background builder below uses
                // fixed values instead of view-model properties.
                var initialCardWidth = ThumbnailWidth;
                var initialCardHeight = ItemHeight;
                var catalogRows = await catalogService.GetFilesForGridAsync(0, totalRows, folderLoadCt).ConfigureAwait(true);
                if (!IsActiveFolderLoad(loadGeneration))
                {
                    return;
                }

                // Items are built on a worker thread; adding them to allImages happens after the
                // await, back on the captured context because of ConfigureAwait(true).
                var batch = await Task.Run(() =>
                {
                    var result = new List<ImageFileItem>(catalogRows.Count);
                    foreach (var row in catalogRows)
                    {
                        var item = ImageFileItem.FromCatalogRow(row, normalizedFolderPath);
                        item.SetCardSize(initialCardWidth, initialCardHeight);
                        ApplyAiDraftPresentation(item, row.AiMetadataJson);
                        ApplyReviewBadgePresentation(item, row.AppMetadataJson);
                        result.Add(item);
                    }

                    return result;
                }, folderLoadCt).ConfigureAwait(true);

                if (!IsActiveFolderLoad(loadGeneration))
                {
                    return;
                }

                foreach (var item in batch)
                {
                    allImages.Add(item);
                    RegisterTrackedImage(item);
                }

                if (CurrentSortField == FileSortField.Diskorder)
                {
                    // Disk order is assigned only when that sort field is active, since catalog
                    // rows are loaded without it.
                    await AssignDiskOrderAsync(allImages, folderLoadCt).ConfigureAwait(true);
                }

                // The catalog holds the folder, but its file list can still be stale if
                // files changed while the app was closed - catch up without blocking the grid.
                ApplyPresentation();
                if (HasCatalogLocalFilterPresentation)
                {
                    // The filter reload is scheduled rather than awaited, so the grid is shown
                    // before it finishes.
                    ScheduleCatalogLocalFilterReload();
                }

                if (navigationStateService is not null)
                {
                    await navigationStateService.SaveLastOpenedFolderAsync(normalizedFolderPath, folderLoadCt).ConfigureAwait(true);
                }

                if (!IsActiveFolderLoad(loadGeneration))
                {
                    return;
                }

                StatusMessage = Localizer.TrFormat("MainWindowVm_Status_ImagesInFormat", CurrentImageCount, normalizedFolderPath);
                IsPreviewAreaBusy = false;
                IsProgressVisible = false;

                await RefreshStoredVersionBadgesAsync().ConfigureAwait(true);

                // A rescan is started only when the catalog state asks for one; catalogService is
                // non-null inside this branch.
                if (catalogState?.NeedsRescan == true)
                {
                    catalogService.StartIncrementalScan(normalizedFolderPath);
                }

                return;
            }

            // Reached when there is no catalog service or the catalog reports no files for this
            // folder.
            List<string> paths;
            try
            {
                paths = await Task.Run(
                    () => ImageFileHelper.GetImagePaths(normalizedFolderPath).ToList(),
                    folderLoadCt).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The directory can vanish between Directory.Exists and the listing.
                Serilog.Log.Warning(ex, "Listing {FolderPath} failed while opening it.", normalizedFolderPath);
                // Only the still-active load reports the failure, so a newer load's status is not
                // overwritten.
                if (IsActiveFolderLoad(loadGeneration))
                {
                    StatusMessage = Localizer.TrFormat("MainWindowVm_Status_FolderOpenFailedFormat", normalizedFolderPath, ex.Message);
                    RestoreIdleIndicators(loadGeneration);
                }

                return;
            }

            if (!IsActiveFolderLoad(loadGeneration))
            {
                return;
            }

            // Disk fallback only: the catalog has not indexed this folder yet (a scan is still
            // running, or catalog use is off). Files can vanish between the directory listing
            // and this read, which is a normal circumstance rather than an error.
            var missingFromDisk = 0;
            foreach (var path in paths)
            {
                // A null result means the file was gone when read; it is counted and skipped
                // rather than treated as an error.
                var item = ImageFileItem.TryCreateFromDisk(path);
                if (item is null)
                {
                    missingFromDisk++;
                    continue;
                }

                item.SetCardSize(ThumbnailWidth, ItemHeight);
                allImages.Add(item);
                RegisterTrackedImage(item);
            }

            if (missingFromDisk > 0)
            {
                Serilog.Log.Information(
                    "[GRID] {VanishedCount} of {ListedCount} files in {FolderPath} were gone by the time they were read.",
                    missingFromDisk,
                    paths.Count,
                    normalizedFolderPath);
            }

            ApplyPresentation();
            if (navigationStateService is not null)
            {
                await navigationStateService.SaveLastOpenedFolderAsync(normalizedFolderPath, folderLoadCt).ConfigureAwait(true);
            }

            if (!IsActiveFolderLoad(loadGeneration))
            {
                return;
            }

            // The queue gets a snapshot copy of allImages, and uses the thumbnail session token
            // when one exists, falling back to the folder token.
            QueueGalleryThumbnailLoading(allImages.ToList(), thumbnailLoadCts?.Token ?? folderLoadCt);

            await RefreshStoredVersionBadgesAsync().ConfigureAwait(true);

            // The count is of listed paths, so 10 listed with 2 vanished still reports 10.
            StatusMessage = paths.Count == 0
                ? Localizer.TrFormat("MainWindowVm_Status_NoSupportedImagesFormat", normalizedFolderPath)
                : $"{paths.Count} image(s) loaded from {normalizedFolderPath}";
            IsPreviewAreaBusy = false;
            // Progress stays visible only while the thumbnail loader reports work for this
            // session.
            IsProgressVisible = paths.Count > 0 && thumbnailLoader?.HasWork(thumbnailSessionId) == true;

            // The rescan flag wins outright; otherwise only a non-empty listing is compared
            // against the catalog, so an empty folder never triggers a scan unless flagged.
            var needsScan = catalogService is not null
                && (catalogState?.NeedsRescan == true
                    || (paths.Count > 0 && await NeedsIncrementalCatalogScanAsync(
                            normalizedFolderPath,
                            allImages,
                            folderLoadCt).ConfigureAwait(true)));

            if (needsScan)
            {
                catalogService!.StartIncrementalScan(normalizedFolderPath);
            }
        }
        catch (OperationCanceledException) when (folderLoadCt.IsCancellationRequested)
        {
            RestoreIdleIndicators(loadGeneration);
        }
        catch (Core.Engine.EngineCatalogBusyException)
        {
            // Another folder has taken over in the meantime; do not race its pipeline.
            if (IsActiveFolderLoad(loadGeneration))
            {
                // The view is blocked without marking the connection lost, and only when this load
                // is still current.
                BlockEngineCatalogView(folderPath, connectionLost: false);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Opening {FolderPath} failed.", folderPath);
            // The error is always logged, but a superseded load leaves the status and indicators
            // to the newer load.
            if (!IsActiveFolderLoad(loadGeneration))
            {
                return;
            }

            StatusMessage = Localizer.TrFormat("MainWindowVm_Status_FolderOpenFailedFormat", folderPath, ex.Message);
            RestoreIdleIndicators(loadGeneration);
        }
        finally
        {
            if (engineNavigationGateHeld)
            {
                // Released on every exit path, including the early returns, once the gate has been
                // acquired.
                engineNavigationGate.Release();
            }
        }
    }
}
