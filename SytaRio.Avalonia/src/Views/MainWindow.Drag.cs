/*
 * Handles pointer and drag input on the main image grid's scroll viewer: marquee selection,
 * reordering of images dragged from inside the window, and routing of external drops, plus
 * handlers for the preview window and search commands. Marquee selection runs from
 * BeginMarqueeSelection through PointerMoved and PointerReleased to EndMarqueeSelection. These
 * share window fields for the start point, the pending and active flags, the modifier mode and a
 * snapshot of the earlier selection. A reorder drag picks the card nearest the pointer and chooses
 * before or after by that card's horizontal midpoint. GetReorderCandidates then decides both the
 * insertion indicators shown during DragOver and the plan applied on Drop. The preview window is
 * created on first use, kept in a field and cleared from it when it closes.
 */
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Serilog;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>
    /// Serves two modes. A pending drag candidate image may turn into an image drag; otherwise,
    /// once a start point exists, the move drives the marquee. The marquee stays pending until the
    /// pointer moves at least 4 units on either axis. From a start of (10,10), a move to (13,12)
    /// stays pending, while a move to (15,12) starts selecting.
    /// </summary>
    private void MainScrollViewer_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        if (dragCandidateImage is not null)
        {
            // The image drag takes priority and the marquee logic below is skipped for this move;
            // the call is not awaited.
            TryStartImageDragAsync(viewModel, e);
            return;
        }

        if (!marqueeStartViewportPoint.HasValue)
        {
            return;
        }

        // Once the left button is no longer down, the marquee ends here and the scroll viewer's
        // capture is released.
        if (!e.GetCurrentPoint(MainScrollViewer).Properties.IsLeftButtonPressed)
        {
            EndMarqueeSelection(e.Pointer);
            return;
        }

        var start = marqueeStartViewportPoint.Value;
        var current = e.GetPosition(MainScrollViewer);
        if (isMarqueeSelectionPending)
        {
            // Below the threshold, a plain click shows no marquee. Without a modifier, that click
            // has still cleared the selection in BeginMarqueeSelection.
            const double dragThreshold = 4d;
            if (Math.Abs(current.X - start.X) < dragThreshold &&
                Math.Abs(current.Y - start.Y) < dragThreshold)
            {
                return;
            }

            isMarqueeSelectionPending = false;
            isMarqueeSelecting = true;
        }
        if (!isMarqueeSelecting)
        {
            return;
        }

        // The rectangle is rebuilt from the fixed start point and the current pointer in viewport
        // coordinates, so it can grow in any direction from the start.
        var selectionRect = CreateMarqueeRect(start, current);
        ShowMarquee(selectionRect);
        UpdateMarqueeSelection(viewModel, selectionRect);
        e.Handled = true;
    }

    /// <summary>
    /// Does nothing unless a marquee is pending or active. An active marquee applies the rectangle
    /// once more at the release point, so the final selection matches where the button came up. A
    /// pending marquee, meaning a click without a drag, just ends.
    /// </summary>
    private void MainScrollViewer_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!isMarqueeSelectionPending && !isMarqueeSelecting)
        {
            return;
        }

        if (DataContext is MainWindowViewModel viewModel && isMarqueeSelecting && marqueeStartViewportPoint.HasValue)
        {
            var start = marqueeStartViewportPoint.Value;
            var selectionRect = CreateMarqueeRect(start, e.GetPosition(MainScrollViewer));
            UpdateMarqueeSelection(viewModel, selectionRect);
        }

        EndMarqueeSelection(e.Pointer);
        e.Handled = true;
    }

    /// <summary>
    /// Losing capture abandons any marquee without applying it again and also drops the drag
    /// candidate.
    /// </summary>
    private void MainScrollViewer_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (isMarqueeSelectionPending || isMarqueeSelecting)
        {
            EndMarqueeSelection();
        }

        ClearImageDragCandidate("pointer capture lost");
    }

    // Only clears the drag candidate; does not finalize a marquee selection.
    private void MainScrollViewer_RoutedPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        ClearImageDragCandidate("pointer released");
    }

    /// <summary>
    /// Resets the candidate image and its saved press arguments together. When there is no
    /// candidate, it returns without logging.
    /// </summary>
    private void ClearImageDragCandidate(string reason)
    {
        if (dragCandidateImage is null)
        {
            return;
        }
        Serilog.Log.Verbose("[DND-DIAG] Drag candidate dropped ({Reason}); file='{FileName}'", reason, dragCandidateImage.FileName);
        dragCandidateImage = null;
        dragStartEventArgs = null;
    }

    /// <summary>
    /// Ctrl selects toggle mode, Shift without Ctrl selects additive mode, and no modifier replaces
    /// the selection, which is cleared right away. The pointer is captured so moves and the release
    /// still reach the scroll viewer outside its bounds.
    /// </summary>
    private void BeginMarqueeSelection(MainWindowViewModel viewModel, PointerPressedEventArgs e)
    {
        dragCandidateImage = null;
        dragStartEventArgs = null;
        marqueeStartViewportPoint = e.GetPosition(MainScrollViewer);
        marqueeToggleSelection = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        marqueeAdditiveSelection = !marqueeToggleSelection && e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // The snapshot is taken before any clearing below. Toggle and additive modes then combine
        // marquee hits with the selection as it was at press time, not with the selection
        // rewritten on each move.
        marqueeBaseSelection = [.. viewModel.GetSelectedImages()];
        isMarqueeSelectionPending = true;
        isMarqueeSelecting = false;

        if (!marqueeAdditiveSelection && !marqueeToggleSelection)
        {
            viewModel.UnselectAllImages();
        }

        e.Pointer.Capture(MainScrollViewer);
        e.Handled = true;
    }

    /// <summary>
    /// Resets every marquee field. Capture is released only when a pointer is passed and the scroll
    /// viewer currently holds it; the capture-lost path passes none.
    /// </summary>
    private void EndMarqueeSelection(IPointer? pointer = null)
    {
        isMarqueeSelectionPending = false;
        isMarqueeSelecting = false;
        marqueeStartViewportPoint = null;
        marqueeBaseSelection.Clear();
        marqueeAdditiveSelection = false;
        marqueeToggleSelection = false;
        HideMarquee();
        if (pointer is not null && ReferenceEquals(pointer.Captured, MainScrollViewer))
        {
            pointer.Capture(null);
        }
    }

    private void ShowMarquee(Rect selectionRect)
    {
        Canvas.SetLeft(MarqueeSelectionRect, selectionRect.X);
        Canvas.SetTop(MarqueeSelectionRect, selectionRect.Y);
        MarqueeSelectionRect.Width = selectionRect.Width;
        MarqueeSelectionRect.Height = selectionRect.Height;
        MarqueeSelectionRect.IsVisible = true;
    }

    private void HideMarquee()
    {
        MarqueeSelectionRect.IsVisible = false;
        MarqueeSelectionRect.Width = 0;
        MarqueeSelectionRect.Height = 0;
    }

    /// <summary>
    /// Recomputes the full set of hit cards on each call and leaves it to the view model to merge
    /// that set with the base snapshot according to the mode flags.
    /// </summary>
    private void UpdateMarqueeSelection(MainWindowViewModel viewModel, Rect selectionRect)
    {
        var selectedImages = GetImagesIntersectingMarquee(selectionRect);
        viewModel.ApplyMarqueeSelection(selectedImages, marqueeBaseSelection, marqueeAdditiveSelection, marqueeToggleSelection);
    }

    /// <summary>
    /// A rectangle with zero width or height selects nothing, so a purely horizontal or vertical
    /// drag hits no card. Otherwise it checks visible Borders whose Tag is an ImageFileItem, maps
    /// each into scroll viewer coordinates and tests for overlap. The HashSet keeps an item once
    /// even if several borders carry it.
    /// </summary>
    private HashSet<ImageFileItem> GetImagesIntersectingMarquee(Rect selectionRect)
    {
        if (selectionRect.Width <= 0 || selectionRect.Height <= 0)
        {
            return [];
        }

        var selectedImages = new HashSet<ImageFileItem>();
        foreach (var candidate in MainScrollViewer.GetVisualDescendants().OfType<Border>())
        {
            if (candidate.Tag is not ImageFileItem image || !candidate.IsVisible)
            {
                continue;
            }

            // A null result means no position relative to the scroll viewer could be found, so the
            // card is skipped.
            var topLeft = candidate.TranslatePoint(new Point(0, 0), MainScrollViewer);
            if (!topLeft.HasValue)
            {
                continue;
            }

            var cardRect = new Rect(topLeft.Value.X, topLeft.Value.Y, candidate.Bounds.Width, candidate.Bounds.Height);
            if (RectsIntersect(selectionRect, cardRect))
            {
                selectedImages.Add(image);
            }
        }

        return selectedImages;
    }

    private static Rect CreateMarqueeRect(Point start, Point current)
    {
        var x = Math.Min(start.X, current.X);
        var y = Math.Min(start.Y, current.Y);
        return new Rect(x, y, Math.Abs(current.X - start.X), Math.Abs(current.Y - start.Y));
    }

    /// <summary>
    /// The comparisons are strict, so rectangles that only share an edge do not intersect. For
    /// example, a selection whose right edge is 100 does not hit a card whose left edge is 100.
    /// </summary>
    private static bool RectsIntersect(Rect first, Rect second)
    {
        return first.Left < second.Right &&
               first.Right > second.Left &&
               first.Top < second.Bottom &&
               first.Bottom > second.Top;
    }

    /// <summary>
    /// Returns true when the pointer is in the right half of the sender control, and false for a
    /// sender that is not a Control.
    /// </summary>
    private static bool GetImageInsertAfter(object? sender, DragEventArgs e)
    {
        if (sender is not Control control)
        {
            return false;
        }

        var point = e.GetPosition(control);
        return point.X > control.Bounds.Width / 2;
    }

    /// <summary>
    /// Finds the tagged control closest to the pointer by squared distance, so a drop in a gap
    /// between cards still resolves to a card. The loop stops at the first control that contains
    /// the pointer (distance 0). On equal distances the earlier control wins, because the test is
    /// strict. Returns false only when no tagged control could be positioned.
    /// </summary>
    private bool TryResolveNearestCardInsert(DragEventArgs e, out ImageFileItem? targetImage, out bool insertAfter)
    {
        targetImage = null;
        insertAfter = false;

        var point = e.GetPosition(MainScrollViewer);
        var bestDistance = double.MaxValue;
        var bestRect = default(Rect);
        foreach (var candidate in MainScrollViewer.GetVisualDescendants().OfType<Control>())
        {
            if (candidate.Tag is not ImageFileItem image)
            {
                continue;
            }

            var topLeft = candidate.TranslatePoint(new Point(0, 0), MainScrollViewer);
            if (!topLeft.HasValue)
            {
                continue;
            }

            var rect = new Rect(topLeft.Value, candidate.Bounds.Size);
            var distance = SquaredDistanceToRect(point, rect);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                targetImage = image;
                bestRect = rect;
                if (distance <= 0)
                {
                    break;
                }
            }
        }

        if (targetImage is null)
        {
            return false;
        }

        // For example, a card at X 200 with width 100 has its midpoint at 250: a pointer at X 260
        // inserts after the card, and one at X 240 inserts before it.
        insertAfter = point.X > bestRect.X + bestRect.Width / 2;
        return true;
    }

    /// <summary>
    /// Uses the gap outside the rectangle on each axis, or zero when inside. For the rectangle X
    /// 0..100, Y 0..50 and point (130,20): dx = max(max(-130,30),0) = 30, dy = max(max(-20,-30),0)
    /// = 0, so the result is 900.
    /// </summary>
    private static double SquaredDistanceToRect(Point p, Rect r)
    {
        var dx = Math.Max(Math.Max(r.X - p.X, p.X - r.Right), 0);
        var dy = Math.Max(Math.Max(r.Y - p.Y, p.Y - r.Bottom), 0);
        return dx * dx + dy * dy;
    }

    private bool CanReorderAt(ImageFileItem targetImage, bool insertAfter)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return false;
        }

        // Any enumerates the deferred query only until the first match.
        return GetReorderCandidates(viewModel, targetImage, insertAfter, out _).Any();
    }

    private bool TryCreatePreviewReorderPlan(ImageFileItem targetImage, bool insertAfter, out PreviewReorderPlan? plan)
    {
        plan = null;
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return false;
        }

        // ToList evaluates the deferred query once, so the plan holds a fixed list of images.
        var movingImages = GetReorderCandidates(viewModel, targetImage, insertAfter, out var insertIndex).ToList();
        if (movingImages.Count == 0)
        {
            return false;
        }

        plan = new PreviewReorderPlan(movingImages, insertIndex);
        return true;
    }

    /// <summary>
    /// The insert index is the target's index, plus one when inserting after it; a target not in
    /// the list gives the end of the list. An unselected target receives every selected image. A
    /// selected target only draws the selected images lying beyond an unselected neighbor on the
    /// insert side. With A B C D, B and D selected, and insert after B: the index is 2, C is
    /// unselected, and Skip(2) yields D, giving A B D C.
    /// </summary>
    internal static IEnumerable<ImageFileItem> GetReorderCandidates(
        MainWindowViewModel vm,
        ImageFileItem target,
        bool insertAfter,
        out int insertIndex)
    {
        var images = vm.Images;
        var targetIndex = images.IndexOf(target);
        insertIndex = targetIndex < 0 ? images.Count : targetIndex + (insertAfter ? 1 : 0);

        if (!target.IsSelected)
        {
            return images.Where(image => image.IsSelected);
        }

        var neighborIndex = insertAfter ? targetIndex + 1 : targetIndex - 1;
        if (targetIndex < 0 || neighborIndex < 0 || neighborIndex >= images.Count || images[neighborIndex].IsSelected)
        {
            return [];
        }

        // The result is a deferred LINQ query over vm.Images and is evaluated only when the caller
        // enumerates it.
        return insertAfter
            ? images.Skip(insertIndex).Where(image => image.IsSelected)
            : images.Take(insertIndex).Where(image => image.IsSelected);
    }

    /// <summary>
    /// Returns early when the target and side have not changed, so repeated DragOver events do not
    /// clear and reset the flags. The target is marked on the drop side and its neighbor on the
    /// facing side, so both cards beside the gap show the line. At the first or last card only the
    /// target is marked.
    /// </summary>
    private void SetPreviewInsertIndicator(ImageFileItem targetImage, bool insertAfter)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        if (ReferenceEquals(currentPreviewInsertTarget, targetImage) && currentPreviewInsertAfter == insertAfter)
        {
            return;
        }

        ClearPreviewInsertIndicator();
        currentPreviewInsertTarget = targetImage;
        currentPreviewInsertAfter = insertAfter;
        targetImage.IsInsertBeforeTarget = !insertAfter;
        targetImage.IsInsertAfterTarget = insertAfter;

        var index = viewModel.Images.IndexOf(targetImage);
        if (index < 0)
        {
            return;
        }

        var adjacentIndex = insertAfter ? index + 1 : index - 1;
        if (adjacentIndex < 0 || adjacentIndex >= viewModel.Images.Count)
        {
            return;
        }

        currentPreviewInsertAdjacent = viewModel.Images[adjacentIndex];
        if (insertAfter)
        {
            currentPreviewInsertAdjacent.IsInsertBeforeTarget = true;
        }
        else
        {
            currentPreviewInsertAdjacent.IsInsertAfterTarget = true;
        }
    }

    /// <summary>
    /// Everything is keyed on the target field, because the adjacent card is only ever recorded
    /// together with a target.
    /// </summary>
    private void ClearPreviewInsertIndicator()
    {
        if (currentPreviewInsertTarget is null)
        {
            return;
        }

        currentPreviewInsertTarget.IsInsertBeforeTarget = false;
        currentPreviewInsertTarget.IsInsertAfterTarget = false;

        if (currentPreviewInsertAdjacent is not null)
        {
            currentPreviewInsertAdjacent.IsInsertBeforeTarget = false;
            currentPreviewInsertAdjacent.IsInsertAfterTarget = false;
        }

        currentPreviewInsertTarget = null;
        currentPreviewInsertAdjacent = null;
        currentPreviewInsertAfter = false;
    }

    private static void ApplyPreviewReorder(MainWindowViewModel viewModel, PreviewReorderPlan reorderPlan)
    {
        viewModel.ApplyCustomOrder(reorderPlan.MovingImages, reorderPlan.InsertIndex);
    }

    /// <summary>
    /// Saves the offset, and whether it was within 4 units of the maximum, before reordering;
    /// RestoreGridScrollOffset receives both. For example, extent 2000, viewport 600 and offset
    /// 1398 give a maximum of 1400, a gap of 2, and so count as near the bottom. Content that fits
    /// (maximum 0) never counts as near the bottom.
    /// </summary>
    private void ApplyPreviewReorderKeepingScroll(MainWindowViewModel viewModel, PreviewReorderPlan reorderPlan)
    {
        var previousOffsetY = MainScrollViewer.Offset.Y;
        var previousMaxOffsetY = Math.Max(0, MainScrollViewer.Extent.Height - MainScrollViewer.Viewport.Height);
        var wasNearBottom = previousMaxOffsetY > 0 && previousMaxOffsetY - previousOffsetY <= 4;
        ApplyPreviewReorder(viewModel, reorderPlan);
        RestoreGridScrollOffset(previousOffsetY, wasNearBottom);
    }

    // True when the event's source visual sits inside a ScrollBar — i.e. the pointer
    // dragged over the viewer's scrollbar.
    private static bool IsDragOverScrollBar(DragEventArgs e)
    {
        return (e.Source as Visual)?.FindAncestorOfType<ScrollBar>(includeSelf: true) is not null;
    }

    /// <summary>
    /// The drag ghost moves on every event, before any checks. Over a scrollbar all indicators are
    /// cleared and the drop is refused. Internal grid drags get insertion feedback. When a reorder
    /// is allowed but no valid gap is found, the effect stays Move, so Drop can still fall back to
    /// moving the selection to the end.
    /// </summary>
    private void MainScrollViewer_DragOver(object? sender, DragEventArgs e)
    {
        UpdateDragGhostPosition();

        if (IsDragOverScrollBar(e))
        {
            ClearPreviewInsertIndicator();
            ClearDropTargetState();
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        TransferPayload payload = ReadDragPayload(e.DataTransfer, defaultMove: true);

        if (IsPreviewDragPayload(payload))
        {
            ClearDropTargetState();
            var canReorder = CanApplyCustomOrderDrop(payload);
            if (canReorder &&
                TryResolveNearestCardInsert(e, out var previewTargetImage, out var previewInsertAfter) &&
                previewTargetImage is not null &&
                CanReorderAt(previewTargetImage, previewInsertAfter))
            {
                SetPreviewInsertIndicator(previewTargetImage, previewInsertAfter);
                e.DragEffects = DragDropEffects.Move;
            }
            else
            {
                ClearPreviewInsertIndicator();
                e.DragEffects = canReorder
                    ? DragDropEffects.Move
                    : DragDropEffects.None;
            }

            e.Handled = true;
            return;
        }

        if (DataContext is MainWindowViewModel viewModel)
        {
            // When external insertion feedback is shown, the handler returns right away. Otherwise
            // the grid's indicator is cleared before folder-drop feedback is applied.
            if (TryShowExternalInsertFeedback(e, payload, viewModel.CurrentFolderPath))
            {
                return;
            }

            ClearPreviewInsertIndicator();
            ApplyFolderDropFeedback(e, viewModel.CurrentFolderPath, payload);
            return;
        }

        ClearPreviewInsertIndicator();
    }

    /// <summary>
    /// Indicators are cleared on every leave. Auto-scroll stops only when the reported position
    /// lies outside the viewer's bounds; a leave whose position is still inside keeps it running.
    /// </summary>
    private void MainScrollViewer_DragLeave(object? sender, DragEventArgs e)
    {
        ClearPreviewInsertIndicator();
        ClearDropTargetState();
        // If the pointer left the viewer, stop auto-scroll.
        var pos = e.GetPosition(MainScrollViewer);
        var viewportW = MainScrollViewer.Bounds.Width;
        var viewportH = MainScrollViewer.Bounds.Height;
        if (pos.X < 0 || pos.Y < 0 || pos.X > viewportW || pos.Y > viewportH)
        {
            StopDragAutoScroll();
        }
    }

    /// <summary>
    /// For an internal grid drag, records that the drop was handled locally. It applies a plan
    /// built from the nearest card or, if none is found, moves the selection to the end. External
    /// drops are marked handled before the await, while routing of the event is still synchronous.
    /// </summary>
    private async void MainScrollViewer_Drop(object? sender, DragEventArgs e)
    {
        StopDragAutoScroll();

        if (IsDragOverScrollBar(e))
        {
            ClearPreviewInsertIndicator();
            ClearDropTargetState();
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        TransferPayload payload = ReadDragPayload(e.DataTransfer, defaultMove: true);
        if (IsPreviewDragPayload(payload))
        {
            localDragDropHandled = true;
            ClearPreviewInsertIndicator();
            ClearDropTargetState();
            if (CanApplyCustomOrderDrop(payload) &&
                DataContext is MainWindowViewModel viewModel)
            {
                PreviewReorderPlan reorderPlan;
                if (TryResolveNearestCardInsert(e, out var dropTargetImage, out var dropInsertAfter) &&
                    dropTargetImage is not null &&
                    TryCreatePreviewReorderPlan(dropTargetImage, dropInsertAfter, out var resolvedPlan) &&
                    resolvedPlan is not null)
                {
                    reorderPlan = resolvedPlan;
                }
                else
                {
                    // Fallback: with 10 images, the selected images are moved to index 10, the end
                    // of the list.
                    var fallbackSelected = viewModel.GetSelectedImages();
                    reorderPlan = new PreviewReorderPlan(fallbackSelected, viewModel.Images.Count);
                }

                ApplyPreviewReorderKeepingScroll(viewModel, reorderPlan);
                e.DragEffects = DragDropEffects.Move;
            }
            else
            {
                e.DragEffects = DragDropEffects.None;
            }

            e.Handled = true;
            return;
        }

        ClearPreviewInsertIndicator();

        if (DataContext is MainWindowViewModel externalViewModel)
        {
            e.Handled = true;
            await DropExternalEntriesIntoGridAsync(e, externalViewModel);
        }
    }

    private async void Preview_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            await OpenImagePreviewAsync(viewModel);
            e.Handled = true;
        }
    }

    /// <summary>
    /// In search mode only the selected image is passed, with false as the last argument; otherwise
    /// the whole current list is passed. The window is reused, opened as a dialog only when not
    /// already visible, and then activated. Any exception is shown as a localized message instead
    /// of leaving this method.
    /// </summary>
    private async Task OpenImagePreviewAsync(MainWindowViewModel viewModel)
    {
        if (viewModel.SelectedImage is null)
        {
            return;
        }

        try
        {
            imagePreviewWindow ??= CreateImagePreviewWindow();
            var isSearchMode = viewModel.IsSearchMode;
            List<ImageFileItem> previewImages = isSearchMode ? [viewModel.SelectedImage] : viewModel.Images.ToList();
            await imagePreviewWindow.ShowImagesAsync(previewImages, viewModel.SelectedImage, !isSearchMode);

            if (!imagePreviewWindow.IsVisible)
            {
                imagePreviewWindow.ShowDialog(this);
            }

            imagePreviewWindow.Activate();
        }
        catch (Exception ex)
        {
            ReportPendingOrError(Localizer.TrFormat("MainWindowCb_Err_OpenPreviewFailedFormat", ex.Message));
        }
    }

    /// <summary>
    /// Resolves the window from the service container and throws when no container exists.
    /// Navigation inside the preview is mirrored in the grid. On close, the field is cleared only
    /// if it still points to this window, so a newer window stays referenced.
    /// </summary>
    private ImagePreviewWindow CreateImagePreviewWindow()
    {
        var window = App.Services?.GetRequiredService<ImagePreviewWindow>()
            ?? throw new InvalidOperationException("Image preview window service is not available.");
        window.SelectedImageChanged += (_, image) => FollowPreviewSelectionInGrid(image);
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(imagePreviewWindow, window))
            {
                imagePreviewWindow = null;
            }
        };
        return window;
    }

    /// <summary>
    /// Ignores images that are already the current selection or are not in the current list. The
    /// existing selection is cleared only when the image is not already selected, so stepping
    /// through a multi-selection keeps it intact.
    /// </summary>
    private void FollowPreviewSelectionInGrid(ImageFileItem image)
    {
        if (DataContext is not MainWindowViewModel viewModel ||
            ReferenceEquals(viewModel.SelectedImage, image) ||
            !viewModel.Images.Contains(image))
        {
            return;
        }

        viewModel.SelectImage(image, clearExisting: !image.IsSelected);
        ScrollSelectedImageIntoView();
    }

    private async void RevealInFolderMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        await RevealSelectedInFolderAsync();
    }

    /// <summary>
    /// Only acts in search mode with a selected image. The grid scrolls only when
    /// RevealInFolderAsync returns a non-null result, and the navigation runs inside
    /// NavigateGuardedAsync.
    /// </summary>
    private async Task RevealSelectedInFolderAsync()
    {
        if (DataContext is not MainWindowViewModel viewModel || !viewModel.IsSearchMode)
        {
            return;
        }

        var image = viewModel.SelectedImage;
        if (image is null)
        {
            return;
        }

        await NavigateGuardedAsync(async () =>
        {
            if (await viewModel.RevealInFolderAsync(image.FilePath) is not null)
            {
                ScrollSelectedImageIntoView();
            }
        });
    }

    /// <summary>
    /// Closes the archive view before entering search mode, then moves focus to the query box.
    /// </summary>
    private void FindMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            CloseArchiveView();
            viewModel.EnterSearchMode();
            SearchQueryTextBox.Focus();
        }
    }

    private void ClearSearchButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.ClearSearch();
            SearchQueryTextBox.Focus();
        }
    }

    private void CloseSearchButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.ExitSearchMode();
        }
    }

    /// <summary>
    /// The recent-search button carries its query as string Content; a button with any other
    /// content is ignored.
    /// </summary>
    private void RecentSearchItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel && sender is Button { Content: string query })
        {
            viewModel.ApplyRecentSearch(query);
            RecentSearchesButton.Flyout?.Hide();
            SearchQueryTextBox.Focus();
        }
    }

    private async void RebuildSearchIndexButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.RebuildCurrentCatalogSearchIndexAsync();
        }
    }

    private void ClearSearchMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.ClearSearch();
        }
    }

    private void ClearLocalFiltersMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.ClearCatalogLocalFilters();
        }
    }
}
