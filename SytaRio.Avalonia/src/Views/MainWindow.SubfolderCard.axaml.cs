/*
 * Builds, in code, the tile that shows one subfolder in the main window's grid. The tile is a
 * borderless Button whose size, Tag, label and overlays all bind to its data context (CardWidth,
 * CardHeight, Node, Name, GlyphWidth, GlyphHeight), so the same factory serves any item.
 * Drag-over, drag-leave, drop and click go to the SubfolderCard_* handlers, which can read the
 * bound node from the card's Tag. A single-cell grid stacks the framed content first, then the
 * selection overlay, then the drop overlay, so the overlays draw on top.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using AvaloniaApp = Avalonia.Application;
using PathShape = Avalonia.Controls.Shapes.Path;
using SytaRio.Services;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a fresh control tree on each call, with no data of its own; everything item-specific
    /// comes through bindings once a data context is set.
    /// </summary>
    private Control CreateSubfolderCard()
    {
        var card = new Button();
        card.Bind(Layoutable.WidthProperty, new Binding("CardWidth"));
        card.Bind(Layoutable.HeightProperty, new Binding("CardHeight"));
        card.Margin = new Thickness(0, 0, 2, 2);
        card.Padding = new Thickness(0);
        // A transparent brush rather than no brush keeps the whole card area hit-testable, so
        // clicks and drops register anywhere on the tile.
        card.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
        card.BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);
        card.BorderThickness = new Thickness(0);
        // The handlers take the node from the sender's Tag instead of walking the data context.
        card.Bind(Control.TagProperty, new Binding("Node"));
        card.Cursor = new Cursor(StandardCursorType.Hand);
        DragDrop.SetAllowDrop(card, true);
        // Direct plus Bubble lets events raised on inner elements such as the icon or label still
        // reach the card's handlers.
        card.AddHandler(DragDrop.DragOverEvent, SubfolderCard_DragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        card.AddHandler(DragDrop.DragLeaveEvent, SubfolderCard_DragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        card.AddHandler(DragDrop.DropEvent, SubfolderCard_Drop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        card.AddHandler(Button.ClickEvent, SubfolderCard_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // A grid with no rows or columns puts every child in the same cell, and the order of Add
        // calls sets the drawing order.
        var rootGrid = new Grid();
        card.Content = rootGrid;

        var frame = new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1)
        };
        frame.Bind(Border.BackgroundProperty, frame.GetResourceObservable("AppControlBackgroundBrush"));
        frame.Bind(Border.BorderBrushProperty, frame.GetResourceObservable("AppBorderBrush"));
        rootGrid.Children.Add(frame);

        // The star row takes what the 40-pixel label row leaves; a CardHeight of 200 minus the
        // 1-pixel frame on each side gives 198, so the preview row gets 158.
        var contentGrid = new Grid
        {
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(new GridLength(1, GridUnitType.Star)),
                new RowDefinition(new GridLength(40, GridUnitType.Pixel))
            }
        };
        frame.Child = contentGrid;

        var preview = new Border();
        Grid.SetRow(preview, 0);
        preview.Bind(Layoutable.WidthProperty, new Binding("CardWidth"));
        // Height binds to CardWidth as well, which makes the preview square.
        preview.Bind(Layoutable.HeightProperty, new Binding("CardWidth"));
        preview.Bind(Border.BackgroundProperty, preview.GetResourceObservable("AppPreviewPlaceholderBrush"));
        contentGrid.Children.Add(preview);

        var folderIcon = new PathShape
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Stretch = Stretch.Uniform,
            Data = Geometry.Parse("M2,12 L19,12 L23,18 L46,18 C49,18 51,20 51,23 L51,44 C51,47 49,49 46,49 L6,49 C3,49 1,47 1,44 L1,15 C1,13 2,12 2,12 Z M4,20 L48,20 L48,44 C48,45 47,46 46,46 L6,46 C5,46 4,45 4,44 Z")
        };
        folderIcon.Bind(Layoutable.WidthProperty, new Binding("GlyphWidth"));
        folderIcon.Bind(Layoutable.HeightProperty, new Binding("GlyphHeight"));
        folderIcon.Bind(PathShape.FillProperty, folderIcon.GetResourceObservable("AppSecondaryForegroundBrush"));
        preview.Child = folderIcon;

        var nameText = new TextBlock
        {
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        Grid.SetRow(nameText, 1);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        contentGrid.Children.Add(nameText);

        // Not hit-testable, so pointer and drag events pass through to the card beneath.
        var selectionOverlay = new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(2),
            Background = new ImmutableSolidColorBrush(0x33284A68u),
            IsHitTestVisible = false
        };
        selectionOverlay.Bind(Border.BorderBrushProperty, selectionOverlay.GetResourceObservable("AppSelectionBorderBrush"));
        // The overlay shows only while the node reports itself selected.
        selectionOverlay.Bind(Visual.IsVisibleProperty, new Binding("Node.IsSelected"));
        rootGrid.Children.Add(selectionOverlay);

        var dropOverlay = new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderBrush = new ImmutableSolidColorBrush(0xFFD64545u),
            BorderThickness = new Thickness(2),
            Background = new ImmutableSolidColorBrush(0x33D64545u),
            IsHitTestVisible = false
        };
        // The red tint and border appear while the node is marked as the current drop target,
        // which the drag handlers are expected to toggle.
        dropOverlay.Bind(Visual.IsVisibleProperty, new Binding("Node.IsDropTarget"));
        rootGrid.Children.Add(dropOverlay);

        return card;
    }
}
