/*
 * Starts native drag-and-drop from two sources: selected preview images and a folder-tree folder.
 * Both methods take a pending candidate and start args that were stored earlier, set
 * activeDragPress so no second drag can begin, build transfer data around a prepared drag source,
 * run DoDragDropAsync, then await the transfer's completion before disposing that source. After
 * each await they compare the stored start args with the captured ones by reference, and abandon
 * the drag if a newer press has replaced them. Cleanup clears the candidate fields only when they
 * still hold the captured press, so a newer pending press is not wiped.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Serilog;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.Services;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core.Models;
using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true only after DoDragDropAsync has returned and its completion was observed; every
    /// early exit and every caught exception yields false.
    /// </summary>
    private async Task<bool> TryStartImageDragAsync(MainWindowViewModel viewModel, PointerEventArgs e)
    {
        // Copied to locals so later checks can tell whether the fields were replaced while this
        // method was awaiting.
        var candidate = dragCandidateImage;
        var startArgs = dragStartEventArgs;
        // Refuses to start while another drag is running or an earlier transfer's completion is
        // still being awaited.
        if (candidate == null || startArgs == null || isAwaitingDragTransferCompletion || activeDragPress != null)
        {
            return false;
        }

        var point = e.GetCurrentPoint(this);
        var properties = point.Properties;
        if (!properties.IsLeftButtonPressed)
        {
            return false;
        }
        // A pointer captured by something other than a card discards the candidate outright, so
        // later moves in this gesture cannot start a drag.
        if (ImageDragCandidateRules.IsCapturedOutsideCard(e.Pointer.Captured))
        {
            ClearImageDragCandidate("pointer captured outside the cards");
            return false;
        }

        var currentPoint = e.GetPosition(this);
        var deltaX = currentPoint.X - dragStartPoint.X;
        var deltaY = currentPoint.Y - dragStartPoint.Y;
        Log.Verbose("[DND-DIAG] PointerMoved with drag candidate; file='{FileName}'; delta=({DeltaX:F1},{DeltaY:F1}); current=({X:F1},{Y:F1}); selected={IsSelected}; selectedCount={SelectedCount}; modifiers='{Modifiers}'",
            candidate.FileName,
            deltaX,
            deltaY,
            currentPoint.X,
            currentPoint.Y,
            candidate.IsSelected,
            viewModel.SelectedFileCount,
            e.KeyModifiers);
        // The drag starts only once either axis moves at least 6 units from the press point. For
        // example, a delta of (4, 5) keeps waiting, while (7, 0) proceeds.
        if (Math.Abs(deltaX) < 6 && Math.Abs(deltaY) < 6)
        {
            Log.Verbose("[DND-DIAG] Drag threshold not reached; file='{FileName}'", candidate.FileName);
            return false;
        }

        var transferImages = viewModel.GetTransferImages(candidate);
        // Dragging an unselected card without Ctrl or Shift selects it first, then rebuilds the
        // transfer set so the drag carries the updated selection.
        if (!candidate.IsSelected &&
            !e.KeyModifiers.HasFlag(KeyModifiers.Control) &&
            !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            Log.Verbose("[DND-DIAG] Drag candidate was not selected; selecting before drag; file='{FileName}'", candidate.FileName);
            viewModel.SelectImage(candidate, true);
            transferImages = viewModel.GetTransferImages(candidate);
            Log.Verbose("[DND-DIAG] Drag candidate selected before drag; file='{FileName}'; selectedCountAfter={SelectedCount}", candidate.FileName, viewModel.SelectedFileCount);
        }

        if (transferImages.Count == 0)
        {
            Log.Verbose("[DND-DIAG] Drag aborted because transfer set is empty; file='{FileName}'", candidate.FileName);
            return false;
        }

        // Set before the first await, so pointer moves that arrive during preparation fail the
        // guard above instead of starting a second drag.
        activeDragPress = startArgs;
        e.Handled = true;
        DragSourcePreparation? preparedSource = null;
        try
        {
            var paths = transferImages.Select(image => image.FilePath).ToArray();
            preparedSource = await PrepareDragSourceAsync(paths, folders: false);
            // A different stored press means the user pressed again while the source was being
            // prepared, so this drag is abandoned.
            if (!ReferenceEquals(dragStartEventArgs, startArgs))
            {
                return false;
            }

            var data = await CreateTransferDataAsync(paths, move: true, PreviewGridDragSource, false, preparedSource.Grant);
            // The transfer data is disposed when it supports that, because it will never reach
            // DoDragDropAsync.
            if (!ReferenceEquals(dragStartEventArgs, startArgs))
            {
                (data as IDisposable)?.Dispose();
                return false;
            }

            Log.Verbose("[DND-DIAG] Starting DoDragDropAsync; file='{FileName}'; transferCount={TransferCount}; paths='{Paths}'",
                candidate.FileName,
                paths.Length,
                string.Join(" | ", paths.Select(Path.GetFileName)));
            ShowDragGhost(transferImages);
            // The payload is exposed only while the native drag runs; the inner finally clears it
            // even if DoDragDropAsync throws.
            nativePreviewDragPayload = new TransferPayload(paths, Move: true, PreviewGridDragSource, transferOriginId, preparedSource.Grant?.GrantId);
            UiStallWatchdog.Mark("native image drag entered");
            DragDropEffects effect;
            try
            {
                effect = await DragDrop.DoDragDropAsync(startArgs, data, DragDropEffects.Copy | DragDropEffects.Move);
            }
            finally
            {
                nativePreviewDragPayload = null;
                UiStallWatchdog.Mark("native image drag returned");
            }
            // Hidden here before the completion wait, and again in the outer finally so the
            // exception paths hide it too.
            HideDragGhost();
            await ObserveDragTransferCompletionAsync(preparedSource, effect);
            Log.Verbose("[DND-DIAG] DoDragDropAsync completed; file='{FileName}'; effect='{Effect}'", candidate.FileName, effect);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[DND-DIAG] DoDragDropAsync failed; file='{FileName}'", candidate.FileName);
            // Failures are logged, reported to the user and swallowed, so the caller only sees
            // false.
            ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_StartDragFailedFormat", ex.Message));
            return false;
        }
        finally
        {
            // Disposed only after the completion wait, so the prepared source and its grant stay
            // alive for the whole transfer.
            if (preparedSource is not null)
            {
                await preparedSource.DisposeAsync();
            }

            Log.Verbose("[DND-DIAG] Drag cleanup; hadCandidate={HadCandidate}; dragInProgressBeforeReset={DragInProgress}; suppressNextTapped={SuppressNextTapped}",
                dragCandidateImage != null,
                activeDragPress != null,
                suppressNextImageTappedSelection);
            HideDragGhost();
            ClearPreviewInsertIndicator();
            ClearDropTargetState();
            StopDragAutoScroll();

            // Clears the candidate only if no newer press has replaced it during the drag.
            if (ReferenceEquals(dragStartEventArgs, startArgs))
            {
                dragCandidateImage = null;
                dragStartEventArgs = null;
                suppressNextImageTappedSelection = false;
            }

            activeDragPress = null;
        }
    }

    /// <summary>
    /// Unlike the image drag, there is no movement threshold and no result. Archive locations and
    /// blank or missing directory paths are rejected before anything is prepared.
    /// </summary>
    private async Task TryStartFolderDragAsync()
    {
        var candidate = folderDragCandidate;
        var startArgs = folderDragStartArgs;
        if (candidate == null ||
            startArgs == null ||
            activeDragPress != null ||
            isAwaitingDragTransferCompletion ||
            candidate.IsArchiveLocation ||
            string.IsNullOrWhiteSpace(candidate.FullPath) ||
            !Directory.Exists(candidate.FullPath))
        {
            return;
        }

        activeDragPress = startArgs;

        DragSourcePreparation? preparedSource = null;
        try
        {
            preparedSource = await PrepareDragSourceAsync(new[] { candidate.FullPath }, folders: true);
            var data = await CreateTransferDataAsync(new[] { candidate.FullPath }, move: true, FolderTreeDragSource, false, preparedSource.Grant);
            // Only one staleness check is made, after both the preparation and the transfer data
            // are built.
            if (!ReferenceEquals(folderDragStartArgs, startArgs))
            {
                (data as IDisposable)?.Dispose();
                return;
            }

            ShowFolderDragGhost(candidate);
            var effect = await DragDrop.DoDragDropAsync(startArgs, data, DragDropEffects.Copy | DragDropEffects.Move);
            HideDragGhost();
            await ObserveDragTransferCompletionAsync(preparedSource, effect);
        }
        catch (Exception ex)
        {
            // Errors are reported to the user and swallowed, and cleanup still runs in the finally
            // block.
            ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_StartFolderDragFailedFormat", ex.Message));
        }
        finally
        {
            if (preparedSource is not null)
            {
                await preparedSource.DisposeAsync();
            }

            HideDragGhost();
            ClearDropTargetState();
            // Same rule as the image drag: a replacement folder press stays pending.
            if (ReferenceEquals(folderDragStartArgs, startArgs))
            {
                folderDragCandidate = null;
                folderDragStartArgs = null;
            }

            activeDragPress = null;
        }
    }
}
