using SytaRio.Core.Models;
using SkiaSharp;

namespace SytaRio.Services.Watermark;

/// <summary>Sizes, margins and placement of a watermark on the displayed picture, in pixels.</summary>
internal static class WatermarkGeometry
{
    private const double PointsPerInch = 72d;

    /// <summary>
    /// The watermark's size in pixels of the displayed picture: a percentage of its long side, a
    /// point size at the settings' dpi, or for the original size the logo's own width (the text's
    /// size as given).
    /// </summary>
    public static double ResolveSizePixels(WatermarkSettings settings, int baseWidth, int baseHeight) => settings.SizeMode switch
    {
        WatermarkSizeMode.PercentOfLongSide => settings.Size / 100d * Math.Max(baseWidth, baseHeight),
        WatermarkSizeMode.FixedPointSize => settings.Size * settings.Dpi / PointsPerInch,
        _ => settings.Kind == WatermarkKind.Image && settings.ImagePath is not null
            ? LogoWidth(settings.ImagePath) ?? settings.Size
            : settings.Size,
    };

    /// <summary>The margin in pixels: points at the settings' dpi, or a percentage of the long side.</summary>
    public static double ResolveMarginPixels(WatermarkSettings settings, int displayWidth, int displayHeight) => settings.MarginMode switch
    {
        WatermarkMarginMode.PercentOfLongSide => settings.Margin / 100d * Math.Max(displayWidth, displayHeight),
        _ => settings.Margin * settings.Dpi / PointsPerInch,
    };

    /// <summary>Top-left corner of a stamp placed at the position, kept the margin away from the edges it touches.</summary>
    public static (int X, int Y) Place(WatermarkPosition position, int canvasWidth, int canvasHeight,
        int stampWidth, int stampHeight, double margin)
    {
        double left = margin, right = canvasWidth - stampWidth - margin, centerX = (canvasWidth - stampWidth) / 2d;
        double top = margin, bottom = canvasHeight - stampHeight - margin, centerY = (canvasHeight - stampHeight) / 2d;
        (double x, double y) = position switch
        {
            WatermarkPosition.TopLeft => (left, top),
            WatermarkPosition.TopRight => (right, top),
            WatermarkPosition.BottomLeft => (left, bottom),
            WatermarkPosition.BottomRight => (right, bottom),
            WatermarkPosition.Top => (centerX, top),
            WatermarkPosition.Bottom => (centerX, bottom),
            WatermarkPosition.Left => (left, centerY),
            WatermarkPosition.Right => (right, centerY),
            _ => (centerX, centerY),
        };
        return ((int)Math.Round(x), (int)Math.Round(y));
    }

    /// <summary>Width and height of the box around a w×h rectangle rotated by the degrees.</summary>
    public static (double Width, double Height) RotatedBounds(double w, double h, double degrees)
    {
        double radians = degrees * Math.PI / 180d;
        double cos = Math.Abs(Math.Cos(radians)), sin = Math.Abs(Math.Sin(radians));
        return (w * cos + h * sin, w * sin + h * cos);
    }

    private static double? LogoWidth(string path)
    {
        using var codec = File.Exists(path) ? SKCodec.Create(path) : null;
        return codec is null ? null : codec.Info.Width;
    }
}
