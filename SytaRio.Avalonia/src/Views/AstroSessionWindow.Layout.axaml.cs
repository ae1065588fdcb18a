/*
 * Builds the borderless session window in code: a custom title bar, an action toolbar, a session
 * list beside a frame grid, and a status bar. Controls take their enabled state, items and text
 * from bindings to property names on the data context, and their brushes from resource
 * observables. The fields hold controls that handlers use, and they are also registered in a name
 * scope so they can be found by name.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Diálogo modal para seleção e gerenciamento de sessões de imagem
/// </summary>
public partial class AstroSessionWindow : Window, INotifyPropertyChanged
{
    private ListBox SessionsList = null!;
    private DataGrid FramesGrid = null!;
    private MenuItem FramesCtxKeep = null!;
    private MenuItem FramesCtxReject = null!;
    private MenuItem FramesCtxClear = null!;
    private MenuItem FramesCtxOpen = null!;

    private void InitializeComponent()
    {
        Title = Tr("Astro_Window_Title");
        SystemDecorations = SystemDecorations.None;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = 1320;
        Height = 800;
        MinWidth = 1040;
        MinHeight = 620;

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("32,Auto,*,Auto")
        };
        BindResource(root, Panel.BackgroundProperty, "AppWindowBackgroundBrush");

        var windowBorder = new Border
        {
            BorderThickness = new Thickness(1),
            Child = root
        };
        BindResource(windowBorder, Border.BorderBrushProperty, "AppWindowBorderBrush");
        Content = windowBorder;

        // ── Barra de título ──────────────────────────────────────────────────
        var titleText = new TextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        };
        BindResource(titleText, TextBlock.ForegroundProperty, "AppTitleBarForegroundBrush");
        titleText.Bind(TextBlock.TextProperty, new Binding(nameof(Title)));

        var closeIcon = new ShapePath
        {
            Width = 12,
            Height = 12,
            Data = Geometry.Parse("M 3,3 L 13,13 M 13,3 L 3,13"),
            StrokeThickness = 1.5,
            Stretch = Stretch.Uniform
        };
        BindResource(closeIcon, ShapePath.StrokeProperty, "AppTitleBarForegroundBrush");

        var closeButton = new Button { Content = closeIcon };
        closeButton.Classes.Add("title-bar-button");
        closeButton.Click += CloseButton_Click;
        ToolTip.SetTip(closeButton, Tr("MainWindow_TitleBar_CloseToolTip"));

        var titleButtons = new StackPanel { Orientation = Orientation.Horizontal };
        titleButtons.Children.Add(closeButton);
        Grid.SetColumn(titleButtons, 1);

        var titleGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Background = Brushes.Transparent
        };
        titleGrid.PointerPressed += TitleBar_PointerPressed;
        titleGrid.Children.Add(titleText);
        titleGrid.Children.Add(titleButtons);

        var titleBar = new Border { Child = titleGrid };
        BindResource(titleBar, Border.BackgroundProperty, "AppTitleBarBackgroundBrush");
        Grid.SetRow(titleBar, 0);
        root.Children.Add(titleBar);

        // ── Barra de ações ───────────────────────────────────────────────────
        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };

        toolbar.Children.Add(CreateActionButton("Astro_Action_Scan", ScanButton_Click, "CanScan"));

        var analyseButton = CreateActionButton("Astro_Action_Analyse", AnalyseButton_Click, "HasSelectedSession");
        ToolTip.SetTip(analyseButton, Tr("Astro_Action_OnSession_Tip"));
        toolbar.Children.Add(analyseButton);

        var registerButton = CreateActionButton("Astro_Action_Register", RegisterButton_Click, "HasSelectedSession");
        ToolTip.SetTip(registerButton, Tr("Astro_Action_OnSession_Tip"));
        toolbar.Children.Add(registerButton);

        toolbar.Children.Add(CreateToolbarSeparator());

        var addSessionButton = CreateActionButton("Astro_Action_AddSession", AddSessionButton_Click, "CanAddSession");
        ToolTip.SetTip(addSessionButton, Tr("Astro_Action_AddSession_Tip"));
        toolbar.Children.Add(addSessionButton);

        var separateSessionButton = CreateActionButton("Astro_Action_SeparateSession", SeparateSessionButton_Click, "CanSeparateSession");
        ToolTip.SetTip(separateSessionButton, Tr("Astro_Action_SeparateSession_Tip"));
        toolbar.Children.Add(separateSessionButton);

        toolbar.Children.Add(CreateToolbarSeparator());

        var integrateButton = CreateActionButton("Astro_Action_Integrate", IntegrateButton_Click, "CanIntegrate");
        integrateButton.Bind(ToolTip.TipProperty, new Binding("IntegrationBlockedReason"));
        toolbar.Children.Add(integrateButton);

        toolbar.Children.Add(CreateToolbarSeparator());

        toolbar.Children.Add(CreateActionButton("Astro_Action_KeepSelected", KeepSelectedButton_Click, "HasSelection"));
        toolbar.Children.Add(CreateActionButton("Astro_Action_RejectSelected", RejectSelectedButton_Click, "HasSelection"));
        toolbar.Children.Add(CreateActionButton("Astro_Action_ClearChoices", ClearChoicesButton_Click, "HasSelectedSession"));

        var toolbarBorder = new Border
        {
            Padding = new Thickness(12, 10, 12, 10),
            Child = toolbar
        };
        BindResource(toolbarBorder, Border.BackgroundProperty, "AppPanelBackgroundBrush");
        Grid.SetRow(toolbarBorder, 1);
        root.Children.Add(toolbarBorder);

        // ── Área principal: sessões | frames ────────────────────────────────
        var mainGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("320,4,*"),
            Margin = new Thickness(12, 0, 12, 0)
        };
        Grid.SetRow(mainGrid, 2);

        var sessionsHeader = new TextBlock
        {
            Margin = new Thickness(8, 6, 8, 6),
            FontWeight = FontWeight.SemiBold,
            Text = Tr("Astro_Sessions_Header")
        };
        DockPanel.SetDock(sessionsHeader, Dock.Top);

        var sessionsEmpty = new TextBlock
        {
            Margin = new Thickness(8, 0, 8, 6),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
            Text = Tr("Astro_Sessions_Empty")
        };
        DockPanel.SetDock(sessionsEmpty, Dock.Top);
        sessionsEmpty.Bind(IsVisibleProperty, new Binding("HasNoSessions"));

        SessionsList = new ListBox { Name = "SessionsList" };
        SessionsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sessions"));
        SessionsList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSession"));
        SessionsList.SelectionChanged += SessionsList_SelectionChanged;
        SessionsList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildSessionListItem());

        var sessionsPanel = new DockPanel();
        sessionsPanel.Children.Add(sessionsHeader);
        sessionsPanel.Children.Add(sessionsEmpty);
        sessionsPanel.Children.Add(SessionsList);

        var sessionsBorder = new Border
        {
            BorderThickness = new Thickness(1),
            Child = sessionsPanel
        };
        BindResource(sessionsBorder, Border.BorderBrushProperty, "AppSeparatorBrush");
        Grid.SetColumn(sessionsBorder, 0);
        mainGrid.Children.Add(sessionsBorder);

        var splitter = new GridSplitter
        {
            Width = 4,
            Background = Brushes.Transparent
        };
        Grid.SetColumn(splitter, 1);
        mainGrid.Children.Add(splitter);

        FramesGrid = new DataGrid
        {
            Name = "FramesGrid",
            AutoGenerateColumns = false,
            CanUserResizeColumns = true,
            CanUserSortColumns = true,
            IsReadOnly = true,
            FrozenColumnCount = 1,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            SelectionMode = DataGridSelectionMode.Extended
        };
        FramesGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("Frames"));
        ScrollViewer.SetHorizontalScrollBarVisibility(FramesGrid, ScrollBarVisibility.Auto);
        FramesGrid.DoubleTapped += FramesGrid_DoubleTapped;
        FramesGrid.SelectionChanged += FramesGrid_SelectionChanged;

        FramesCtxKeep = new MenuItem { Name = "FramesCtxKeep", Header = Tr("Astro_Ctx_Keep") };
        FramesCtxKeep.Click += KeepSelectedButton_Click;
        FramesCtxReject = new MenuItem { Name = "FramesCtxReject", Header = Tr("Astro_Ctx_Reject") };
        FramesCtxReject.Click += RejectSelectedButton_Click;
        FramesCtxClear = new MenuItem { Name = "FramesCtxClear", Header = Tr("Astro_Ctx_ClearChoice") };
        FramesCtxClear.Click += ClearChoiceForSelection_Click;
        FramesCtxOpen = new MenuItem { Name = "FramesCtxOpen", Header = Tr("Astro_Ctx_OpenFrame") };
        FramesCtxOpen.Click += OpenFrameMenuItem_Click;

        var framesContextMenu = new ContextMenu();
        framesContextMenu.Opening += FramesContextMenu_Opening;
        framesContextMenu.Items.Add(FramesCtxKeep);
        framesContextMenu.Items.Add(FramesCtxReject);
        framesContextMenu.Items.Add(new Separator());
        framesContextMenu.Items.Add(FramesCtxClear);
        framesContextMenu.Items.Add(new Separator());
        framesContextMenu.Items.Add(FramesCtxOpen);
        FramesGrid.ContextMenu = framesContextMenu;

        FramesGrid.Columns.Add(CreateFrameColumn("Astro_Column_File", "FileName", 180));
        FramesGrid.Columns.Add(CreateFrameColumn("Astro_Column_Recommendation", "RecommendationText", 110));
        FramesGrid.Columns.Add(CreateFrameColumn("Astro_Column_Choice", "ChoiceText", 90));
        FramesGrid.Columns.Add(CreateFrameColumn("Astro_Column_Fwhm", "FwhmText", 110, "Fwhm"));
        FramesGrid.Columns.Add(CreateFrameColumn("Astro_Column_Eccentricity", "EccentricityText", 95, "Eccentricity"));
        FramesGrid.Columns.Add(CreateFrameColumn("Astro_Column_Coherence", "ElongationCoherenceText", 95, "ElongationCoherence"));
        FramesGrid.Columns.Add(CreateFrameColumn("Astro_Column_Stars", "StarCount", 80, "StarCount"));
        FramesGrid.Columns.Add(CreateFrameColumn("Astro_Column_Confidence", "ConfidenceText", 120, "Confidence"));
        FramesGrid.Columns.Add(CreateFrameColumn("Astro_Column_Background", "BackgroundText", 90, "Background"));
        FramesGrid.Columns.Add(CreateFrameColumn("Astro_Column_Snr", "SnrText", 80, "Snr"));
        FramesGrid.Columns.Add(CreateFrameColumn("Astro_Column_Gradient", "GradientText", 95, "GradientFraction"));
        FramesGrid.Columns.Add(CreateFrameColumn("Astro_Column_Shift", "ShiftText", 90, "Shift"));
        FramesGrid.Columns.Add(CreateFrameColumn("Astro_Column_Rotation", "RotationText", 95, "RotationDegrees"));
        FramesGrid.Columns.Add(CreateFrameColumn("Astro_Column_Residual", "ResidualText", 85, "ResidualRms"));
        FramesGrid.Columns.Add(CreateFrameColumn("Astro_Column_Weight", "WeightText", 80, "Weight"));

        var framesBorder = new Border
        {
            BorderThickness = new Thickness(1),
            Child = FramesGrid
        };
        BindResource(framesBorder, Border.BorderBrushProperty, "AppSeparatorBrush");
        Grid.SetColumn(framesBorder, 2);
        mainGrid.Children.Add(framesBorder);

        root.Children.Add(mainGrid);

        // ── Barra de status ──────────────────────────────────────────────────
        var statusText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));

        var statusDetailText = new TextBlock
        {
            Opacity = 0.75,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 3
        };
        statusDetailText.Bind(TextBlock.TextProperty, new Binding("ExplanationText"));

        var statusTexts = new StackPanel { Spacing = 2 };
        statusTexts.Children.Add(statusText);
        statusTexts.Children.Add(statusDetailText);

        var progressBar = new ProgressBar
        {
            Width = 220,
            Height = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Minimum = 0,
            Maximum = 1
        };
        Grid.SetColumn(progressBar, 1);
        progressBar.Bind(RangeBase.ValueProperty, new Binding("Progress"));
        progressBar.Bind(ProgressBar.IsIndeterminateProperty, new Binding("IsIndeterminate"));
        progressBar.Bind(IsVisibleProperty, new Binding("IsBusy"));

        var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        statusGrid.Children.Add(statusTexts);
        statusGrid.Children.Add(progressBar);

        var statusBorder = new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
            Child = statusGrid
        };
        BindResource(statusBorder, Border.BackgroundProperty, "AppPanelBackgroundBrush");
        Grid.SetRow(statusBorder, 3);
        root.Children.Add(statusBorder);

        var nameScope = new NameScope();
        nameScope.Register("SessionsList", SessionsList);
        nameScope.Register("FramesGrid", FramesGrid);
        nameScope.Register("FramesCtxKeep", FramesCtxKeep);
        nameScope.Register("FramesCtxReject", FramesCtxReject);
        nameScope.Register("FramesCtxClear", FramesCtxClear);
        nameScope.Register("FramesCtxOpen", FramesCtxOpen);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private static string Tr(string key) =>
        SytaRio.App.Avalonia.Localization.Localizer.Instance[key];

    /// <summary>
    /// Binding to the resource observable lets the brush follow later resource changes.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string resourceKey) =>
        control.Bind(property, control.GetResourceObservable(resourceKey));

    private static Button CreateActionButton(string textKey, EventHandler<RoutedEventArgs> onClick, string isEnabledPath)
    {
        var button = new Button { Content = Tr(textKey) };
        button.Click += onClick;
        button.Bind(IsEnabledProperty, new Binding(isEnabledPath));
        return button;
    }

    private static Border CreateToolbarSeparator()
    {
        var separator = new Border
        {
            Width = 1,
            Margin = new Thickness(4, 2, 4, 2)
        };
        BindResource(separator, Border.BackgroundProperty, "AppSeparatorBrush");
        return separator;
    }

    private static DataGridTextColumn CreateFrameColumn(string headerKey, string bindingPath, double width, string? sortMemberPath = null)
    {
        var column = new DataGridTextColumn
        {
            Width = new DataGridLength(width),
            Header = Tr(headerKey),
            Binding = new Binding(bindingPath)
        };
        // Given a sort path, the column sorts by that member, such as Fwhm, rather than by its
        // displayed text, such as FwhmText.
        if (sortMemberPath != null)
            column.SortMemberPath = sortMemberPath;
        return column;
    }
}
