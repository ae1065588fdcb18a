/*
 * Decides whether a drag or transfer moves or copies, shows drop feedback on folder-tree nodes and
 * other targets, auto-scrolls the grid while dragging, and carries out the transfer itself. The
 * transfer validates its input, shows a cancelable progress dialog, and sends files to
 * IFileTransferService before folders go to IFolderTransferService. Results go into a
 * TransferCompletionRecorder for the caller. Afterwards the grid either drops moved cards in place
 * or reloads, affected tree folders are refreshed, and a status line is reported. The highlighted
 * drop node, the auto-scroll timer and direction, and the gridLayoutTiming field are shared
 * between calls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SytaRio.Astro;
using SytaRio.App.Avalonia.Controls;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Services;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using System;
using Serilog;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow : Window
{
    // Control forces a Copy and Shift forces a Move. Without a modifier a
    // transfer moves within one volume and copies across volumes.
    private static bool ResolveTransferIsMove(
        IReadOnlyList<string> sourcePaths,
        string targetFolder,
        KeyModifiers modifiers)
    {
        // Control is tested before Shift, so pressing both together gives a Copy.
        if (modifiers.HasFlag(KeyModifiers.Control))
            return false;

        if (modifiers.HasFlag(KeyModifiers.Shift))
            return true;

        // A target whose root can't be resolved yields a Move. On Unix-like systems every absolute
        // path has the root "/", so without modifiers transfers there always resolve to a Move.
        var targetVolume = TryGetVolumeRoot(targetFolder);
        if (string.IsNullOrEmpty(targetVolume))
            return true;

        // An empty source list never enters the loop and yields a Move.
        foreach (var sourcePath in sourcePaths)
        {
            var sourceVolume = TryGetVolumeRoot(sourcePath);
            // A single source on another root, or one whose root can't be resolved, turns the
            // whole batch into a Copy. For example, "C:\a\x.jpg" into "D:\b" compares "C:\" with
            // "D:\" and copies.
            if (string.IsNullOrEmpty(sourceVolume) ||
                !string.Equals(sourceVolume, targetVolume, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    private static string? TryGetVolumeRoot(string path)
    {
        // Blank input and any exception from resolving the path give null. Callers treat null as
        // an unknown volume.
        if (string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            // GetFullPath resolves a relative path against the current directory before the root
            // is taken.
            return Path.GetPathRoot(Path.GetFullPath(path));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first effectively visible ScrollViewer in the visual descendants of root, or
    /// null if there is none.
    /// </summary>
    private static ScrollViewer? FindVisibleScrollViewer(Visual root) =>
        root.GetVisualDescendants()
            .OfType<ScrollViewer>()
            .FirstOrDefault(sv => sv.IsEffectivelyVisible);

    private static void ScrollViewerToBoundary(
        ScrollViewer scrollViewer,
        bool toEnd)
    {
        // The end offset is extent minus viewport, floored at zero. With extent 1000 and viewport
        // 400 it is 600; with extent 300 and viewport 400 it is 0.
        var y = toEnd
            ? Math.Max(0, scrollViewer.Extent.Height - scrollViewer.Viewport.Height)
            : 0;
        scrollViewer.Offset = new Vector(scrollViewer.Offset.X, y);
    }

    private void ScrollGridToBoundary(bool toEnd)
    {
        // The scroll is posted to the dispatcher rather than applied directly, so the extent and
        // viewport are read when the callback runs, not when the request is made.
        Dispatcher.UIThread.Post(() =>
        {
            var max = Math.Max(0,
                MainScrollViewer!.Extent.Height
                - MainScrollViewer.Viewport.Height);

            MainScrollViewer.Offset = new Vector(
                MainScrollViewer.Offset.X,
                toEnd ? max : 0);
        },
        DispatcherPriority.Loaded);
    }

    private void MainScrollViewer_DragAutoScrollOver(object? sender, DragEventArgs e)
    {
        // The pointer is measured relative to the scroll viewer, so zero is its top edge.
        var pointerY = e.GetPosition(MainScrollViewer!).Y;
        var viewportHeight = MainScrollViewer!.Bounds.Height;
        var direction = 0;

        // Only scroll when the viewport is tall enough for both edge zones.
        if (viewportHeight > 104)
        {
            // Within DragAutoScrollEdge of the top the grid scrolls up, and within the same
            // distance of the bottom it scrolls down. Anywhere else direction stays 0, which stops
            // the timer.
            if (pointerY < DragAutoScrollEdge)
                direction = -1;
            else if (pointerY > viewportHeight - DragAutoScrollEdge)
                direction = 1;
        }

        SetDragAutoScroll(direction);
    }

    private void SetDragAutoScroll(int direction)
    {
        // The tick reads this field, so changing direction while the timer runs takes effect on
        // the next tick without a restart.
        dragAutoScrollDirection = direction;
        if (direction == 0)
        {
            dragAutoScrollTimer?.Stop();
            return;
        }

        // The timer is created once, on first use, and kept for later drags. It fires every 30 ms.
        dragAutoScrollTimer ??= new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(30)
        };
        // Removing the handler before adding it leaves exactly one subscription, however many
        // times this is called.
        dragAutoScrollTimer.Tick -= DragAutoScrollTick;
        dragAutoScrollTimer.Tick += DragAutoScrollTick;
        if (!dragAutoScrollTimer.IsEnabled)
            dragAutoScrollTimer.Start();
    }

    private void DragAutoScrollTick(object? sender, EventArgs e)
    {
        // A tick that arrives after direction was reset to 0 stops the timer instead of scrolling.
        if (dragAutoScrollDirection == 0)
        {
            dragAutoScrollTimer?.Stop();
            return;
        }

        var maxOffset = Math.Max(
            0,
            MainScrollViewer!.Extent.Height - MainScrollViewer.Viewport.Height);
        // Each tick moves by DragAutoScrollStep and clamps to [0, max]. For example, at offset 10
        // scrolling up with a step larger than 10, the offset lands on 0.
        var target = Math.Clamp(
            MainScrollViewer.Offset.Y + dragAutoScrollDirection * DragAutoScrollStep,
            0,
            maxOffset);
        MainScrollViewer.Offset = new Vector(
            MainScrollViewer.Offset.X,
            target);
    }

    private void StopDragAutoScroll()
    {
        // Clearing the direction as well as stopping the timer means a tick that is already queued
        // does nothing.
        dragAutoScrollDirection = 0;
        dragAutoScrollTimer?.Stop();
    }

    // Re-assert the remembered position after the grid has settled: once at
    // Loaded priority and once more at Background priority, after layout.
    private void RestoreGridScrollOffset(
        double offsetY,
        bool pinToBottom = false)
    {
        void Apply()
        {
            // The viewer may be gone by the time the posted callback runs. In that case nothing
            // happens.
            var viewer = MainScrollViewer;
            if (viewer == null)
                return;

            if (!pinToBottom)
            {
                // The remembered offset is capped at the extent height, not at extent minus
                // viewport.
                viewer.Offset = new Vector(
                    viewer.Offset.X,
                    Math.Min(offsetY, viewer.Extent.Height));
                return;
            }

            // Pinning ignores offsetY and scrolls to the last full viewport.
            var max = Math.Max(
                0,
                viewer.Extent.Height - viewer.Viewport.Height);

            viewer.Offset = new Vector(
                viewer.Offset.X,
                max);
        }

        Dispatcher.UIThread.Post(Apply, DispatcherPriority.Loaded);
        Dispatcher.UIThread.Post(Apply, DispatcherPriority.Background);
    }

    private static bool IsAlreadyInFolder(string path, string folder)
    {
        try
        {
            // This compares the parent of path with folder. Both are made absolute and stripped of
            // trailing separators, so "C:\a\x.jpg" and "C:\a\" both become "C:\a" and match. A
            // file in the drive root also works: "C:\" and the parent "C:\" both trim to "C:".
            var sourceDir = Path.GetDirectoryName(Path.GetFullPath(path));
            var targetDir = Path.GetFullPath(folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            return sourceDir != null &&
                   string.Equals(
                       sourceDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                       targetDir,
                       PathStringComparison);
        }
        catch (Exception)
        {
            // A path that can't be resolved counts as not already in the folder.
            return false;
        }
    }

    /// <summary>
    /// Returns the target paths of transferred files only. Folder targets go into completion but
    /// not into the returned list.
    /// </summary>
    private async Task<IReadOnlyList<string>> TransferPayloadIntoFolderCoreAsync(
        TransferPayload payload,
        string targetFolder,
        TransferCompletionRecorder completion)
    {
        var transferredTargetFilePaths = new List<string>();
        var sidecarsNeedingAttention = 0;
        // Moves that fell back to a Copy left their source in place; the user
        // is told about them and the grid is reloaded.
        var movesThatBecameCopies = new List<MoveThatBecameACopy>();
        // Each validation failure reports a message and returns the empty list before any progress
        // dialog appears.
        if (payload.Paths.Count == 0)
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_NoFilesToTransfer"));
            return transferredTargetFilePaths;
        }

        if (string.IsNullOrWhiteSpace(targetFolder) || !Directory.Exists(targetFolder))
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_NoTargetFolder"));
            return transferredTargetFilePaths;
        }

        if (!CanTransferEntriesIntoFolder(payload.Paths, targetFolder))
        {
            ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_FolderIntoItself"));
            return transferredTargetFilePaths;
        }

        // The notice is asked for only when at least one item would actually leave its folder. A
        // move where every path already sits in targetFolder skips it.
        if (payload.Move &&
            payload.Paths.Any(path => !IsAlreadyInFolder(path, targetFolder)) &&
            !await OriginalsChangeNotice.EnsureAcknowledgedAsync(this))
        {
            // Declining the notice ends the move silently, without a status.
            return transferredTargetFilePaths;
        }

        // Without the main view model the method returns without a status message.
        if (DataContext is not MainWindowViewModel viewModel)
            return transferredTargetFilePaths;

        // The suppression is held until the method exits, including every early return below.
        using var _ = viewModel.BeginFolderWatcherSuppression();
        // Paths are split into existing files and existing folders. A path that is neither is
        // dropped and does not count toward totalUnits.
        var filePaths = payload.Paths.Where(File.Exists).ToList();
        var folderPaths = payload.Paths.Where(Directory.Exists).ToList();
        // The set uses the same case rule as PathStringComparison, so removal by path matches the
        // way paths are compared elsewhere in this class.
        var movedFilePaths = new HashSet<string>(
            PathStringComparison == StringComparison.OrdinalIgnoreCase
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal);
        var affectedTreeFolders = new List<string>();
        var transferredCount = 0;
        var transferCancelled = false;
        string? interruptedSourcePath = null;
        var publishedFolders = false;
        // The offset is captured before anything changes, so it can be restored after a reload.
        var scrollBeforeMove = MainScrollViewer?.Offset.Y ?? 0;
        // Each top-level file or folder is one unit. A folder counts once, however many files it
        // contains.
        var totalUnits = filePaths.Count + folderPaths.Count;
        using var transferCts = new CancellationTokenSource();
        var progressWindow = new OperationProgressWindow(
            payload.Move ? "Moving items" : "Copying items", transferCts);
        progressWindow.SetCancelable(true);
        progressWindow.UpdateProgress(payload.Move ? "Moving items..." : "Copying items...", 0, totalUnits);
        // The dialog task is not awaited here, so the transfer runs while the dialog is open. The
        // finally block closes the dialog and then awaits the task.
        var progressDialogTask = progressWindow.ShowDialog(this);

        try
        {
            viewModel.IsProgressVisible = true;
            viewModel.Progress = 0;
            viewModel.ProgressMaximum = totalUnits;

            if (filePaths.Count > 0)
            {
                // This null check is reached only when App.Services is null, because
                // GetRequiredService throws for an unregistered service. The return here is inside
                // the try block, so the finally block still closes the dialog.
                var fileTransferService = App.Services?.GetRequiredService<IFileTransferService>();
                if (fileTransferService == null)
                {
                    ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_FileTransferUnavailable"));
                    return transferredTargetFilePaths;
                }

                // Progress<T> posts each report to the synchronization context captured when it is
                // constructed here, so these UI updates run on the UI thread.
                var progress = new Progress<FileTransferProgressUpdate>(update =>
                {
                    viewModel.Progress = update.Completed;
                    progressWindow.UpdateProgress(update.Status, update.Completed, totalUnits);
                });

                var transferStarted = Stopwatch.GetTimestamp();
                UiStallWatchdog.Mark("file transfer started");
                var transferResult = await fileTransferService.TransferAsync(
                    filePaths,
                    targetFolder,
                    payload.Move,
                    progress,
                    transferCts.Token);
                UiStallWatchdog.Mark("file transfer returned");
                Log.Information(
                    "[FILE-TRANSFER] File service returned; move={Move}; targetFolder={TargetFolder}; elapsedMs={ElapsedMs:F1}",
                    payload.Move,
                    targetFolder,
                    Stopwatch.GetElapsedTime(transferStarted).TotalMilliseconds);

                // The file results are added both to the local counters used for the status line
                // and to completion, which the caller receives.
                transferredCount += transferResult.TransferredTargetPaths.Count;
                transferredTargetFilePaths.AddRange(transferResult.TransferredTargetPaths);
                sidecarsNeedingAttention += transferResult.SidecarFailedSourcePaths.Count;
                movesThatBecameCopies.AddRange(transferResult.MovesThatBecameCopies);
                completion.TransferredTargetPaths.AddRange(transferResult.TransferredTargetPaths);
                // Source paths are recorded as moved only for a Move. For a Copy the sources stay
                // where they were.
                if (payload.Move)
                    completion.MovedSourcePaths.AddRange(transferResult.TransferredSourcePaths);
                completion.WasCancelled |= transferResult.WasCancelled;
                if (transferResult.WasCancelled)
                {
                    transferCancelled = true;
                    interruptedSourcePath = transferResult.InterruptedSourcePath;
                }

                if (payload.Move)
                {
                    foreach (var sourcePath in transferResult.TransferredSourcePaths)
                        movedFilePaths.Add(sourcePath);
                }
            }

            // If cancel was pressed after the file service had finished without reporting
            // cancellation, the transfer still counts as cancelled, and the folder phase is
            // skipped.
            if (!transferCancelled && transferCts.Token.IsCancellationRequested)
                transferCancelled = true;

            if (folderPaths.Count > 0 && !transferCancelled)
            {
                var folderTransferService = App.Services?.GetRequiredService<IFolderTransferService>();
                if (folderTransferService == null)
                {
                    ReportPendingOrError(Localizer.Tr("MainWindowCb_Err_FolderTransferUnavailable"));
                    return transferredTargetFilePaths;
                }

                // Progress jumps to filePaths.Count, marking the file phase complete before
                // folders start.
                progressWindow.UpdateProgress(
                    payload.Move ? "Moving folders..." : "Copying folders...",
                    filePaths.Count,
                    totalUnits);

                if (payload.Move)
                {
                    // Each source folder is prepared, and any catalog holding it is closed, one at
                    // a time and before the move begins.
                    foreach (var folderPath in folderPaths)
                    {
                        viewModel.PrepareForFolderMutation(folderPath);
                        await CloseCatalogIfHoldingFolderAsync(viewModel, folderPath);
                    }
                }

                var result = await folderTransferService.TransferWithResultAsync(
                    folderPaths,
                    targetFolder,
                    payload.Move,
                    transferCts.Token);
                // Results are recorded before FirstError is checked, so a partial folder transfer
                // is still reported to the caller when the error is thrown.
                completion.MovedSourcePaths.AddRange(result.MovedSourcePaths);
                completion.TransferredTargetPaths.AddRange(result.TransferredTargetPaths);
                completion.WasCancelled |= result.WasCancelled;

                // Once any folder has reached the target, the catch blocks reconcile the published
                // folders.
                publishedFolders |= result.TransferredTargetPaths.Count > 0;
                transferredCount += result.TransferredTargetPaths.Count;
                transferCancelled |= result.WasCancelled;

                // A folder error becomes an IOException. The general catch below reports it with
                // the transfer-failed format, which skips the grid and tree updates that follow.
                if (result.FirstError is { } folderError)
                    throw new IOException(folderError);

                affectedTreeFolders.Add(targetFolder);
                if (payload.Move)
                {
                    foreach (var folderPath in folderPaths)
                    {
                        // The trailing separator is trimmed first, because GetDirectoryName of
                        // "D:\photos\2020\" returns "D:\photos\2020" rather than its parent
                        // "D:\photos".
                        var sourceParent = Path.GetDirectoryName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                        if (!string.IsNullOrWhiteSpace(sourceParent))
                            affectedTreeFolders.Add(sourceParent);
                    }
                }
            }

            // A reload replaces in-place removal only when a move fell back to a copy, or when the
            // folder on screen was the target or a drained folder source.
            var reloadGrid = movesThatBecameCopies.Count > 0 ||
                             CurrentFolderContentsChanged(viewModel, targetFolder, folderPaths, payload.Move);
            var removedGridCards = 0;
            long gridRemovalStarted = default;
            if (payload.Move && movedFilePaths.Count > 0)
            {
                gridRemovalStarted = Stopwatch.GetTimestamp();
                // This holds the card count before removal. The count after removal is subtracted
                // from it to log how many cards went away.
                removedGridCards = viewModel.Images.Count;
                // Layout timing is collected only when no reload follows.
                var timing = reloadGrid ? null : new GalleryLayoutTiming();
                var viewportOffsetBeforeRemoval = MainScrollViewer?.Offset.Y ?? 0;
                var extentBeforeRemoval = MainScrollViewer?.Extent.Height ?? 0;
                // The timing field is set only while cards are removed. The finally block clears
                // it even if removal throws.
                gridLayoutTiming = timing;
                UiStallWatchdog.Mark("file transfer grid removal started");
                try
                {
                    viewModel.RemoveImagesByPath(movedFilePaths);
                }
                finally
                {
                    gridLayoutTiming = null;
                }
                UiStallWatchdog.Mark("file transfer grid removal finished");
                Log.Information(
                    "[FILE-TRANSFER] Grid removal completed; targetFolder={TargetFolder}; movedFiles={MovedFiles}; visibleCardsRemoved={VisibleCardsRemoved}; elapsedMs={ElapsedMs:F1}",
                    targetFolder,
                    movedFilePaths.Count,
                    removedGridCards - viewModel.Images.Count,
                    Stopwatch.GetElapsedTime(gridRemovalStarted).TotalMilliseconds);

                // Only when cards were actually removed is the timing reattached and a
                // Background-priority callback posted. When timing is null, that callback logs
                // only that it was reached.
                if (removedGridCards != viewModel.Images.Count)
                {
                    gridLayoutTiming = timing;
                    Dispatcher.UIThread.Post(() =>
                    {
                        UiStallWatchdog.Mark("file transfer grid background callback");
                        Log.Information(
                            "[FILE-TRANSFER] Grid background callback reached; targetFolder={TargetFolder}; elapsedSinceRemovalStartedMs={ElapsedMs:F1}",
                            targetFolder,
                            Stopwatch.GetElapsedTime(gridRemovalStarted).TotalMilliseconds);
                        if (timing != null)
                        {
                            // Stop recording before logging the collected timing.
                            if (ReferenceEquals(gridLayoutTiming, timing))
                                gridLayoutTiming = null;
                            Log.Information(
                                "[GRID-LAYOUT] After in-place move; elapsedMs={ElapsedMs:F1}; measurePasses={MeasurePasses}; measureMs={MeasureMs:F1}; longestMeasureMs={LongestMeasureMs:F1}; arrangePasses={ArrangePasses}; arrangeMs={ArrangeMs:F1}; longestArrangeMs={LongestArrangeMs:F1}; prepared={Prepared}; firstPreparedIndex={FirstPreparedIndex}; lastPreparedIndex={LastPreparedIndex}; cleared={Cleared}; thumbnailCandidates={ThumbnailCandidates}; offsetBefore={OffsetBefore:F1}; offsetAfter={OffsetAfter:F1}; extentBefore={ExtentBefore:F1}; extentAfter={ExtentAfter:F1}; viewportHeight={ViewportHeight:F1}; longestMeasureWindow={LongestMeasureWindow}; longestMeasureAnchor={LongestMeasureAnchor}",
                                Stopwatch.GetElapsedTime(gridRemovalStarted).TotalMilliseconds,
                                timing.MeasurePasses,
                                timing.MeasureMs,
                                timing.LongestMeasureMs,
                                timing.ArrangePasses,
                                timing.ArrangeMs,
                                timing.LongestArrangeMs,
                                timing.Prepared,
                                timing.FirstPreparedIndex,
                                timing.LastPreparedIndex,
                                timing.Cleared,
                                timing.ThumbnailCandidates,
                                viewportOffsetBeforeRemoval,
                                MainScrollViewer?.Offset.Y ?? 0,
                                extentBeforeRemoval,
                                MainScrollViewer?.Extent.Height ?? 0,
                                MainScrollViewer?.Viewport.Height ?? 0,
                                timing.LongestMeasureWindow,
                                timing.LongestMeasureAnchor);
                        }
                    }, DispatcherPriority.Background);
                }
            }
            // The full refresh reads the current folder again, picking up copies and sources that
            // remained after a move fell back to a copy.
            if (reloadGrid)
            {
                var reloadStarted = Stopwatch.GetTimestamp();
                UiStallWatchdog.Mark("file transfer grid reload started");
                await viewModel.RefreshAsync();
                UiStallWatchdog.Mark("file transfer grid reload finished");
                Log.Information(
                    "[FILE-TRANSFER] Grid reload completed; targetFolder={TargetFolder}; elapsedMs={ElapsedMs:F1}",
                    targetFolder,
                    Stopwatch.GetElapsedTime(reloadStarted).TotalMilliseconds);
            }

            // Refresh only the tree directories whose immediate children changed:
            // the target and, for a move, each source's previous parent.
            if (affectedTreeFolders.Count > 0)
                await viewModel.RefreshFolderNodesAsync(affectedTreeFolders);

            // The reload rebuilt the grid from the top; put the viewport back
            // where the user was looking.
            if (reloadGrid && scrollBeforeMove > 0.5)
                RestoreGridScrollOffset(scrollBeforeMove);

            // Progress is hidden before the status is built. Both catch blocks below hide it too.
            viewModel.IsProgressVisible = false;

            // A cancelled transfer reports how many units finished out of the total, for example 3
            // of 10. A completed one gives a plain count, such as "Moved 5 item(s)."
            var message = transferCancelled
                ? Localizer.TrFormat(
                    payload.Move ? "MainWindow_Status_MoveCancelledAfter_Format" : "MainWindow_Status_CopyCancelledAfter_Format",
                    transferredCount,
                    totalUnits)
                : payload.Move
                    ? $"Moved {transferredCount} item(s)."
                    : $"Copied {transferredCount} item(s).";

            // When the file service names the item it stopped on, its file name is appended to the
            // status.
            if (transferCancelled && interruptedSourcePath != null)
            {
                message += " " + Localizer.TrFormat(
                    "MainWindow_Status_TransferInterrupted_Format",
                    Path.GetFileName(interruptedSourcePath));
            }

            ReportPendingOrError(WithWhatNeedsALook(
                message,
                sidecarsNeedingAttention,
                movesThatBecameCopies));
        }
        catch (OperationCanceledException)
        {
            // Cancellation thrown from either service lands here. The steps still pending in the
            // try block (grid removal, tree refresh, scroll restore) are skipped, so the grid is
            // reread and published folders are reconciled instead.
            completion.WasCancelled = true;
            viewModel.IsProgressVisible = false;
            await ReReadWhatAMoveThatBecameACopyLeftBehindAsync(viewModel, movesThatBecameCopies);
            if (publishedFolders)
                await ReconcilePublishedFolderTransferAsync(viewModel, folderPaths, targetFolder);
            ReportPendingOrError(WithWhatNeedsALook(
                payload.Move ? "Move cancelled." : "Copy cancelled.",
                sidecarsNeedingAttention,
                movesThatBecameCopies));
        }
        catch (Exception ex)
        {
            // Any other failure is also recorded as cancelled in completion, and it gets the same
            // recovery steps as a cancellation.
            completion.WasCancelled = true;
            viewModel.IsProgressVisible = false;
            await ReReadWhatAMoveThatBecameACopyLeftBehindAsync(viewModel, movesThatBecameCopies);
            if (publishedFolders)
                await ReconcilePublishedFolderTransferAsync(viewModel, folderPaths, targetFolder);
            ReportPendingOrError(WithWhatNeedsALook(
                Localizer.TrFormat("MainWindowCb_Err_TransferFailedFormat", ex.Message),
                sidecarsNeedingAttention,
                movesThatBecameCopies));
        }
        finally
        {
            // The dialog is marked completed before Close. Awaiting its task afterwards keeps the
            // method from returning while the dialog is still open.
            UiStallWatchdog.Mark("file transfer progress dialog closing");
            progressWindow.MarkCompleted();
            progressWindow.Close();
            await progressDialogTask;
            UiStallWatchdog.Mark("file transfer progress dialog closed");
        }

        return transferredTargetFilePaths;
    }

    /// <summary>
    /// A Move that fell back to a Copy left its source in place. Reload the
    /// folder so the surviving files show again; a failed reload is ignored
    /// because the copy itself is complete.
    /// </summary>
    private static async Task ReReadWhatAMoveThatBecameACopyLeftBehindAsync(
        MainWindowViewModel viewModel,
        IReadOnlyList<MoveThatBecameACopy> movesThatBecameCopies)
    {
        // With no fallback copies there is nothing left behind, so no refresh is done.
        if (movesThatBecameCopies.Count == 0)
            return;

        try { await viewModel.RefreshAsync(); }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A transfer's status line, enriched with what needs a look afterwards:
    /// sidecars that need attention and moves that became copies.
    /// </summary>
    private static string WithWhatNeedsALook(
        string message,
        int sidecarsNeedingAttention,
        IReadOnlyList<MoveThatBecameACopy> movesThatBecameCopies)
    {
        // The sidecar warning is added first and the fallback notice after it. One fallback names
        // its file and reason; several, say 3, give only the count.
        var messageWithSidecarWarning = WithSidecarWarning(message, sidecarsNeedingAttention);
        if (movesThatBecameCopies.Count == 0)
            return messageWithSidecarWarning;

        return messageWithSidecarWarning + " " + (movesThatBecameCopies.Count == 1
            ? Localizer.TrFormat(
                "MainWindow_Status_MoveBecameACopy_Format",
                Path.GetFileName(movesThatBecameCopies[0].SourcePath),
                movesThatBecameCopies[0].Reason)
            : Localizer.TrFormat("MainWindow_Status_MovesBecameCopies_Format", movesThatBecameCopies.Count));
    }

    private static string WithSidecarWarning(string message, int sidecarsNeedingAttention)
    {
        // Zero or a negative count leaves the message unchanged.
        if (sidecarsNeedingAttention <= 0)
            return message;

        return message + " " + Localizer.TrFormat(
                   "MainWindow_Status_SidecarsNeedAttention_Format",
                   sidecarsNeedingAttention);
    }

    /// <summary>
    /// Whether a move/copy changed the contents of the folder the user is
    /// looking at: either they dropped into it, or it was one of the sources
    /// drained by a Move. Any other transfer leaves it untouched, so it needs
    /// no reload.
    /// </summary>
    private static bool CurrentFolderContentsChanged(
        MainWindowViewModel viewModel,
        string targetFolder,
        IReadOnlyCollection<string> folderPaths,
        bool move)
    {
        // With no folder open, nothing on screen can have changed.
        var current = viewModel.CurrentFolderPath;
        if (string.IsNullOrWhiteSpace(current))
            return false;

        if (PathsEqual(targetFolder, current))
            return true;

        // Only folder sources are checked here. Files moved out of the current folder are removed
        // from the grid in place by the caller instead.
        if (move)
        {
            foreach (var folderPath in folderPaths)
            {
                // Trimming first makes GetDirectoryName return the real parent. For example,
                // "D:\photos\2020\" gives "D:\photos".
                if (PathsEqual(Path.GetDirectoryName(
                        folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), current))
                    return true;
            }
        }

        return false;
    }

    private static bool PathsEqual(string a, string b)
    {
        // Normalizing makes "C:\a\" and "C:\a" compare equal, and resolves relative paths against
        // the current directory.
        static string Normalize(string path) => Path.GetFullPath(path)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;

        // Case is ignored only on Windows.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        try
        {
            return string.Equals(Normalize(a), Normalize(b), comparison);
        }
        catch
        {
            // If either path can't be normalized, the raw strings are compared with the same case
            // rule.
            return string.Equals(a, b, comparison);
        }
    }

    private void ApplyFolderDropFeedback(DragEventArgs e, FolderNode? targetNode)
    {
        // The ghost is repositioned on every drag-over, whatever the target.
        UpdateDragGhostPosition();
        var payload = ReadDragPayload(e.DataTransfer);
        // A valid target is an existing folder node that is neither an archive location nor a
        // placeholder.
        var isValidFolder = targetNode is not null &&
                            !targetNode.IsArchiveLocation &&
                            !targetNode.IsPlaceholder &&
                            !string.IsNullOrWhiteSpace(targetNode.FullPath) &&
                            Directory.Exists(targetNode.FullPath);
        // The native preview payload skips the folder-into-itself check. Other payloads must pass
        // CanTransferEntriesIntoFolder.
        var canTransfer = payload.Paths.Count > 0 && isValidFolder &&
                          (ReferenceEquals(payload, nativePreviewDragPayload) ||
                           CanTransferEntriesIntoFolder(payload.Paths, targetNode!.FullPath));

        // A valid folder that would reject the payload is highlighted as forbidden. An empty
        // payload or an invalid target clears any highlight.
        if (payload.Paths.Count > 0 && isValidFolder)
            SetDropTargetState(targetNode, forbidden: !canTransfer);
        else
            ClearDropTargetState();

        // The effect shown is Move or Copy, chosen by the same rule the transfer uses, or None
        // when the drop is not allowed.
        e.DragEffects = canTransfer
            ? (ResolveTransferIsMove(payload.Paths, targetNode!.FullPath, e.KeyModifiers)
                ? DragDropEffects.Move
                : DragDropEffects.Copy)
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void ApplyFolderDropFeedback(DragEventArgs e, string targetFolder, TransferPayload payload)
    {
        // This target is not a tree node, so any tree highlight left from an earlier drag-over is
        // removed.
        ClearDropTargetState();
        var canTransfer = payload.Paths.Count > 0 &&
                          !string.IsNullOrWhiteSpace(targetFolder) &&
                          Directory.Exists(targetFolder) &&
                          CanTransferEntriesIntoFolder(payload.Paths, targetFolder);

        e.DragEffects = canTransfer
            ? (ResolveTransferIsMove(payload.Paths, targetFolder, e.KeyModifiers)
                ? DragDropEffects.Move
                : DragDropEffects.Copy)
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void SetDropTargetState(FolderNode? node, bool forbidden)
    {
        // Hovering the same node again only updates its flags. At most one node is flagged at a
        // time, and currentDropTargetNode tracks which one.
        if (ReferenceEquals(currentDropTargetNode, node))
        {
            if (currentDropTargetNode is not null)
            {
                currentDropTargetNode.IsDropTarget = !forbidden;
                currentDropTargetNode.IsDropForbidden = forbidden;
            }
            return;
        }

        // Moving to a different node, or to null, first clears the flags of the previous node.
        ClearDropTargetState();
        if (node is null)
            return;

        currentDropTargetNode = node;
        node.IsDropTarget = !forbidden;
        node.IsDropForbidden = forbidden;
    }

    private void ClearDropTargetState()
    {
        // Both flags are reset and the node is forgotten. Repeated calls do nothing.
        if (currentDropTargetNode is null)
            return;

        currentDropTargetNode.IsDropTarget = false;
        currentDropTargetNode.IsDropForbidden = false;
        currentDropTargetNode = null;
    }

    private bool CanApplyCustomOrderDrop(TransferPayload payload)
    {
        // A custom-order drop must be a move from this window's preview grid, and the view model
        // must accept those paths for reordering.
        return DataContext is MainWindowViewModel viewModel &&
               IsPreviewDragPayload(payload) &&
               payload.Move &&
               viewModel.CanApplyCustomOrder(payload.Paths);
    }

    private bool IsPreviewDragPayload(TransferPayload payload)
    {
        // Both the source tag and this window's origin id must match ordinally, so a preview drag
        // that carries a different origin id fails.
        return string.Equals(payload.Source, PreviewGridDragSource, StringComparison.Ordinal) &&
               string.Equals(payload.OriginId, transferOriginId, StringComparison.Ordinal);
    }

    private TransferPayload ReadDragPayload(
        IDataTransfer? data,
        bool defaultMove = true)
    {
        // While nativePreviewDragPayload is set it wins over data. Otherwise data is read, with
        // defaultMove passed through.
        return nativePreviewDragPayload ?? ReadTransferPayload(data, defaultMove);
    }

}
