/*
 * Builds the gallery group panel in code. A header row shows a status line and an item count, both
 * bound to the data context. Below it, an ItemsRepeater draws the bound Items with the
 * ImageCardTemplate resource, laid out in a GalleryGridLayout. The repeater's load, detach,
 * viewport and element prepare/clear events are wired to the window's ImageRepeater handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SytaRio.App.Avalonia.Controls;
using System.Runtime.InteropServices;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow
{
    private Control BuildGalleryGroupPanel()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(12, 12, 12, 12)
        };

        var header = new DockPanel
        {
            Margin = new Thickness(0.0, 0.0, 0.0, 6.0)
        };
        panel.Children.Add(header);

        var countText = new TextBlock();
        header.Children.Add(countText);
        // Docked right so the count keeps its own width. statusText is added last and takes the
        // rest, because DockPanel's LastChildFill is true by default.
        DockPanel.SetDock(countText, Dock.Right);
        countText.Bind(TextBlock.TextProperty, new Binding("CountText"));
        // Reads the brush through a resource observable, so the colour follows changes to that
        // resource, such as a theme switch.
        countText.Bind(TextBlock.ForegroundProperty, countText.GetResourceObservable("AppSecondaryForegroundBrush"));

        var statusText = new TextBlock();
        header.Children.Add(statusText);
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        statusText.Margin = new Thickness(0.0, 0.0, 10.0, 0.0);
        statusText.FontWeight = FontWeight.SemiBold;
        // A long status is cut with an ellipsis rather than pushing the count out of the header.
        statusText.TextTrimming = TextTrimming.CharacterEllipsis;

        var repeater = new ItemsRepeater();
        panel.Children.Add(repeater);
        repeater.Bind(ItemsRepeater.ItemsSourceProperty, new Binding("Items"));
        repeater.ItemTemplate = this.FindResource("ImageCardTemplate") as IDataTemplate;
        // Registered through AddHandler with Direct and Bubble strategies.
        repeater.AddHandler(LoadedEvent, ImageRepeater_Loaded, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        repeater.DetachedFromVisualTree += ImageRepeater_Detached;
        repeater.EffectiveViewportChanged += ImageRepeater_EffectiveViewportChanged;
        repeater.ElementPrepared += ImageRepeater_ElementPrepared;
        repeater.ElementClearing += ImageRepeater_ElementClearing;
        // Uses at least 8 px between columns and rows, and stretches cards to fill each cell.
        repeater.Layout = new GalleryGridLayout
        {
            MinColumnSpacing = 8.0,
            MinRowSpacing = 8.0,
            ItemsStretch = UniformGridLayoutItemsStretch.Fill
        };

        return panel;
    }

    /// <summary>
    /// Win32 POINT structure. Field order is significant: X then Y.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        /// <summary>
        /// With sequential layout, X sits at byte offset 0 and Y at offset 4, as two 32-bit ints.
        /// </summary>
        public int X;
        public int Y;
    }
}
