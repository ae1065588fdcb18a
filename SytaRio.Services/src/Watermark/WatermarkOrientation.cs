using SytaRio.Services.Imaging.Metadata;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.Watermark;

/// <summary>
/// EXIF orientation (1–8): the stamp is placed on the picture as displayed and then mapped back
/// onto the stored, unrotated pixels, so the file's orientation tag stays valid.
/// </summary>
internal static class WatermarkOrientation
{
    /// <summary>The EXIF orientation, 1 when absent or out of range.</summary>
    public static int Resolve(ImageMetadata metadata)
    {
        ushort? value = metadata.ExifProfile?.GetValue(ExifTag.Orientation)?.Value;
        return value is >= 1 and <= 8 ? value.Value : 1;
    }

    /// <summary>The displayed size: orientations 5–8 turn the picture a quarter, swapping the sides.</summary>
    public static (int Width, int Height) DisplayedSize(int width, int height, int orientation) =>
        orientation >= 5 ? (height, width) : (width, height);

    /// <summary>
    /// The stamp and its top-left corner in stored pixels, for a stamp placed at (x, y) on the
    /// displayed canvas.
    /// </summary>
    public static (WatermarkStamp Stamp, int X, int Y) ToStored(WatermarkStamp stamp, int x, int y,
        int canvasWidth, int canvasHeight, int orientation)
    {
        if (orientation is < 2 or > 8) return (stamp, x, y);
        (int storedWidth, int storedHeight) = DisplayedSize(canvasWidth, canvasHeight, orientation);
        (int, int) Map(int dx, int dy) => orientation switch
        {
            2 => (storedWidth - 1 - dx, dy),
            3 => (storedWidth - 1 - dx, storedHeight - 1 - dy),
            4 => (dx, storedHeight - 1 - dy),
            5 => (dy, dx),
            6 => (dy, storedHeight - 1 - dx),
            7 => (storedWidth - 1 - dy, storedHeight - 1 - dx),
            _ => (storedWidth - 1 - dy, dx),
        };
        (int ax, int ay) = Map(x, y);
        (int bx, int by) = Map(x + stamp.Width - 1, y + stamp.Height - 1);
        int originX = Math.Min(ax, bx), originY = Math.Min(ay, by);
        (int width, int height) = DisplayedSize(stamp.Width, stamp.Height, orientation);
        var pixels = new Rgba32[stamp.Pixels.Length];
        for (int v = 0; v < stamp.Height; v++)
            for (int u = 0; u < stamp.Width; u++)
            {
                (int sx, int sy) = Map(x + u, y + v);
                pixels[(sy - originY) * width + (sx - originX)] = stamp.Pixels[v * stamp.Width + u];
            }
        return (new WatermarkStamp(pixels, width, height), originX, originY);
    }
}
