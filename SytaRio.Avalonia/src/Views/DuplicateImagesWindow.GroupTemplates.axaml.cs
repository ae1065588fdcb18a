/*
 * Builds, in code rather than markup, the templates for the duplicate-group list: a row template
 * with three text lines bound to the item's Title, RepresentativeName and SizeText, and a
 * virtualizing items panel. Both are static factories that return a new template on each call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SytaRio.Core;
using SytaRio.App.Avalonia.ViewModels;
using SytaRio.Services;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Shows groups of duplicate images.
/// </summary>
public partial class DuplicateImagesWindow : Window
{
    /// <summary>
    /// Template for one duplicate group row: a heading, a detail line and a faded secondary line.
    /// </summary>
    private static IDataTemplate CreateGroupItemTemplate()
    {
        // Both lambda arguments are ignored and each call builds a fresh control tree; the
        // bindings resolve by property name against the row's data context, so any item type with
        // those names fills the row.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var panel = new StackPanel
            {
                Spacing = 5d,
                Margin = new Thickness(6d, 8d, 6d, 8d)
            };

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            panel.Children.Add(title);

            var details = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            details.Bind(TextBlock.TextProperty, new Binding("RepresentativeName"));
            panel.Children.Add(details);

            // No wrapping is set here, so the size line stays on one line, unlike the two lines
            // above.
            var caption = new TextBlock
            {
                Opacity = 0.7
            };
            caption.Bind(TextBlock.TextProperty, new Binding("SizeText"));
            panel.Children.Add(caption);

            return panel;
        });
    }

    /// <summary>
    /// Items panel for the group list.
    /// </summary>
    private static ITemplate<Panel> CreateGroupItemsPanel()
    {
        // A virtualizing panel builds row controls only for items in view, so a long group list
        // does not create a row per group up front.
        return new FuncTemplate<Panel>(() => new VirtualizingStackPanel());
    }
}
