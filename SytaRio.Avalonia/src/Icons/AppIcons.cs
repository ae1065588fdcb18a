using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace SytaRio.App.Avalonia.Icons;

/// <summary>
/// Small vector icons the markup shows as Image sources (24×24 Material-style outlines). Each is
/// built on first use, after the platform's renderer exists, and shared from then on.
/// </summary>
public static class AppIcons
{
    /// <summary>
    /// One immutable brush is shared by every icon drawing; being immutable, it cannot be changed
    /// through one icon and affect the others.
    /// </summary>
    private static readonly IImmutableSolidColorBrush IconBrush = new ImmutableSolidColorBrush(Color.FromRgb(0xE8, 0xE8, 0xE8));

    /// <summary>
    /// The field keyword gives each property its own hidden backing field; ??= builds the image on
    /// the first read and returns that same instance afterwards.
    /// </summary>
    public static IImage ArrowLeft => field ??= Create("M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z");
    public static IImage ArrowRight => field ??= Create("M12 4l-1.41 1.41L16.17 11H4v2h12.17l-5.58 5.59L12 20l8-8z");
    public static IImage Collapse => field ??= Create("M12 8l-6 6 1.41 1.41L12 10.83l4.59 4.58L18 14z");
    public static IImage CustomerSupport => field ??= Create("M11 18h2v-2h-2v2zm1-16C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8zm0-14c-2.21 0-4 1.79-4 4h2c0-1.1.9-2 2-2s2 .9 2 2c0 2-3 1.75-3 5h2c0-2.25 3-2.5 3-5 0-2.21-1.79-4-4-4z");
    public static IImage Embedded => field ??= Create("M9.4 16.6L4.8 12l4.6-4.6L8 6l-6 6 6 6 1.4-1.4zm5.2 0l4.6-4.6-4.6-4.6L16 6l6 6-6 6-1.4-1.4z");
    public static IImage ExportOriginal => field ??= Create("M5 4v2h14V4H5zm0 10h4v6h6v-6h4l-7-7-7 7z");
    public static IImage ExportWorkingCopy => field ??= Create("M16 1H4c-1.1 0-2 .9-2 2v14h2V3h12V1zm3 4H8c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h11c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm0 16H8V7h11v14z");
    public static IImage Layers => field ??= Create("M11.99 18.54l-7.37-5.73L3 14.07l9 7 9-7-1.63-1.27-7.38 5.74zM12 16l7.36-5.73L21 9l-9-7-9 7 1.63 1.27L12 16z");
    public static IImage Pin => field ??= Create("M16 9V4h1c.55 0 1-.45 1-1s-.45-1-1-1H7c-.55 0-1 .45-1 1s.45 1 1 1h1v5c0 1.66-1.34 3-3 3v2h5.97v7l1 1 1-1v-7H19v-2c-1.66 0-3-1.34-3-3z");
    public static IImage Prompt => field ??= Create("M20 2H4c-1.1 0-1.99.9-1.99 2L2 22l4-4h14c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zM6 9h12v2H6V9zm8 5H6v-2h8v2zm4-6H6V6h12v2z");
    public static IImage Refresh => field ??= Create("M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z");
    public static IImage Rotate => field ??= Create("M15.55 5.55L11 1v3.07C7.06 4.56 4 7.92 4 12s3.05 7.44 7 7.93v-2.02c-2.84-.48-5-2.94-5-5.91s2.16-5.43 5-5.91V10l4.55-4.45zM19.93 11c-.17-1.39-.72-2.73-1.62-3.89l-1.42 1.42c.54.75.88 1.6 1.02 2.47h2.02zM13 17.9v2.02c1.39-.17 2.74-.71 3.9-1.61l-1.44-1.44c-.75.54-1.59.89-2.46 1.03zm3.89-2.42l1.42 1.41c.9-1.16 1.45-2.5 1.62-3.89h-2.02c-.14.87-.48 1.72-1.02 2.48z");

    /// <summary>
    /// Geometry.Parse throws on malformed path data, and the error surfaces at the first read of
    /// that icon rather than at startup. Only a fill brush is set, so shapes are filled and not
    /// stroked.
    /// </summary>
    private static IImage Create(string pathData) => new DrawingImage
    {
        Drawing = new GeometryDrawing
        {
            Geometry = Geometry.Parse(pathData),
            Brush = IconBrush
        }
    };
}
