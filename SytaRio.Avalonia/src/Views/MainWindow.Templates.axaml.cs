/*
 * Builds, in code, the controls that the main window uses as item templates and items panels: a
 * folder chevron, a breadcrumb segment, a two-column shortcut row and a recent-search button. Each
 * builder returns a new control tree whose bindings resolve against the item it is given as data
 * context. Secondary text and the chevron fill take their brush from a resource lookup, so they
 * follow that resource when it changes. The breadcrumb and recent-search builders attach instance
 * click handlers, which is why they are not static.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace SytaRio.App.Avalonia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Resource key for the secondary foreground brush. It is resolved through
    /// GetResourceObservable from the control's place in the tree, so the brush updates whenever
    /// the resource changes.
    /// </summary>
    private const string SecondaryForegroundBrushKey = "AppSecondaryForegroundBrush";

    /// <summary>文件夹展开箭头：透明底的 Border 内放一个名为 FolderChevron 的 Path。</summary>
    private static Control BuildFolderChevronTemplate(INameScope nameScope)
    {
        var chevron = new Path
        {
            Name = "FolderChevron",
            Width = 5.5,
            Height = 5.5,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Data = Geometry.Parse("M 1,0 10,10 l -9,10 -1,-1 L 8,10 -0,1 Z")
        };
        // Registers the chevron in the template's name scope so it can be found as
        // "FolderChevron". The registered name must match Name.
        nameScope.Register("FolderChevron", chevron);
        chevron.Bind(Shape.FillProperty, chevron.GetResourceObservable(SecondaryForegroundBrushKey));

        // A transparent background makes the whole border area hit-testable, not only the painted
        // pixels of the small path.
        return new Border
        {
            Background = Brushes.Transparent,
            Child = chevron
        };
    }

    /// <summary>横向排列的 ItemsPanel。</summary>
    private static Control BuildHorizontalItemsPanel()
    {
        return new StackPanel { Orientation = Orientation.Horizontal };
    }

    /// <summary>面包屑的一节：可点击的文件夹名 + 分隔符 "/"。</summary>
    private Control BuildBreadcrumbItem()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        var button = new Button
        {
            Padding = new Thickness(4, 0, 4, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        // An empty Binding puts the item itself into Tag, so BreadcrumbButton_Click can read the
        // clicked folder from the sender.
        button.Bind(Control.TagProperty, new Binding());
        button.Click += BreadcrumbButton_Click;

        var nameText = new TextBlock();
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        button.Content = nameText;
        panel.Children.Add(button);

        // A separator is added after every segment, including the last one.
        var separator = new TextBlock
        {
            Text = "/",
            Margin = new Thickness(6, 0, 6, 0)
        };
        separator.Bind(TextBlock.ForegroundProperty, separator.GetResourceObservable(SecondaryForegroundBrushKey));
        panel.Children.Add(separator);

        return panel;
    }

    /// <summary>两列行：左列等宽字体，右列次要前景色、超长省略。</summary>
    private static Control BuildShortcutRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 1, 0, 1)
        };

        var keyText = new TextBlock
        {
            FontFamily = new FontFamily("Consolas,Menlo,DejaVu Sans Mono,monospace")
        };
        Grid.SetColumn(keyText, 0);
        keyText.Bind(TextBlock.TextProperty, new Binding("Shortcut"));
        grid.Children.Add(keyText);

        var descriptionText = new TextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(descriptionText, 1);
        descriptionText.Bind(TextBlock.ForegroundProperty, descriptionText.GetResourceObservable(SecondaryForegroundBrushKey));
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
        grid.Children.Add(descriptionText);

        return grid;
    }

    /// <summary>最近搜索列表中的一项。</summary>
    private Control BuildRecentSearchItem()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            Padding = new Thickness(8, 5, 8, 5)
        };
        // Binds Content to the whole item, so the button shows that item as its content.
        button.Bind(ContentControl.ContentProperty, new Binding());
        button.Click += RecentSearchItem_Click;
        return button;
    }

    /// <summary>自动换行的 ItemsPanel。</summary>
    private static Control BuildWrapItemsPanel()
    {
        return new WrapPanel();
    }
}
