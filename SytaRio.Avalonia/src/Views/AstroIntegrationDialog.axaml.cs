/*
 * Builds the integration settings dialog's whole visual tree in code: a window without system
 * decorations holding a themed frame whose three-row grid carries a custom title bar, a scrolling
 * body and a footer with Cancel and Start. The body puts integration method and output options in
 * a left column, colour and star cleanup options in a right column, and a scratch folder picker
 * spanning both columns underneath. Each builder assigns the matching internal field and registers
 * the control under a name in one shared NameScope, which InitializeComponent attaches to the
 * window and completes only after every builder has run. All visible text goes through BindTr so
 * it follows the current language, brushes go through BindResource so they follow resource
 * changes, and source-less bindings such as HasPreviousSettings, CanStart, ScratchWatermark and
 * ScratchInfo resolve against the window's DataContext.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using SytaRio.App.Avalonia.Localization;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace SytaRio.App.Avalonia.Views;

public partial class AstroIntegrationDialog : Window, INotifyPropertyChanged
{
    /// <summary>
    /// These fields are assigned only while InitializeComponent builds the tree; the null!
    /// initialisers mean any access before that call sees null rather than a control.
    /// </summary>
    internal RadioButton MethodSigmaClip = null!;
    internal RadioButton MethodWeightedMean = null!;
    internal RadioButton MethodMedian = null!;
    internal RadioButton MethodMean = null!;
    internal Slider ClipSigmaSlider = null!;
    internal CheckBox UseWeightsCheck = null!;
    internal CheckBox UseAiCheck = null!;
    internal CheckBox ExcludeRejectedCheck = null!;
    internal CheckBox RejectionMapCheck = null!;
    internal CheckBox FitsCheck = null!;
    internal CheckBox TiffCheck = null!;
    internal CheckBox CameraWhiteBalanceCheck = null!;
    internal ComboBox SkyColourBox = null!;
    /// <summary>
    /// The four controls of each percentage row (down button, slider, up button, text box) come
    /// back from one CreateStepRow call through out parameters, so they are assigned together.
    /// </summary>
    internal Button ColourBoostDown = null!;
    internal Slider ColourBoostSlider = null!;
    internal Button ColourBoostUp = null!;
    internal TextBox ColourBoostBox = null!;
    internal Button TightenDown = null!;
    internal Slider TightenSlider = null!;
    internal Button TightenUp = null!;
    internal TextBox TightenBox = null!;
    internal CheckBox RemoveTrailsCheck = null!;
    internal Button EccentricityDown = null!;
    internal Slider EccentricitySlider = null!;
    internal Button EccentricityUp = null!;
    internal TextBox EccentricityBox = null!;
    internal CheckBox RemoveVignettingCheck = null!;
    internal CheckBox RemoveLightPollutionCheck = null!;
    internal CheckBox CurvedBackgroundCheck = null!;
    internal Button SkySuppressionDown = null!;
    internal Slider SkySuppressionSlider = null!;
    internal Button SkySuppressionUp = null!;
    internal TextBox SkySuppressionBox = null!;
    internal TextBox ScratchBox = null!;

    /// <summary>
    /// One NameScope is created first and passed to every builder that registers named controls; it
    /// is attached and completed only at the end, once all names are in it. The title uses a
    /// translation binding, and the height follows the content while the width is fixed at 1024
    /// with 900 as the floor.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        BindTr(this, TitleProperty, "Astro_Integrate_Title");
        SystemDecorations = SystemDecorations.None;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        Width = 1024;
        SizeToContent = SizeToContent.Height;
        MinWidth = 900;

        var frame = new Border { BorderThickness = new Thickness(1) };
        BindResource(frame, Border.BackgroundProperty, "AppWindowBackgroundBrush");
        BindResource(frame, Border.BorderBrushProperty, "AppWindowBorderBrush");
        Content = frame;

        var root = new Grid { RowDefinitions = new RowDefinitions("32,*,Auto") };
        frame.Child = root;

        root.Children.Add(CreateTitleBar());
        root.Children.Add(CreateBody(nameScope));
        root.Children.Add(CreateFooter());

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// With SystemDecorations set to None there is no native caption, so this bar supplies both the
    /// title text and the close button.
    /// </summary>
    private Border CreateTitleBar()
    {
        var titleBar = new Border();
        Grid.SetRow(titleBar, 0);
        BindResource(titleBar, Border.BackgroundProperty, "AppTitleBarBackgroundBrush");

        // The transparent background makes the empty area of the grid hit-testable; with no
        // background, pointer presses between the title and the button would not reach the grid's
        // PointerPressed handler.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Background = Brushes.Transparent
        };
        grid.PointerPressed += TitleBar_PointerPressed;
        titleBar.Child = grid;

        var title = new TextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        };
        BindResource(title, TextBlock.ForegroundProperty, "AppTitleBarForegroundBrush");
        BindTr(title, TextBlock.TextProperty, "Astro_Integrate_Title");
        grid.Children.Add(title);

        // The close button shares CancelButton_Click with the footer's Cancel button, so closing
        // with the X and cancelling take the same path.
        var closeButton = new Button();
        Grid.SetColumn(closeButton, 1);
        closeButton.Classes.Add("title-bar-button");
        closeButton.Classes.Add("title-bar-close-button");
        BindTr(closeButton, ToolTip.TipProperty, "Common_Close");
        closeButton.Click += CancelButton_Click;

        // The path draws an X from 3 to 13 on each axis, spanning 10 units; Stretch.Uniform scales
        // that shape to fill the 12 by 12 box, so the coordinates only set proportions.
        var closeIcon = new ShapePath
        {
            Width = 12,
            Height = 12,
            Data = Geometry.Parse("M 3,3 L 13,13 M 13,3 L 3,13")
        };
        BindResource(closeIcon, Shape.StrokeProperty, "AppTitleBarForegroundBrush");
        closeIcon.StrokeThickness = 1.5;
        closeIcon.Stretch = Stretch.Uniform;
        closeButton.Content = closeIcon;
        grid.Children.Add(closeButton);

        return titleBar;
    }

    /// <summary>
    /// The body has an Auto row for the previous-settings notice and a star row for the scroller,
    /// so the notice stays visible while the options scroll beneath it.
    /// </summary>
    private Grid CreateBody(NameScope nameScope)
    {
        var body = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetRow(body, 1);

        var previousSettingsText = new TextBlock();
        BindTr(previousSettingsText, TextBlock.TextProperty, "Astro_Integrate_PreviousSettings");
        // This notice is shown only while the DataContext's HasPreviousSettings is true; when it
        // is hidden, the Auto row shrinks to zero height.
        previousSettingsText.Bind(Visual.IsVisibleProperty, new Binding("HasPreviousSettings"));
        previousSettingsText.Margin = new Thickness(18, 12, 18, 0);
        previousSettingsText.FontSize = 11;
        previousSettingsText.TextWrapping = TextWrapping.Wrap;
        BindResource(previousSettingsText, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        body.Children.Add(previousSettingsText);

        // Disabling horizontal scrolling keeps the content at the viewport width, so wrapping text
        // wraps instead of extending sideways.
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetRow(scroller, 1);
        body.Children.Add(scroller);

        // Column and row use: the left column sits at row 0 column 0, the right column at row 0
        // column 1, and the scratch section in row 1 spans both columns.
        var content = new Grid
        {
            Margin = new Thickness(18, 14, 18, 14),
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        scroller.Content = content;

        content.Children.Add(CreateLeftColumn(nameScope));
        content.Children.Add(CreateRightColumn(nameScope));
        content.Children.Add(CreateScratchSection(nameScope));

        return body;
    }

    private StackPanel CreateLeftColumn(NameScope nameScope)
    {
        var column = new StackPanel { Spacing = 14 };
        Grid.SetRow(column, 0);
        Grid.SetColumn(column, 0);

        var methodPanel = new StackPanel { Spacing = 6 };
        methodPanel.Children.Add(CreateHeading("Astro_Integrate_Method"));
        // All four radio buttons share the group name Method, so checking one clears the others;
        // sigma clipping is the only one created checked.
        MethodSigmaClip = CreateMethodButton(nameScope, "MethodSigmaClip", "Astro_Integrate_Method_SigmaClip", true);
        methodPanel.Children.Add(MethodSigmaClip);
        MethodWeightedMean = CreateMethodButton(nameScope, "MethodWeightedMean", "Astro_Integrate_Method_WeightedMean", false);
        methodPanel.Children.Add(MethodWeightedMean);
        MethodMedian = CreateMethodButton(nameScope, "MethodMedian", "Astro_Integrate_Method_Median", false);
        methodPanel.Children.Add(MethodMedian);
        MethodMean = CreateMethodButton(nameScope, "MethodMean", "Astro_Integrate_Method_Mean", false);
        methodPanel.Children.Add(MethodMean);
        column.Children.Add(methodPanel);

        var clipPanel = new StackPanel { Spacing = 4 };
        // The whole clipping panel, slider included, is enabled only while the sigma-clip radio
        // button is checked.
        BindEnabledTo(clipPanel, MethodSigmaClip);
        clipPanel.Children.Add(CreateHeading("Astro_Integrate_ClipSigma"));
        var clipGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // The slider runs from 1.5 to 6 and snaps to 0.5 steps, giving ten positions (1.5, 2.0, up
        // to 6.0); it starts at 3.
        ClipSigmaSlider = Register(nameScope, new Slider(), "ClipSigmaSlider");
        ClipSigmaSlider.Minimum = 1.5;
        ClipSigmaSlider.Maximum = 6;
        ClipSigmaSlider.Value = 3;
        ClipSigmaSlider.TickFrequency = 0.5;
        ClipSigmaSlider.IsSnapToTickEnabled = true;
        BindTr(ClipSigmaSlider, ToolTip.TipProperty, "Astro_Integrate_ClipSigma_Tip");
        clipGrid.Children.Add(ClipSigmaSlider);
        var clipValue = new TextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 34
        };
        Grid.SetColumn(clipValue, 1);
        // The label reads the slider's Value with one decimal, so 3 is shown as 3.0 and 4.5 as
        // 4.5; MinWidth 34 keeps the column from changing width as the digits change.
        clipValue.Bind(TextBlock.TextProperty, new Binding(nameof(Slider.Value))
        {
            Source = ClipSigmaSlider,
            StringFormat = "{0:0.0}"
        });
        clipGrid.Children.Add(clipValue);
        clipPanel.Children.Add(clipGrid);
        column.Children.Add(clipPanel);

        var optionsPanel = new StackPanel { Spacing = 6 };
        UseWeightsCheck = CreateCheckBox(nameScope, "UseWeightsCheck", "Astro_Integrate_UseWeights", null, true);
        optionsPanel.Children.Add(UseWeightsCheck);
        // This box is built by hand instead of with CreateCheckBox so it can be bound to
        // UseWeightsCheck: it is enabled only while weights are on. Disabling does not clear it,
        // so it may still read as checked while UseWeightsCheck is off.
        UseAiCheck = Register(nameScope, new CheckBox(), "UseAiCheck");
        UseAiCheck.IsChecked = true;
        BindEnabledTo(UseAiCheck, UseWeightsCheck);
        BindTr(UseAiCheck, ContentControl.ContentProperty, "Astro_Integrate_UseAi");
        BindTr(UseAiCheck, ToolTip.TipProperty, "Astro_Integrate_UseAi_Tip");
        optionsPanel.Children.Add(UseAiCheck);
        ExcludeRejectedCheck = CreateCheckBox(nameScope, "ExcludeRejectedCheck", "Astro_Integrate_ExcludeRejected", "Astro_Integrate_ExcludeRejected_Tip", false);
        optionsPanel.Children.Add(ExcludeRejectedCheck);
        RejectionMapCheck = CreateCheckBox(nameScope, "RejectionMapCheck", "Astro_Integrate_RejectionMap", "Astro_Integrate_RejectionMap_Tip", false);
        optionsPanel.Children.Add(RejectionMapCheck);
        column.Children.Add(optionsPanel);

        var formatsPanel = new StackPanel { Spacing = 6 };
        formatsPanel.Children.Add(CreateHeading("Astro_Integrate_Formats"));
        FitsCheck = CreateCheckBox(nameScope, "FitsCheck", "Astro_Integrate_Format_Fits", null, true);
        formatsPanel.Children.Add(FitsCheck);
        TiffCheck = CreateCheckBox(nameScope, "TiffCheck", "Astro_Integrate_Format_Tiff", null, true);
        formatsPanel.Children.Add(TiffCheck);
        column.Children.Add(formatsPanel);

        return column;
    }

    private StackPanel CreateRightColumn(NameScope nameScope)
    {
        var column = new StackPanel
        {
            Margin = new Thickness(24, 0, 0, 0),
            Spacing = 14
        };
        Grid.SetRow(column, 0);
        Grid.SetColumn(column, 1);

        var colourPanel = new StackPanel { Spacing = 6 };
        colourPanel.Children.Add(CreateHeading("Astro_Integrate_Colour"));

        CameraWhiteBalanceCheck = CreateCheckBox(nameScope, "CameraWhiteBalanceCheck", "Astro_Integrate_CameraWb", "Astro_Integrate_CameraWb_Tip", true);
        colourPanel.Children.Add(CameraWhiteBalanceCheck);

        var skyColourRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var skyColourLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        BindTr(skyColourLabel, TextBlock.TextProperty, "Astro_Integrate_SkyColour");
        skyColourRow.Children.Add(skyColourLabel);
        // Item order sets the indices: 0 is Off, 1 is Grey and 2 is NightBlue. Index 0 is selected
        // at start, so any code reading SelectedIndex depends on this order.
        SkyColourBox = Register(nameScope, new ComboBox(), "SkyColourBox");
        SkyColourBox.MinWidth = 190;
        BindTr(SkyColourBox, ToolTip.TipProperty, "Astro_Integrate_SkyColour_Tip");
        SkyColourBox.Items.Add(CreateComboItem("Astro_Integrate_SkyColour_Off"));
        SkyColourBox.Items.Add(CreateComboItem("Astro_Integrate_SkyColour_Grey"));
        SkyColourBox.Items.Add(CreateComboItem("Astro_Integrate_SkyColour_NightBlue"));
        SkyColourBox.SelectedIndex = 0;
        skyColourRow.Children.Add(SkyColourBox);
        colourPanel.Children.Add(skyColourRow);

        // The prefix sets the registered names, so ColourBoost gives ColourBoostDown,
        // ColourBoostSlider, ColourBoostUp and ColourBoostBox. This row runs from 0 to 300
        // percent, while the other step rows stop at 100.
        colourPanel.Children.Add(CreateStepRow(nameScope, "ColourBoost", "Astro_Integrate_ColourBoost", "Astro_Integrate_ColourBoost_Tip", 300,
            out ColourBoostDown, out ColourBoostSlider, out ColourBoostUp, out ColourBoostBox));

        colourPanel.Children.Add(CreateStepRow(nameScope, "Tighten", "Astro_Integrate_StarTightening", "Astro_Integrate_StarTightening_Tip", 100,
            out TightenDown, out TightenSlider, out TightenUp, out TightenBox));

        RemoveTrailsCheck = CreateCheckBox(nameScope, "RemoveTrailsCheck", "Astro_Integrate_RemoveTrails", "Astro_Integrate_RemoveTrails_Tip", false);
        colourPanel.Children.Add(RemoveTrailsCheck);

        colourPanel.Children.Add(CreateStepRow(nameScope, "Eccentricity", "Astro_Integrate_MaxEccentricity", "Astro_Integrate_MaxEccentricity_Tip", 100,
            out EccentricityDown, out EccentricitySlider, out EccentricityUp, out EccentricityBox));

        RemoveVignettingCheck = CreateCheckBox(nameScope, "RemoveVignettingCheck", "Astro_Integrate_RemoveVignetting", "Astro_Integrate_RemoveVignetting_Tip", false);
        colourPanel.Children.Add(RemoveVignettingCheck);

        RemoveLightPollutionCheck = CreateCheckBox(nameScope, "RemoveLightPollutionCheck", "Astro_Integrate_RemoveLightPollution", "Astro_Integrate_RemoveLightPollution_Tip", false);
        colourPanel.Children.Add(RemoveLightPollutionCheck);

        // Built by hand so it can be indented by 22 and enabled only while
        // RemoveLightPollutionCheck is checked.
        CurvedBackgroundCheck = Register(nameScope, new CheckBox(), "CurvedBackgroundCheck");
        CurvedBackgroundCheck.Margin = new Thickness(22, 0, 0, 0);
        BindEnabledTo(CurvedBackgroundCheck, RemoveLightPollutionCheck);
        BindTr(CurvedBackgroundCheck, ContentControl.ContentProperty, "Astro_Integrate_CurvedBackground");
        BindTr(CurvedBackgroundCheck, ToolTip.TipProperty, "Astro_Integrate_CurvedBackground_Tip");
        colourPanel.Children.Add(CurvedBackgroundCheck);

        var skySuppressionRow = CreateStepRow(nameScope, "SkySuppression", "Astro_Integrate_SkySuppression", "Astro_Integrate_SkySuppression_Tip", 100,
            out SkySuppressionDown, out SkySuppressionSlider, out SkySuppressionUp, out SkySuppressionBox);
        skySuppressionRow.Margin = new Thickness(22, 0, 0, 0);
        // Binding IsEnabled on the whole row disables the label, both step buttons, the slider and
        // the box together whenever light pollution removal is unchecked.
        BindEnabledTo(skySuppressionRow, RemoveLightPollutionCheck);
        colourPanel.Children.Add(skySuppressionRow);

        column.Children.Add(colourPanel);
        return column;
    }

    /// <summary>
    /// The scratch section occupies row 1 of the content grid and spans both columns; the top
    /// margin of 16 separates it from the taller of the two columns above.
    /// </summary>
    private StackPanel CreateScratchSection(NameScope nameScope)
    {
        var section = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        Grid.SetRow(section, 1);
        Grid.SetColumnSpan(section, 2);

        var scratchPanel = new StackPanel { Spacing = 4 };
        scratchPanel.Children.Add(CreateHeading("Astro_Integrate_Scratch"));

        var scratchGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        ScratchBox = Register(nameScope, new TextBox(), "ScratchBox");
        // The watermark comes from the DataContext's ScratchWatermark, and the info line below
        // comes from ScratchInfo.
        ScratchBox.Bind(TextBox.WatermarkProperty, new Binding("ScratchWatermark"));
        BindTr(ScratchBox, ToolTip.TipProperty, "Astro_Integrate_Scratch_Tip");
        scratchGrid.Children.Add(ScratchBox);

        // The browse button's text is a literal and does not go through BindTr, so it does not
        // change with the language.
        var browseButton = new Button
        {
            Margin = new Thickness(8, 0, 0, 0),
            Content = "..."
        };
        Grid.SetColumn(browseButton, 1);
        browseButton.Click += BrowseScratchButton_Click;
        scratchGrid.Children.Add(browseButton);
        scratchPanel.Children.Add(scratchGrid);

        var scratchInfo = new TextBlock();
        scratchInfo.Bind(TextBlock.TextProperty, new Binding("ScratchInfo"));
        scratchInfo.Opacity = 0.75;
        scratchInfo.FontSize = 11;
        scratchInfo.TextWrapping = TextWrapping.Wrap;
        scratchPanel.Children.Add(scratchInfo);

        section.Children.Add(scratchPanel);
        return section;
    }

    private Border CreateFooter()
    {
        var footer = new Border { Padding = new Thickness(18, 12, 18, 12) };
        Grid.SetRow(footer, 2);
        BindResource(footer, Border.BackgroundProperty, "AppPanelBackgroundBrush");

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };
        footer.Child = buttons;

        var cancelButton = new Button();
        BindTr(cancelButton, ContentControl.ContentProperty, "Common_Cancel");
        cancelButton.Click += CancelButton_Click;
        // IsCancel lets Escape raise this button's Click and IsDefault on Start lets Enter raise
        // Start's Click; Start is also enabled only while the DataContext's CanStart is true.
        cancelButton.IsCancel = true;
        buttons.Children.Add(cancelButton);

        var startButton = new Button();
        BindTr(startButton, ContentControl.ContentProperty, "Astro_Integrate_Start");
        startButton.Click += StartButton_Click;
        startButton.IsDefault = true;
        startButton.Bind(IsEnabledProperty, new Binding("CanStart"));
        buttons.Children.Add(startButton);

        return footer;
    }

    /// <summary>
    /// Builds one labelled percentage row and returns its four interactive controls through out
    /// parameters. The tooltip sits on the row itself, so hovering any part of it shows the text.
    /// The slider covers 0 to maximum in whole steps (SmallChange 1, LargeChange 10, snapping to
    /// ticks of 1) and starts at 0. This method does not link the slider, the buttons and the text
    /// box to each other.
    /// </summary>
    private static StackPanel CreateStepRow(NameScope nameScope, string prefix, string labelKey, string tipKey, double maximum,
        out Button down, out Slider slider, out Button up, out TextBox box)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        BindTr(row, ToolTip.TipProperty, tipKey);

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 2, 0)
        };
        BindTr(label, TextBlock.TextProperty, labelKey);
        row.Children.Add(label);

        // The step buttons are registered as prefix plus Down and prefix plus Up, and their arrow
        // icons come from the IconArrowLeftGeometry and IconArrowRightGeometry resources.
        down = CreateStepButton(nameScope, prefix + "Down", "Astro_Integrate_Step_Less", "IconArrowLeftGeometry");
        row.Children.Add(down);

        slider = Register(nameScope, new Slider(), prefix + "Slider");
        slider.Width = 190;
        slider.VerticalAlignment = VerticalAlignment.Center;
        slider.Minimum = 0;
        slider.Maximum = maximum;
        slider.Value = 0;
        slider.SmallChange = 1;
        slider.LargeChange = 10;
        slider.TickFrequency = 1;
        slider.IsSnapToTickEnabled = true;
        row.Children.Add(slider);

        up = CreateStepButton(nameScope, prefix + "Up", "Astro_Integrate_Step_More", "IconArrowRightGeometry");
        row.Children.Add(up);

        box = Register(nameScope, new TextBox(), prefix + "Box");
        box.Classes.Add("number");
        row.Children.Add(box);

        row.Children.Add(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Text = "%"
        });

        return row;
    }

    /// <summary>
    /// Registers the button under the given name, adds the icon and step style classes, and takes
    /// the icon geometry from a resource binding so it follows resource changes.
    /// </summary>
    private static Button CreateStepButton(NameScope nameScope, string name, string tipKey, string iconKey)
    {
        var button = Register(nameScope, new Button(), name);
        button.Classes.Add("icon");
        button.Classes.Add("step");
        BindTr(button, ToolTip.TipProperty, tipKey);

        var icon = new PathIcon();
        BindResource(icon, PathIcon.DataProperty, iconKey);
        button.Content = icon;
        return button;
    }

    /// <summary>
    /// IsChecked is set only when true; the other buttons keep the default unchecked state, and the
    /// shared group name makes the one checked button exclusive.
    /// </summary>
    private static RadioButton CreateMethodButton(NameScope nameScope, string name, string contentKey, bool isChecked)
    {
        var radioButton = Register(nameScope, new RadioButton(), name);
        radioButton.GroupName = "Method";
        if (isChecked)
            radioButton.IsChecked = true;
        BindTr(radioButton, ContentControl.ContentProperty, contentKey);
        return radioButton;
    }

    /// <summary>
    /// A null tipKey skips the tooltip binding entirely; IsChecked is set only when the caller asks
    /// for true.
    /// </summary>
    private static CheckBox CreateCheckBox(NameScope nameScope, string name, string contentKey, string? tipKey, bool isChecked)
    {
        var checkBox = Register(nameScope, new CheckBox(), name);
        if (isChecked)
            checkBox.IsChecked = true;
        BindTr(checkBox, ContentControl.ContentProperty, contentKey);
        if (tipKey != null)
            BindTr(checkBox, ToolTip.TipProperty, tipKey);
        return checkBox;
    }

    private static ComboBoxItem CreateComboItem(string contentKey)
    {
        var item = new ComboBoxItem();
        BindTr(item, ContentControl.ContentProperty, contentKey);
        return item;
    }

    private static TextBlock CreateHeading(string textKey)
    {
        var heading = new TextBlock();
        BindTr(heading, TextBlock.TextProperty, textKey);
        heading.FontWeight = FontWeight.SemiBold;
        return heading;
    }

    /// <summary>
    /// The element gets the same string as its Name and as its NameScope key, so a lookup by that
    /// name returns this instance. Registering a name already held by a different element throws,
    /// so every prefix and name passed in must be unique.
    /// </summary>
    private static T Register<T>(NameScope nameScope, T element, string name) where T : StyledElement
    {
        element.Name = name;
        nameScope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Binds the target's IsEnabled to the toggle's IsChecked, so the target turns on and off as
    /// the toggle changes.
    /// </summary>
    private static void BindEnabledTo(Control target, ToggleButton source)
    {
        target.Bind(IsEnabledProperty, new Binding(nameof(ToggleButton.IsChecked)) { Source = source });
    }

    /// <summary>
    /// ProvideValue builds a one-way binding to LocalizationService.Instance with an indexer path,
    /// for example Common_Cancel becomes [Common_Cancel], which is why the text follows language
    /// changes. The shown ProvideValue never reads the service provider, so passing null is
    /// tolerated. If building the binding throws, the key string comes back instead and is set as a
    /// fixed value.
    /// </summary>
    private static void BindTr(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        object value = new TrExtension(key).ProvideValue(null!);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// GetResourceObservable looks the key up through the control's resource chain and publishes a
    /// new value whenever that lookup result changes, so brushes and geometries follow resource
    /// changes made after the dialog is built.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }
}
