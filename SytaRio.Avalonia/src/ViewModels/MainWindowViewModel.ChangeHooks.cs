using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SytaRio.App.Avalonia.Models;
using SytaRio.AI.Abstractions;
using SytaRio.Core.Models;
using SytaRio.Data;
using SytaRio.Services.Archives;

namespace SytaRio.App.Avalonia.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private static readonly TimeSpan CatalogAvailabilityPollInterval = TimeSpan.FromSeconds(1);
    private static readonly string BaseWindowTitle = "SytaRio " + AppVersion.BuildVersionText();

    /// <summary>
    /// Reaction to selection changes — load image details and sync status.
    /// </summary>
    partial void OnSelectedImageChanged(ImageFileItem? value)
    {
        // Cancels the detail load for the previous selection so a slow load cannot overwrite the
        // details of the newly selected image.
        selectedImageLoadCts?.Cancel();
        selectedImageLoadCts?.Dispose();
        selectedImageLoadCts = null;

        HasSelectedImage = value is not null;

        if (value is not null)
        {
            value.IsSelected = true;

            var cts = new CancellationTokenSource();
            selectedImageLoadCts = cts;
            var ct = cts.Token;
            // The lambda captures the item and token for this selection, not the current field
            // values.
            var capturedValue = value;
            Action postLoadAction = () =>
            {
                // The post runs later at Background priority, so the selection may already have
                // changed again by then. In that case this token is cancelled and the load is
                // skipped.
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                _ = LoadSelectedImageDetailsAsync(capturedValue, ct);
            };
            Dispatcher.UIThread.Post(postLoadAction, DispatcherPriority.Background);
        }
        else
        {
            ClearMetadataRows();
        }

        RefreshStatusCounters();
    }

    /// <summary>
    /// React to CurrentFolderPath changes — update HasCurrentFolder.
    /// </summary>
    partial void OnCurrentFolderPathChanged(string value)
    {
        OnPropertyChanged(nameof(HasCurrentFolder));
    }

    /// <summary>
    /// React to IsSubfolderStripExpanded change — persist the new state so the
    /// subfolder panel stays expanded/collapsed across app restarts.
    /// Skipped while the view state is being restored.
    /// </summary>
    partial void OnIsSubfolderStripExpandedChanged(bool value)
    {
        if (!isRestoringViewState)
        {
            _ = SaveSubfolderStripExpandedAsync(value);
        }
    }

    /// <summary>
    /// React to SubfolderIconSize change — re-broadcast card dimensions to all
    /// existing folder cards and persist the new value.
    /// Guarded by isRestoringViewState so the initial settings refresh does not
    /// rewrite the persisted size.
    /// </summary>
    partial void OnSubfolderIconSizeChanged(FolderCardIconSize value)
    {
        OnPropertyChanged(nameof(FolderCardWidth));
        OnPropertyChanged(nameof(FolderCardHeight));
        OnPropertyChanged(nameof(SubfolderStripMaxHeight));
        // Push the new size to each existing card directly.
        foreach (var c in CurrentSubfolderCards)
        {
            c.SetCardSize(FolderCardWidth, FolderCardHeight);
        }
        // Card sizes are still pushed during a restore so the cards match the restored value; only
        // the save is skipped.
        if (!isRestoringViewState)
        {
            _ = SaveSubfolderIconSizeAsync(value);
        }
    }

    /// <summary>
    /// React to ThumbnailWidth change — update related derived properties.
    /// Also persists the user's choice so it survives app restarts.
    /// </summary>
    partial void OnThumbnailWidthChanged(double value)
    {
        OnPropertyChanged(nameof(ItemHeight));
        OnPropertyChanged(nameof(PanelItemWidth));
        OnPropertyChanged(nameof(PanelItemHeight));
        UpdateCardSizes();
        if (!isRestoringViewState)
        {
            _ = SaveThumbnailWidthAsync(value);
        }
    }

    /// <summary>
    /// React to any change of the current local sort field (file list/grid).
    /// Applies the sort and persists the catalog sort state. Skipped while the
    /// view state is restored or a presentation is being applied.
    /// </summary>
    partial void OnCurrentSortFieldChanged(FileSortField value)
    {
        // Any explicit non-Custom sort ends a one-shot sort; Custom keeps it so the frozen order
        // still records which field produced it.
        if (value != FileSortField.Custom)
        {
            appliedOneShotSortField = null;
        }

        if (!isRestoringViewState)
        {
            if (value == FileSortField.Custom)
            {
                // ??= stores the active-sort flag only on the first switch into Custom, so
                // repeated Custom changes cannot overwrite it with the already-forced false.
                activeSortBeforeCustom ??= IsActiveSortEnabled;
                IsActiveSortEnabled = false;
            }
            else if (activeSortBeforeCustom is { } restoredActiveSort)
            {
                IsActiveSortEnabled = restoredActiveSort;
                activeSortBeforeCustom = null;
            }
        }

        NotifySortStateChanged();
        if (!isRestoringViewState && !isApplyingPresentation)
        {
            RefreshPresentationOrLocalFilter();
            _ = SaveCurrentCatalogSortStateAsync();
        }
    }

    partial void OnIsSortDescendingChanged(bool value)
    {
        NotifySortStateChanged();
        // A one-shot sort may flip the direction while it is applied; the guard keeps that flip
        // from triggering a second refresh and a save.
        if (!isRestoringViewState && !isApplyingPresentation && !isApplyingOneShotSort)
        {
            RefreshPresentationOrLocalFilter();
            _ = SaveCurrentCatalogSortStateAsync();
        }
    }

    partial void OnIsActiveSortEnabledChanged(bool value)
    {
        if (isRestoringViewState || isApplyingPresentation)
        {
            return;
        }

        // Turning active sort off while sorting by a field other than Time or Name freezes the
        // current order as a custom order. Returning early skips the refresh and save, so the list
        // keeps that frozen order.
        if (!value && !IsSearchMode && CurrentSortField is not (FileSortField.ImageTakenTime or FileSortField.FileName))
        {
            var sortField = CurrentSortField;
            appliedOneShotSortField = sortField;
            FreezeOrderAsCustom(SortImagesBy(allImages, sortField, IsSortDescending).ToList());
            return;
        }

        RefreshPresentationOrLocalFilter();
        _ = SaveCurrentCatalogSortStateAsync();
    }

    partial void OnCurrentCatalogLocalGroupingChanged(CatalogLocalGroupingMode value)
    {
        NotifyGroupingStateChanged();
        if (isApplyingPresentation)
        {
            return;
        }

        // In search mode the grouping is applied by running the current query again, not by the
        // local filter.
        if (IsSearchMode)
        {
            ScheduleSearch(SearchQuery, true);
            return;
        }

        OnCatalogLocalFilterStateChanged();
    }

    partial void OnCatalogLocalFilterFileTypeChanged(string? value) => OnCatalogLocalFilterStateChanged();

    partial void OnCatalogLocalFilterDateTakenChanged(string? value) => OnCatalogLocalFilterStateChanged();

    partial void OnCatalogLocalFilterCameraModelChanged(string? value) => OnCatalogLocalFilterStateChanged();

    partial void OnCatalogLocalFilterLensModelChanged(string? value) => OnCatalogLocalFilterStateChanged();

    partial void OnCatalogLocalFilterIsoChanged(int? value) => OnCatalogLocalFilterStateChanged();

    partial void OnCatalogLocalFilterSubmissionReadinessChanged(string? value) => OnCatalogLocalFilterStateChanged();

    /// <summary>
    /// Notify computed properties when search mode toggles.
    /// </summary>
    partial void OnIsSearchModeChanged(bool value)
    {
        OnPropertyChanged(nameof(PreviewHeaderLabel));
        OnPropertyChanged(nameof(SearchStatusText));
        OnPropertyChanged(nameof(SearchHintText));
        OnPropertyChanged(nameof(IsSubfolderStripVisible));
        OnPropertyChanged(nameof(IsGridUngrouped));
    }

    /// <summary>
    /// Notify search status when query changes.
    /// </summary>
    partial void OnSearchQueryChanged(string value)
    {
        if (IsSearchMode)
        {
            ScheduleSearch(value, false);
        }

        OnPropertyChanged(nameof(SearchStatusText));
    }

    /// <summary>
    /// Notify status text when searching state changes.
    /// </summary>
    partial void OnIsSearchingChanged(bool value) => OnPropertyChanged(nameof(SearchStatusText));

    /// <summary>
    /// Notify status text when search completion state changes.
    /// </summary>
    partial void OnHasSearchedChanged(bool value) => OnPropertyChanged(nameof(SearchStatusText));

    partial void OnSearchIndexIndicatorTextChanged(string value)
        => OnPropertyChanged(nameof(HasSearchIndexIndicator));


    private sealed record DirectoryIndexBuild(
        (long Generation, long Content) Version, Task<ArchiveDirectory> Result, ArchiveNotSupportedException? Error = null);

    /// <summary>
    /// One running streaming read of an archive. Batches already decoded are
    /// kept and replayed to every observer before it waits for further batches.
    /// </summary>
    private sealed class PendingArchiveRead
    {
        private readonly Task<ArchiveBrowserSession> result;
        public int Users;
        public (long Generation, long Content) Version { get; }
        private readonly CancellationTokenSource stop = new();
        private readonly List<IReadOnlyList<ArchiveMediaEntry>> batches = [];
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting observers from running inline inside the
        /// lock held by the batch callback.
        /// </summary>
        private TaskCompletionSource next = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public PendingArchiveRead(ArchiveBrowserService service, string path, (long Generation, long Content) version)
        {
            Version = version;
            // Each decoded batch is appended, then the current waiter is completed and replaced
            // under the lock. Observers that captured the old task are woken, and later ones wait
            // on the new one.
            result = service.OpenAsync(path, stop.Token, batch =>
            {
                lock (batches)
                {
                    batches.Add(batch);
                    next.TrySetResult();
                    next = new(TaskCreationOptions.RunContinuationsAsynchronously);
                }
            });
        }

        /// <summary>
        /// Replays every batch already collected from index 0, then waits for more, so a late
        /// observer sees the same sequence as an early one. With a null notify it only awaits the
        /// final session.
        /// </summary>
        public async Task<ArchiveBrowserSession> ObserveAsync(Action<IReadOnlyList<ArchiveMediaEntry>>? notify, CancellationToken ct)
        {
            if (notify is not null)
            {
                var index = 0;
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    IReadOnlyList<ArchiveMediaEntry>? chunk;
                    Task wake;
                    lock (batches)
                    {
                        chunk = index < batches.Count ? batches[index++] : null;
                        // Stop only once every published batch has been handed out
                        // and the read itself has finished.
                        if (chunk is null && result.IsCompleted)
                        {
                            break;
                        }
                        // Capture the wake-up task under the same lock, so a batch
                        // published after this snapshot still completes it.
                        wake = next.Task;
                    }
                    if (chunk is not null) { notify(chunk); }
                    else
                    {
                        // Waking on result as well as wake lets the loop see completion even when
                        // no further batch arrives; the next pass then drains any batches left and
                        // exits.
                        await Task.WhenAny(wake, result).WaitAsync(ct).ConfigureAwait(false);
                    }
                }
            }
            return await result.WaitAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Cancels the read and disposes the token source only after the read task finishes, so the
        /// service never sees a disposed token. Reading t.Exception marks a fault as observed.
        /// </summary>
        public void Release()
        {
            stop.Cancel();
            // ExecuteSynchronously with TaskScheduler.Default runs this cleanup on whichever
            // thread completes the read, without capturing the UI context.
            _ = result.ContinueWith(t => { _ = t.Exception; stop.Dispose(); },
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Nested directory tree built from the slash-separated entry paths of an
    /// archive listing.
    /// </summary>
    private sealed class ArchiveDirectory
    {
        public Dictionary<string, ArchiveDirectory> Children { get; } =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Only the directory segments of each path become nodes; the text after the last slash is
        /// never added. For "a/b/c.jpg" the tree gains "a" and "a/b" but no "c.jpg" node, and an
        /// entry with no slash adds nothing.
        /// </summary>
        public static ArchiveDirectory Build(ArchiveMediaListing listing)
        {
            var root = new ArchiveDirectory();
            foreach (var entry in listing.Entries)
            {
                var cursor = root;
                var start = 0;
                var slash = entry.Path.IndexOf('/');
                while (slash >= 0)
                {
                    // A leading slash or a double slash yields an empty segment here, which is
                    // stored as a child named "".
                    var segment = entry.Path[start..slash];
                    if (!cursor.Children.TryGetValue(segment, out var child))
                    {
                        cursor.Children[segment] = child = new();
                    }
                    cursor = child;
                    start = slash + 1;
                    slash = entry.Path.IndexOf('/', start);
                }
            }
            return root;
        }

        public ArchiveDirectory? Find(string path)
        {
            var current = this;
            // RemoveEmptyEntries makes "", "/" and "a//b/" resolve like the root, the root and
            // "a/b". Because of this, empty-named children from Build can never be reached.
            foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!current.Children.TryGetValue(segment, out var child)) { return null; }
                current = child;
            }
            return current;
        }
    }

    private sealed record LocalFilteredEntry(ImageFileItem Item, string GroupKey, string GroupLabel);

    /// <summary>
    /// Returns the first uppercase letter of a drive root (e.g. "C" from "C:\"), or '\0' if not a drive.
    /// </summary>
    internal static char GetDriveLetter(string root)
    {
        // Only the first character is checked, so any path starting with a letter returns that
        // letter, including relative ones such as "docs".
        if (root.Length > 0 && char.IsLetter(root[0]))
        {
            return char.ToUpperInvariant(root[0]);
        }

        return '\0';
    }

    private sealed class NullDisposable : IDisposable
    {
        public static readonly NullDisposable Instance = new();
        public void Dispose() { }
    }
}
