/*
 * Builds the release manager window's whole visual tree in code: InitializeComponent sets up a
 * borderless window with a four-row grid and fills it with a title bar, toolbar, body and status
 * bar, each of which places itself in its own row. Almost every shown value comes from one of
 * three sources: string-path bindings against the DataContext, theme brushes tracked through
 * resource observables, or localized text from TrExtension. The document list, the detail pane and
 * the empty hint share no fields. They coordinate only through bound properties such as
 * SelectedDocument and HasSelectedDocument, and every button forwards its Click to a handler on
 * the window.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Models;
using SytaRio.Services;
using IOPath = System.IO.Path;
using Path = Avalonia.Controls.Shapes.Path;

namespace SytaRio.App.Avalonia.Views;

public partial class ReleaseManagerWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Raised by this window itself, so the string paths bound below ("Documents", "CanRunMaintenance",
    /// "HasSelectedDocument" and the rest) resolve against whatever DataContext the window is
    /// given; a renamed property breaks its binding silently rather than at compile time.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Sets the window up as a borderless, owner-centred dialog and wires the four row builders
    /// into one layout grid.
    /// </summary>
    private void InitializeComponent()
    {
        SetLocalized(this, TitleProperty, "ReleaseManagerWindow_Title");
        SystemDecorations = SystemDecorations.None;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = 900;
        Height = 640;
        MinWidth = 780;
        MinHeight = 520;

        var root = new Border { BorderThickness = new Thickness(1) };
        BindResource(root, Border.BackgroundProperty, "AppWindowBackgroundBrush");
        BindResource(root, Border.BorderBrushProperty, "AppWindowBorderBrush");
        Content = root;

        var layout = new Grid { RowDefinitions = new RowDefinitions("32,Auto,*,Auto") };
        root.Child = layout;

        layout.Children.Add(BuildTitleBar());
        layout.Children.Add(BuildToolbar());
        layout.Children.Add(BuildBody());
        layout.Children.Add(BuildStatusBar());
    }

    private Control BuildTitleBar()
    {
        // Only a bottom border is drawn, which separates the title bar from the toolbar.
        var bar = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
        Grid.SetRow(bar, 0);
        BindResource(bar, Border.BackgroundProperty, "AppSurfaceBackgroundBrush");
        BindResource(bar, Border.BorderBrushProperty, "AppBorderBrush");

        // A transparent background, unlike a null one, makes the empty parts of the grid
        // hit-testable. Presses anywhere on the bar can then reach TitleBar_PointerPressed.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Background = Brushes.Transparent
        };
        // The handler is attached to the grid rather than the title text, so a press on the text
        // bubbles up to it as well.
        grid.PointerPressed += TitleBar_PointerPressed;
        bar.Child = grid;

        var title = new TextBlock
        {
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        };
        Grid.SetColumn(title, 0);
        BindResource(title, TextBlock.ForegroundProperty, "AppTitleBarForegroundBrush");
        // The title text uses the same key as the window Title, so the caption and the taskbar
        // title show the same string.
        SetLocalized(title, TextBlock.TextProperty, "ReleaseManagerWindow_Title");
        grid.Children.Add(title);

        var closeButton = new Button();
        Grid.SetColumn(closeButton, 1);
        closeButton.Classes.Add("title-bar-button");
        closeButton.Classes.Add("title-bar-close-button");
        SetLocalized(closeButton, ToolTip.TipProperty, "Common_Close");
        closeButton.Click += CloseButton_Click;

        // The geometry is two crossing strokes with no fill. Its 10-unit extent, from 3 to 13, is
        // scaled by Uniform stretch to fit the 12x12 box.
        var glyph = new Path
        {
            Width = 12,
            Height = 12,
            Data = Geometry.Parse("M 3,3 L 13,13 M 13,3 L 3,13"),
            StrokeThickness = 1.5,
            Stretch = Stretch.Uniform
        };
        // Path has no fill, so it is visible only through its stroke. Binding the stroke to the
        // theme brush keeps the glyph in step with the title text colour.
        BindResource(glyph, Shape.StrokeProperty, "AppTitleBarForegroundBrush");
        closeButton.Content = glyph;
        grid.Children.Add(closeButton);

        return bar;
    }

    private Control BuildToolbar()
    {
        var bar = new Border
        {
            Padding = new Thickness(10, 6, 10, 6),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        Grid.SetRow(bar, 1);
        BindResource(bar, Border.BackgroundProperty, "AppSurfaceBackgroundBrush");
        BindResource(bar, Border.BorderBrushProperty, "AppBorderBrush");

        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        bar.Child = panel;

        var importAsLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        SetLocalized(importAsLabel, TextBlock.TextProperty, "ReleaseManagerWindow_Av_ImportAs");
        panel.Children.Add(importAsLabel);

        // The kind picker takes its items from ReleaseKindOptions, and its selection lands in
        // ImportReleaseKind. SelectedItem binds two-way by default in Avalonia, so no mode is
        // passed here.
        var importKindBox = new ComboBox { Width = 150 };
        BindPath(importKindBox, ItemsControl.ItemsSourceProperty, "ReleaseKindOptions");
        BindPath(importKindBox, ComboBox.SelectedItemProperty, "ImportReleaseKind");
        panel.Children.Add(importKindBox);

        var importButton = new Button();
        importButton.Classes.Add("icon-text");
        importButton.Click += ImportButton_Click;
        SetLocalized(importButton, ToolTip.TipProperty, "ReleaseManagerWindow_Av_Import");
        importButton.Content = CreateIconTextContent("IconDownloadGeometry", "ReleaseManagerWindow_Av_Import");
        panel.Children.Add(importButton);

        // Refresh is icon-only. It uses the wider 8 px horizontal padding of toolbar buttons, not
        // the 7 px used by buttons in rows.
        panel.Children.Add(CreateIconButton("IconRefreshGeometry", "Common_Refresh", RefreshButton_Click, new Thickness(8, 4, 8, 4)));

        var subjectLibraryButton = new Button();
        subjectLibraryButton.Classes.Add("icon-text");
        subjectLibraryButton.Click += SubjectLibraryButton_Click;
        SetLocalized(subjectLibraryButton, ToolTip.TipProperty, "ReleaseManagerWindow_Av_SubjectLibrary");
        subjectLibraryButton.Content = CreateIconTextContent("IconFolderGeometry", "ReleaseManagerWindow_Av_SubjectLibrary");
        panel.Children.Add(subjectLibraryButton);

        // A 1 px wide border filled with the border brush acts as a vertical divider. It takes the
        // full row height because a horizontal StackPanel stretches its children vertically.
        var separator = new Border { Width = 1, Margin = new Thickness(4, 2, 4, 2) };
        BindResource(separator, Border.BackgroundProperty, "AppBorderBrush");
        panel.Children.Add(separator);

        var recheckStorageButton = CreateIconButton("IconSaveGeometry", "ReleaseManagerWindow_Av_RecheckStorage_ToolTip", RecheckStorageButton_Click, new Thickness(8, 4, 8, 4));
        // Both maintenance buttons below share CanRunMaintenance, so they are enabled and disabled
        // together.
        BindPath(recheckStorageButton, InputElement.IsEnabledProperty, "CanRunMaintenance");
        panel.Children.Add(recheckStorageButton);

        var recomputeValidationButton = CreateIconButton("IconApplyGeometry", "ReleaseManagerWindow_Av_RecomputeValidation_ToolTip", RecomputeValidationButton_Click, new Thickness(8, 4, 8, 4));
        BindPath(recomputeValidationButton, InputElement.IsEnabledProperty, "CanRunMaintenance");
        panel.Children.Add(recomputeValidationButton);

        return bar;
    }

    private Control BuildBody()
    {
        // Columns are a fixed 320 px list, a 12 px gutter and a detail area that fills the
        // remaining width.
        var body = new Grid
        {
            Margin = new Thickness(10),
            ColumnDefinitions = new ColumnDefinitions("320,12,*")
        };
        Grid.SetRow(body, 2);

        body.Children.Add(BuildDocumentList());
        body.Children.Add(BuildDocumentDetails());

        var emptyHint = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(emptyHint, 2);
        SetLocalized(emptyHint, TextBlock.TextProperty, "ReleaseManagerWindow_Av_EmptyHint");
        BindResource(emptyHint, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        // The empty hint and the detail scroller both sit in column 2 and bind to opposite values
        // of HasSelectedDocument. The leading "!" is Avalonia's binding negation, so while the
        // flag holds a bool exactly one of the two is visible.
        BindPath(emptyHint, Visual.IsVisibleProperty, "!HasSelectedDocument");
        body.Children.Add(emptyHint);

        return body;
    }

    private Control BuildDocumentList()
    {
        // Filters are docked to the top. The list, added last, fills the remaining space because
        // LastChildFill defaults to true. This gives the ListBox a bounded height, so it scrolls
        // instead of growing.
        var dock = new DockPanel();
        Grid.SetColumn(dock, 0);

        var filters = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(filters, Dock.Top);
        dock.Children.Add(filters);

        var searchBox = new TextBox();
        SetLocalized(searchBox, TextBox.WatermarkProperty, "ReleaseManagerWindow_Av_SearchWatermark");
        // TwoWay is given explicitly, so text typed in the box is written back to FilterText.
        BindPath(searchBox, TextBox.TextProperty, "FilterText", BindingMode.TwoWay);
        filters.Children.Add(searchBox);

        var statusFilterBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        BindPath(statusFilterBox, ItemsControl.ItemsSourceProperty, "QuickFilters");
        BindPath(statusFilterBox, ComboBox.SelectedItemProperty, "SelectedQuickFilter");
        filters.Children.Add(statusFilterBox);

        // The saved-search picker stretches across the star column. The save and delete buttons
        // take only the width they need.
        var savedSearchRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        filters.Children.Add(savedSearchRow);

        var savedSearchBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(savedSearchBox, 0);
        BindPath(savedSearchBox, ItemsControl.ItemsSourceProperty, "SavedSearches");
        BindPath(savedSearchBox, ComboBox.SelectedItemProperty, "SelectedSavedSearch");
        SetLocalized(savedSearchBox, ComboBox.PlaceholderTextProperty, "ReleaseManagerWindow_Av_SavedSearches");
        savedSearchRow.Children.Add(savedSearchBox);

        var saveSearchButton = CreateRowIconButton("IconSaveGeometry", "ReleaseManagerWindow_Av_SaveSearch_ToolTip", SaveSearchButton_Click);
        Grid.SetColumn(saveSearchButton, 1);
        savedSearchRow.Children.Add(saveSearchButton);

        var deleteSearchButton = CreateRowIconButton("IconDeleteGeometry", "ReleaseManagerWindow_Av_DeleteSearch_ToolTip", DeleteSearchButton_Click);
        Grid.SetColumn(deleteSearchButton, 2);
        savedSearchRow.Children.Add(deleteSearchButton);

        var documentList = new ListBox
        {
            ItemTemplate = new FuncDataTemplate<ReleaseDocumentRecord>((_, _) => BuildDocumentListItem())
        };
        BindPath(documentList, ItemsControl.ItemsSourceProperty, "Documents");
        BindPath(documentList, ListBox.SelectedItemProperty, "SelectedDocument");
        dock.Children.Add(documentList);

        return dock;
    }

    private Control BuildDocumentDetails()
    {
        var scroller = new ScrollViewer();
        Grid.SetColumn(scroller, 2);
        // The whole detail pane, including every link section, is hidden while no document is
        // selected.
        BindPath(scroller, Visual.IsVisibleProperty, "HasSelectedDocument");

        var details = new StackPanel { Spacing = 10 };
        scroller.Content = details;

        var summary = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        BindPath(summary, TextBlock.TextProperty, "SelectedDocumentMetaText");
        BindResource(summary, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        details.Children.Add(summary);

        details.Children.Add(BuildPreview());
        details.Children.Add(BuildLifecycleSection());

        // The three link sections share one layout. The arguments are a header key, the candidate
        // list and the selected candidate, its template, the attach and detach handlers, then the
        // linked list, its selected entry and its template.
        details.Children.Add(BuildLinkSection(
            "ReleaseManagerWindow_People",
            "AvailablePeople",
            "SelectedPersonToAttach",
            new FuncDataTemplate<ReleasePersonRecord>((_, _) => BuildAvailablePersonItem()),
            AttachDocumentPersonButton_Click,
            DetachDocumentPersonButton_Click,
            "DocumentPeople",
            "SelectedDocumentPerson",
            new FuncDataTemplate<ReleasePersonRecord>((_, _) => BuildDocumentPersonItem())));

        details.Children.Add(BuildLinkSection(
            "ReleaseManagerWindow_PropertySubjects",
            "AvailablePropertySubjects",
            "SelectedPropertyToAttach",
            new FuncDataTemplate<PropertySubjectRecord>((_, _) => BuildAvailablePropertySubjectItem()),
            AttachDocumentPropertyButton_Click,
            DetachDocumentPropertyButton_Click,
            "DocumentPropertySubjects",
            "SelectedDocumentProperty",
            new FuncDataTemplate<PropertySubjectRecord>((_, _) => BuildDocumentPropertySubjectItem())));

        details.Children.Add(BuildLinkSection(
            "ReleaseManagerWindow_Groups",
            "AvailableGroups",
            "SelectedGroupToAttach",
            new FuncDataTemplate<ReleaseGroupRecord>((_, _) => BuildAvailableGroupItem()),
            AttachDocumentGroupButton_Click,
            DetachDocumentGroupButton_Click,
            "DocumentGroups",
            "SelectedDocumentGroup",
            new FuncDataTemplate<ReleaseGroupRecord>((_, _) => BuildDocumentGroupItem())));

        return scroller;
    }

    private Control BuildPreview()
    {
        // The preview height is fixed at 180 px. ClipToBounds keeps the image inside the rounded
        // corners instead of drawing over them.
        var frame = new Border
        {
            Height = 180,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            ClipToBounds = true
        };
        BindResource(frame, Border.BackgroundProperty, "AppPreviewPlaceholderBrush");
        BindResource(frame, Border.BorderBrushProperty, "AppBorderBrush");

        // A plain Panel stacks the image and the message in the same space. Which one shows
        // depends on two separate bound flags, HasSelectedPreviewImage and ShowPreviewPlaceholder.
        var panel = new Panel();
        frame.Child = panel;

        // Uniform stretch keeps the image's aspect ratio within the 180 px frame.
        var image = new Image { Stretch = Stretch.Uniform };
        BindPath(image, Image.SourceProperty, "SelectedPreviewImage");
        BindPath(image, Visual.IsVisibleProperty, "HasSelectedPreviewImage");
        panel.Children.Add(image);

        var message = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(16)
        };
        BindPath(message, TextBlock.TextProperty, "PreviewPlaceholderText");
        BindPath(message, Visual.IsVisibleProperty, "ShowPreviewPlaceholder");
        BindResource(message, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        panel.Children.Add(message);

        return frame;
    }

    private Control BuildLifecycleSection()
    {
        var section = new StackPanel { Spacing = 6 };

        var header = new TextBlock { FontWeight = FontWeight.SemiBold };
        SetLocalized(header, TextBlock.TextProperty, "ReleaseManagerWindow_Lifecycle");
        section.Children.Add(header);

        var statusRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        section.Children.Add(statusRow);

        var statusLabel = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetColumn(statusLabel, 0);
        SetLocalized(statusLabel, TextBlock.TextProperty, "ReleaseManagerWindow_Field_Status");
        statusRow.Children.Add(statusLabel);

        // Status, the dates, the replacement and the notes all bind to *Draft or selection
        // properties. Nothing in this builder saves them; the Save button only raises
        // SaveDocumentButton_Click.
        var statusBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(statusBox, 1);
        BindPath(statusBox, ItemsControl.ItemsSourceProperty, "DocumentStatusOptions");
        BindPath(statusBox, ComboBox.SelectedItemProperty, "DocumentStatusDraft");
        statusRow.Children.Add(statusBox);

        var datesRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        section.Children.Add(datesRow);

        // Both dates are entered as plain text into EffectiveFromDraft and EffectiveToDraft, not
        // through a date picker.
        var effectiveFrom = CreateLabeledTextBox("ReleaseManagerWindow_Av_EffectiveFrom", "EffectiveFromDraft");
        Grid.SetColumn(effectiveFrom, 0);
        datesRow.Children.Add(effectiveFrom);

        var effectiveTo = CreateLabeledTextBox("ReleaseManagerWindow_Av_EffectiveTo", "EffectiveToDraft");
        Grid.SetColumn(effectiveTo, 2);
        datesRow.Children.Add(effectiveTo);

        var supersededPanel = new StackPanel { Spacing = 4 };
        // The superseded-by picker is shown only while IsReplacementSelectionEnabled is true. Its
        // items come from ReplacementDocuments, not from Documents.
        BindPath(supersededPanel, Visual.IsVisibleProperty, "IsReplacementSelectionEnabled");
        section.Children.Add(supersededPanel);

        var supersededLabel = new TextBlock { FontSize = 11 };
        SetLocalized(supersededLabel, TextBlock.TextProperty, "ReleaseManagerWindow_Av_SupersededBy");
        supersededPanel.Children.Add(supersededLabel);

        var supersededBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<ReleaseDocumentRecord>((_, _) => BuildSupersededByItem())
        };
        BindPath(supersededBox, ItemsControl.ItemsSourceProperty, "ReplacementDocuments");
        BindPath(supersededBox, ComboBox.SelectedItemProperty, "SelectedReplacementDocument");
        supersededPanel.Children.Add(supersededBox);

        var notesLabel = new TextBlock { FontSize = 11 };
        SetLocalized(notesLabel, TextBlock.TextProperty, "ReleaseManagerWindow_Av_IssuerNotes");
        section.Children.Add(notesLabel);

        // AcceptsReturn lets Enter insert a newline in the notes. MinHeight keeps the box a few
        // lines tall even when it is empty.
        var notesBox = new TextBox
        {
            AcceptsReturn = true,
            MinHeight = 56,
            TextWrapping = TextWrapping.Wrap
        };
        BindPath(notesBox, TextBox.TextProperty, "IssuerNotesDraft", BindingMode.TwoWay);
        section.Children.Add(notesBox);

        var saveButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        saveButton.Classes.Add("icon-text");
        saveButton.Click += SaveDocumentButton_Click;
        SetLocalized(saveButton, ToolTip.TipProperty, "ReleaseManagerWindow_Action_SaveChanges");
        saveButton.Content = CreateIconTextContent("IconSaveGeometry", "ReleaseManagerWindow_Action_SaveChanges");
        section.Children.Add(saveButton);

        return section;
    }

    /// <summary>
    /// Builds a picker-plus-list section for any kind of link. The path arguments are binding paths
    /// resolved against the DataContext, so a misspelled path leaves its control empty without any
    /// compile-time error.
    /// </summary>
    private Control BuildLinkSection(
        string headerKey,
        string availableItemsPath,
        string selectedAvailablePath,
        IDataTemplate availableTemplate,
        EventHandler<RoutedEventArgs> attachHandler,
        EventHandler<RoutedEventArgs> detachHandler,
        string linkedItemsPath,
        string selectedLinkedPath,
        IDataTemplate linkedTemplate)
    {
        var section = new StackPanel { Spacing = 6 };

        var header = new TextBlock { FontWeight = FontWeight.SemiBold };
        SetLocalized(header, TextBlock.TextProperty, headerKey);
        section.Children.Add(header);

        var pickerRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        section.Children.Add(pickerRow);

        var availableBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = availableTemplate
        };
        Grid.SetColumn(availableBox, 0);
        BindPath(availableBox, ItemsControl.ItemsSourceProperty, availableItemsPath);
        BindPath(availableBox, ComboBox.SelectedItemProperty, selectedAvailablePath);
        pickerRow.Children.Add(availableBox);

        // Attach and Detach each run only the handler passed in, so each section's buttons act on
        // that section's own kind of link.
        var attachButton = CreateRowIconButton("IconAttachGeometry", "Common_Attach", attachHandler);
        Grid.SetColumn(attachButton, 1);
        pickerRow.Children.Add(attachButton);

        var detachButton = CreateRowIconButton("IconDetachGeometry", "Common_Detach", detachHandler);
        Grid.SetColumn(detachButton, 2);
        pickerRow.Children.Add(detachButton);

        // MaxHeight 90 caps the linked list, so a long list scrolls inside its own section instead
        // of lengthening the outer detail scroller.
        var linkedList = new ListBox
        {
            MaxHeight = 90,
            ItemTemplate = linkedTemplate
        };
        BindPath(linkedList, ItemsControl.ItemsSourceProperty, linkedItemsPath);
        BindPath(linkedList, ListBox.SelectedItemProperty, selectedLinkedPath);
        section.Children.Add(linkedList);

        return section;
    }

    /// <summary>One document of the list: its name above its kind and status.</summary>
    private static Control BuildDocumentListItem()
    {
        // The small vertical margin separates adjacent documents in the list.
        var item = new StackPanel { Spacing = 2, Margin = new Thickness(0, 2, 0, 2) };

        // The ellipsis trims long names to the 320 px list column instead of wrapping them.
        var name = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        // nameof ties these paths to ReleaseDocumentRecord's members, so renaming those members
        // breaks the build here rather than the binding at runtime.
        BindPath(name, TextBlock.TextProperty, nameof(ReleaseDocumentRecord.DisplayName));
        item.Children.Add(name);

        var state = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var kind = new TextBlock { FontSize = 11 };
        BindPath(kind, TextBlock.TextProperty, nameof(ReleaseDocumentRecord.ReleaseKind));
        BindResource(kind, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        state.Children.Add(kind);
        var status = new TextBlock { FontSize = 11 };
        BindPath(status, TextBlock.TextProperty, nameof(ReleaseDocumentRecord.DocumentStatus));
        BindResource(status, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        state.Children.Add(status);
        item.Children.Add(state);

        return item;
    }

    /// <summary>
    /// Each template gets its own named builder, but all seven return the same DisplayName text
    /// block.
    /// </summary>
    private static Control BuildAvailablePersonItem() => BuildDisplayNameItem();

    private static Control BuildDocumentPersonItem() => BuildDisplayNameItem();

    private static Control BuildAvailablePropertySubjectItem() => BuildDisplayNameItem();

    private static Control BuildDocumentPropertySubjectItem() => BuildDisplayNameItem();

    private static Control BuildAvailableGroupItem() => BuildDisplayNameItem();

    private static Control BuildDocumentGroupItem() => BuildDisplayNameItem();

    private static Control BuildSupersededByItem() => BuildDisplayNameItem();

    /// <summary>People, property subjects, groups and documents all show their DisplayName.</summary>
    private static Control BuildDisplayNameItem()
    {
        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        // The path is a plain string, so it resolves at runtime against whatever item type is
        // bound. Any type with a DisplayName property works, and any type without one shows
        // nothing.
        BindPath(name, TextBlock.TextProperty, "DisplayName");
        return name;
    }

    private Control BuildStatusBar()
    {
        var bar = new Border
        {
            Padding = new Thickness(12, 6, 12, 6),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        // Row 3 is the Auto-sized bottom row, so the status bar is as tall as its text plus
        // padding.
        Grid.SetRow(bar, 3);
        BindResource(bar, Border.BackgroundProperty, "AppSurfaceBackgroundBrush");
        BindResource(bar, Border.BorderBrushProperty, "AppBorderBrush");

        var statusText = new TextBlock();
        // StatusText is read-only here; nothing in the window writes to it.
        BindPath(statusText, TextBlock.TextProperty, "StatusText");
        BindResource(statusText, TextBlock.ForegroundProperty, "AppSecondaryForegroundBrush");
        bar.Child = statusText;

        return bar;
    }

    /// <summary>
    /// Stacks a localized label above a text box that binds two-way to the given path. It is used
    /// for the two date drafts.
    /// </summary>
    private Control CreateLabeledTextBox(string labelKey, string textPath)
    {
        var panel = new StackPanel { Spacing = 4 };

        var label = new TextBlock { FontSize = 11 };
        SetLocalized(label, TextBlock.TextProperty, labelKey);
        panel.Children.Add(label);

        var textBox = new TextBox();
        BindPath(textBox, TextBox.TextProperty, textPath, BindingMode.TwoWay);
        panel.Children.Add(textBox);

        return panel;
    }

    /// <summary>
    /// Buttons in rows get 7 px padding instead of the toolbar's 8 px, plus a 6 px left margin that
    /// spaces them from the stretched combo box beside them.
    /// </summary>
    private Button CreateRowIconButton(string geometryKey, string toolTipKey, EventHandler<RoutedEventArgs> click)
    {
        var button = CreateIconButton(geometryKey, toolTipKey, click, new Thickness(7, 4, 7, 4));
        button.Margin = new Thickness(6, 0, 0, 0);
        return button;
    }

    /// <summary>
    /// The "icon" class lets styles target these buttons. The tooltip is the only text the button
    /// carries, since its content is an icon alone.
    /// </summary>
    private Button CreateIconButton(string geometryKey, string toolTipKey, EventHandler<RoutedEventArgs> click, Thickness padding)
    {
        var button = new Button { Padding = padding };
        button.Classes.Add("icon");
        button.Click += click;
        SetLocalized(button, ToolTip.TipProperty, toolTipKey);
        button.Content = CreateIcon(geometryKey);
        return button;
    }

    private Control CreateIconTextContent(string geometryKey, string textKey)
    {
        // The StackPanel keeps its default vertical orientation here; anything else about its
        // layout comes from styles on the button's "icon-text" class.
        var panel = new StackPanel();
        panel.Children.Add(CreateIcon(geometryKey));

        var text = new TextBlock();
        SetLocalized(text, TextBlock.TextProperty, textKey);
        panel.Children.Add(text);

        return panel;
    }

    /// <summary>
    /// FindResource is evaluated once, when the window is built, unlike BindResource. A later
    /// resource change does not update the icon. The "as" cast yields a null geometry, and so a
    /// blank icon, if the key is missing or holds something other than a Geometry.
    /// </summary>
    private PathIcon CreateIcon(string geometryKey)
    {
        return new PathIcon { Data = this.FindResource(geometryKey) as Geometry };
    }

    private static void BindResource(StyledElement target, AvaloniaProperty property, string resourceKey)
    {
        // A resource observable keeps the property tracking the resource, so switching theme
        // variants re-brushes every control bound through here without rebuilding it.
        target.Bind(property, target.GetResourceObservable(resourceKey));
    }

    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path, BindingMode mode = BindingMode.Default)
    {
        // The binding resolves against the inherited DataContext, or against the item inside
        // templates. With BindingMode.Default, the property's registered default mode decides the
        // direction.
        target.Bind(property, new Binding(path, mode));
    }

    /// <summary>
    /// Resolves a localization key into either a live binding or a fixed value and applies it to
    /// the target property.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // No service provider is passed. The extension's result alone decides which branch below
        // applies.
        var value = new TrExtension(key).ProvideValue(null!);
        if (value is IBinding binding)
        {
            // A binding result keeps the text following later changes of that binding.
            target.Bind(property, binding);
        }
        else
        {
            // A non-binding result is set once and stays fixed for the life of the control.
            target.SetValue(property, value);
        }
    }
}
