/*
 * Handles pointer, tap, context-menu and drag-and-drop events for image cards in the main window's
 * preview grid, and draws a floating drag ghost under the cursor. A left press records the drag
 * candidate, its event and its start point. It then either applies selection at once and sets a
 * flag so the following Tapped event does not apply it again, or it defers collapsing a
 * multi-selection until Tapped so that a drag can carry the whole group. Ghost controls go into
 * DragGhostLayer, and a 16 ms DispatcherTimer keeps them at the cursor until HideDragGhost stops
 * it. DragOver and Drop reorder cards for in-grid payloads and hand other payloads to external or
 * folder drop handling.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.ViewModels;
using Serilog;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>
    /// Entry point for left and right presses on a card. It is also called by
    /// MainScrollViewer_RoutedPointerPressed with the card control as sender, so it must not depend
    /// on the sender being the control that raised the event.
    /// </summary>
    private void ImageCard_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // While the guard is active, the press is consumed without touching selection or drag
        // state, and so is the matching tap.
        if (IsPreviewCloseClickGuardActive)
        {
            e.Handled = true;
            return;
        }

        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        if (sender is not Control { Tag: ImageFileItem imageItem })
        {
            return;
        }

        var properties = e.GetCurrentPoint(this).Properties;
        // A right press on an unselected card selects it. A right press on an already selected
        // card leaves a multi-selection intact for the context action.
        if (properties.IsRightButtonPressed)
        {

            if (!imageItem.IsSelected)
            {
                ApplyImageSelection(viewModel, imageItem, e.KeyModifiers);
            }

            return;
        }

        if (!properties.IsLeftButtonPressed)
        {
            return;
        }
        // Reset on every left press so that a flag left over from an earlier press that never
        // produced a Tapped event cannot swallow this press's tap.
        suppressNextImageTappedSelection = false;
        dragCandidateImage = imageItem;
        dragStartEventArgs = e;
        dragStartPoint = e.GetPosition(this);
        // Example: three cards are selected and the user plain-clicks one of them, so this is true
        // and all three stay selected so a drag can move them together. If the user releases
        // without dragging, Tapped applies the plain click and collapses the selection to that
        // card. With Ctrl or Shift held, it is false and the selection changes at once.
        var deferSingleSelection =
            !(e.KeyModifiers.HasFlag(KeyModifiers.Control) ||
              e.KeyModifiers.HasFlag(KeyModifiers.Shift)) &&
            imageItem.IsSelected &&
            viewModel.SelectedFileCount > 1;
        Log.Verbose(
            "[DND-DIAG] PointerPressed left; file='{FileName}'; selectedBefore={IsSelected}; selectedCountBefore={SelectedCount}; modifiers='{Modifiers}'; deferSingleSelection={DeferSingleSelection}; point=({X:F1},{Y:F1})",
            imageItem.FileName,
            imageItem.IsSelected,
            viewModel.SelectedFileCount,
            e.KeyModifiers,
            deferSingleSelection,
            e.GetPosition(this).X,
            e.GetPosition(this).Y);
        if (!deferSingleSelection)
        {
            ApplyImageSelection(viewModel, imageItem, e.KeyModifiers);
            // Without this flag, Tapped would apply the same selection a second time, and a Ctrl
            // toggle would undo itself.
            suppressNextImageTappedSelection = true;
            Log.Verbose(
                "[DND-DIAG] PointerPressed left applied selection immediately; file='{FileName}'; selectedAfter={IsSelected}; selectedCountAfter={SelectedCount}; suppressNextTapped={SuppressNextTapped}",
                imageItem.FileName,
                imageItem.IsSelected,
                viewModel.SelectedFileCount,
                suppressNextImageTappedSelection);
        }
        else
        {
            Log.Verbose(
                "[DND-DIAG] PointerPressed left deferred single-selection collapse; file='{FileName}'",
                imageItem.FileName);
        }
    }

    private void ImageCard_Tapped(object? sender, TappedEventArgs e)
    {
        if (IsPreviewCloseClickGuardActive)
        {
            e.Handled = true;
            return;
        }

        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        if (sender is not Control { Tag: ImageFileItem imageItem })
        {
            return;
        }

        // The flag is consumed once. Only the first Tapped after an immediate selection is
        // swallowed.
        if (suppressNextImageTappedSelection)
        {
            Log.Verbose(
                "[DND-DIAG] Tapped suppressed; file='{FileName}'; modifiers='{Modifiers}'",
                imageItem.FileName,
                e.KeyModifiers);
            suppressNextImageTappedSelection = false;
            e.Handled = true;
            return;
        }

        Log.Verbose(
            "[DND-DIAG] Tapped apply selection; file='{FileName}'; selectedBefore={IsSelected}; modifiers='{Modifiers}'",
            imageItem.FileName,
            imageItem.IsSelected,
            e.KeyModifiers);
        ApplyImageSelection(viewModel, imageItem, e.KeyModifiers);
        Log.Verbose(
            "[DND-DIAG] Tapped applied selection; file='{FileName}'; selectedAfter={IsSelected}; selectedCountAfter={SelectedCount}",
            imageItem.FileName,
            imageItem.IsSelected,
            viewModel.SelectedFileCount);
        e.Handled = true;
    }

    /// <summary>
    /// Covers context requests that do not come from a right press, such as keyboard ones. An
    /// unselected card becomes the sole selection, and a selected card keeps the current group.
    /// </summary>
    private void ImageCard_ContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        if (sender is not Control { Tag: ImageFileItem imageItem })
        {
            return;
        }

        if (!imageItem.IsSelected)
        {
            viewModel.SelectImage(imageItem, clearExisting: true);
        }
    }

    /// <summary>
    /// Shift is checked first, so Shift+Ctrl performs a range selection rather than a toggle.
    /// </summary>
    private static void ApplyImageSelection(
        MainWindowViewModel viewModel,
        ImageFileItem image,
        KeyModifiers modifiers)
    {
        Log.Verbose(
            "[DND-DIAG] ApplyImageSelection start; file='{FileName}'; selectedBefore={IsSelected}; selectedCountBefore={SelectedCount}; modifiers='{Modifiers}'",
            image.FileName,
            image.IsSelected,
            viewModel.SelectedFileCount,
            modifiers);
        if (modifiers.HasFlag(KeyModifiers.Shift))
        {
            viewModel.SelectImageRange(image);
        }
        else if (modifiers.HasFlag(KeyModifiers.Control))
        {
            viewModel.ToggleImageSelection(image);
        }
        else
        {
            viewModel.SelectImage(image, clearExisting: true);
        }

        Log.Verbose(
            "[DND-DIAG] ApplyImageSelection end; file='{FileName}'; selectedAfter={IsSelected}; selectedCountAfter={SelectedCount}",
            image.FileName,
            image.IsSelected,
            viewModel.SelectedFileCount);
    }

    /// <summary>
    /// Every move is forwarded with no threshold check here. TryStartImageDragAsync works with the
    /// candidate fields set in ImageCard_PointerPressed.
    /// </summary>
    private async void ImageCard_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        await TryStartImageDragAsync(viewModel, e);
    }

    // --- Drag ghost ----------------------------------------------------------

    private void ShowDragGhost(IReadOnlyList<ImageFileItem> images)
    {
        // An empty list returns before HideDragGhost runs, so any ghost already shown stays in
        // place.
        if (images.Count == 0)
        {
            return;
        }
        // One image gets a single card. Two or more get the stacked card with a count badge built
        // from the first image.
        Control ghost = images.Count == 1 ? BuildSingleGhostCard(images[0]) : BuildStackGhost(images);
        ShowGhostVisual(ghost);
    }

    private void ShowFolderDragGhost(SytaRio.Core.Models.FolderNode node)
    {
        ShowGhostVisual(BuildFolderGhostCard(node));
    }

    private void ShowGhostVisual(Control ghost)
    {
        // Clearing first keeps at most one ghost in the layer, because HideDragGhost removes every
        // child of DragGhostLayer.
        HideDragGhost();

        dragGhost = ghost;
        // Not hit-testable, so the ghost sitting under the cursor does not intercept drag-over or
        // pointer events meant for the cards below it.
        dragGhost.IsHitTestVisible = false;
        dragGhost.Opacity = 0.96;
        DragGhostLayer.Children.Add(dragGhost);
        UpdateDragGhostPosition();

        // The timer is created once and reused across drags. HideDragGhost only stops it. At 16 ms
        // the ghost is repositioned about 60 times a second.
        dragGhostTimer ??= CreateDragGhostTimer();
        dragGhostTimer.Start();
    }

    private DispatcherTimer CreateDragGhostTimer()
    {
        var timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16),
        };
        timer.Tick += (_, _) => UpdateDragGhostPosition();
        return timer;
    }

    private void HideDragGhost()
    {
        dragGhostTimer?.Stop();
        DragGhostLayer.Children.Clear();
        dragGhost = null;
    }

    private void UpdateDragGhostPosition()
    {
        if (dragGhost is null)
        {
            return;
        }

        // If the cursor position cannot be read, the ghost stays at its last position instead of
        // jumping.
        if (!TryGetCursorPosition(out var cursorPosition))
        {
            return;
        }

        // Converts the screen cursor position into window coordinates before applying the fixed
        // offsets, so the ghost trails the pointer instead of covering it.
        Point relative = this.PointToClient(cursorPosition);
        Canvas.SetLeft(dragGhost, relative.X + DragGhostOffsetX);
        Canvas.SetTop(dragGhost, relative.Y + DragGhostOffsetY);
    }

    private Control BuildSingleGhostCard(ImageFileItem image)
    {
        // Each brush comes from the theme resources. The ARGB constant is used only when the key
        // is missing or does not resolve to an IBrush.
        IBrush selection = ResolveThemeBrush("AppSelectionBorderBrush", 0xFF3A7BFF);
        IBrush panel = ResolveThemeBrush("AppPanelBackgroundBrush", 0xFF2A2A2E);
        IBrush foreground = ResolveThemeBrush("AppControlForegroundBrush", 0xFFECECEC);
        IBrush placeholder = ResolveThemeBrush("AppPreviewPlaceholderBrush", 0xFF3A3A40);

        // The thumbnail is shown only when it is a Bitmap. Otherwise the 80x80 box shows just the
        // placeholder background.
        var thumbnail = new Border
        {
            Width = 80,
            Height = 80,
            CornerRadius = new CornerRadius(4),
            Background = placeholder,
            ClipToBounds = true,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            Child = image.Thumbnail is Bitmap bitmap
                ? new global::Avalonia.Controls.Image
                {
                    Source = bitmap,
                    Stretch = Stretch.Uniform,
                }
                : null,
        };

        // Long names are cut with an ellipsis on one line, so the card keeps its fixed 136 width.
        var nameText = new TextBlock
        {
            Text = image.FileName,
            Foreground = foreground,
            FontSize = 12,
            MaxWidth = 120,
            Margin = new Thickness(0, 6, 0, 0),
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        };

        var card = new StackPanel();
        card.Children.Add(thumbnail);
        card.Children.Add(nameText);

        return new Border
        {
            Width = 136,
            Background = panel,
            BorderBrush = selection,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            Child = card,
            BoxShadow = new BoxShadows(new BoxShadow
            {
                OffsetX = 0,
                OffsetY = 8,
                Blur = 22,
                Color = Color.FromArgb(128, 0, 0, 0),
            }),
        };
    }

    private Control BuildStackGhost(IReadOnlyList<ImageFileItem> images)
    {
        IBrush selection = ResolveThemeBrush("AppSelectionBorderBrush", 0xFF3A7BFF);
        IBrush panel = ResolveThemeBrush("AppPanelBackgroundBrush", 0xFF2A2A2E);

        // Sizes leave room for the offset backers. The farther backer spans 14+136=150 of the 152
        // width and 16+132=148 of the 160 height, while the front card sits at 0,0.
        var stack = new Grid
        {
            Width = 152,
            Height = 160,
        };

        // Two offset "card" backers behind the front card to suggest a stack.
        stack.Children.Add(CreateStackBackerCard(panel, selection, 14, 16, 0.4));
        // Children added later draw on top, so the farther, fainter backer (0.4) is added before
        // the nearer one (0.65), then the front card and finally the badge.
        stack.Children.Add(CreateStackBackerCard(panel, selection, 7, 8, 0.65));

        Control front = BuildSingleGhostCard(images[0]);
        front.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
        front.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top;
        stack.Children.Add(front);

        // Shows the total count of dragged images. The corner radius of 13 is half of the 26
        // height, so the badge is a pill or a circle.
        var badge = new Border
        {
            MinWidth = 26,
            Height = 26,
            Background = selection,
            CornerRadius = new CornerRadius(13),
            Padding = new Thickness(9, 0, 9, 0),
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 4, 0),
            Child = new TextBlock
            {
                Text = images.Count.ToString(),
                Foreground = Brushes.White,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            },
            BoxShadow = new BoxShadows(new BoxShadow
            {
                OffsetX = 0,
                OffsetY = 2,
                Blur = 6,
                Color = Color.FromArgb(102, 0, 0, 0),
            }),
        };
        stack.Children.Add(badge);

        return stack;
    }

    /// <summary>
    /// Backers are aligned top-left, so the Margin's left and top act as the offset from the front
    /// card.
    /// </summary>
    private static Control CreateStackBackerCard(
        IBrush background,
        IBrush border,
        double left,
        double top,
        double opacity)
    {
        return new Border
        {
            Width = 136,
            Height = 132,
            Margin = new Thickness(left, top, 0, 0),
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top,
            Background = background,
            BorderBrush = border,
            BorderThickness = new global::Avalonia.Thickness(1),
            CornerRadius = new global::Avalonia.CornerRadius(8),
            Opacity = opacity,
        };
    }

    private Control BuildFolderGhostCard(SytaRio.Core.Models.FolderNode node)
    {
        IBrush selection = ResolveThemeBrush("AppSelectionBorderBrush", 0xFF3A7BFF);
        IBrush panel = ResolveThemeBrush("AppPanelBackgroundBrush", 0xFF2A2A2E);
        IBrush foreground = ResolveThemeBrush("AppControlForegroundBrush", 0xFFECECEC);

        // The icon shape is scaled uniformly into a 44x34 area and filled with the selection
        // brush.
        var icon = new global::Avalonia.Controls.Shapes.Path
        {
            Width = 44,
            Height = 34,
            Stretch = Stretch.Uniform,
            Fill = selection,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            Data = Geometry.Parse("M2,12 L19,12 L23,18 L46,18 C49,18 51,20 51,23 L51,44 C51,47 49,49 46,49 L6,49 C3,49 1,47 1,44 L1,15 C1,13 2,12 2,12 Z"),
        };

        var nameText = new TextBlock
        {
            Text = node.Name,
            Foreground = foreground,
            FontSize = 12,
            MaxWidth = 160,
            Margin = new Thickness(0, 6, 0, 0),
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        };

        var content = new StackPanel();
        content.Children.Add(icon);
        content.Children.Add(nameText);

        // Unlike the image card, its width varies between 96 and 190 to fit the folder name, which
        // is capped at 160.
        return new Border
        {
            MinWidth = 96,
            MaxWidth = 190,
            Background = panel,
            BorderBrush = selection,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Child = content,
            BoxShadow = new BoxShadows(new BoxShadow
            {
                OffsetX = 0,
                OffsetY = 8,
                Blur = 22,
                Color = Color.FromArgb(128, 0, 0, 0),
            }),
        };
    }

    private IBrush ResolveThemeBrush(string key, uint fallbackArgb)
    {
        return this.TryFindResource(key, out var value) && value is IBrush brush
            ? brush
            : new SolidColorBrush(Color.FromUInt32(fallbackArgb));
    }

    /// <summary>
    /// A double tap on a card makes it the sole selection before the preview opens. If the sender
    /// carries no image, the preview opens with whatever is already selected.
    /// </summary>
    private async void ImageCard_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (IsPreviewCloseClickGuardActive)
        {
            e.Handled = true;
            return;
        }

        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        if (sender is Control { Tag: ImageFileItem imageItem })
        {
            viewModel.SelectImage(imageItem, clearExisting: true);
        }

        await OpenImagePreviewAsync(viewModel);
        e.Handled = true;
    }

    /// <summary>
    /// The ghost is moved here as well as by the timer, so it follows the cursor during drag-over.
    /// </summary>
    private void ImageCard_DragOver(object? sender, DragEventArgs e)
    {
        UpdateDragGhostPosition();

        var payload = ReadDragPayload(e.DataTransfer, defaultMove: true);
        // In-grid payloads dropped on a card show reorder feedback. Move is offered only when
        // custom-order drops are allowed and reordering at this position is valid; otherwise the
        // indicator is cleared and the drop is refused.
        if (sender is Control { Tag: ImageFileItem targetImage } && IsPreviewDragPayload(payload))
        {
            // Decides from the pointer position over the card whether the drop lands before or
            // after the target.
            var insertAfter = GetImageInsertAfter(sender, e);
            if (CanApplyCustomOrderDrop(payload) && CanReorderAt(targetImage, insertAfter))
            {
                SetPreviewInsertIndicator(targetImage, insertAfter);
                e.DragEffects = DragDropEffects.Move;
            }
            else
            {
                ClearPreviewInsertIndicator();
                e.DragEffects = DragDropEffects.None;
            }

            e.Handled = true;
            return;
        }

        // For other payloads, external insert feedback is tried first. If it does not apply, the
        // card area acts as a drop target for the current folder.
        if (DataContext is MainWindowViewModel viewModel)
        {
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

    private void ImageCard_DragLeave(object? sender, DragEventArgs e)
    {
        ClearPreviewInsertIndicator();
        ClearDropTargetState();
    }

    private async void ImageCard_Drop(object? sender, DragEventArgs e)
    {
        StopDragAutoScroll();
        var payload = ReadDragPayload(e.DataTransfer, defaultMove: true);
        if (sender is Control { Tag: ImageFileItem targetImage } && IsPreviewDragPayload(payload))
        {
            // Set before checking whether the reorder can be applied, so a refused drop on a card
            // still counts as handled locally.
            localDragDropHandled = true;
            // The reorder is applied only when the order mode permits it and a non-null plan can
            // be built for the target and side. Every other case ends with DragDropEffects.None.
            if (CanApplyCustomOrderDrop(payload) &&
                DataContext is MainWindowViewModel viewModel &&
                TryCreatePreviewReorderPlan(
                    targetImage,
                    GetImageInsertAfter(sender, e),
                    out var plan) &&
                plan is not null)
            {
                ClearPreviewInsertIndicator();
                ApplyPreviewReorderKeepingScroll(viewModel, plan);
                e.DragEffects = DragDropEffects.Move;
                e.Handled = true;
                return;
            }

            ClearPreviewInsertIndicator();
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        ClearPreviewInsertIndicator();
        if (DataContext is MainWindowViewModel viewModelForExternal)
        {
            // Marked handled before the await, so the drop does not propagate further while the
            // asynchronous import runs.
            e.Handled = true;
            await DropExternalEntriesIntoGridAsync(e, viewModelForExternal);
        }
    }

    private void MainScrollViewer_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Marquee selection starts only on a left press whose source has no ImageFileItem data
        // context up the tree, that is, on empty grid space rather than on a card.
        if (DataContext is not MainWindowViewModel viewModel ||
            !e.GetCurrentPoint(MainScrollViewer).Properties.IsLeftButtonPressed ||
            FindDataContext<ImageFileItem>(e.Source as Control) is not null)
        {
            return;
        }

        BeginMarqueeSelection(viewModel, e);
    }

    private void MainScrollViewer_RoutedPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Maps a press on any element inside a card to the card control itself, so presses on
        // inner child controls still drive card selection and drag.
        if (DataContext is not MainWindowViewModel ||
            e.Source is not Control sourceControl ||
            FindImageCardControl(sourceControl) is not Control imageCard)
        {
            return;
        }

        // The same event object can reach this handler more than once. Comparing references makes
        // sure each press is forwarded only once.
        if (ReferenceEquals(e, lastRoutedImagePressEvent))
        {
            return;
        }

        lastRoutedImagePressEvent = e;
        // The direct cast of the card's Tag means FindImageCardControl must return a control
        // tagged with an ImageFileItem; otherwise this line throws.
        Log.Verbose(
            "[DND-DIAG] Routed PointerPressed captured before button handling; sourceType='{SourceType}'; file='{FileName}'",
            sourceControl.GetType().Name,
            ((ImageFileItem)imageCard.Tag!).FileName);
        ImageCard_PointerPressed(imageCard, e);
    }

}
