/*
 * Persists and restores the per-folder catalog sort state and the panel layout preferences through
 * the navigation state service. It also fills and clears the metadata row collections, resets the
 * image list, and raises change notifications for the counter, sort and grouping flags bound by
 * the view. Path helpers normalize local and UNC paths, and on Windows they compare paths
 * case-insensitively. The tracked-image lookup, the current-folder checks and the network tree
 * refresh all build on these helpers. Desktop window capacity is polled by a one-second dispatcher
 * timer. Opening a new window reserves a launch slot, calls the supplied launcher, and releases
 * the slot if the launch did not start.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.Services;
using SytaRio.App.Avalonia.Views;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using static LibVLCSharp.Shared.MediaList;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace SytaRio.App.Avalonia.ViewModels;

public partial class MainWindowViewModel : ViewModelBase {
    private async Task RestoreCatalogSortStateAsync(string folderPath, CancellationToken ct) {
        if (navigationStateService is null) {
            return;
        }

        CatalogSortState? state = await navigationStateService.GetCatalogSortStateAsync(folderPath, ct).ConfigureAwait(true);
        // The flag is set only after the await and around the property assignments, so code that
        // reads it can tell a restore from a user change; the finally clears it even if a setter
        // throws.
        isRestoringViewState = true;
        try {
            // Example: SortField "custom" with AppliedSortField "FileName" gives CurrentSortField
            // Custom, active sort off, activeSortBeforeCustom true and a one-shot field of
            // FileName. An AppliedSortField of "Unsorted" or "Custom" leaves the one-shot field
            // null.
            if (state is not null && Enum.TryParse(state.SortField, ignoreCase: true, out FileSortField sortField)) {
                CurrentSortField = sortField;
                IsSortDescending = state.IsDescending;
                IsActiveSortEnabled = sortField != FileSortField.Custom;
                activeSortBeforeCustom = sortField == FileSortField.Custom ? true : (bool?)null;
                appliedOneShotSortField = sortField == FileSortField.Custom &&
                                          Enum.TryParse(state.AppliedSortField, ignoreCase: true, out FileSortField appliedSortField) &&
                                          appliedSortField is not (FileSortField.Custom or FileSortField.Unsorted)
                    ? appliedSortField
                    : null;
            } else {
                // A missing record or an unparsable SortField falls back to unsorted, ascending,
                // with active sort enabled and no one-shot field.
                CurrentSortField = FileSortField.Unsorted;
                IsSortDescending = false;
                IsActiveSortEnabled = true;
                activeSortBeforeCustom = null;
                appliedOneShotSortField = null;
            }
        } finally {
            isRestoringViewState = false;
        }
    }

    /// <summary>
    /// This returns an already completed task when there is no service or no current folder.
    /// Descending is stored as false for Custom, and the enum names are stored as strings that
    /// RestoreCatalogSortStateAsync parses back case-insensitively.
    /// </summary>
    private Task SaveCurrentCatalogSortStateAsync(CancellationToken ct = default) {
        if (navigationStateService is null || string.IsNullOrWhiteSpace(CurrentFolderPath)) {
            return Task.CompletedTask;
        }

        return navigationStateService.SaveCatalogSortStateAsync(CurrentFolderPath,
            new CatalogSortState {
                SortField = CurrentSortField.ToString(),
                IsDescending = CurrentSortField != FileSortField.Custom && IsSortDescending,
                IsActive = IsActiveSortEnabled,
                AppliedSortField = appliedOneShotSortField?.ToString()
            }, ct);
    }

    /// <summary>
    /// This and the following preference savers swallow every exception, so a failed write leaves
    /// the UI unaffected and only the stored value stays old.
    /// </summary>
    private async Task SaveMetadataPanelStateAsync(string state) {
        try {
            if (navigationStateService is not null) {
                await navigationStateService.SaveMetadataPanelStateAsync(state).ConfigureAwait(true);
            }
        } catch {
        }
    }

    private async Task SaveMetadataPanelWidthAsync(double width) {
        try {
            if (navigationStateService is not null) {
                await navigationStateService.SaveMetadataPanelWidthAsync(width).ConfigureAwait(true);
            }
        } catch {
        }
    }

    private async Task SaveSubfolderStripExpandedAsync(bool isExpanded) {
        try {
            if (navigationStateService is not null) {
                await navigationStateService.SaveSubfolderStripExpandedAsync(isExpanded).ConfigureAwait(true);
            }
        } catch {
        }
    }

    private async Task SaveSubfolderIconSizeAsync(FolderCardIconSize size) {
        try {
            if (navigationStateService is not null) {
                await navigationStateService.SaveSubfolderIconSizeAsync(size).ConfigureAwait(true);
            }
        } catch {
        }
    }

    private async Task SaveThumbnailWidthAsync(double width) {
        try {
            if (navigationStateService is not null) {
                await navigationStateService.SaveThumbnailWidthAsync(width).ConfigureAwait(true);
            }
        } catch {
        }
    }

    /// <summary>
    /// These are the basic rows used in place of a metadata document; they all go into
    /// FileMetadataRows.
    /// </summary>
    private void AddBasicMetadataRows(ImageFileItem value) {
        FileMetadataRows.Add($"File name: {value.FileName}");
        FileMetadataRows.Add($"Type: {value.FileType}");
        FileMetadataRows.Add($"Size: {value.FileSizeText}");
        FileMetadataRows.Add($"Modified: {value.ModifiedText}");
        FileMetadataRows.Add($"Path: {value.FilePath}");
    }

    /// <summary>
    /// The file section is capped at 40 rows and stays empty when nothing is found; the EXIF and
    /// IPTC sections are capped at 80 rows and show a placeholder row instead.
    /// </summary>
    private void AddMetadataRows(FileMetadataDocument metadata) {
        AddMetadataSection(FileMetadataRows, metadata.FileFields, maxRows: 40, showEmpty: false);
        AddMetadataSection(ExifMetadataRows, metadata.ExifFields, maxRows: 80, showEmpty: true);
        AddMetadataSection(IptcMetadataRows, metadata.IptcFields, maxRows: 80, showEmpty: true);
    }

    /// <summary>
    /// Blank values are dropped first. Taking one more than maxRows shows whether truncation
    /// happened without enumerating the whole source. Example: maxRows 40 with 45 non-blank fields
    /// gives 41 here, so 40 rows are added and then the truncation marker.
    /// </summary>
    private void AddMetadataSection(ObservableCollection<string> targetRows, IEnumerable<FileMetadataField> fields, int maxRows, bool showEmpty) {
        var section = fields
            .Where(field => !string.IsNullOrWhiteSpace(field.Value))
            .Take(maxRows + 1)
            .ToList();

        if (section.Count == 0) {
            if (showEmpty) {
                targetRows.Add("No values");
            }

            return;
        }

        foreach (FileMetadataField field in section.Take(maxRows)) {
            targetRows.Add($"{field.DisplayName}: {field.Value}");
        }

        if (section.Count > maxRows) {
            targetRows.Add("... list truncated");
        }
    }

    /// <summary>
    /// MetadataRows is cleared here as well, although AddMetadataRows only fills the three section
    /// collections.
    /// </summary>
    private void ClearMetadataRows() {
        MetadataRows.Clear();
        FileMetadataRows.Clear();
        ExifMetadataRows.Clear();
        IptcMetadataRows.Clear();
    }

    /// <summary>
    /// Each item is disposed before the lists drop it. The path index, the selection, release
    /// tracking and the local filter cache are reset together, so no lookup can return a disposed
    /// item.
    /// </summary>
    private void ClearImages() {
        foreach (ImageFileItem item in allImages) {
            item.Dispose();
        }

        allImages.Clear();
        filesByPath.Clear();
        selectedItems.Clear();
        ResetReleaseStatusTracking();
        localFilteredEntries = null;
        Images.Clear();
        PreviewGroups.Clear();
        RefreshStatusCounters();
        OnPropertyChanged(nameof(HasPreviewGroups));
    }

    /// <summary>
    /// Each item's own IsSelected flag is turned off before the set is emptied, so the cards and
    /// the set agree. Counters are not refreshed here.
    /// </summary>
    private void ClearSelectionCore() {
        foreach (ImageFileItem selectedItem in selectedItems) {
            selectedItem.IsSelected = false;
        }

        selectedItems.Clear();
    }

    /// <summary>
    /// This covers every loaded item, not only those currently in Images, so items shown later by a
    /// filter already have the current size.
    /// </summary>
    private void UpdateCardSizes() {
        foreach (ImageFileItem item in allImages) {
            item.SetCardSize(ThumbnailWidth, ItemHeight);
        }
    }

    private void RefreshNavigationCounters() {
        OnPropertyChanged(nameof(HasCurrentSubfolders));
        OnPropertyChanged(nameof(IsSubfolderStripVisible));
        RefreshStatusCounters();
    }

    /// <summary>
    /// Any change to the counts also recomputes the selection summary, which can start an
    /// asynchronous dimension lookup.
    /// </summary>
    private void RefreshStatusCounters() {
        OnPropertyChanged(nameof(CurrentImageCount));
        OnPropertyChanged(nameof(CurrentFolderCount));
        OnPropertyChanged(nameof(SelectedFileCount));
        OnPropertyChanged(nameof(HasSelectedFiles));
        OnPropertyChanged(nameof(CurrentImageCountText));
        OnPropertyChanged(nameof(CurrentFolderCountText));
        OnPropertyChanged(nameof(SelectedFileCountText));
        UpdateSelectionSummary();
    }

    private void UpdateSelectionSummary() {
        // A pending dimension lookup is cancelled first, so a slow result for an earlier selection
        // cannot overwrite the new text.
        _selectionSummaryCts?.Cancel();

        if (selectedItems.Count == 0) {
            SelectionSummaryText = string.Empty;
            return;
        }

        // With several files selected, the summary is the count text followed by the sum of their
        // byte sizes, formatted by ImageFileItem.FormatFileSize.
        if (selectedItems.Count > 1) {
            long totalBytes = selectedItems.Sum(item => item.FileSizeBytes);
            SelectionSummaryText = $"{SelectedFileCountText} | {ImageFileItem.FormatFileSize(totalBytes)}";
            return;
        }

        // Single selection: show size immediately, append dimensions once fetched.
        ImageFileItem selected = selectedItems.First();
        SelectionSummaryText = selected.FileSizeText;

        if (fileMetadataService is null) {
            return;
        }

        // The new source is stored before the lookup starts, so the next call can cancel it. The
        // task is not awaited; its own catch keeps failures from surfacing.
        CancellationTokenSource cts = _selectionSummaryCts = new();
        _ = AppendSelectionDimensionsAsync(selected.FilePath, selected.FileSizeText, cts.Token);
    }

    private async Task AppendSelectionDimensionsAsync(string filePath, string fileSizeText, CancellationToken ct) {
        try {
            (int, int)? dims = await fileMetadataService!.GetImageDimensionsAsync(filePath, ct).ConfigureAwait(true);
            // Cancellation is checked again after the await because the selection may have changed
            // while decoding. Example: dimensions (4000, 3000) produce "4000×3000 | " followed by
            // the size text.
            if (!ct.IsCancellationRequested && dims.HasValue) {
                (int W, int H) = dims.Value;
                SelectionSummaryText = $"{W}×{H} | {fileSizeText}";
            }
        } catch {
            // Dimensions are supplementary; leave the size-only text if decoding fails.
        }
    }

    /// <summary>
    /// Every derived sort flag and direction flag is raised together; a new sort option needs its
    /// property added here or its binding will not update.
    /// </summary>
    private void NotifySortStateChanged() {
        OnPropertyChanged(nameof(IsSortUnsorted));
        OnPropertyChanged(nameof(IsSortCustom));
        OnPropertyChanged(nameof(IsSortByFileName));
        OnPropertyChanged(nameof(IsSortBySize));
        OnPropertyChanged(nameof(IsSortByImageType));
        OnPropertyChanged(nameof(IsSortByModifiedDate));
        OnPropertyChanged(nameof(IsSortByImageTakenTime));
        OnPropertyChanged(nameof(IsOneShotSortByFileName));
        OnPropertyChanged(nameof(IsOneShotSortBySize));
        OnPropertyChanged(nameof(IsOneShotSortByImageType));
        OnPropertyChanged(nameof(IsOneShotSortByModifiedDate));
        OnPropertyChanged(nameof(IsOneShotSortByImageTakenTime));
        OnPropertyChanged(nameof(IsSortDirectionApplicable));
        OnPropertyChanged(nameof(IsSortForward));
        OnPropertyChanged(nameof(IsSortBackward));
    }

    /// <summary>
    /// Every grouping flag, the label and the ungrouped flag are raised together whenever the
    /// grouping mode changes.
    /// </summary>
    private void NotifyGroupingStateChanged() {
        OnPropertyChanged(nameof(IsCatalogLocalGroupingActive));
        OnPropertyChanged(nameof(IsCatalogLocalGroupingNone));
        OnPropertyChanged(nameof(IsCatalogLocalGroupingByFileType));
        OnPropertyChanged(nameof(IsCatalogLocalGroupingByDateTaken));
        OnPropertyChanged(nameof(IsCatalogLocalGroupingByCamera));
        OnPropertyChanged(nameof(IsCatalogLocalGroupingByLens));
        OnPropertyChanged(nameof(IsCatalogLocalGroupingByIso));
        OnPropertyChanged(nameof(CatalogLocalGroupingLabel));
        OnPropertyChanged(nameof(IsGridUngrouped));
    }

    private void NotifyMetadataPanelStateChanged() {
        OnPropertyChanged(nameof(IsMetadataPanelOpen));
    }

    /// <summary>
    /// A bare UNC server path bypasses GetFullPath and is only trimmed. Other UNC paths lose their
    /// trailing separators. A drive or filesystem root is kept whole, so "C:\" stays "C:\", while
    /// "C:\Photos\" becomes "C:\Photos".
    /// </summary>
    private static string NormalizePath(string path) {
        if (IsUncServerPath(path))
            return NormalizeUncServerPath(path);

        var full = Path.GetFullPath(path);

        if (full.StartsWith(@"\\", StringComparison.Ordinal))
            return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        var root = Path.GetPathRoot(full);

        if (!string.IsNullOrWhiteSpace(root) && string.Equals(full, root, PathStringComparison))
            return full;

        return full.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Leading whitespace is ignored, so " \\nas" still counts as a network path.
    /// </summary>
    private static bool IsNetworkPath(string? path) {
        return !string.IsNullOrWhiteSpace(path) &&
               path.TrimStart().StartsWith(@"\\", StringComparison.Ordinal);
    }

    /// <summary>
    /// This is true only for a server with no share, after trailing separators are trimmed. For
    /// example, "\\nas\" is true, "\\nas\photos" is false, and "\\" alone is false.
    /// </summary>
    private static bool IsUncServerPath(string? path) {
        if (string.IsNullOrWhiteSpace(path)) {
            return false;
        }

        string normalized = path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!normalized.StartsWith(@"\\", StringComparison.Ordinal) || normalized.Length <= 2) {
            return false;
        }

        string remainder = normalized[2..];
        return remainder.IndexOf(Path.DirectorySeparatorChar) < 0 &&
               remainder.IndexOf(Path.AltDirectorySeparatorChar) < 0;
    }

    /// <summary>
    /// Trailing separators are removed and a missing "\\" prefix is added, so "\\nas\" and "nas"
    /// both become "\\nas".
    /// </summary>
    private static string NormalizeUncServerPath(string path) {
        string normalized = path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!normalized.StartsWith(@"\\", StringComparison.Ordinal)) {
            normalized = @"\\" + normalized.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        return normalized;
    }

    /// <summary>
    /// Example: "\\nas\photos\2020" yields server "\\nas" and share "photos", and deeper segments
    /// are ignored. "\\nas" yields a null share. "\\" has no parts and returns false with an empty
    /// server.
    /// </summary>
    private static bool TrySplitUncPath(string path, out string serverPath, out string? shareName) {
        serverPath = string.Empty;
        shareName = null;

        if (string.IsNullOrWhiteSpace(path)) {
            return false;
        }

        string normalized = path.Trim();
        if (!normalized.StartsWith(@"\\", StringComparison.Ordinal)) {
            return false;
        }

        var pathParts = normalized[2..].Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);

        if (pathParts.Length == 0) {
            return false;
        }

        serverPath = @"\\" + pathParts[0];
        if (pathParts.Length >= 2) {
            shareName = pathParts[1];
        }

        return true;
    }

    /// <summary>
    /// The network node is the first virtual-group node at the top level. Its children are reloaded
    /// with forceRefresh, so cached discovery results are replaced.
    /// </summary>
    private async Task RefreshNetworkRootAsync(CancellationToken ct, bool expand) {
        FolderNode? networkRoot = FolderTree.FirstOrDefault(n => n.IsVirtualGroup);

        if (networkRoot is null) {
            return;
        }

        await LoadFolderChildrenAsync(networkRoot, forceRefresh: true, ct).ConfigureAwait(true);

        if (expand) {
            networkRoot.IsExpanded = true;
        }
    }

    /// <summary>
    /// A failed removal is only logged; the network node is still reloaded and expanded, so the
    /// tree shows whatever the service now reports.
    /// </summary>
    public async Task RemoveManualNetworkResourceAsync(string path, CancellationToken ct = default) {
        if (folderTreeService is null) {
            return;
        }

        try {
            await folderTreeService.RemoveManualNetworkResourceAsync(path, ct).ConfigureAwait(true);
        } catch (Exception ex) {
            Log.Warning(ex, "Failed to remove manual network resource {Path}.", path);
        }

        await RefreshNetworkRootAsync(ct, expand: true).ConfigureAwait(true);
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the check and refresh are posted to the
    /// dispatcher. A collapsed or missing network node is left alone, and the watchdog marks time
    /// the gap between raise and handling.
    /// </summary>
    private void FolderTreeService_NetworkDiscoveryUpdated(object? sender, EventArgs e) {
        UiStallWatchdog.Mark("network-discovery raised");
        Dispatcher.UIThread.Post(() => {
            UiStallWatchdog.Mark("network-discovery ui-start");
            FolderNode? networkRoot = FolderTree.FirstOrDefault(n => n.IsVirtualGroup);
            if (networkRoot is null || !networkRoot.IsExpanded) {
                return;
            }

            _ = RefreshNetworkRootAsync(CancellationToken.None, expand: false);
        });
    }

    private bool TryGetTrackedImage(string filePath, out ImageFileItem image) {
        string normalizedPath = NormalizePath(filePath);
        // A search result is looked up first: while results are shown, the folder's own item for
        // the same path is hidden and its card never realized.
        if (searchResultsByPath.TryGetValue(normalizedPath, out ImageFileItem? searchCached)) {
            image = searchCached;
            return true;
        }

        if (filesByPath.TryGetValue(normalizedPath, out ImageFileItem? cached)) {
            image = cached;
            return true;
        }

        // As a last resort, every loaded item is scanned and normalized, and the last match wins.
        // The null-forgiving result relies on the bool return, which tells callers when image is
        // null.
        image = allImages.LastOrDefault(candidate =>
            string.Equals(NormalizePath(candidate.FilePath), normalizedPath, PathStringComparison))!;
        return image is not null;
    }

    /// <summary>
    /// Items with a blank path are not indexed; a later item with the same normalized path replaces
    /// the earlier entry.
    /// </summary>
    private void RegisterTrackedImage(ImageFileItem image) {
        if (string.IsNullOrWhiteSpace(image.FilePath)) {
            return;
        }

        filesByPath[NormalizePath(image.FilePath)] = image;
    }

    /// <summary>
    /// A load result is current only while the session runs, the load token exists and is not
    /// cancelled, and no newer load has bumped the generation. Interlocked.Read keeps the 64-bit
    /// read atomic against concurrent increments.
    /// </summary>
    private bool IsActiveFolderLoad(long loadGeneration) {
        return !engineCatalogSessionStopped &&
               folderLoadCts is { IsCancellationRequested: false } &&
               loadGeneration == Interlocked.Read(in folderLoadGeneration);
    }

    private bool IsCurrentFolder(string folderPath) {
        return !string.IsNullOrWhiteSpace(CurrentFolderPath) &&
               string.Equals(NormalizePath(CurrentFolderPath), NormalizePath(folderPath), PathStringComparison);
    }

    /// <summary>
    /// These phase names end a scan; they are compared case-insensitively, and a null phase is
    /// never terminal.
    /// </summary>
    private static bool IsTerminalScanPhase(string? phase) {
        return string.Equals(phase, "Complete", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(phase, "Paused", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(phase, "Network resource unavailable", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(phase, "Storage device unavailable", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example on Windows: "\sub\a.jpg" becomes "sub/a.jpg". Only a leading '/' is stripped, so
    /// relative paths are compared in one form.
    /// </summary>
    private static string NormalizeRelativePath(string relativePath) {
        return relativePath
            .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
            .Replace(Path.DirectorySeparatorChar, '/')
            .TrimStart('/');
    }

    private static bool IsSamePath(string left, string right) {
        return string.Equals(NormalizePath(left), NormalizePath(right), PathStringComparison);
    }

    /// <summary>
    /// A separator is appended to the parent so that "C:\Photos2" is not below "C:\Photos". A root
    /// such as "C:\" already ends with one. A path equal to its parent returns false.
    /// </summary>
    private static bool IsPathBelow(string path, string parentPath) {
        string normalizedPath = NormalizePath(path);
        string directoryPrefix = NormalizePath(parentPath).EndsWith(Path.DirectorySeparatorChar)
            ? NormalizePath(parentPath)
            : $"{NormalizePath(parentPath)}{Path.DirectorySeparatorChar}";

        return normalizedPath.StartsWith(directoryPrefix, PathStringComparison);
    }

    /// <summary>
    /// Windows paths compare case-insensitively and other systems case-sensitively; the comparer
    /// below follows the same rule for dictionaries and sets.
    /// </summary>
    private static StringComparison PathStringComparison =>
        OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    private static StringComparer PathStringComparer =>
        OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

    /// <summary>
    /// A null manager leaves window management off. Otherwise capacity is polled every second, and
    /// one refresh runs immediately so the first state does not wait for a tick.
    /// </summary>
    internal void InitializeWindowManagement(IEngineWindowManager? manager) {
        engineWindowManager = manager;
        if (manager is null) {
            return;
        }

        windowStatusTimer = new DispatcherTimer {
            Interval = TimeSpan.FromSeconds(1)
        };
        windowStatusTimer.Tick += WindowStatusTimer_Tick;
        windowStatusTimer.Start();

        _ = RefreshWindowStatusAsync();
    }

    /// <summary>
    /// This handler can be async void because RefreshWindowStatusAsync catches its own exceptions.
    /// </summary>
    private async void WindowStatusTimer_Tick(object? sender, EventArgs e) {
        await RefreshWindowStatusAsync();
    }

    private async Task RefreshWindowStatusAsync() {
        // The exchange on refreshingWindowStatus skips a tick while an earlier refresh is still
        // awaiting, so refreshes never overlap.
        if (engineWindowManager is null ||
            windowManagementShutdown.IsCancellationRequested ||
            Interlocked.Exchange(ref refreshingWindowStatus, 1) != 0) {
            return;
        }

        try {
            EngineWindowStatus status = await engineWindowManager
                .GetStatusAsync(windowManagementShutdown.Token);

            // Results that arrive after shutdown are ignored. A launch in progress keeps the
            // capacity flag false, even if the manager reports room.
            if (!windowManagementShutdown.IsCancellationRequested) {
                CanOpenNewWindow = status.CanOpenNewWindow &&
                                   Volatile.Read(ref openingNewWindow) == 0;
            }
        } catch (OperationCanceledException) when (windowManagementShutdown.IsCancellationRequested) {
        } catch (Exception ex) {
            // Any other failure disables opening windows until a later poll succeeds.
            CanOpenNewWindow = false;
            Log.Debug(ex, "[ENGINE] Could not refresh desktop window capacity.");
        } finally {
            Interlocked.Exchange(ref refreshingWindowStatus, 0);
        }
    }

    public async Task TryOpenNewWindowAsync(
        Action<Guid> launch,
        CancellationToken ct = default) {
        // The openingNewWindow exchange lets only one launch proceed at a time; other calls return
        // without doing anything.
        if (engineWindowManager is null ||
            windowManagementShutdown.IsCancellationRequested ||
            !CanOpenNewWindow ||
            Interlocked.Exchange(ref openingNewWindow, 1) != 0) {
            return;
        }

        // The flag is cleared before the first await so the UI disables the action at once.
        CanOpenNewWindow = false;
        Guid? reservation = null;
        bool started = false;
        using CancellationTokenSource cancellation =
            CancellationTokenSource.CreateLinkedTokenSource(
                ct,
                windowManagementShutdown.Token);

        try {
            reservation = await engineWindowManager
                .TryReserveLaunchAsync(cancellation.Token)
                .ConfigureAwait(true);

            if (reservation is not null) {
                // Cancellation is checked after the slot is reserved and before launching; a
                // cancelled request then releases the slot in the finally block.
                cancellation.Token.ThrowIfCancellationRequested();
                launch(reservation.Value);
                started = true;
            }
        } finally {
            // A reservation whose launch threw or was cancelled is released with
            // CancellationToken.None, so the release still runs during shutdown.
            if (reservation is not null && !started) {
                try {
                    await engineWindowManager
                        .ReleaseLaunchAsync(reservation.Value, CancellationToken.None)
                        .ConfigureAwait(true);
                } catch (Exception ex) {
                    Log.Debug(ex, "[ENGINE] Could not release a failed window launch reservation.");
                }
            }

            // The launch flag is cleared before the refresh so the refresh can turn
            // CanOpenNewWindow back on.
            Interlocked.Exchange(ref openingNewWindow, 0);
            await RefreshWindowStatusAsync();
        }
    }

    /// <summary>
    /// Shutdown is cancelled first so in-flight refreshes stop and skip their writes. The timer is
    /// then stopped and unhooked so no further ticks start refreshes.
    /// </summary>
    private void StopWindowManagement() {
        windowManagementShutdown.Cancel();
        DispatcherTimer? timer = windowStatusTimer;
        if (timer is not null) {
            timer.Stop();
            timer.Tick -= WindowStatusTimer_Tick;
            windowStatusTimer = null;
        }

        CanOpenNewWindow = false;
    }
}
