/*
 * Holds the event handlers and code-built templates behind the duplicate images window's lists and
 * member cards. Each handler reads the DuplicateImageMemberViewModel from the sender's DataContext
 * and then copies, opens or reveals that member's file. Open and reveal run only while review is
 * enabled, and they use the injected delegates openFileAsync and revealFileAsync when those are
 * set, falling back to a preview dialog or the platform launcher. Member and issue cards are built
 * by ItemBuilders from a MemberCardContext, which acts as an IServiceProvider carrying the window
 * and the card's own name scope.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using SytaRio.App.Avalonia.Models;
using SytaRio.App.Avalonia.Services;
using SytaRio.App.Avalonia.ViewModels;

namespace SytaRio.App.Avalonia.Views;

public partial class DuplicateImagesWindow : Window
{
    /// <summary>
    /// Being async void, this handler has no caller to pass exceptions to, so the catch sends every
    /// failure to the view model instead.
    /// </summary>
    private async void OnCopyPath(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not Control { DataContext: DuplicateImageMemberViewModel member })
            {
                return;
            }

            var clipboard = Clipboard;
            // Without a clipboard the click does nothing.
            if (clipboard is null)
            {
                return;
            }

            await clipboard.SetTextAsync(member.File.FullPath);
        }
        catch (Exception ex)
        {
            ViewModel?.ReportError(ex);
        }
    }

    private async void OnOpenMember(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Comparing with != true means a null ViewModel counts as review disabled.
            if (ViewModel?.IsReviewEnabled != true
                || sender is not Control { DataContext: DuplicateImageMemberViewModel member })
            {
                return;
            }

            // A supplied delegate replaces the built-in preview entirely.
            if (openFileAsync is not null)
            {
                await openFileAsync(member.File);
            }
            else
            {
                // This covers a missing service container or an unregistered window by
                // constructing one directly.
                var previewWindow = App.Services?.GetService<ImagePreviewWindow>() ?? new ImagePreviewWindow();
                // The item is disposed only after the awaited dialog has closed, because
                // ShowDialog is awaited within the same scope.
                using var item = new ImageFileItem();
                item.Hydrate(
                    member.File.FullPath,
                    member.File.Size,
                    member.File.ModifiedUtc,
                    member.File.FileId,
                    null);
                // The preview gets a one-item list, with that item as the current image.
                await previewWindow.ShowImagesAsync([item], item);
                await previewWindow.ShowDialog(this);
            }
        }
        catch (Exception ex)
        {
            ViewModel?.ReportError(ex);
        }
    }

    private async void OnRevealMemberFolder(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (ViewModel?.IsReviewEnabled != true
                || sender is not Control { DataContext: DuplicateImageMemberViewModel member })
            {
                return;
            }

            if (revealFileAsync is not null)
            {
                await revealFileAsync(member.File);
            }
            else
            {
                var directoryPath = Path.GetDirectoryName(member.File.FullPath);
                // GetDirectoryName returns null for a root path, and then there is nothing to
                // reveal.
                if (directoryPath is null)
                {
                    return;
                }

                // The trailing separator marks the target as a folder. For example,
                // "/photos/a.jpg" gives "/photos/", which the Uri constructor turns into a file
                // URI.
                var directoryWithSeparator = $"{Path.GetFullPath(directoryPath)}{Path.DirectorySeparatorChar}";
                await Launcher.LaunchUriAsync(new Uri(directoryWithSeparator));
            }
        }
        catch (Exception ex)
        {
            ViewModel?.ReportError(ex);
        }
    }

    private static FuncDataTemplate<object> CreateLabelTemplate()
    {
        // The item type is not checked, so any item exposing Label can use this template.
        return new FuncDataTemplate<object>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Label")
        });
    }

    private static FuncDataTemplate<object> CreateResourceTemplate()
    {
        return new FuncDataTemplate<object>((_, nameScope) =>
        {
            var icon = new PathIcon
            {
                Width = 14,
                Height = 14
            };
            icon.Classes.Add("resource-kind");
            icon.BindClass("expanded", new Binding("IsExpanded"), null!);
            icon.BindClass("device", new Binding("IsDevice"), null!);
            icon.BindClass("network", new Binding("IsNetwork"), null!);
            // Binding to the resource observable lets the icon colour follow changes to that
            // resource, such as a theme switch.
            icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("AppSecondaryForegroundBrush"));

            var label = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding("Label")
            };

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(icon);
            content.Children.Add(label);

            var checkBox = new DuplicateResourceCheckBox
            {
                Name = "ResourceExclusionCheckBox",
                MinHeight = 26,
                Content = content,
                [!ToggleButton.IsCheckedProperty] = new Binding("IsExcluded") { Mode = BindingMode.TwoWay },
                [!ToolTip.TipProperty] = new Binding("ToolTip"),
                [!AutomationProperties.NameProperty] = new Binding("Label")
            };
            checkBox.Classes.Add("resource-exclusion");
            // Registering the box in the template's name scope lets it be found by this name
            // later.
            nameScope.Register("ResourceExclusionCheckBox", checkBox);
            return checkBox;
        });
    }

    private static FuncTemplate<Panel?> CreateItemsPanelTemplate()
    {
        // The virtualizing panel creates controls only for members in view.
        return new FuncTemplate<Panel?>(() => new VirtualizingStackPanel());
    }

    private Grid DuplicateResultsGrid => this.Get<Grid>("DuplicateResultsGrid");

    private ToggleButton ResourceExclusionsToggle => this.Get<ToggleButton>("ResourceExclusionsToggle");

    /// <summary>
    /// Building with null data gives a bare control whose bindings resolve once a DataContext is
    /// assigned.
    /// </summary>
    private static Control CreateSearchModeItem() => CreateLabelTemplate().Build(null)!;

    private static Control CreateSearchScopeItem() => CreateLabelTemplate().Build(null)!;

    private static Control CreateDataSourceItem() => CreateLabelTemplate().Build(null)!;

    private static Control CreateResourceNodeItem() => CreateResourceTemplate().Build(null)!;

    private static Panel CreateGroupsPanel() => CreateGroupItemsPanel().Build();

    private static Control CreateGroupItem() => CreateGroupItemTemplate().Build(null)!;

    private static Panel CreateMembersPanel() => CreateItemsPanelTemplate().Build()!;

    /// <summary>One member card; its named parts are found through the card's own name scope.</summary>
    private Control CreateMemberItem()
    {
        // Each card gets a fresh name scope, so the same part names in different cards do not
        // clash.
        var context = new MemberCardContext(this, new NameScope());
        var card = (Control)ItemBuilders.BuildMemberCard(context);
        NameScope.SetNameScope(card, context.AvaloniaNameScope);
        // The scope is attached and completed only after the builder has registered all its names.
        context.AvaloniaNameScope.Complete();
        return card;
    }

    private Control CreateIssueItem() => (Control)ItemBuilders.BuildIssueItem(new MemberCardContext(this, new NameScope()));

    private partial class ItemBuilders
    {
        /// <summary>
        /// This cast works only for a MemberCardContext and throws for any other provider.
        /// </summary>
        private static MemberCardContext CreateContext(IServiceProvider serviceProvider) => (MemberCardContext)serviceProvider;
    }

    /// <summary>What a card builder is handed: the window the card belongs to and the name scope of the card.</summary>
    private sealed class MemberCardContext(DuplicateImagesWindow rootObject, INameScope nameScope) : IServiceProvider
    {
        public DuplicateImagesWindow RootObject { get; } = rootObject;

        public INameScope AvaloniaNameScope { get; } = nameScope;

        /// <summary>
        /// The context answers with itself for any type it is an instance of, such as
        /// MemberCardContext or IServiceProvider, and returns null for every other type.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
