/*
 * Builds in code the visual tree for one image tile: a bordered card with status badges and a
 * file-type badge along the top, a square preview in the middle and the file name at the bottom,
 * plus selection and insertion overlays drawn over everything. Nearly every visible state comes
 * from a binding to a property on the card's data context, so the same card can be reused for any
 * item. Drag-drop, tap, double-tap and context-menu input on the card is routed to the window's
 * ImageCard_ handlers. CreateBadge, CreateDropMarker and SetLocalizedTip are the helpers that
 * assemble the repeated pieces.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using SytaRio.App.Avalonia.Localization;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Card handlers are registered for both tunnel and bubble routing, so the card receives these
    /// events as they pass through it from any child, in each phase the event uses.
    /// </summary>
    private const RoutingStrategies CardRouting = RoutingStrategies.Tunnel | RoutingStrategies.Bubble;

    private Control BuildImageCard()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 4, 4),
            BorderThickness = new Thickness(1),
        };
        // Taking the brush as a resource observable rather than a fixed value lets the card follow
        // later changes to the resource.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("AppControlBackgroundBrush"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("AppBorderBrush"));
        // A Binding with no path binds Tag to the data context itself, so event handlers can get
        // the item back from the card's Tag.
        card.Bind(Control.TagProperty, new Binding());
        // Without AllowDrop the card would not be raised DragOver, DragLeave or Drop.
        DragDrop.SetAllowDrop(card, true);
        card.AddHandler(DragDrop.DragOverEvent, ImageCard_DragOver, CardRouting);
        card.AddHandler(DragDrop.DragLeaveEvent, ImageCard_DragLeave, CardRouting);
        card.AddHandler(DragDrop.DropEvent, ImageCard_Drop, CardRouting);
        card.AddHandler(InputElement.TappedEvent, ImageCard_Tapped, CardRouting);
        card.AddHandler(Control.ContextRequestedEvent, ImageCard_ContextRequested, CardRouting);
        card.AddHandler(InputElement.DoubleTappedEvent, ImageCard_DoubleTapped, CardRouting);

        // Panel children are layered in the order added: the content first, then the selection
        // overlay and the drop markers on top of it.
        var root = new Panel();
        card.Child = root;

        // With LastChildFill the preview, added last, takes the space left between the badge row
        // docked at the top and the name docked at the bottom, so the add order below matters.
        var content = new DockPanel { LastChildFill = true };
        root.Children.Add(content);

        // Badge row
        var badgeRow = new Border { Height = 22 };
        DockPanel.SetDock(badgeRow, Dock.Top);
        content.Children.Add(badgeRow);

        // The badge StackPanel (left) and the type badge (right) share this Panel, so both sit in
        // the same 22-pixel-high row.
        var badgeArea = new Panel();
        badgeRow.Child = badgeArea;

        var badges = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(4, 2, 0, 0),
            Orientation = Orientation.Horizontal,
            Spacing = 3,
        };
        badgeArea.Children.Add(badges);

        // Each badge gets a fixed background and foreground colour, a short label, a boolean
        // property path that controls its visibility, and a localization key for its tooltip.
        // Hidden badges take no space in the StackPanel, so the visible ones close up.
        badges.Children.Add(CreateBadge(4281232460u, "AI", 4293459955u, "HasStoredAiDraft", "MainWindow_GridBadge_AiTooltip"));
        badges.Children.Add(CreateBadge(4287257118u, "MD", 4294963936u, "HasStoredMetadataDraft", "MainWindow_GridBadge_MdTooltip"));
        badges.Children.Add(CreateBadge(4289935930u, "PO", 4294967295u, "HasPossibleOutOfFocusIssue", "MainWindow_GridBadge_PoTooltip"));
        badges.Children.Add(CreateBadge(4289226264u, "PC", 4294967295u, "HasPossibleCorrectableCompositionIssue", "MainWindow_GridBadge_PcTooltip"));
        badges.Children.Add(CreateBadge(4290256442u, "PI", 4294967295u, "HasPossibleInvalidCompositionIssue", "MainWindow_GridBadge_PiTooltip"));
        badges.Children.Add(CreateBadge(4281879695u, "RN", 4294967295u, "HasRetouchSuggested", "MainWindow_GridBadge_RnTooltip"));
        badges.Children.Add(CreateBadge(4282338403u, "V", 4293455607u, "HasStoredVersions", "MainWindow_GridBadge_VersionsTooltip"));

        // Unlike the fixed-colour badges, this badge takes its background, text, foreground,
        // tooltip and visibility all from bindings.
        var numberBadge = new Border
        {
            Height = 18,
            MinWidth = 18,
            Padding = new Thickness(6, 0, 6, 0),
            CornerRadius = new CornerRadius(3),
        };
        numberBadge.Bind(Border.BackgroundProperty, new Binding("NumberBadgeBrush"));
        numberBadge.Bind(Visual.IsVisibleProperty, new Binding("HasNumber"));
        numberBadge.Bind(ToolTip.TipProperty, new Binding("NumberTooltip"));
        var numberText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        numberText.Bind(TextBlock.TextProperty, new Binding("NumberText"));
        numberText.Bind(TextBlock.ForegroundProperty, new Binding("NumberForeground"));
        numberBadge.Child = numberText;
        badges.Children.Add(numberBadge);

        // MaxWidth 44 combined with character-ellipsis trimming keeps a long extension from
        // spreading across the status badges.
        var typeBadge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 4, 0),
            MinWidth = 32,
            MaxWidth = 44,
            Height = 18,
            Padding = new Thickness(6, 0, 6, 0),
            Background = new ImmutableSolidColorBrush(4283182690u),
            CornerRadius = new CornerRadius(3),
        };
        var typeText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(4294174975u),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        typeText.Bind(TextBlock.TextProperty, new Binding("Extension"));
        typeBadge.Child = typeText;
        badgeArea.Children.Add(typeBadge);

        // File name
        var nameText = new TextBlock
        {
            Height = 24,
            Margin = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        };
        DockPanel.SetDock(nameText, Dock.Bottom);
        nameText.Bind(TextBlock.TextProperty, new Binding("FileName"));
        content.Children.Add(nameText);

        // Preview
        var preview = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(2),
            ClipToBounds = true,
        };
        // Width and height are bound to the same ThumbnailSize, so the preview is square;
        // ClipToBounds keeps the image inside the rounded corners.
        preview.Bind(Layoutable.WidthProperty, new Binding("ThumbnailSize"));
        preview.Bind(Layoutable.HeightProperty, new Binding("ThumbnailSize"));
        preview.Bind(Border.BackgroundProperty, preview.GetResourceObservable("AppPreviewPlaceholderBrush"));
        content.Children.Add(preview);

        var previewArea = new Panel();
        preview.Child = previewArea;

        // FindResource is looked up once at build time; if the resource is absent or not a
        // Geometry, the cast leaves Data null and the path draws nothing.
        var placeholder = new Path
        {
            Width = 34,
            Height = 34,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Data = this.FindResource("ImagePlaceholderGeometry") as Geometry,
            Opacity = 0.35,
            Stretch = Stretch.Uniform,
        };
        // The leading "!" negates the bound value, so the placeholder shows only while
        // HasThumbnail is false.
        placeholder.Bind(Visual.IsVisibleProperty, new Binding("!HasThumbnail"));
        placeholder.Bind(Shape.FillProperty, placeholder.GetResourceObservable("AppSecondaryForegroundBrush"));
        previewArea.Children.Add(placeholder);

        // Added after the placeholder, the thumbnail draws above it; Uniform stretch fits it
        // inside the square and keeps its aspect ratio.
        var thumbnail = new Image { Stretch = Stretch.Uniform };
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        previewArea.Children.Add(thumbnail);

        // Selection overlay
        var selection = new Border
        {
            BorderThickness = new Thickness(2),
            Background = new ImmutableSolidColorBrush(858278504u),
            IsHitTestVisible = false,
        };
        // The overlay is not hit-test visible, so taps and drags pass through it to the card
        // beneath.
        selection.Bind(Border.BorderBrushProperty, selection.GetResourceObservable("AppSelectionBorderBrush"));
        selection.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        root.Children.Add(selection);

        // Drop markers
        root.Children.Add(CreateDropMarker(HorizontalAlignment.Left, "IsInsertBeforeTarget"));
        // Each marker is a 3-pixel strip on the left or right edge, shown when the item reports
        // that a drop would insert before or after it.
        root.Children.Add(CreateDropMarker(HorizontalAlignment.Right, "IsInsertAfterTarget"));

        return card;
    }

    /// <summary>
    /// Builds one fixed-colour status badge; visibilityPath is bound to IsVisible on the card's
    /// data context, and the tooltip is localized through SetLocalizedTip.
    /// </summary>
    private static Border CreateBadge(uint background, string text, uint foreground, string visibilityPath, string tooltipKey)
    {
        var badge = new Border
        {
            Height = 18,
            Padding = new Thickness(6, 0, 6, 0),
            CornerRadius = new CornerRadius(3),
            Background = new ImmutableSolidColorBrush(background),
        };
        badge.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        SetLocalizedTip(badge, tooltipKey);
        badge.Child = new TextBlock
        {
            Text = text,
            Foreground = new ImmutableSolidColorBrush(foreground),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return badge;
    }

    /// <summary>
    /// Only the width is fixed, so the marker stretches over the card's full height; it is not
    /// hit-test visible, so it never takes input during a drag.
    /// </summary>
    private static Border CreateDropMarker(HorizontalAlignment alignment, string visibilityPath)
    {
        var marker = new Border
        {
            Width = 3,
            HorizontalAlignment = alignment,
            IsHitTestVisible = false,
        };
        marker.Bind(Border.BackgroundProperty, marker.GetResourceObservable("AppSelectionBorderBrush"));
        marker.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return marker;
    }

    /// <summary>
    /// Calls the TrExtension markup extension from code with a null service provider. If it returns
    /// a binding, the tooltip is bound and keeps up with later changes; any other value is set once
    /// as a static tip.
    /// </summary>
    private static void SetLocalizedTip(Control target, string key)
    {
        var tip = new TrExtension(key).ProvideValue(null!);
        if (tip is IBinding binding)
        {
            target.Bind(ToolTip.TipProperty, binding);
        }
        else
        {
            ToolTip.SetTip(target, tip);
        }
    }
}
