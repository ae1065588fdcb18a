using Avalonia;
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Services;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Core;
using SytaRio.Services;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow
{
#if MAINWINDOW_REPEAT_FOLDER_NODE_PRESS // repeats MainWindow.WindowEvents's handler, which is the one built
    private void FolderNodeText_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        // The back and forward mouse buttons are left alone, so navigation handlers further up the
        // tree still see them.
        if (point.Properties.PointerUpdateKind is
            PointerUpdateKind.XButton1Pressed or PointerUpdateKind.XButton2Pressed)
        {
            return;
        }

        StackPanel? textStack = null;
        // The handler only acts on a stack whose Tag is a TreeViewItem, or a TextBlock inside one.
        // Presses on the grid built below, which carries this handler, are accepted as well.
        if (sender is StackPanel { Tag: TreeViewItem } stack)
        {
            textStack = stack;
        }
        else if (sender is TextBlock { Parent: StackPanel { Tag: TreeViewItem } sp })
        {
            textStack = sp;
        }

        if (sender is not Grid && textStack?.Tag is not TreeViewItem)
        {
            return;
        }

        // A press that a child has already handled, such as the expander toggle, must not also
        // count as a double-click on the name.
        if (e.Handled)
        {
            return;
        }

        // هنا فقط نقرة مزدوجة باليسار للتوسيع/سرد المجلد.
        if (point.Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed && e.ClickCount == 2)
        {
            var holder = TreeViewItemHolderForWrap(sender);
            if (holder != null && TryExpandHolderOnDoubleClick(holder))
            {
                // Handled is set only when a holder was actually expanded. Otherwise the TreeView
                // still gets the second click.
                e.Handled = true;

                return;
            }

            return;
        }
    }
