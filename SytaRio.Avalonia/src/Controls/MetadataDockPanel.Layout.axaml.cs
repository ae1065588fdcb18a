/*
 * Builds the metadata dock panel's whole visual tree in code. It lays out a header, a toolbar, a
 * tab control with the EXIF, IPTC, file, release, stock and AI tabs, a status line, and a progress
 * overlay. Most controls bind by path to the inherited DataContext, so the view model drives text,
 * visibility and enabled state. Brushes follow resource keys, and text comes from localization
 * keys through SetLocalized. Controls that other code reads back are registered by name in a
 * NameScope and fetched with FindControl. Small factory helpers build the repeated pieces: field
 * lists, tabs, icons, AI rows and the multi-select notice.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using SytaRio.App.Avalonia.Localization;

namespace SytaRio.App.Avalonia.Controls;

public partial class MetadataDockPanel : UserControl, INotifyPropertyChanged
{
    private Border? MetadataLoadingOverlay => this.FindControl<Border>("MetadataLoadingOverlay");

    /// <summary>
    /// Root rows are, in order: title, path, toolbar, field header, tab control (the only star row,
    /// so it takes spare height), and status line. The overlay spans all six rows with a high
    /// ZIndex, so while IsMetadataOperationInProgress is true it covers the panel and its progress
    /// card. The field template is added to Resources before the lists that use it are built.
    /// nameScope.Complete runs last, after every named control is registered.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        // Set before the tabs are added: adding them selects one, and its handler looks controls up.
        NameScope.SetNameScope(this, nameScope);

        IDataTemplate fieldRowTemplate = CreateFieldRowTemplate();
        Resources.Add("FieldRowTemplate", fieldRowTemplate);

        var root = new Grid
        {
            Margin = new Thickness(10),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto")
        };
        BindResource(root, Panel.BackgroundProperty, "AppWindowBackgroundBrush");
        Content = root;

        var titleText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("FileName"));
        root.Children.Add(titleText);

        var subtitleText = new TextBlock
        {
            Margin = new Thickness(0, 4, 0, 8),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 10
        };
        Grid.SetRow(subtitleText, 1);
        subtitleText.Bind(TextBlock.TextProperty, new Binding("FilePath"));
        BindResource(subtitleText, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        root.Children.Add(subtitleText);

        var toolbarBorder = new Border
        {
            Padding = new Thickness(8, 5, 8, 5),
            Margin = new Thickness(0, 0, 0, 8),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5)
        };
        Grid.SetRow(toolbarBorder, 2);
        BindResource(toolbarBorder, Border.BackgroundProperty, "AppSurfaceBackgroundBrush");
        BindResource(toolbarBorder, Border.BorderBrushProperty, "AppBorderBrush");
        toolbarBorder.Bind(IsEnabledProperty, new Binding("ShowMetadataFieldToolbar"));
        root.Children.Add(toolbarBorder);

        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        toolbarBorder.Child = toolbar;

        var viewLabel = new TextBlock
        {
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(viewLabel, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        SetLocalized(viewLabel, TextBlock.TextProperty, "MetadataDockPanel_View_Label");
        toolbar.Children.Add(viewLabel);

        var viewModeComboBox = new ComboBox
        {
            Name = "MetadataViewModeComboBox",
            Width = 110,
            Margin = new Thickness(0, 0, 8, 0)
        };
        nameScope.Register("MetadataViewModeComboBox", viewModeComboBox);
        viewModeComboBox.SelectionChanged += MetadataViewModeComboBox_SelectionChanged;
        var essentialsItem = new ComboBoxItem();
        SetLocalized(essentialsItem, ContentControl.ContentProperty, "MetadataDockPanel_View_Essentials");
        viewModeComboBox.Items.Add(essentialsItem);
        var allItem = new ComboBoxItem();
        SetLocalized(allItem, ContentControl.ContentProperty, "MetadataDockPanel_View_All");
        viewModeComboBox.Items.Add(allItem);
        toolbar.Children.Add(viewModeComboBox);

        var applyButton = new Button();
        applyButton.Classes.Add("icon");
        applyButton.Click += ApplyButton_Click;
        applyButton.Bind(IsEnabledProperty, new Binding("CanApplyMetadataChanges"));
        SetLocalized(applyButton, ToolTip.TipProperty, "MetadataDockPanel_Apply_Button");
        applyButton.Content = CreateIcon("IconApplyGeometry");
        toolbar.Children.Add(applyButton);

        var revertButton = new Button { Margin = new Thickness(6, 0, 0, 0) };
        revertButton.Classes.Add("icon");
        revertButton.Click += RevertButton_Click;
        revertButton.Bind(IsEnabledProperty, new Binding("CanApplyMetadataChanges"));
        SetLocalized(revertButton, ToolTip.TipProperty, "MetadataDockPanel_Revert_ToolTip");
        revertButton.Content = CreateIcon("IconRevertGeometry");
        toolbar.Children.Add(revertButton);

        var fieldHeader = new Grid
        {
            Margin = new Thickness(0, 0, 0, 6),
            ColumnDefinitions = new ColumnDefinitions("100,8,*")
        };
        Grid.SetRow(fieldHeader, 3);
        fieldHeader.Bind(IsVisibleProperty, new Binding("ShowMetadataFieldToolbar"));
        var fieldNameHeader = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 10
        };
        Grid.SetColumn(fieldNameHeader, 0);
        BindResource(fieldNameHeader, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        SetLocalized(fieldNameHeader, TextBlock.TextProperty, "MetadataDockPanel_FieldName_Header");
        fieldHeader.Children.Add(fieldNameHeader);
        root.Children.Add(fieldHeader);

        var tabControl = new TabControl { Name = "MetadataTabControl" };
        Grid.SetRow(tabControl, 4);
        nameScope.Register("MetadataTabControl", tabControl);
        BindResource(tabControl, TemplatedControl.BackgroundProperty, "AppWindowBackgroundBrush");
        BindResource(tabControl, TemplatedControl.BorderBrushProperty, "AppBorderBrush");
        tabControl.SelectionChanged += MetadataTabControl_SelectionChanged;
        root.Children.Add(tabControl);

        var exifGrid = new Grid();
        var exifList = CreateFieldList("ExifDisplayItems", fieldRowTemplate);
        exifList.Bind(IsVisibleProperty, new Binding("ShowExifTabContent"));
        exifGrid.Children.Add(exifList);
        exifGrid.Children.Add(CreateMultiSelectNotice("ShowExifLazyPlaceholder"));
        tabControl.Items.Add(CreateTab(SingleSectionExif, "MetadataDockPanel_Tab_Exif", exifGrid));

        var iptcGrid = new Grid();
        var iptcList = CreateFieldList("IptcDisplayItems", fieldRowTemplate);
        iptcList.Bind(IsVisibleProperty, new Binding("ShowIptcTabContent"));
        iptcGrid.Children.Add(iptcList);
        iptcGrid.Children.Add(CreateMultiSelectNotice("ShowIptcLazyPlaceholder"));
        tabControl.Items.Add(CreateTab(SingleSectionIptc, "MetadataDockPanel_Tab_Iptc", iptcGrid));

        tabControl.Items.Add(CreateTab(SingleSectionFile, "MetadataDockPanel_Tab_File", CreateFieldList("FileDisplayItems", fieldRowTemplate)));

        var releasePanel = new ReleaseImagePanel { Name = "ReleasePanel" };
        nameScope.Register("ReleasePanel", releasePanel);
        tabControl.Items.Add(CreateTab("Releases", "MetadataDockPanel_Tab_Releases", releasePanel));

        var stocksPanel = new StockImagePanel { Name = "StocksPanel" };
        nameScope.Register("StocksPanel", stocksPanel);
        tabControl.Items.Add(CreateTab("Stocks", "MetadataDockPanel_Tab_Stocks", stocksPanel));

        tabControl.Items.Add(CreateTab("AI", "MetadataDockPanel_Tab_Ai", CreateAiTabContent()));

        var statusBorder = new Border
        {
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(8, 6, 8, 6),
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(1)
        };
        Grid.SetRow(statusBorder, 5);
        BindResource(statusBorder, Border.BackgroundProperty, "AppSurfaceBackgroundBrush");
        BindResource(statusBorder, Border.BorderBrushProperty, "AppBorderBrush");
        var statusText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 10
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        statusBorder.Child = statusText;
        root.Children.Add(statusBorder);

        var overlay = new Border
        {
            ZIndex = 4000,
            Background = new ImmutableSolidColorBrush(0x7F000000)
        };
        Grid.SetRowSpan(overlay, 6);
        overlay.Bind(IsVisibleProperty, new Binding("IsMetadataOperationInProgress"));
        root.Children.Add(overlay);

        var overlayCard = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 320,
            Padding = new Thickness(18, 16, 18, 16),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1)
        };
        BindResource(overlayCard, Border.BackgroundProperty, "AppPanelBackgroundBrush");
        BindResource(overlayCard, Border.BorderBrushProperty, "AppBorderBrush");
        overlay.Child = overlayCard;

        var overlayContent = new StackPanel();
        overlayCard.Child = overlayContent;

        var applyingTitle = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold
        };
        SetLocalized(applyingTitle, TextBlock.TextProperty, "MetadataDockPanel_Applying");
        overlayContent.Children.Add(applyingTitle);

        var applyingMessage = new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        BindResource(applyingMessage, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        applyingMessage.Bind(TextBlock.TextProperty, new Binding("MetadataOperationStatusMessage"));
        overlayContent.Children.Add(applyingMessage);

        var applyingProgress = new ProgressBar
        {
            Margin = new Thickness(0, 12, 0, 0),
            Height = 12,
            Minimum = 0
        };
        applyingProgress.Bind(RangeBase.MaximumProperty, new Binding("MetadataOperationProgressMaximum"));
        applyingProgress.Bind(RangeBase.ValueProperty, new Binding("MetadataOperationProgressValue") { Mode = BindingMode.OneWay });
        overlayContent.Children.Add(applyingProgress);

        var applyingDetail = new TextBlock
        {
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindResource(applyingDetail, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        applyingDetail.Bind(TextBlock.TextProperty, new Binding("MetadataOperationProgressText"));
        overlayContent.Children.Add(applyingDetail);

        nameScope.Complete();
    }

    /// <summary>
    /// Three rows: the scrolling hint and result lists take the star row, and the status text and
    /// action buttons sit below it, so they stay visible while the list scrolls.
    /// </summary>
    private Grid CreateAiTabContent()
    {
        var aiGrid = new Grid { RowDefinitions = new RowDefinitions("*,Auto,Auto") };

        var aiScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(aiScroll, 0);
        BindResource(aiScroll, TemplatedControl.BackgroundProperty, "AppWindowBackgroundBrush");
        aiGrid.Children.Add(aiScroll);

        var aiContent = new StackPanel();
        aiScroll.Content = aiContent;

        var hintsTitle = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 6)
        };
        SetLocalized(hintsTitle, TextBlock.TextProperty, "MetadataDockPanel_Ai_PromptHints_Title");
        BindResource(hintsTitle, TextBlock.ForegroundProperty, "AppControlForegroundBrush");
        aiContent.Children.Add(hintsTitle);

        // The template discards its item argument and builds fresh controls; each row binds by
        // path against the AiMetadataRow that becomes its DataContext.
        var hintRows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<AiMetadataRow>((_, _) => CreateAiPromptHintRow())
        };
        hintRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("AiHintFields"));
        aiContent.Children.Add(hintRows);

        var locateButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 0, 4)
        };
        locateButton.Classes.Add("icon-text");
        locateButton.Bind(IsEnabledProperty, new Binding("CanLocatePlaceHint"));
        locateButton.Click += LocatePlaceButton_Click;
        SetLocalized(locateButton, ToolTip.TipProperty, "MetadataDockPanel_Ai_LocatePlaceFromGps_ToolTip");
        locateButton.Content = CreateIconText("IconLocationGeometry", "MetadataDockPanel_Ai_LocatePlaceFromGps_Button");
        aiContent.Children.Add(locateButton);

        var resultTitle = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 11,
            Margin = new Thickness(0, 8, 0, 6)
        };
        SetLocalized(resultTitle, TextBlock.TextProperty, "MetadataDockPanel_Ai_GeneratedResult_Title");
        BindResource(resultTitle, TextBlock.ForegroundProperty, "AppControlForegroundBrush");
        aiContent.Children.Add(resultTitle);

        var resultRows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<AiMetadataRow>((_, _) => CreateAiGeneratedRow())
        };
        resultRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("AiResultFields"));
        aiContent.Children.Add(resultRows);

        var aiStatusText = new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 0),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        // Row 1 of aiGrid, outside the ScrollViewer, so the AI status is not scrolled away with
        // the lists.
        Grid.SetRow(aiStatusText, 1);
        BindResource(aiStatusText, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        aiStatusText.Bind(TextBlock.TextProperty, new Binding("AiStatusMessage"));
        aiGrid.Children.Add(aiStatusText);

        var aiActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 10, 0, 0),
            Spacing = 8
        };
        Grid.SetRow(aiActions, 2);
        aiGrid.Children.Add(aiActions);

        var saveHintsButton = new Button { Padding = new Thickness(7, 5, 7, 5) };
        saveHintsButton.Classes.Add("icon");
        // Save is enabled only while HasAiPendingChanges is true. The generate button below has no
        // IsEnabled binding, so it is always clickable.
        saveHintsButton.Bind(IsEnabledProperty, new Binding("HasAiPendingChanges"));
        saveHintsButton.Click += ApplyAiButton_Click;
        SetLocalized(saveHintsButton, ToolTip.TipProperty, "MetadataDockPanel_Ai_SaveHints_Button");
        saveHintsButton.Content = CreateIcon("IconSaveGeometry");
        aiActions.Children.Add(saveHintsButton);

        var generateButton = new Button { Padding = new Thickness(7, 5, 7, 5) };
        generateButton.Classes.Add("icon");
        generateButton.Click += GenerateAiButton_Click;
        SetLocalized(generateButton, ToolTip.TipProperty, "MetadataDockPanel_Ai_GenerateWithAi_Button");
        generateButton.Content = CreateIcon("IconGenerateGeometry");
        aiActions.Children.Add(generateButton);

        var applyToIptcButton = new Button { Padding = new Thickness(10, 5, 10, 5) };
        applyToIptcButton.Classes.Add("icon-text");
        applyToIptcButton.Bind(IsEnabledProperty, new Binding("CanApplyAiToIptc"));
        applyToIptcButton.Click += ApplyAiToIptcButton_Click;
        SetLocalized(applyToIptcButton, ToolTip.TipProperty, "MetadataDockPanel_Ai_ApplyToIptc_Button");
        var applyToIptcContent = new StackPanel();
        applyToIptcContent.Children.Add(CreateIcon("IconApplyGeometry"));
        // The caption uses the SingleSectionIptc value itself, not a localization key, so it does
        // not change with the language.
        applyToIptcContent.Children.Add(new TextBlock { Text = SingleSectionIptc });
        applyToIptcButton.Content = applyToIptcContent;
        aiActions.Children.Add(applyToIptcButton);

        return aiGrid;
    }

    /// <summary>
    /// The notice shares a grid cell with a field list, and each has its own visibility binding, so
    /// the view model decides which of the two shows. The edit button starts the detailed load, and
    /// the loading text and bar appear only while IsDetailedMetadataTabsLoading is true.
    /// </summary>
    private Border CreateMultiSelectNotice(string isVisiblePath)
    {
        var notice = new Border
        {
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 4),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6)
        };
        BindResource(notice, Border.BackgroundProperty, "AppSurfaceBackgroundBrush");
        BindResource(notice, Border.BorderBrushProperty, "AppBorderBrush");
        notice.Bind(IsVisibleProperty, new Binding(isVisiblePath));

        var content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 340
        };
        notice.Child = content;

        var message = new TextBlock
        {
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        SetLocalized(message, TextBlock.TextProperty, "MetadataDockPanel_MultiSelect_Notice");
        content.Children.Add(message);

        var editButton = new Button
        {
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(12, 4, 12, 4)
        };
        editButton.Classes.Add("icon-text");
        editButton.Click += LoadDetailedMetadataTabsButton_Click;
        editButton.Bind(IsEnabledProperty, new Binding("CanLoadDetailedMetadataTabs"));
        SetLocalized(editButton, ToolTip.TipProperty, "MetadataDockPanel_EditSelectedFiles_Button");
        editButton.Content = CreateIconText("IconEditGeometry", "MetadataDockPanel_EditSelectedFiles_Button");
        content.Children.Add(editButton);

        var loadingText = new TextBlock
        {
            Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindResource(loadingText, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        SetLocalized(loadingText, TextBlock.TextProperty, "MetadataDockPanel_Loading");
        loadingText.Bind(IsVisibleProperty, new Binding("IsDetailedMetadataTabsLoading"));
        content.Children.Add(loadingText);

        // Indeterminate, because this load reports no count to bind a value to.
        var loadingBar = new ProgressBar
        {
            Margin = new Thickness(0, 8, 0, 0),
            Height = 10,
            IsIndeterminate = true
        };
        loadingBar.Bind(IsVisibleProperty, new Binding("IsDetailedMetadataTabsLoading"));
        content.Children.Add(loadingBar);

        return notice;
    }

    /// <summary>
    /// The ItemsSource path is resolved against the DataContext the list inherits, so the same
    /// helper serves the EXIF, IPTC and file lists.
    /// </summary>
    private static ScrollViewer CreateFieldList(string itemsPath, IDataTemplate template)
    {
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        BindResource(scroll, TemplatedControl.BackgroundProperty, "AppWindowBackgroundBrush");
        var items = new ItemsControl { ItemTemplate = template };
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        scroll.Content = items;
        return scroll;
    }

    /// <summary>
    /// The tag is what IsCurrentSingleSelectionSectionSelected reads back through
    /// ResolveTabSectionKey. Tags are the section constants or the literals "Releases", "Stocks"
    /// and "AI".
    /// </summary>
    private static TabItem CreateTab(object tag, string headerKey, object content)
    {
        var tab = new TabItem { Tag = tag };
        SetLocalized(tab, HeaderedContentControl.HeaderProperty, headerKey);
        tab.Content = content;
        return tab;
    }

    /// <summary>
    /// The geometry is looked up once and set as a plain value, so unlike BindResource it does not
    /// follow later resource changes.
    /// </summary>
    private PathIcon CreateIcon(string geometryKey)
    {
        var icon = new PathIcon();
        icon.SetValue(PathIcon.DataProperty, FindStaticResource(geometryKey));
        return icon;
    }

    private StackPanel CreateIconText(string geometryKey, string textKey)
    {
        var panel = new StackPanel();
        panel.Children.Add(CreateIcon(geometryKey));
        var text = new TextBlock();
        SetLocalized(text, TextBlock.TextProperty, textKey);
        panel.Children.Add(text);
        return panel;
    }

    /// <summary>
    /// Searches from this control first and then the application's resources; if neither has the
    /// key, the result is null.
    /// </summary>
    private object? FindStaticResource(string key) =>
        this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);

    /// <summary>
    /// GetResourceObservable pushes a new value whenever the resource under the key changes, for
    /// example on a theme switch, so the bound property follows it.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// TrExtension may yield a binding, which is attached so the text can follow a language change,
    /// or a plain value, which is set once.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        object? value = new TrExtension(key).ProvideValue(null!);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    // The controls InitializeComponent registers by name; null until it has run.
    private TabControl? MetadataTabControl => this.FindControl<TabControl>("MetadataTabControl");
    private ComboBox? MetadataViewModeComboBox => this.FindControl<ComboBox>("MetadataViewModeComboBox");
    private ReleaseImagePanel? ReleasePanel => this.FindControl<ReleaseImagePanel>("ReleasePanel");
    private StockImagePanel? StocksPanel => this.FindControl<StockImagePanel>("StocksPanel");

    /// <summary>One file shows its name; several show their count.</summary>
    private static string ResolveDisplayName(IReadOnlyList<string> paths) => paths.Count == 1
        ? Path.GetFileName(paths[0])
        : Localizer.TrFormat("MetadataDockPanel_FileName_MultipleSelection_Format", paths.Count);

    /// <summary>
    /// Adds the inner message only when it differs. For example, outer "Load failed" with inner
    /// "Access denied" gives "Load failed (Access denied)"; with no inner exception, or an
    /// identical message, only the outer text is returned.
    /// </summary>
    private static string DescribeLoadException(Exception ex)
        => ex.InnerException is { } inner && inner.Message != ex.Message
            ? $"{ex.Message} ({inner.Message})"
            : ex.Message;

    /// <summary>
    /// Maps the selected tab's tag through ResolveTabSectionKey and compares it ordinally, so case
    /// must match exactly.
    /// </summary>
    private bool IsCurrentSingleSelectionSectionSelected(string section)
        => string.Equals(
            ResolveTabSectionKey((MetadataTabControl?.SelectedItem as TabItem)?.Tag as string),
            section,
            StringComparison.Ordinal);

    /// <summary>The release panel loads itself with the selection; the tab is only marked loaded.</summary>
    private void LoadReleaseTabForSingleSelection() => _loadedSingleSelectionSections.Add(SingleSectionReleases);

    /// <summary>
    /// Only records the stock section in _loadedSingleSelectionSections; nothing is fetched here.
    /// </summary>
    private void LoadStockTabForSingleSelection() => _loadedSingleSelectionSections.Add(SingleSectionStocks);

    /// <summary>
    /// With recycling on, the ItemsControl can reuse a built row for another MetadataDisplayItem.
    /// The row therefore has to take its data from bindings, since the item argument is discarded.
    /// </summary>
    private IDataTemplate CreateFieldRowTemplate()
        => new FuncDataTemplate<MetadataDisplayItem>((_, _) => BuildFieldRow(null!), supportsRecycling: true);

    /// <summary>An editable prompt hint: label above a text box, several lines where the row allows.</summary>
    private static Control CreateAiPromptHintRow()
    {
        var row = new StackPanel { Margin = new Thickness(0, 0, 0, 6), Spacing = 2 };
        var label = new TextBlock { FontSize = 10 };
        BindResource(label, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        label.Bind(TextBlock.TextProperty, new Binding(nameof(AiMetadataRow.Label)));
        row.Children.Add(label);

        var box = new TextBox { FontSize = 10, TextWrapping = TextWrapping.Wrap };
        // TwoWay writes edits back into AiMetadataRow.Value, which is what the save and apply
        // actions work from.
        box.Bind(TextBox.TextProperty, new Binding(nameof(AiMetadataRow.Value)) { Mode = BindingMode.TwoWay });
        // Enter inserts a newline only for rows marked IsMultiline.
        box.Bind(TextBox.AcceptsReturnProperty, new Binding(nameof(AiMetadataRow.IsMultiline)));
        row.Children.Add(box);
        return row;
    }

    /// <summary>A generated value: label beside the read-only, selectable text.</summary>
    private static Control CreateAiGeneratedRow()
    {
        // The 100,8,* columns match the field header grid, so generated labels line up with the
        // field name column.
        var row = new Grid
        {
            Margin = new Thickness(0, 0, 0, 4),
            ColumnDefinitions = new ColumnDefinitions("100,8,*")
        };
        var label = new TextBlock { FontSize = 10, VerticalAlignment = VerticalAlignment.Top };
        BindResource(label, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        label.Bind(TextBlock.TextProperty, new Binding(nameof(AiMetadataRow.Label)));
        row.Children.Add(label);

        // Selectable so the user can copy a generated value. The Text binding is not TwoWay, so
        // this view does not write back to the row.
        var value = new SelectableTextBlock { FontSize = 10, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(value, 2);
        value.Bind(TextBlock.TextProperty, new Binding(nameof(AiMetadataRow.Value)));
        row.Children.Add(value);
        return row;
    }
}
