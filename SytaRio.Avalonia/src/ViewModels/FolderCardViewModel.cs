/*
 * Holds a folder card's size and derives its glyph size from the width. Changing CardWidth also
 * raises change notifications for GlyphWidth and GlyphHeight.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SytaRio.Core.Models;
using System;

namespace SytaRio.App.Avalonia.ViewModels;

public sealed partial class FolderCardViewModel : ObservableObject
{
    private const double GlyphShareOfWidth = 0.56;
    private const double GlyphAspect = 0.7931034482758621;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GlyphWidth), nameof(GlyphHeight))]
    private double cardWidth;

    [ObservableProperty]
    private double cardHeight;

    public FolderCardViewModel(FolderNode node, double cardWidth, double cardHeight)
    {
        Node = node;
        // The fields are written directly, so no change notifications are raised during
        // construction.
        this.cardWidth = cardWidth;
        this.cardHeight = cardHeight;
    }

    public FolderNode Node { get; }

    public string Name => Node.Name;

    /// <summary>
    /// For example, a width of 200 gives round(112) = 112, and the height is round(112 × 0.7931…) =
    /// 89.
    /// </summary>
    public double GlyphWidth => Math.Round(CardWidth * GlyphShareOfWidth);

    public double GlyphHeight => Math.Round(GlyphWidth * GlyphAspect);

    public void SetCardSize(double width, double height)
    {
        CardWidth = width;
        CardHeight = height;
    }
}
