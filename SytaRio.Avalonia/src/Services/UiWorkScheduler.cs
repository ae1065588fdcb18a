/*
 * Two enums name four UI bitmap components and three bitmap slots, including filmstrip thumbnails.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace SytaRio.App.Avalonia.Services;

internal enum UiBitmapComponent
{
    GridThumbnails,
    GridPreviews,
    Viewer,
    Duplicates
}

internal enum UiBitmapSlot
{
    Thumbnail,
    Preview,
    FilmstripThumbnail
}
