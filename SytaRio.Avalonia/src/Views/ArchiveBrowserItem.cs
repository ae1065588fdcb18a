/*
 * Represents one archive browser row: a folder when no media entry is given, otherwise a video or
 * photo by the entry path's extension. The item owns its thumbnail bitmap, disposing each replaced
 * one.
 */
using System.IO;
using Avalonia.Media.Imaging;
using SytaRio.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using SytaRio.Services.Archives;

namespace SytaRio.App.Avalonia.Views;

public sealed class ArchiveBrowserItem : ObservableObject
{
    private Bitmap? thumbnail;

    public ArchiveBrowserItem(string name, ArchiveMediaEntry? entry)
    {
        Name = name;
        Entry = entry;
        IsVideo = entry is not null && MediaFileSupport.IsVideoExtension(Path.GetExtension(entry.Path));
    }

    public string Name { get; }
    public ArchiveMediaEntry? Entry { get; }
    public bool IsFolder => Entry is null;
    public bool IsVideo { get; }
    public bool IsPhoto => !IsFolder && !IsVideo;
    public bool ShowPlaceholder => thumbnail is null;

    public Bitmap? Thumbnail
    {
        get => thumbnail;
        internal set
        {
            // Captured before SetProperty overwrites the field, and disposed only on an actual
            // change, so reassigning the same bitmap keeps it alive.
            Bitmap? previous = thumbnail;
            if (SetProperty(ref thumbnail, value))
            {
                previous?.Dispose();
                // ShowPlaceholder is computed from the field, so it needs its own change
                // notification.
                OnPropertyChanged(nameof(ShowPlaceholder));
            }
        }
    }
}
