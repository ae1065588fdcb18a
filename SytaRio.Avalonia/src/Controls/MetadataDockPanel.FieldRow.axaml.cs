/*
 * Builds one metadata row's visual tree in code, for use as a per-item template. A root Panel
 * stacks a group heading over a field grid, and their visibility is bound to IsGroupHeader and its
 * negation, so only one of the two shows for any item. Every path binding resolves against the
 * row's data context, the item itself. Brushes come from resource observables, tooltips come from
 * TrExtension through the supplied service provider, and clicks and context requests go to
 * handlers of this class.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Views;
using SytaRio.Data;
using System.ComponentModel;

namespace SytaRio.App.Avalonia.Controls;

public partial class MetadataDockPanel : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Each call creates a new, independent tree. The service provider is used only by the local
    /// CreateDateButton to resolve localized tooltip bindings.
    /// </summary>
    private Control BuildFieldRow(IServiceProvider serviceProvider)
    {
        // A Panel lays all its children in the same cell, so the heading and the field grid would
        // overlap if both were visible.
        var root = new Panel();

        // Group heading, shown instead of the field row.
        var groupHeader = new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 4),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        groupHeader.Bind(Visual.IsVisibleProperty, new Binding("IsGroupHeader"));
        // A resource observable keeps the brush updated when the resource changes, for example
        // when the theme switches, unlike a one-time lookup.
        groupHeader.Bind(TextBlock.ForegroundProperty, groupHeader.GetResourceObservable("AppControlForegroundBrush"));
        groupHeader.Bind(TextBlock.TextProperty, new Binding("GroupHeader"));
        root.Children.Add(groupHeader);

        // The columns are a fixed 100-pixel label, an 8-pixel gap and a star column that takes the
        // rest. The fully transparent brush still counts as a background, so the gaps between
        // children stay hit-testable for context requests.
        var fieldRow = new Grid
        {
            Margin = new Thickness(0, 0, 0, 2),
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(100, GridUnitType.Pixel),
                new ColumnDefinition(8, GridUnitType.Pixel),
                new ColumnDefinition(1, GridUnitType.Star),
            },
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
        };
        // The leading "!" negates the bound value, which keeps this grid hidden exactly when the
        // heading is shown.
        fieldRow.Bind(Visual.IsVisibleProperty, new Binding("!IsGroupHeader"));
        // Handling both Direct and Bubble catches requests raised on the grid itself and those
        // bubbling up from the label or the editor.
        fieldRow.AddHandler(Control.ContextRequestedEvent, FieldRow_ContextRequested, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        root.Children.Add(fieldRow);

        var label = new TextBlock
        {
            Margin = new Thickness(2, 1, 0, 0),
            FontSize = 10,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(label, 0);
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("AppSecondaryForegroundBrush"));
        label.Bind(TextBlock.TextProperty, new Binding("Field.DisplayName"));
        fieldRow.Children.Add(label);

        // The date buttons are docked right before the border is added, so the border, as the last
        // child, fills the remaining width.
        var editorDock = new DockPanel();
        Grid.SetColumn(editorDock, 2);
        fieldRow.Children.Add(editorDock);

        // Date tools: pick, revert and clear.
        var dateButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Margin = new Thickness(3, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        DockPanel.SetDock(dateButtons, Dock.Right);
        dateButtons.Bind(Visual.IsVisibleProperty, new Binding("Field.IsEditableDateTimeField"));
        dateButtons.Children.Add(CreateDateButton("MetadataDockPanel_Date_Pick_ToolTip", "IconCalendarGeometry", DateCalendarButton_Click));
        dateButtons.Children.Add(CreateDateButton("MetadataDockPanel_Date_RevertField_ToolTip", "IconRevertGeometry", DateRevertButton_Click));
        dateButtons.Children.Add(CreateDateButton("MetadataDockPanel_Date_ClearField_ToolTip", "IconCloseGeometry", DateClearButton_Click));
        editorDock.Children.Add(dateButtons);

        var editorBorder = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(1),
            CornerRadius = new CornerRadius(3),
        };
        editorBorder.Bind(Border.BorderBrushProperty, editorBorder.GetResourceObservable("AppBorderBrush"));
        editorBorder.Bind(Border.BorderThicknessProperty, new Binding("FieldBorderThickness"));
        editorDock.Children.Add(editorBorder);

        var valueBox = new MinorityScriptHighlightTextBox
        {
            FontSize = 10,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
        };
        // TextBox.Text binds two-way by default, so edits flow back into Field.EditableValue.
        valueBox.Bind(MinorityScriptHighlightTextBox.TextProperty, new Binding("Field.EditableValue"));
        valueBox.Bind(MinorityScriptHighlightTextBox.IsReadOnlyProperty, new Binding("Field.IsReadOnly"));
        valueBox.Bind(MinorityScriptHighlightTextBox.EnableMinorityScriptHighlightProperty, new Binding("Field.SupportsMinorityScriptHighlight"));
        valueBox.Bind(TextBox.ForegroundProperty, valueBox.GetResourceObservable("AppControlForegroundBrush"));
        editorBorder.Child = valueBox;

        return root;

        // This local function captures serviceProvider and this for its resource and tooltip
        // lookups.
        Button CreateDateButton(string toolTipKey, string iconKey, EventHandler<RoutedEventArgs> handler)
        {
            var button = new Button
            {
                Padding = new Thickness(3, 1, 3, 1),
            };
            button.Classes.Add("icon");
            button.AddHandler(Button.ClickEvent, handler, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            button.Bind(ToolTip.TipProperty, (IBinding)new TrExtension(toolTipKey).ProvideValue(serviceProvider));
            button.Content = new PathIcon
            {
                Data = this.FindResource(iconKey) as Geometry,
                Width = 12,
                Height = 12,
            };
            return button;
        }
    }
}
