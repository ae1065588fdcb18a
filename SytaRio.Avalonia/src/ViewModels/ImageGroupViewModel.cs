using CommunityToolkit.Mvvm.ComponentModel;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Models;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SytaRio.App.Avalonia.ViewModels;

/// <summary>
/// A section of the Images view: a title plus the media shown beneath it.
/// </summary>
public sealed partial class ImageGroupViewModel : ObservableObject
{
    /// <summary>
    /// Copies the given media into an observable collection.
    /// </summary>
    /// <param name="title">Localized heading.</param>
    /// <param name="images">The media of the section.</param>
    public ImageGroupViewModel(string title, IEnumerable<ImageFileItem> images)
    {
        Title = title;
        // The source is copied, so later changes to it do not reach this section and the count is
        // fixed at construction.
        var items = new ObservableCollection<ImageFileItem>(images);
        Images = items;
        Count = items.Count;
        CountText = FormatCount(Count);
    }

    /// <summary>
    /// Uses the given list as it is, with an up-front count for the caption.
    /// </summary>
    /// <param name="title">Localized heading.</param>
    /// <param name="windowedImages">The list bound as the section's media.</param>
    /// <param name="count">Count for the "N items" caption.</param>
    public ImageGroupViewModel(string title, IList windowedImages, int count)
    {
        Title = title;
        Images = windowedImages;
        Count = count;
        CountText = FormatCount(count);
    }

    public string Title { get; }

    /// <summary>
    /// The "N items" caption.
    /// </summary>
    [ObservableProperty] private string countText;

    /// <summary>
    /// Number of media in the section.
    /// </summary>
    [ObservableProperty] private int count;

    /// <summary>
    /// Refreshes the count and caption from the Images list when it is a collection.
    /// </summary>
    public void RefreshCount()
    {
        // A list that is not an ICollection keeps the last known count, so the caption stays at
        // the supplied total.
        int now = (Images as ICollection)?.Count ?? Count;
        Count = now;
        CountText = FormatCount(now);
    }

    public IEnumerable Images { get; }

    /// <summary>
    /// Whether the group's media is shown.
    /// </summary>
    [ObservableProperty] private bool isExpanded = true;

    /// <summary>
    /// Only exactly one item takes the singular text; zero uses the plural format.
    /// </summary>
    private static string FormatCount(int count) => count == 1
        ? Localizer.Tr("MainWindow_Group_ItemSingular")
        : Localizer.TrFormat("MainWindow_Group_ItemsFormat", count);
}
