/*
 * Builds the duplicate-images window's visual tree in code: a four-row root grid holding search
 * options and report text, the results area, issues and progress, and footer actions. The results
 * area has a collapsible resource-exclusion tree, a groups list and a members list for the
 * selected group. Most controls bind by path to data-context properties, take translated text
 * through ApplyTranslation, and take brushes from dynamic resources. Named controls go into one
 * NameScope, which is attached and completed at the end.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace SytaRio.App.Avalonia.Views
{
    public partial class DuplicateImagesWindow : Window
    {
        /// <summary>
        /// Every Register call must come before the final SetNameScope and Complete, since a
        /// completed scope accepts no further names.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            ApplyTranslation(this, TitleProperty, "DuplicateImagesWindow_Title");
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://SytaRio.Avalonia/Assets/app.png")));
            Width = 1280;
            Height = 850;
            MinWidth = 960;
            MinHeight = 600;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            BindResource(this, BackgroundProperty, "AppWindowBackgroundBrush");

            var rootGrid = new Grid
            {
                Margin = new Thickness(18),
                RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"),
                RowSpacing = 12
            };
            Content = rootGrid;

            // Search options and report information
            var header = new StackPanel { Spacing = 8 };
            rootGrid.Children.Add(header);

            var reviewHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
            ApplyTranslation(reviewHint, TextBlock.TextProperty, "DuplicateImagesWindow_ReviewHint");
            header.Children.Add(reviewHint);

            var searchOptions = new WrapPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(searchOptions);

            var searchModeBox = new ComboBox
            {
                Width = 240,
                ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateSearchModeItem())
            };
            Register(nameScope, searchModeBox, "SearchModeBox");
            BindPath(searchModeBox, ItemsControl.ItemsSourceProperty, "Modes");
            BindPath(searchModeBox, SelectingItemsControl.SelectedItemProperty, "SelectedMode", BindingMode.TwoWay);
            BindPath(searchModeBox, InputElement.IsEnabledProperty, "IsModeEditable");
            searchOptions.Children.Add(CreateLabeledPanel("DuplicateImagesWindow_Mode", searchModeBox));

            var searchScopeBox = new ComboBox
            {
                Width = 260,
                ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateSearchScopeItem())
            };
            Register(nameScope, searchScopeBox, "SearchScopeBox");
            BindPath(searchScopeBox, ItemsControl.ItemsSourceProperty, "Scopes");
            BindPath(searchScopeBox, SelectingItemsControl.SelectedItemProperty, "SelectedScope", BindingMode.TwoWay);
            BindPath(searchScopeBox, InputElement.IsEnabledProperty, "!IsSearching");
            searchOptions.Children.Add(CreateLabeledPanel("DuplicateImagesWindow_Scope", searchScopeBox));

            var searchDataSourceBox = new ComboBox
            {
                Width = 180,
                ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateDataSourceItem())
            };
            Register(nameScope, searchDataSourceBox, "SearchDataSourceBox");
            BindPath(searchDataSourceBox, ItemsControl.ItemsSourceProperty, "DataSources");
            BindPath(searchDataSourceBox, SelectingItemsControl.SelectedItemProperty, "SelectedDataSource", BindingMode.TwoWay);
            BindPath(searchDataSourceBox, InputElement.IsEnabledProperty, "!IsSearching");
            searchOptions.Children.Add(CreateLabeledPanel("DuplicateImagesWindow_DataSource", searchDataSourceBox));

            var searchButton = new Button { Margin = new Thickness(0, 20, 8, 6) };
            Register(nameScope, searchButton, "SearchButton");
            ApplyTranslation(searchButton, ContentControl.ContentProperty, "DuplicateImagesWindow_Search");
            BindPath(searchButton, Button.CommandProperty, "SearchCommand");
            searchOptions.Children.Add(searchButton);

            var cancelSearchButton = new Button { Margin = new Thickness(0, 20, 8, 6) };
            Register(nameScope, cancelSearchButton, "CancelSearchButton");
            ApplyTranslation(cancelSearchButton, ContentControl.ContentProperty, "Common_Cancel");
            BindPath(cancelSearchButton, Button.CommandProperty, "CancelCommand");
            searchOptions.Children.Add(cancelSearchButton);

            var loadReportButton = new Button { Margin = new Thickness(0, 20, 0, 6) };
            Register(nameScope, loadReportButton, "LoadReportButton");
            ApplyTranslation(loadReportButton, ContentControl.ContentProperty, "DuplicateImagesWindow_LoadReport");
            BindPath(loadReportButton, Button.CommandProperty, "LoadLastReportCommand");
            searchOptions.Children.Add(loadReportButton);

            var dataSourceHintText = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
            Register(nameScope, dataSourceHintText, "DataSourceHintText");
            BindPath(dataSourceHintText, TextBlock.TextProperty, "DataSourceHint");
            header.Children.Add(dataSourceHintText);

            var scopePathText = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.75 };
            Register(nameScope, scopePathText, "ScopePathText");
            BindPath(scopePathText, TextBlock.TextProperty, "ScopePathText");
            header.Children.Add(scopePathText);

            var referenceBorder = new Border
            {
                Padding = new Thickness(9),
                BorderThickness = new Thickness(1)
            };
            BindResource(referenceBorder, Border.BorderBrushProperty, "AppSelectionBorderBrush");
            BindPath(referenceBorder, Visual.IsVisibleProperty, "HasReference");
            var referenceText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            Register(nameScope, referenceText, "ReferenceText");
            BindPath(referenceText, TextBlock.TextProperty, "ReferenceText");
            referenceBorder.Child = referenceText;
            header.Children.Add(referenceBorder);

            var reportSummaryText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            BindPath(reportSummaryText, TextBlock.TextProperty, "ReportSummary");
            BindPath(reportSummaryText, Visual.IsVisibleProperty, "HasReport");
            header.Children.Add(reportSummaryText);

            var reportDetailsText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            BindPath(reportDetailsText, TextBlock.TextProperty, "ReportScopeText");
            BindPath(reportDetailsText, Visual.IsVisibleProperty, "HasReport");
            header.Children.Add(reportDetailsText);

            var partialWarningText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = new ImmutableSolidColorBrush(0xFFE5B567)
            };
            Register(nameScope, partialWarningText, "PartialWarningText");
            BindPath(partialWarningText, TextBlock.TextProperty, "PartialWarning");
            BindPath(partialWarningText, Visual.IsVisibleProperty, "HasPartialWarning");
            header.Children.Add(partialWarningText);

            // Results: resource exclusions, groups and members
            var resultsGrid = new Grid();
            Register(nameScope, resultsGrid, "DuplicateResultsGrid");
            Grid.SetRow(resultsGrid, 1);
            resultsGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(ResourcePaneCollapsedWidth, GridUnitType.Pixel),
                MaxWidth = ResourcePaneMaximumWidth
            });
            resultsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            resultsGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
                MinWidth = 600
            });
            rootGrid.Children.Add(resultsGrid);

            var resourcePane = new Border
            {
                BorderThickness = new Thickness(1),
                ClipToBounds = true
            };
            Register(nameScope, resourcePane, "ResourceExclusionsPane");
            BindResource(resourcePane, Border.BorderBrushProperty, "AppBorderBrush");
            BindResource(resourcePane, Border.BackgroundProperty, "AppPanelBackgroundBrush");
            resultsGrid.Children.Add(resourcePane);

            var resourceGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
            resourcePane.Child = resourceGrid;

            var resourceHeader = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(4)
            };
            resourceGrid.Children.Add(resourceHeader);

            var resourceHeading = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Register(nameScope, resourceHeading, "ResourceExclusionsHeading");
            BindPath(resourceHeading, TextBlock.TextProperty, "ResourceExclusionsTitle");
            BindPath(resourceHeading, Visual.IsVisibleProperty, "IsResourcePaneOpen");
            resourceHeader.Children.Add(resourceHeading);

            var resourceToggle = new ToggleButton
            {
                Width = 30,
                Height = 30,
                MinWidth = 0,
                MinHeight = 0,
                Padding = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(resourceToggle, 1);
            Register(nameScope, resourceToggle, "ResourceExclusionsToggle");
            BindPath(resourceToggle, ToggleButton.IsCheckedProperty, "IsResourcePaneOpen", BindingMode.TwoWay);
            BindPath(resourceToggle, ToolTip.TipProperty, "ResourceExclusionsTitle");
            ApplyTranslation(resourceToggle, AutomationProperties.NameProperty, "DuplicateImagesWindow_ToggleResourceExclusions");
            resourceHeader.Children.Add(resourceToggle);

            var toggleIcons = new Grid();
            resourceToggle.Content = toggleIcons;

            var expandIcon = new PathIcon
            {
                Width = 12,
                Height = 12,
                Data = Geometry.Parse("M1,0 8,7 1,14 0,13 6,7 0,1Z")
            };
            BindPath(expandIcon, Visual.IsVisibleProperty, "!IsResourcePaneOpen");
            toggleIcons.Children.Add(expandIcon);

            var collapseIcon = new PathIcon
            {
                Width = 12,
                Height = 12,
                Data = Geometry.Parse("M7,0 0,7 7,14 8,13 2,7 8,1Z")
            };
            BindPath(collapseIcon, Visual.IsVisibleProperty, "IsResourcePaneOpen");
            toggleIcons.Children.Add(collapseIcon);

            var resourceHints = new StackPanel
            {
                Spacing = 4,
                Margin = new Thickness(10, 0, 10, 6)
            };
            Grid.SetRow(resourceHints, 1);
            BindPath(resourceHints, Visual.IsVisibleProperty, "IsResourcePaneOpen");
            resourceGrid.Children.Add(resourceHints);

            var resourceExclusionsHint = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
            ApplyTranslation(resourceExclusionsHint, TextBlock.TextProperty, "DuplicateImagesWindow_ResourceExclusionsHint");
            BindPath(resourceExclusionsHint, Visual.IsVisibleProperty, "HasResourceChoices");
            resourceHints.Children.Add(resourceExclusionsHint);

            var loadingResourcesText = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
            ApplyTranslation(loadingResourcesText, TextBlock.TextProperty, "DuplicateImagesWindow_LoadingResourceFolders");
            BindPath(loadingResourcesText, Visual.IsVisibleProperty, "IsLoadingResourceFolders");
            resourceHints.Children.Add(loadingResourcesText);

            var resourceContent = new Grid();
            Grid.SetRow(resourceContent, 2);
            BindPath(resourceContent, Visual.IsVisibleProperty, "IsResourcePaneOpen");
            resourceGrid.Children.Add(resourceContent);

            var noResourcesText = new TextBlock
            {
                Margin = new Thickness(10, 0, 10, 0),
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.8
            };
            ApplyTranslation(noResourcesText, TextBlock.TextProperty, "DuplicateImagesWindow_NoResources");
            noResourcesText.Bind(Visual.IsVisibleProperty, new MultiBinding
            {
                Converter = BoolConverters.And,
                Bindings =
                {
                    new Binding("!HasResourceChoices"),
                    new Binding("!IsLoadingResourceFolders")
                }
            });
            resourceContent.Children.Add(noResourcesText);

            var resourceTree = new TreeView();
            Register(nameScope, resourceTree, "ResourceExclusionsTree");
            BindPath(resourceTree, ItemsControl.ItemsSourceProperty, "ResourceRoots");
            BindPath(resourceTree, Visual.IsVisibleProperty, "HasResourceChoices");
            BindPath(resourceTree, InputElement.IsEnabledProperty, "IsReviewEnabled");
            ScrollViewer.SetHorizontalScrollBarVisibility(resourceTree, ScrollBarVisibility.Auto);
            ScrollViewer.SetVerticalScrollBarVisibility(resourceTree, ScrollBarVisibility.Auto);

            resourceTree.Styles.Add(CreateStyle(
                x => x.OfType<TreeViewItem>(),
                new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay })));
            resourceTree.Styles.Add(CreateStyle(
                x => x.OfType<PathIcon>().Class("resource-kind"),
                new Setter(PathIcon.DataProperty, DynamicResource(PathIcon.DataProperty, "FolderClosedGeometry"))));
            resourceTree.Styles.Add(CreateStyle(
                x => x.OfType<PathIcon>().Class("resource-kind").Class("expanded"),
                new Setter(PathIcon.DataProperty, DynamicResource(PathIcon.DataProperty, "FolderOpenGeometry"))));
            resourceTree.Styles.Add(CreateStyle(
                x => x.OfType<PathIcon>().Class("resource-kind").Class("device"),
                new Setter(PathIcon.DataProperty, Geometry.Parse("F0 M3,4H21V20H3Z M5,6V13H19V6Z M15,16V18H17V16Z"))));
            resourceTree.Styles.Add(CreateStyle(
                x => x.OfType<PathIcon>().Class("resource-kind").Class("network"),
                new Setter(PathIcon.DataProperty, DynamicResource(PathIcon.DataProperty, "NetworkServerGeometry"))));
            resourceTree.Styles.Add(CreateStyle(
                x => Selectors.Or(
                    x.OfType<CheckBox>().Class("resource-exclusion").Class(":checked").Template().OfType<Border>().Name("NormalRectangle"),
                    x.OfType<CheckBox>().Class("resource-exclusion").Class(":indeterminate").Template().OfType<Border>().Name("NormalRectangle")),
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF1967C2)),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF1967C2))));
            resourceTree.Styles.Add(CreateStyle(
                x => Selectors.Or(
                    x.OfType<CheckBox>().Class("resource-exclusion").Class(":checked").Template().OfType<Path>().Name("CheckGlyph"),
                    x.OfType<CheckBox>().Class("resource-exclusion").Class(":indeterminate").Template().OfType<Path>().Name("CheckGlyph")),
                new Setter(Shape.FillProperty, new ImmutableSolidColorBrush(0xFFFFFFFF))));
            resourceTree.Styles.Add(CreateStyle(
                x => x.OfType<CheckBox>().Class("resource-exclusion").Class(":indeterminate").Template().OfType<Path>().Name("CheckGlyph"),
                new Setter(Path.DataProperty, Geometry.Parse("M0,0 H7 V7 H0 Z"))));

            resourceTree.DataTemplates.Add(new FuncTreeDataTemplate<DuplicateImageResourceNode>(
                (_, _) => CreateResourceNodeItem(),
                node => node.Children));
            resourceContent.Children.Add(resourceTree);

            var resourceSplitter = new GridSplitter
            {
                Width = 8,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ResizeDirection = GridResizeDirection.Columns,
                ResizeBehavior = GridResizeBehavior.PreviousAndNext
            };
            Grid.SetColumn(resourceSplitter, 1);
            BindPath(resourceSplitter, Visual.IsVisibleProperty, "IsResourcePaneOpen");
            resultsGrid.Children.Add(resourceSplitter);

            var groupsGrid = new Grid();
            Grid.SetColumn(groupsGrid, 2);
            groupsGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(0.35, GridUnitType.Star),
                MinWidth = 150,
                MaxWidth = 270
            });
            groupsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8, GridUnitType.Pixel) });
            groupsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            resultsGrid.Children.Add(groupsGrid);

            var groupsList = new ListBox
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => CreateGroupsPanel()),
                ItemTemplate = new FuncDataTemplate<DuplicateImageGroupViewModel>((_, _) => CreateGroupItem())
            };
            Register(nameScope, groupsList, "GroupsList");
            BindPath(groupsList, ItemsControl.ItemsSourceProperty, "Groups");
            BindPath(groupsList, SelectingItemsControl.SelectedItemProperty, "SelectedGroup", BindingMode.TwoWay);
            groupsList.Styles.Add(CreateStyle(
                x => x.OfType<ListBoxItem>(),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)));
            groupsGrid.Children.Add(groupsList);

            var groupsSplitter = new GridSplitter
            {
                ResizeDirection = GridResizeDirection.Columns,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            Grid.SetColumn(groupsSplitter, 1);
            groupsGrid.Children.Add(groupsSplitter);

            var membersGrid = new Grid();
            Grid.SetColumn(membersGrid, 2);
            groupsGrid.Children.Add(membersGrid);

            var membersList = new ListBox
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => CreateMembersPanel()),
                ItemTemplate = new FuncDataTemplate<DuplicateImageMemberViewModel>((_, _) => CreateMemberItem())
            };
            Register(nameScope, membersList, "MembersList");
            BindPath(membersList, ItemsControl.ItemsSourceProperty, "SelectedGroup.Members");
            BindPath(membersList, Visual.IsVisibleProperty, "HasSelectedGroup");
            membersList.Styles.Add(CreateStyle(
                x => x.OfType<ListBoxItem>(),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)));
            membersGrid.Children.Add(membersList);

            var emptyText = new TextBlock
            {
                MaxWidth = 420,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(20)
            };
            ApplyTranslation(emptyText, TextBlock.TextProperty, "DuplicateImagesWindow_Empty");
            BindPath(emptyText, Visual.IsVisibleProperty, "!HasGroups");
            membersGrid.Children.Add(emptyText);

            // Issues, progress and status
            var statusPanel = new StackPanel { Spacing = 6 };
            Grid.SetRow(statusPanel, 2);
            rootGrid.Children.Add(statusPanel);

            var issuesExpander = new Expander { HorizontalContentAlignment = HorizontalAlignment.Stretch };
            ApplyTranslation(issuesExpander, HeaderedContentControl.HeaderProperty, "DuplicateImagesWindow_Issues");
            BindPath(issuesExpander, Visual.IsVisibleProperty, "HasIssues");
            var issuesList = new ListBox
            {
                MaxHeight = 140,
                ItemTemplate = new FuncDataTemplate<string>((_, _) => CreateIssueItem())
            };
            BindPath(issuesList, ItemsControl.ItemsSourceProperty, "Issues");
            issuesExpander.Content = issuesList;
            statusPanel.Children.Add(issuesExpander);

            var searchProgressBar = new ProgressBar { Height = 10, Minimum = 0 };
            Register(nameScope, searchProgressBar, "SearchProgressBar");
            BindPath(searchProgressBar, Visual.IsVisibleProperty, "IsSearching");
            BindPath(searchProgressBar, ProgressBar.IsIndeterminateProperty, "IsProgressIndeterminate");
            BindPath(searchProgressBar, RangeBase.MaximumProperty, "ProgressMaximum");
            BindPath(searchProgressBar, RangeBase.ValueProperty, "ProgressValue");
            statusPanel.Children.Add(searchProgressBar);

            var progressText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            BindPath(progressText, TextBlock.TextProperty, "ProgressText");
            BindPath(progressText, Visual.IsVisibleProperty, "HasProgressText");
            statusPanel.Children.Add(progressText);

            var statusText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            Register(nameScope, statusText, "StatusText");
            BindPath(statusText, TextBlock.TextProperty, "StatusText");
            statusPanel.Children.Add(statusText);

            // Selection and actions
            var footer = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                ColumnSpacing = 10
            };
            Grid.SetRow(footer, 3);
            rootGrid.Children.Add(footer);

            var selectionText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            Register(nameScope, selectionText, "SelectionText");
            BindPath(selectionText, TextBlock.TextProperty, "SelectionText");
            footer.Children.Add(selectionText);

            var clearSelectionButton = new Button();
            Grid.SetColumn(clearSelectionButton, 1);
            ApplyTranslation(clearSelectionButton, ContentControl.ContentProperty, "DuplicateImagesWindow_ClearSelection");
            BindPath(clearSelectionButton, Button.CommandProperty, "ClearSelectionCommand");
            footer.Children.Add(clearSelectionButton);

            var deleteSelectedButton = new Button();
            Grid.SetColumn(deleteSelectedButton, 2);
            Register(nameScope, deleteSelectedButton, "DeleteSelectedButton");
            ApplyTranslation(deleteSelectedButton, ContentControl.ContentProperty, "DuplicateImagesWindow_DeleteSelected");
            BindPath(deleteSelectedButton, Button.CommandProperty, "DeleteSelectedCommand");
            footer.Children.Add(deleteSelectedButton);

            var closeButton = new Button();
            Grid.SetColumn(closeButton, 3);
            ApplyTranslation(closeButton, ContentControl.ContentProperty, "History_CloseButton");
            closeButton.AddHandler(Button.ClickEvent, CloseButton_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            footer.Children.Add(closeButton);

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Stacks a translated label above the given control; the three search combo boxes use it.
        /// </summary>
        private StackPanel CreateLabeledPanel(string labelKey, Control content)
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(0, 0, 12, 6),
                Spacing = 4
            };
            var label = new TextBlock();
            ApplyTranslation(label, TextBlock.TextProperty, labelKey);
            panel.Children.Add(label);
            panel.Children.Add(content);
            return panel;
        }

        /// <summary>
        /// Gives the element its Name and registers it in the scope so it can be found by name.
        /// Each name must be unique within one scope.
        /// </summary>
        private static void Register(INameScope nameScope, StyledElement element, string name)
        {
            element.Name = name;
            nameScope.Register(name, element);
        }

        /// <summary>
        /// The path resolves against the DataContext, and a leading "!", as in "!IsSearching",
        /// negates the bound boolean.
        /// </summary>
        private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path, BindingMode mode = BindingMode.Default)
        {
            target.Bind(property, new Binding(path) { Mode = mode });
        }

        /// <summary>
        /// Turns the resource key into a dynamic binding, so the value follows later resource
        /// changes such as a theme switch.
        /// </summary>
        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            target.Bind(property, new DynamicResourceExtension(key).ProvideValue(new ValueTargetProvider(target, property)));
        }

        /// <summary>
        /// Returns the resource value instead of binding it, for use in style setters, with this
        /// window given as the target.
        /// </summary>
        private object DynamicResource(AvaloniaProperty property, string key)
        {
            return new DynamicResourceExtension(key).ProvideValue(new ValueTargetProvider(this, property));
        }

        private static void ApplyTranslation(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            object? value = new TrExtension(key).ProvideValue(new ValueTargetProvider(target, property));
            // The translation extension may yield either a binding, which is attached so the value
            // can keep updating, or a plain value, which is set once.
            if (value is IBinding binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }

        private static Style CreateStyle(Func<Selector?, Selector> selector, params SetterBase[] setters)
        {
            var style = new Style(selector);
            foreach (var setter in setters)
            {
                style.Add(setter);
            }

            return style;
        }

        /// <summary>
        /// A minimal provider for markup extensions that answers only IProvideValueTarget. Any
        /// other service request returns null.
        /// </summary>
        private sealed class ValueTargetProvider : IServiceProvider, IProvideValueTarget
        {
            public ValueTargetProvider(object targetObject, object targetProperty)
            {
                TargetObject = targetObject;
                TargetProperty = targetProperty;
            }

            public object TargetObject { get; }

            public object TargetProperty { get; }

            public object? GetService(Type serviceType)
            {
                return serviceType == typeof(IProvideValueTarget) ? this : null;
            }
        }
    }
}
