/*
 * Builds code-made visuals for message cards and secondary text lines, and checks whether an input
 * capture lies outside an image card. The visuals take their content from bindings on whatever
 * data context they receive. The card check walks up the visual tree looking for a Tag holding an
 * ImageFileItem.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.VisualTree;
using SytaRio.App.Avalonia.Models;

namespace SytaRio.App.Avalonia.Views;

public partial class ImageAnalysisWindow : global::Avalonia.Controls.Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// All three bindings are resolved by property name against the data context, so the bound item
    /// needs Text, Background and BorderBrush properties.
    /// </summary>
    private static Control BuildMessageCard()
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));

        var card = new Border
        {
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(10),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = text
        };
        card.Bind(Border.BackgroundProperty, new Binding("Background"));
        card.Bind(Border.BorderBrushProperty, new Binding("BorderBrush"));
        return card;
    }

    private static Control BuildSecondaryLine()
    {
        var text = new TextBlock
        {
            Margin = new Thickness(0, 2, 0, 0)
        };
        // The foreground comes from a resource lookup rather than a fixed brush, so it follows any
        // later change to that resource.
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("AppSecondaryForegroundBrush"));
        // A binding with no path displays the data context object itself as the text.
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    }
}

internal static class ImageDragCandidateRules
{
    public static bool IsCapturedOutsideCard(global::Avalonia.Input.IInputElement? captured)
    {
        // A null capture, or one that is not a Control, yields false.
        return captured is global::Avalonia.Controls.Control control
            && !IsInsideImageCard(control);
    }

    public static bool IsInsideImageCard(global::Avalonia.Controls.Control? control)
    {
        // The walk starts at the control itself, so a tagged card counts as inside. It stops at
        // the first parent that is not a Control.
        for (var current = control; current != null; current = current.GetVisualParent() as global::Avalonia.Controls.Control)
        {
            if (current.Tag is ImageFileItem)
                return true;
        }

        return false;
    }
}