#endif

    private Control BuildFolderNodeContent(IServiceProvider serviceProvider)
    {
        var grid = new Grid
        {
            MinHeight = 22,
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
        };
        // Tag carries the node itself (an empty binding is the DataContext), and the icon and text
        // handlers read it from the sender.
        grid.Bind(Control.TagProperty, new Binding());
        grid.Bind(ToolTip.TipProperty, new Binding("TreeToolTip"));
        // Handling Direct as well as Bubble lets presses on the grid itself arrive, as well as
        // presses bubbling up from the icon and text.
        grid.AddHandler(InputElement.PointerPressedEvent, FolderNodeText_PointerPressed,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The name fills what the icons and the badges (docked right) leave, so a long name ends in
        // an ellipsis; a horizontal StackPanel would give it unbounded width.
        var row = new DockPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        grid.Children.Add(row);

        var folderIcon = new ShapePath
        {
            Width = 15,
            Height = 15,
            Margin = new Thickness(0, 0, 5, 0),
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        };
        folderIcon.Classes.Add("folder-icon");
        // Each class is toggled by its own binding, so the folder-icon styles can pick the
        // geometry and colour from any combination of them.
        folderIcon.BindClass("expanded", new Binding("IsExpanded"), null);
        folderIcon.BindClass("archive", new Binding("IsArchive"), null);
        // Selection belongs to the TreeViewItem container, not the node, so this binding looks up
        // the ancestor container.
        folderIcon.BindClass("selected", new Binding("IsSelected")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(TreeViewItem) },
        }, null);
        folderIcon.BindClass("network-node", new Binding("IsNetworkNode"), null);
        folderIcon.BindClass("search-results", new Binding("IsSearchResults"), null);
        row.Children.Add(folderIcon);

        var networkIcon = new ShapePath
        {
            Width = 13,
            Height = 13,
            Margin = new Thickness(0, 0, 5, 0),
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Data = this.FindResource("NetworkServerGeometry") as Geometry,
        };
        networkIcon.Bind(Visual.IsVisibleProperty, new Binding("IsNetworkNode"));
        networkIcon.Bind(ShapePath.FillProperty, networkIcon.GetResourceObservable("AppSecondaryForegroundBrush"));
        row.Children.Add(networkIcon);

        // The host keeps its fixed width on regular nodes even when the expander inside is hidden,
        // so names at the same depth stay aligned.
        var expanderHost = new Border
        {
            Width = 12,
            Height = 22,
            Margin = new Thickness(0, 0, 3, 0),
        };
        expanderHost.Bind(Visual.IsVisibleProperty, new Binding("IsOrdinaryNode"));
        row.Children.Add(expanderHost);

        var expander = new ToggleButton
        {
            Width = 12,
            Height = 22,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(0),
            Focusable = false,
        };
        expander.Classes.Add("folder-expander");
        // "!!" casts Children.Count to a bool, so the toggle shows only when there is at least one
        // child.
        expander.Bind(Visual.IsVisibleProperty, new Binding("!!Children.Count"));
        // TwoWay lets clicking the toggle write IsExpanded back to the node.
        expander.Bind(ToggleButton.IsCheckedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay });
        expander.Template = CreateFolderExpanderTemplate();
        expanderHost.Child = expander;

        var nameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(Visual.IsVisibleProperty, new Binding("IsOrdinaryNode"));
        nameText.BindClass("network-unavailable", new Binding("IsUnavailable"), null);

        var searchIcon = new PathIcon
        {
            Width = 12,
            Height = 12,
            Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Data = this.FindResource("IconSearchGeometry") as Geometry,
        };
        searchIcon.Bind(Visual.IsVisibleProperty, new Binding("IsSearchResults"));
        row.Children.Add(searchIcon);

        var searchLabel = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The label's text comes only from the translation key. The count is a separate block
        // bound to SearchResultCount.
        BindTranslated(searchLabel, TextBlock.TextProperty, "MainWindow_Tree_SearchResults", serviceProvider);
        searchLabel.Bind(Visual.IsVisibleProperty, new Binding("IsSearchResults"));
        row.Children.Add(searchLabel);

        var searchCount = new TextBlock
        {
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        searchCount.Bind(TextBlock.TextProperty, new Binding("SearchResultCount"));
        searchCount.Bind(Visual.IsVisibleProperty, new Binding("IsSearchResults"));
        searchCount.Bind(TextBlock.ForegroundProperty, searchCount.GetResourceObservable("AppSecondaryForegroundBrush"));
        row.Children.Add(searchCount);

        var safeWritesBadge = new ShapePath
        {
            Width = 11,
            Height = 11,
            Margin = new Thickness(6, 0, 0, 0),
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Data = this.FindResource("IconShieldCheckGeometry") as Geometry,
        };
        safeWritesBadge.Bind(Visual.IsVisibleProperty, new Binding("ShowsSafeWriteBadge"));
        // Opacity is bound separately from visibility, so the badge can be shown dimmed.
        safeWritesBadge.Bind(Visual.OpacityProperty, new Binding("SafeWriteBadgeOpacity"));
        BindTranslated(safeWritesBadge, ToolTip.TipProperty, "FolderTree_SafeWritesBadgeTooltip", serviceProvider);
        safeWritesBadge.Bind(ShapePath.FillProperty, safeWritesBadge.GetResourceObservable("AppControlForegroundBrush"));
        DockPanel.SetDock(safeWritesBadge, Dock.Right);

        var versionsBadge = new ShapePath
        {
            Width = 11,
            Height = 11,
            Margin = new Thickness(4, 0, 0, 0),
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Data = this.FindResource("IconHistoryGeometry") as Geometry,
        };
        versionsBadge.Bind(Visual.IsVisibleProperty, new Binding("ShowsFullFileVersionsBadge"));
        versionsBadge.Bind(Visual.OpacityProperty, new Binding("FullFileVersionsBadgeOpacity"));
        BindTranslated(versionsBadge, ToolTip.TipProperty, "FolderTree_FullFileVersionsBadgeTooltip", serviceProvider);
        versionsBadge.Bind(ShapePath.FillProperty, versionsBadge.GetResourceObservable("AppControlForegroundBrush"));
        DockPanel.SetDock(versionsBadge, Dock.Right);
        row.Children.Add(versionsBadge);
        row.Children.Add(safeWritesBadge);
        row.Children.Add(nameText);

        // Both highlights sit over the whole row as later grid children. IsHitTestVisible = false
        // keeps them from taking pointer and drop events away from the row beneath.
        var dropHighlight = new Border
        {
            BorderThickness = new Thickness(1),
            Background = new ImmutableSolidColorBrush(0x33284A68u),
            IsHitTestVisible = false,
        };
        dropHighlight.Bind(Border.BorderBrushProperty, dropHighlight.GetResourceObservable("AppSelectionBorderBrush"));
        dropHighlight.Bind(Visual.IsVisibleProperty, new Binding("IsDropTarget"));
        grid.Children.Add(dropHighlight);

        var invalidDropHighlight = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFFD64545u),
            BorderThickness = new Thickness(1),
            Background = new ImmutableSolidColorBrush(0x33D64545u),
            IsHitTestVisible = false,
        };
        invalidDropHighlight.Bind(Visual.IsVisibleProperty, new Binding("IsDropForbidden"));
        grid.Children.Add(invalidDropHighlight);

        return grid;
    }

    /// <summary>
    /// TrExtension may return a binding, which keeps the text updated when the language changes, or
    /// a plain value, which is set once.
    /// </summary>
    private static void BindTranslated(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        var value = new TrExtension(key).ProvideValue(serviceProvider);
        if (value is IBinding binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }
}
