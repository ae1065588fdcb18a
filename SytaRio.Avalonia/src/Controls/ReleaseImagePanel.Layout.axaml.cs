/*
 * Builds this panel's whole visual tree in code. A root Panel overlays a centred prompt and a
 * scrolling details view, and the bound flags ShowSelectionMessage and HasActiveSelection decide
 * which of the two is visible. The details view stacks a header card, validation reasons, three
 * attach sections (people, property subjects, release documents), a manual decision editor and a
 * busy indicator. Almost every value comes from a name-based Binding against the inherited
 * DataContext, so this code supplies only layout, static localized text, theme brushes and the
 * click handlers passed to each button. Item templates use nameof paths, so renaming a model
 * property breaks the build here rather than silently emptying a row.
 */
using System;
using System.ComponentModel;
using SytaRio.App.Avalonia.Localization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Controls;

public partial class ReleaseImagePanel : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Both children share one Panel cell and draw on top of each other. Nothing in the layout
    /// itself hides either one; only their IsVisible bindings do.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Panel();
        root.Children.Add(CreateSelectionMessage());
        root.Children.Add(CreateDetailsView());
        Content = root;
    }

    private TextBlock CreateSelectionMessage()
    {
        // The prompt text is read from Localizer.Tr once, when the control is built. A later
        // change of language does not update it.
        var message = new TextBlock
        {
            Text = Localizer.Tr("ReleaseImagePanel_Summary_SelectImages"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        // The foreground follows the theme resource, not a fixed colour, so it updates if
        // AppSecondaryForegroundBrush is replaced at runtime.
        BindSecondaryForeground(message);
        // Binding resolves paths by name at runtime against the DataContext. Renaming a
        // view model property does not fail the build; the binding simply stops updating. The same
        // applies to every path string in this file.
        message.Bind(IsVisibleProperty, new Binding("ShowSelectionMessage"));
        return message;
    }

    private ScrollViewer CreateDetailsView()
    {
        // Children are shown top to bottom in the order they are added below. Spacing 14 separates
        // the sections, and the margin of 12 insets the whole stack from the scroll edges.
        var sections = new StackPanel { Margin = new Thickness(12), Spacing = 14 };
        sections.Children.Add(CreateHeaderCard());
        sections.Children.Add(CreateValidationSection());
        // Each attach section is built by the same two helpers. The helpers receive only the view
        // model paths, the item templates, the handlers and a list height, so the three sections
        // look and behave alike.
        sections.Children.Add(CreateAttachSection(
            "ReleaseImagePanel_Section_People",
            CreateAttachRow("AvailablePeople", "SelectedPersonToAttach", CreateAvailablePersonTemplate(), AttachPersonButton_Click, DetachPersonButton_Click),
            CreateLinkedList(96, "LinkedPeople", "SelectedLinkedPerson", CreateLinkedPersonTemplate())));
        sections.Children.Add(CreateAttachSection(
            "ReleaseImagePanel_Section_PropertySubjects",
            CreateAttachRow("AvailablePropertySubjects", "SelectedPropertySubjectToAttach", CreateAvailablePropertySubjectTemplate(), AttachPropertyButton_Click, DetachPropertyButton_Click),
            CreateLinkedList(96, "LinkedPropertySubjects", "SelectedLinkedPropertySubject", CreateLinkedPropertySubjectTemplate())));
        // The assigned release documents list may grow to 120 before it scrolls, while the people
        // and property lists stop at 96.
        sections.Children.Add(CreateAttachSection(
            "ReleaseImagePanel_Section_ReleaseDocuments",
            CreateAttachRow("AvailableReleaseDocuments", "SelectedReleaseDocumentToAttach", CreateAvailableReleaseDocumentTemplate(), AttachReleaseButton_Click, DetachReleaseButton_Click),
            CreateLinkedList(120, "AssignedReleaseDocuments", "SelectedAssignedReleaseDocument", CreateAssignedReleaseDocumentTemplate())));
        sections.Children.Add(CreateManualDecisionSection());
        // The busy indicator is the last child, so it appears below the manual decision section
        // rather than over it.
        sections.Children.Add(CreateBusyIndicator());

        // With horizontal scrolling disabled, the content is measured to the viewer's width.
        // Wrapped TextBlocks then break lines instead of widening the panel.
        var details = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = sections
        };
        details.Bind(IsVisibleProperty, new Binding("HasActiveSelection"));
        return details;
    }

    /// <summary>
    /// The card reads nothing from the control instance. Everything in it is either bound or taken
    /// from a resource.
    /// </summary>
    private static Border CreateHeaderCard()
    {
        var badges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Each badge gets its colour and its label from two separate view model properties, so the
        // view model must keep them consistent.
        badges.Children.Add(CreateBadge("StatusBrush", "StatusText"));
        badges.Children.Add(CreateBadge("CommercialReadinessBrush", "CommercialReadinessText"));

        var summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        summary.Bind(TextBlock.TextProperty, new Binding("SummaryText"));

        var info = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11 };
        info.Bind(TextBlock.TextProperty, new Binding("InfoText"));
        BindSecondaryForeground(info);
        // The info line is hidden entirely when HasInfoText is false, so an empty line takes no
        // vertical space.
        info.Bind(IsVisibleProperty, new Binding("HasInfoText"));

        var profileName = new Run { FontWeight = FontWeight.SemiBold };
        profileName.Bind(Run.TextProperty, new Binding("ValidationProfileName"));

        var profile = new TextBlock { FontSize = 11 };
        BindSecondaryForeground(profile);
        profile.Bind(IsVisibleProperty, new Binding("HasValidationProfile"));
        // The label text comes from Localizer.Tr and is read once, while only the profile name Run is
        // bound. The literal " " keeps the two runs apart.
        profile.Inlines = new InlineCollection
        {
            new Run(Localizer.Tr("ReleaseImagePanel_ValidationProfileLabel")),
            " ",
            profileName
        };

        var content = new StackPanel { Spacing = 6 };
        content.Children.Add(badges);
        content.Children.Add(summary);
        content.Children.Add(info);
        content.Children.Add(profile);

        var card = new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Child = content
        };
        // GetResourceObservable pushes a new value whenever the resource changes, so the card
        // follows theme switches. A one-time FindResource lookup would keep the old brush.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("AppSurfaceBackgroundBrush"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("AppBorderBrush"));
        return card;
    }

    private static Border CreateBadge(string brushPath, string textPath)
    {
        // The text is always white whatever the theme. Only the badge background varies, through
        // the bound brush.
        var text = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeight.SemiBold,
            FontSize = 11
        };
        text.Bind(TextBlock.TextProperty, new Binding(textPath));

        var badge = new Border
        {
            Padding = new Thickness(8, 2),
            CornerRadius = new CornerRadius(4),
            Child = text
        };
        // The background Binding expects a brush-typed view model property such as StatusBrush.
        // The property name is passed in as brushPath.
        badge.Bind(Border.BackgroundProperty, new Binding(brushPath));
        return badge;
    }

    private StackPanel CreateValidationSection()
    {
        var reasons = new ItemsControl { ItemTemplate = CreateValidationReasonTemplate() };
        reasons.Bind(ItemsControl.ItemsSourceProperty, new Binding("ValidationReasons"));

        var section = new StackPanel { Spacing = 6 };
        // The title is inside the bound section, so when HasValidationReasons is false the heading
        // disappears along with the list.
        section.Bind(IsVisibleProperty, new Binding("HasValidationReasons"));
        section.Children.Add(CreateSectionTitle("ReleaseImagePanel_Section_Validation"));
        section.Children.Add(reasons);
        return section;
    }

    private static StackPanel CreateAttachSection(string titleKey, Grid attachRow, ListBox linkedList)
    {
        var section = new StackPanel { Spacing = 6 };
        section.Children.Add(CreateSectionTitle(titleKey));
        section.Children.Add(attachRow);
        section.Children.Add(linkedList);
        return section;
    }

    private static Grid CreateAttachRow(
        string itemsPath,
        string selectedPath,
        IDataTemplate itemTemplate,
        EventHandler<RoutedEventArgs> onAttach,
        EventHandler<RoutedEventArgs> onDetach)
    {
        // The picker takes all remaining width in column 0, and each button sizes to its icon.
        // Binding CanEdit on the grid disables the picker and both buttons together.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        row.Bind(IsEnabledProperty, new Binding("CanEdit"));

        var picker = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, ItemTemplate = itemTemplate };
        picker.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        // SelectedItem binds two-way by default, so the item picked by the user is written back to
        // the view model property named by selectedPath.
        picker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
        Grid.SetColumn(picker, 0);
        row.Children.Add(picker);

        // The left margin of 8 on each button keeps it apart from the cell before it, because Grid
        // has no spacing of its own.
        var attachButton = CreateIconButton("Common_Attach", "IconAttachGeometry", onAttach);
        attachButton.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(attachButton, 1);
        row.Children.Add(attachButton);

        var detachButton = CreateIconButton("Common_Detach", "IconDetachGeometry", onDetach);
        detachButton.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(detachButton, 2);
        row.Children.Add(detachButton);

        return row;
    }

    /// <summary>
    /// Once the items exceed maxHeight, the ListBox scrolls inside itself. The outer ScrollViewer
    /// therefore never sees an unbounded list.
    /// </summary>
    private static ListBox CreateLinkedList(double maxHeight, string itemsPath, string selectedPath, IDataTemplate itemTemplate)
    {
        var list = new ListBox { MaxHeight = maxHeight, ItemTemplate = itemTemplate };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        // The linked list has its own selection path, separate from the picker's, so choosing in
        // one does not change the other.
        list.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
        return list;
    }

    private StackPanel CreateManualDecisionSection()
    {
        var options = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = CreateOverrideOptionTemplate()
        };
        // CanEdit is bound on the options box and the notes box one by one. The Save and Restore
        // buttons use their own flags instead.
        options.Bind(IsEnabledProperty, new Binding("CanEdit"));
        options.Bind(ItemsControl.ItemsSourceProperty, new Binding("OverrideOptions"));
        options.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOverrideOption"));

        var notes = new TextBox
        {
            AcceptsReturn = true,
            MinHeight = 60,
            TextWrapping = TextWrapping.Wrap,
            Watermark = Localizer.Tr("ReleaseImagePanel_Notes_Watermark")
        };
        notes.Bind(IsEnabledProperty, new Binding("CanEdit"));
        // Typed notes are written back to OverrideNotes. AcceptsReturn lets Enter insert a line
        // break instead of being ignored, and MinHeight 60 keeps room for several lines.
        notes.Bind(TextBox.TextProperty, new Binding("OverrideNotes") { Mode = BindingMode.TwoWay });

        var saveButton = CreateIconButton("Common_Save", "IconSaveGeometry", SaveOverrideButton_Click);
        // Save is enabled by CanSaveOverrideChanges alone. CanEdit is not bound on this button, so
        // the view model decides when saving is possible.
        saveButton.Bind(IsEnabledProperty, new Binding("CanSaveOverrideChanges"));

        var restoreButton = CreateIconButton("Common_Restore", "IconRevertGeometry", RestoreOverrideButton_Click);
        // Restore has its own flag, CanRestoreOverrideChanges, so it can be enabled while Save is
        // not.
        restoreButton.Bind(IsEnabledProperty, new Binding("CanRestoreOverrideChanges"));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(saveButton);
        actions.Children.Add(restoreButton);

        var section = new StackPanel { Spacing = 6 };
        section.Children.Add(CreateSectionTitle("ReleaseImagePanel_Section_ManualDecision"));
        section.Children.Add(options);
        section.Children.Add(notes);
        section.Children.Add(actions);
        return section;
    }

    private static StackPanel CreateBusyIndicator()
    {
        // Vertical centring lines the text up with the thin progress bar in the horizontal stack.
        var busyText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        busyText.Bind(TextBlock.TextProperty, new Binding("BusyText"));
        BindSecondaryForeground(busyText);

        var indicator = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // When IsBusy is false, the whole row, bar and text together, is hidden.
        indicator.Bind(IsVisibleProperty, new Binding("IsBusy"));
        // An indeterminate bar animates without a value, so the view model needs no progress
        // number, only IsBusy and BusyText.
        indicator.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Width = 120,
            Height = 4,
            VerticalAlignment = VerticalAlignment.Center
        });
        indicator.Children.Add(busyText);
        return indicator;
    }

    /// <summary>
    /// Section titles are plain text looked up once. They carry no binding and no resource
    /// observable.
    /// </summary>
    private static TextBlock CreateSectionTitle(string key) =>
        new() { Text = Localizer.Tr(key), FontWeight = FontWeight.SemiBold };

    /// <summary>
    /// The tooltip text is read from Localizer.Tr once, when the button is created. The "icon" class
    /// lets styles target these buttons.
    /// </summary>
    private static Button CreateIconButton(string toolTipKey, string iconKey, EventHandler<RoutedEventArgs> onClick)
    {
        // If FindGeometry returns null, the PathIcon has no Data and the button shows an empty
        // icon area. Its tooltip and click handler still work.
        var button = new Button
        {
            Padding = new Thickness(7, 4),
            Content = new PathIcon { Data = FindGeometry(iconKey) }
        };
        button.Classes.Add("icon");
        // The handler is attached once, at creation. Because the buttons live as long as this
        // control, nothing detaches it.
        button.Click += onClick;
        ToolTip.SetTip(button, Localizer.Tr(toolTipKey));
        return button;
    }

    private static void BindSecondaryForeground(TextBlock textBlock) =>
        textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable("AppSecondaryForegroundBrush"));

    /// <summary>
    /// Only application-level resources are searched, not the control's own tree. The result is
    /// null when there is no Application, when the key is absent, or when the resource is not a
    /// Geometry.
    /// </summary>
    private static Geometry? FindGeometry(string key) =>
        Application.Current?.FindResource(key) as Geometry;

    /// <summary>
    /// A FuncDataTemplate of T matches only items of type T. The build function ignores the item
    /// and the name scope, because the returned controls read the item through their DataContext
    /// bindings.
    /// </summary>
    private static IDataTemplate CreateAvailablePersonTemplate() =>
        new FuncDataTemplate<ReleasePersonRecord>((_, _) => CreateItem(nameof(ReleasePersonRecord.DisplayName), nameof(ReleasePersonRecord.AgeCategory)));

    private static IDataTemplate CreateLinkedPersonTemplate() =>
        new FuncDataTemplate<ImageReleasePersonLinkView>((_, _) => CreateItem(nameof(ImageReleasePersonLinkView.DisplayName), nameof(ImageReleasePersonLinkView.LinkRole)));

    private static IDataTemplate CreateAvailablePropertySubjectTemplate() =>
        new FuncDataTemplate<PropertySubjectRecord>((_, _) => CreateItem(nameof(PropertySubjectRecord.DisplayName), nameof(PropertySubjectRecord.SubjectKind)));

    private static IDataTemplate CreateLinkedPropertySubjectTemplate() =>
        new FuncDataTemplate<ImageReleasePropertyLinkView>((_, _) => CreateItem(nameof(ImageReleasePropertyLinkView.DisplayName), nameof(ImageReleasePropertyLinkView.PropertyRole)));

    private static IDataTemplate CreateAvailableReleaseDocumentTemplate() =>
        new FuncDataTemplate<ReleaseDocumentRecord>((_, _) => CreateItem(nameof(ReleaseDocumentRecord.DisplayName), nameof(ReleaseDocumentRecord.ReleaseKind)));

    private static IDataTemplate CreateAssignedReleaseDocumentTemplate() =>
        new FuncDataTemplate<ImageAssignedReleaseView>((_, _) => CreateItem(nameof(ImageAssignedReleaseView.DisplayName), nameof(ImageAssignedReleaseView.CoverageScopeSummary)));

    /// <summary>Severity in its colour, then the message and, when there is one, the hint.</summary>
    private static IDataTemplate CreateValidationReasonTemplate() =>
        new FuncDataTemplate<ValidationReasonItem>((_, _) =>
        {
            // The bottom margin of 4 separates successive reasons more than the spacing of 2
            // inside one reason.
            var row = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 4) };
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var severity = new TextBlock { FontWeight = FontWeight.SemiBold };
            severity.Bind(TextBlock.TextProperty, new Binding(nameof(ValidationReasonItem.SeverityLabel)));
            // Severity colour comes from the item itself, so each reason can carry its own brush.
            severity.Bind(TextBlock.ForegroundProperty, new Binding(nameof(ValidationReasonItem.SeverityBrush)));
            line.Children.Add(severity);
            var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
            message.Bind(TextBlock.TextProperty, new Binding(nameof(ValidationReasonItem.Message)));
            line.Children.Add(message);
            row.Children.Add(line);
            var hint = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11 };
            BindSecondaryForeground(hint);
            hint.Bind(TextBlock.TextProperty, new Binding(nameof(ValidationReasonItem.Hint)));
            // StringConverters.IsNotNullOrEmpty hides the hint row when Hint is null or "".
            // Reasons without a hint then take a single line.
            hint.Bind(IsVisibleProperty, new Binding(nameof(ValidationReasonItem.Hint)) { Converter = global::Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
            row.Children.Add(hint);
            return row;
        });

    private static IDataTemplate CreateOverrideOptionTemplate() =>
        new FuncDataTemplate<OverrideOption>((_, _) =>
        {
            // Options show only DisplayName. Any other field of OverrideOption is not displayed.
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding(nameof(OverrideOption.DisplayName)));
            return text;
        });

    /// <summary>A name with a secondary detail line under it.</summary>
    private static Control CreateItem(string namePath, string detailPath)
    {
        // Spacing of 1 keeps the name and its detail visually grouped in both the pickers and the
        // lists.
        var item = new StackPanel { Spacing = 1 };
        // CharacterEllipsis cuts long names to the available width with an ellipsis, so the grid
        // column in attach rows does not grow.
        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding(namePath));
        item.Children.Add(name);
        // The detail uses FontSize 10 and the secondary brush. It ranks below the name and is
        // trimmed in the same way.
        var detail = new TextBlock { FontSize = 10, TextTrimming = TextTrimming.CharacterEllipsis };
        BindSecondaryForeground(detail);
        detail.Bind(TextBlock.TextProperty, new Binding(detailPath));
        item.Children.Add(detail);
        return item;
    }
}
