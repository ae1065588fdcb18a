/*
 * Builds the whole image analysis window in code. It has a borderless frame with a custom title
 * bar, and a preview pane where the image sits under an overlay canvas holding a crop rectangle
 * and its label. Beside it is a details pane of report sections with a loading overlay on top, and
 * below is a footer of action buttons. InitializeComponent puts these together through the Create
 * helpers, registers the preview controls in a NameScope and keeps them in fields. Most texts,
 * visibilities and lists bind by property path against the DataContext. Colors come from live
 * resource lookups through BindResource, and labels come from the localization extension through
 * SetLocalized.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SytaRio.App.Avalonia.Controls;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.Services;
using Path = Avalonia.Controls.Shapes.Path;

namespace SytaRio.App.Avalonia.Views;

public partial class ImageAnalysisWindow : Window, INotifyPropertyChanged
{
    enum AnalysisFlag
    {
        LooksLikeScreenshot,
        RequiresAttention,
        AspectRatioSuspicious,
        BorderArtifactDetected
    }

    /// <summary>
    /// These are assigned in CreatePreviewPanel while InitializeComponent runs; null! only silences
    /// the nullability warning, so reading them before that point yields null.
    /// </summary>
    private Grid PreviewHost = null!;
    private Image PreviewImage = null!;
    private Canvas OverlayCanvas = null!;
    private Rectangle CropOverlayRect = null!;
    private Border CropOverlayBadge = null!;

    /// <summary>
    /// Builds the visual tree by hand. It collects the names of the preview controls in one
    /// NameScope, attaches that scope to the window, and then calls Complete, so the names are
    /// attached only once every control is registered.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        SetLocalized(this, TitleProperty, "ImageAnalysisWindow_WindowTitle");
        SystemDecorations = SystemDecorations.None;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = 1240;
        Height = 860;
        MinWidth = 960;
        MinHeight = 680;

        var frame = new Border { BorderThickness = new Thickness(1) };
        BindResource(frame, Border.BorderBrushProperty, "AppWindowBorderBrush");
        Content = frame;

        var root = new Grid { RowDefinitions = new RowDefinitions("32,*,Auto") };
        BindResource(root, Panel.BackgroundProperty, "AppWindowBackgroundBrush");
        frame.Child = root;

        root.Children.Add(CreateTitleBar());
        root.Children.Add(CreateContentArea(nameScope));
        root.Children.Add(CreateFooter());

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private Control CreateTitleBar()
    {
        var titleBar = new Border();
        Grid.SetRow(titleBar, 0);
        BindResource(titleBar, Border.BackgroundProperty, "AppTitleBarBackgroundBrush");

        // The transparent background makes the whole empty area of the grid hit-testable, so a
        // press anywhere on the bar reaches TitleBar_PointerPressed and not just on the title
        // text.
        var titleGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Background = Brushes.Transparent
        };
        titleGrid.PointerPressed += TitleBar_PointerPressed;
        titleBar.Child = titleGrid;

        var titleText = new TextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        };
        BindResource(titleText, TextBlock.ForegroundProperty, "AppTitleBarForegroundBrush");
        // Binds to a Title property on the DataContext, not directly to the window's own
        // TitleProperty set above.
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        titleGrid.Children.Add(titleText);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(buttons, 1);
        // Buttons in a horizontal StackPanel appear in the order they are added, so maximize sits
        // left of close at the right edge of the bar.
        buttons.Children.Add(CreateTitleBarButton("MainWindow_TitleBar_MaximizeToolTip", "M 3,3 L 13,3 L 13,13 L 3,13 Z", MaximizeRestoreButton_Click, false));
        buttons.Children.Add(CreateTitleBarButton("Common_Close", "M 3,3 L 13,13 M 13,3 L 3,13", CloseButton_Click, true));
        titleGrid.Children.Add(buttons);

        return titleBar;
    }

    /// <summary>
    /// The icon is a path mini-language string parsed into a Geometry; Stretch.Uniform scales it to
    /// fit 12x12 whatever its raw coordinates, and a close button also gets an extra style class.
    /// </summary>
    private static Button CreateTitleBarButton(string toolTipKey, string iconData, EventHandler<RoutedEventArgs> onClick, bool isCloseButton)
    {
        var button = new Button();
        button.Classes.Add("title-bar-button");
        if (isCloseButton)
        {
            button.Classes.Add("title-bar-close-button");
        }

        SetLocalized(button, ToolTip.TipProperty, toolTipKey);
        button.Click += onClick;

        var icon = new Path
        {
            Width = 12,
            Height = 12,
            Data = Geometry.Parse(iconData),
            StrokeThickness = 1.5,
            Stretch = Stretch.Uniform
        };
        BindResource(icon, Shape.StrokeProperty, "AppTitleBarForegroundBrush");
        button.Content = icon;

        return button;
    }

    private Control CreateContentArea(NameScope nameScope)
    {
        // The columns give the preview three fifths and the details two fifths of the width left
        // after the 12-pixel gutter. At the 1240 default width, removing the 1-pixel frame and
        // 12-pixel margins on both sides leaves 1214, and removing the gutter leaves 1202, which
        // splits into about 721 and 481.
        var content = new Grid
        {
            Margin = new Thickness(12),
            ColumnDefinitions = new ColumnDefinitions("3*,12,2*")
        };
        Grid.SetRow(content, 1);

        content.Children.Add(CreatePreviewPanel(nameScope));
        content.Children.Add(CreateDetailsPanel());

        return content;
    }

    private Control CreatePreviewPanel(NameScope nameScope)
    {
        var previewBorder = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10)
        };
        Grid.SetColumn(previewBorder, 0);
        BindResource(previewBorder, Border.BackgroundProperty, "AppSurfaceBackgroundBrush");
        BindResource(previewBorder, Border.BorderBrushProperty, "AppBorderBrush");

        // PreviewHost is a single-cell grid, so the image and the overlay canvas stack in the same
        // area, with the canvas drawn above because it is added later.
        PreviewHost = new Grid { Name = "PreviewHost" };
        nameScope.Register("PreviewHost", PreviewHost);
        // Pointer press and release are handled on the host, not on the image, so they fire over
        // the whole preview area, including the letterbox space that Stretch.Uniform leaves around
        // the image.
        PreviewHost.SizeChanged += PreviewHost_SizeChanged;
        PreviewHost.PointerPressed += PreviewHost_PointerPressed;
        PreviewHost.PointerReleased += PreviewHost_PointerReleased;
        previewBorder.Child = PreviewHost;

        PreviewImage = new Image { Name = "PreviewImage", Stretch = Stretch.Uniform };
        nameScope.Register("PreviewImage", PreviewImage);
        // HighQuality interpolation smooths the bitmap when Uniform stretch scales it far from its
        // pixel size.
        RenderOptions.SetBitmapInterpolationMode(PreviewImage, BitmapInterpolationMode.HighQuality);
        PreviewHost.Children.Add(PreviewImage);

        // Turning off hit testing lets clicks on the crop rectangle or badge fall through to
        // PreviewHost's pointer handlers.
        OverlayCanvas = new Canvas { Name = "OverlayCanvas", IsHitTestVisible = false };
        nameScope.Register("OverlayCanvas", OverlayCanvas);
        PreviewHost.Children.Add(OverlayCanvas);

        // The rectangle and badge both start hidden. A Canvas places children by Canvas.Left and
        // Canvas.Top, defaulting to the top-left corner. Eight-digit colors here are #AARRGGBB, so
        // the leading byte gives a faint fill.
        CropOverlayRect = new Rectangle
        {
            Name = "CropOverlayRect",
            IsVisible = false,
            StrokeThickness = 3,
            RadiusX = 6,
            RadiusY = 6,
            Fill = Brush.Parse("#1400A3FF")
        };
        nameScope.Register("CropOverlayRect", CropOverlayRect);
        BindResource(CropOverlayRect, Shape.StrokeProperty, "AppSelectionBorderBrush");
        OverlayCanvas.Children.Add(CropOverlayRect);

        CropOverlayBadge = new Border
        {
            Name = "CropOverlayBadge",
            IsVisible = false,
            Padding = new Thickness(8, 4, 8, 4),
            CornerRadius = new CornerRadius(6),
            Background = Brush.Parse("#E6000000"),
            BorderBrush = Brush.Parse("#40FFFFFF"),
            BorderThickness = new Thickness(1)
        };
        nameScope.Register("CropOverlayBadge", CropOverlayBadge);
        OverlayCanvas.Children.Add(CropOverlayBadge);

        var badgeText = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeight.SemiBold
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("CropOverlayLabel"));
        CropOverlayBadge.Child = badgeText;

        return previewBorder;
    }

    /// <summary>
    /// The details pane uses an Auto header row over a scrolling row that fills the rest. The
    /// loading overlay is added last and spans both rows, so it draws over the header and the
    /// report.
    /// </summary>
    private Control CreateDetailsPanel()
    {
        var detailsBorder = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12)
        };
        Grid.SetColumn(detailsBorder, 2);
        BindResource(detailsBorder, Border.BackgroundProperty, "AppPanelBackgroundBrush");
        BindResource(detailsBorder, Border.BorderBrushProperty, "AppBorderBrush");

        var detailsGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        detailsBorder.Child = detailsGrid;

        var header = new StackPanel();
        var headerTitle = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.SemiBold
        };
        headerTitle.Bind(TextBlock.TextProperty, new Binding("FileName"));
        header.Children.Add(headerTitle);

        var headerSubtitle = new TextBlock
        {
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        BindResource(headerSubtitle, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        headerSubtitle.Bind(TextBlock.TextProperty, new Binding("SummaryLine"));
        header.Children.Add(headerSubtitle);
        detailsGrid.Children.Add(header);

        // Auto scroll visibility shows the vertical bar only when the error and report content is
        // taller than the space left under the header.
        var scrollViewer = new ScrollViewer
        {
            Margin = new Thickness(0, 12, 0, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetRow(scrollViewer, 1);
        detailsGrid.Children.Add(scrollViewer);

        var scrollContent = new StackPanel();
        scrollContent.Children.Add(CreateErrorPanel());
        scrollContent.Children.Add(CreateResultPanel());
        scrollViewer.Content = scrollContent;

        detailsGrid.Children.Add(CreateLoadingOverlay());

        return detailsBorder;
    }

    private static Control CreateErrorPanel()
    {
        // This panel is shown or hidden only through the IsErrorVisible binding; its title is
        // fixed localized text and its body is the bound ErrorMessage.
        var errorBorder = new Border
        {
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 12),
            CornerRadius = new CornerRadius(8),
            Background = Brush.Parse("#33B91C1C"),
            BorderBrush = Brush.Parse("#FFB91C1C"),
            BorderThickness = new Thickness(1)
        };
        errorBorder.Bind(Visual.IsVisibleProperty, new Binding("IsErrorVisible"));

        var errorStack = new StackPanel();
        var errorTitle = new TextBlock { FontWeight = FontWeight.SemiBold };
        SetLocalized(errorTitle, TextBlock.TextProperty, "ImageAnalysisWindow_Error_Title");
        errorStack.Children.Add(errorTitle);

        var errorMessage = new TextBlock
        {
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        errorMessage.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        errorStack.Children.Add(errorMessage);

        errorBorder.Child = errorStack;
        return errorBorder;
    }

    private Control CreateResultPanel()
    {
        // The transparent background keeps the report area hit-testable; its visibility depends
        // only on IsReportVisible, independent of the error panel.
        var resultBorder = new Border { Background = Brushes.Transparent };
        resultBorder.Bind(Visual.IsVisibleProperty, new Binding("IsReportVisible"));

        var resultStack = new StackPanel();
        resultBorder.Child = resultStack;

        // This is a 2x2 grid of label and value pairs. Inner margins of 8 on each side of the
        // column seam give a 16-pixel gap between columns, and the first row has an 8-pixel bottom
        // margin.
        var infoGrid = new Grid
        {
            Margin = new Thickness(0, 0, 0, 12),
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        infoGrid.Children.Add(CreateInfoCell("ImageAnalysisWindow_Label_AnalysisVersion", "AnalysisVersion", 0, 0, new Thickness(0, 0, 8, 8)));
        infoGrid.Children.Add(CreateInfoCell("ImageAnalysisWindow_Label_Provider", "ProviderText", 0, 1, new Thickness(8, 0, 0, 8)));
        infoGrid.Children.Add(CreateInfoCell("ImageAnalysisWindow_Label_Created", "CreatedText", 1, 0, new Thickness(0, 0, 8, 0)));
        infoGrid.Children.Add(CreateInfoCell("ImageAnalysisWindow_Label_FacesPresent", "FacesPresentText", 1, 1, new Thickness(8, 0, 0, 0)));
        resultStack.Children.Add(infoGrid);

        resultStack.Children.Add(CreateSectionHeader("ImageAnalysisWindow_Header_MainSubjects", new Thickness(0)));
        // Each list is paired with an empty hint. The hint shows when its HasNo flag is true,
        // which the binding reads from the DataContext and not from the list's item count.
        resultStack.Children.Add(CreateItemsList("Subjects", new FuncDataTemplate<DisplaySubject>((item, _) => CreateMainSubjectItem(item))));
        resultStack.Children.Add(CreateEmptyHint("HasNoSubjects", "ImageAnalysisWindow_Label_NoSubjects"));

        resultStack.Children.Add(CreateSectionHeader("ImageAnalysisWindow_Header_Composition", new Thickness(0, 18, 0, 0)));
        resultStack.Children.Add(CreateItemsList("CompositionObservations", new FuncDataTemplate<DisplayObservation>((item, _) => CreateCompositionItem(item))));
        resultStack.Children.Add(CreateEmptyHint("HasNoComposition", "ImageAnalysisWindow_Label_NoObservations"));

        resultStack.Children.Add(CreateSectionHeader("ImageAnalysisWindow_Header_Focus", new Thickness(0, 18, 0, 0)));
        resultStack.Children.Add(CreateSecondaryText("FocusSummaryLine", new Thickness(0, 8, 0, 0)));
        resultStack.Children.Add(CreateItemsList("FocusObservations", new FuncDataTemplate<DisplayObservation>((item, _) => CreateFocusItem(item))));
        resultStack.Children.Add(CreateEmptyHint("HasNoFocus", "ImageAnalysisWindow_Label_NoObservations"));

        resultStack.Children.Add(CreateSectionHeader("ImageAnalysisWindow_Header_Crop", new Thickness(0, 18, 0, 0)));
        resultStack.Children.Add(CreateCropPanel());

        resultStack.Children.Add(CreateSectionHeader("ImageAnalysisWindow_Header_EdgeArtifacts", new Thickness(0, 18, 0, 0)));
        resultStack.Children.Add(CreateItemsList("EdgeArtifactObservations", new FuncDataTemplate<DisplayObservation>((item, _) => CreateEdgeArtifactItem(item))));

        // The expander starts collapsed, so the technical strings render only after the user opens
        // it; its list margin is set after creation because CreateItemsList sets none.
        var technicalDetails = new Expander
        {
            Margin = new Thickness(0, 18, 0, 0),
            IsExpanded = false
        };
        SetLocalized(technicalDetails, HeaderedContentControl.HeaderProperty, "ImageAnalysisWindow_Header_TechnicalDetails");
        var technicalList = CreateItemsList("TechnicalDetails", new FuncDataTemplate<string>((item, _) => CreateTechnicalDetailItem(item)));
        technicalList.Margin = new Thickness(0, 8, 0, 0);
        technicalDetails.Content = technicalList;
        resultStack.Children.Add(technicalDetails);

        return resultBorder;
    }

    /// <summary>
    /// Places one label and value pair at the given grid cell. The label is fixed localized text,
    /// and the value binds to valuePath on the DataContext.
    /// </summary>
    private static Control CreateInfoCell(string labelKey, string valuePath, int row, int column, Thickness margin)
    {
        var cell = new StackPanel { Margin = margin };
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, column);

        var label = new TextBlock();
        BindResource(label, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        SetLocalized(label, TextBlock.TextProperty, labelKey);
        cell.Children.Add(label);

        var value = new TextBlock { FontWeight = FontWeight.SemiBold };
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));
        cell.Children.Add(value);

        return cell;
    }

    private static TextBlock CreateSectionHeader(string key, Thickness margin)
    {
        var header = new TextBlock
        {
            Margin = margin,
            FontSize = 16,
            FontWeight = FontWeight.SemiBold
        };
        SetLocalized(header, TextBlock.TextProperty, key);
        return header;
    }

    /// <summary>
    /// Each generated item's DataContext is its element of ItemsSource, which is how the templates'
    /// own path bindings resolve per item.
    /// </summary>
    private static ItemsControl CreateItemsList(string itemsPath, IDataTemplate itemTemplate)
    {
        var list = new ItemsControl { ItemTemplate = itemTemplate };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        return list;
    }

    /// <summary>
    /// The hint's visibility comes straight from the bound boolean at visiblePath, and its text is
    /// a fixed localized key.
    /// </summary>
    private static TextBlock CreateEmptyHint(string visiblePath, string key)
    {
        var hint = new TextBlock { Margin = new Thickness(0, 8, 0, 0) };
        hint.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        BindResource(hint, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        SetLocalized(hint, TextBlock.TextProperty, key);
        return hint;
    }

    private static TextBlock CreateSecondaryText(string textPath, Thickness margin)
    {
        var text = new TextBlock
        {
            Margin = margin,
            TextWrapping = TextWrapping.Wrap
        };
        BindResource(text, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        return text;
    }

    /// <summary>
    /// The FuncDataTemplate passes each item here. The cards bind by path, and those paths resolve
    /// against the item through the DataContext the ItemsControl gives each entry.
    /// </summary>
    private static Control CreateMainSubjectItem(DisplaySubject item) => BuildSubjectCard();

    private static Control CreateCompositionItem(DisplayObservation item) => CreateObservationCard();

    private static Control CreateFocusItem(DisplayObservation item) => CreateObservationCard();

    private static Control CreateEdgeArtifactItem(DisplayObservation item) => CreateObservationCard();

    /// <summary>A card for one observation; its fill and border come from the item, so safety findings show red.</summary>
    private static Control CreateObservationCard()
    {
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // nameof ties the binding paths to the DisplayObservation members, so renaming a member
        // updates the path instead of silently breaking it.
        message.Bind(TextBlock.TextProperty, new Binding(nameof(DisplayObservation.Message)));

        var card = new Border
        {
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(10),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = message
        };
        // Both brushes come from each observation, so cards in one list can differ in color while
        // sharing one layout.
        card.Bind(Border.BackgroundProperty, new Binding(nameof(DisplayObservation.BackgroundBrush)));
        card.Bind(Border.BorderBrushProperty, new Binding(nameof(DisplayObservation.BorderBrush)));
        return card;
    }

    /// <summary>
    /// The item is a plain string, so Text is assigned once with no binding and no change
    /// notification.
    /// </summary>
    private static Control CreateTechnicalDetailItem(string item)
    {
        var text = new TextBlock
        {
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Text = item
        };
        BindResource(text, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        return text;
    }

    /// <summary>
    /// Stacks four bound lines: the crop explanation in semi-bold, then summary, metrics and reason
    /// in the secondary color, each 6 pixels below the previous one.
    /// </summary>
    private static Control CreateCropPanel()
    {
        var cropBorder = new Border
        {
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(10),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8)
        };
        BindResource(cropBorder, Border.BackgroundProperty, "AppSurfaceBackgroundBrush");
        BindResource(cropBorder, Border.BorderBrushProperty, "AppBorderBrush");

        var cropStack = new StackPanel();
        var cropTitle = new TextBlock { FontWeight = FontWeight.SemiBold };
        cropTitle.Bind(TextBlock.TextProperty, new Binding("CropExplanation"));
        cropStack.Children.Add(cropTitle);
        cropStack.Children.Add(CreateSecondaryText("CropSummary", new Thickness(0, 6, 0, 0)));
        cropStack.Children.Add(CreateSecondaryText("CropMetrics", new Thickness(0, 6, 0, 0)));
        cropStack.Children.Add(CreateSecondaryText("CropReason", new Thickness(0, 6, 0, 0)));

        cropBorder.Child = cropStack;
        return cropBorder;
    }

    /// <summary>
    /// The overlay covers the whole details grid while IsLoadingVisible is true, dimming the report
    /// behind a centered 340-pixel card with a title, a status line and a progress bar.
    /// </summary>
    private static Control CreateLoadingOverlay()
    {
        var overlay = new Border
        {
            Background = Brush.Parse("#CC111111"),
            CornerRadius = new CornerRadius(10)
        };
        Grid.SetRowSpan(overlay, 2);
        overlay.Bind(Visual.IsVisibleProperty, new Binding("IsLoadingVisible"));

        var card = new Border
        {
            Width = 340,
            Padding = new Thickness(22),
            CornerRadius = new CornerRadius(12),
            Background = Brush.Parse("#F61B1B1B"),
            BorderBrush = Brush.Parse("#33FFFFFF"),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        overlay.Child = card;

        var cardStack = new StackPanel();
        card.Child = cardStack;

        var loadingTitle = new TextBlock
        {
            FontSize = 22,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Brushes.White
        };
        SetLocalized(loadingTitle, TextBlock.TextProperty, "ImageAnalysisWindow_Loading_Title");
        cardStack.Children.Add(loadingTitle);

        var loadingMessage = new TextBlock
        {
            Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Brush.Parse("#CCFFFFFF"),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        loadingMessage.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        cardStack.Children.Add(loadingMessage);

        // With Minimum 0 and Maximum 100, ProgressPercent reads directly as a percentage; for
        // example, 50 fills half the bar.
        var progress = new ProgressBar
        {
            Margin = new Thickness(0, 16, 0, 0),
            Height = 10,
            Minimum = 0,
            Maximum = 100
        };
        // RangeBase.Value binds two-way by default, so OneWay keeps the bar from writing its value
        // back to ProgressPercent.
        progress.Bind(RangeBase.ValueProperty, new Binding("ProgressPercent") { Mode = BindingMode.OneWay });
        cardStack.Children.Add(progress);

        return overlay;
    }

    private Control CreateFooter()
    {
        var footer = new Border
        {
            Padding = new Thickness(12),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        Grid.SetRow(footer, 2);
        BindResource(footer, Border.BackgroundProperty, "AppPanelBackgroundBrush");
        BindResource(footer, Border.BorderBrushProperty, "AppBorderBrush");

        // LastChildFill is false so the last-added autocrop button keeps its natural width instead
        // of stretching across the free space.
        var dock = new DockPanel { LastChildFill = false };
        footer.Child = dock;

        var status = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        BindResource(status, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        status.Bind(TextBlock.TextProperty, new Binding("FooterText"));
        // The status text has no Dock set, so it docks to the left by default.
        dock.Children.Add(status);

        var primaryButton = new Button { MinWidth = 96 };
        // Right-docked children stack inward in the order they are added, so the primary button
        // sits at the far right, trim to its left and autocrop left of trim.
        DockPanel.SetDock(primaryButton, Dock.Right);
        primaryButton.Click += PrimaryActionButton_Click;
        primaryButton.Bind(ContentControl.ContentProperty, new Binding("PrimaryActionText"));
        dock.Children.Add(primaryButton);

        var trimButton = CreateCropActionButton("CanTrimEdges", "TrimEdgesButtonText", TrimEdgesButton_Click);
        SetLocalized(trimButton, ToolTip.TipProperty, "ImageAnalysisWindow_TrimEdges_Tooltip");
        dock.Children.Add(trimButton);

        var autocropButton = CreateCropActionButton("CanAutocrop", "AutocropButtonText", AutocropButton_Click);
        // The autocrop tooltip repeats the bound button text, while the trim tooltip above is a
        // fixed localized string.
        autocropButton.Bind(ToolTip.TipProperty, new Binding("AutocropButtonText"));
        dock.Children.Add(autocropButton);

        return footer;
    }

    /// <summary>
    /// This is an instance method because FindResource searches from this window. The lookup runs
    /// once when the button is built, so if the resource is missing or is not a Geometry, the icon
    /// stays without data and later resource changes are not picked up.
    /// </summary>
    private Button CreateCropActionButton(string enabledPath, string textPath, EventHandler<RoutedEventArgs> onClick)
    {
        var button = new Button { Margin = new Thickness(0, 0, 8, 0) };
        DockPanel.SetDock(button, Dock.Right);
        button.Classes.Add("icon-text");
        // Enablement follows the bound boolean, so a button is disabled whenever its Can flag is
        // false.
        button.Bind(InputElement.IsEnabledProperty, new Binding(enabledPath));
        button.Click += onClick;

        var content = new StackPanel();
        var icon = new PathIcon();
        if (this.FindResource("IconCropGeometry") is Geometry geometry)
        {
            icon.Data = geometry;
        }
        content.Children.Add(icon);

        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        content.Children.Add(text);

        button.Content = content;
        return button;
    }

    /// <summary>
    /// GetResourceObservable pushes a new value whenever the resource at key changes or becomes
    /// reachable, so a theme swap recolors the target without rebuilding the tree.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// Runs the Tr markup extension outside XAML by giving it a hand-made service provider. If
    /// ProvideValue returns a binding, the property is bound to it; any other result is set as a
    /// fixed value.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new TrExtension(key).ProvideValue(new LocalizedValueTarget(target, property));
        if (value is IBinding binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    /// <summary>
    /// A minimal service provider for ProvideValue that reports the target object and property the
    /// extension is applied to.
    /// </summary>
    private sealed class LocalizedValueTarget : IServiceProvider, IProvideValueTarget
    {
        public LocalizedValueTarget(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        /// <summary>
        /// It returns itself for any type it implements, such as IProvideValueTarget or
        /// IServiceProvider, and null for every other service. A request for IProvideValueTarget
        /// yields this object, while one for an unrelated service yields null.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
