using System.Text.Json.Serialization;

namespace SytaRio.Core.Models;

public enum WatermarkKind
{
    /// <summary>
    /// Rendered as text.
    /// </summary>
    Text,

    /// <summary>
    /// A user provided image (e.g. PNG file).
    /// </summary>
    Image
}

public enum WatermarkSizeMode
{
    /// <summary>
    /// No scaling applied.
    /// </summary>
    OriginalSize,

    /// <summary>
    /// Percentage of the watermark's long side to the image's long side.
    /// </summary>
    PercentOfLongSide,

    /// <summary>
    /// Fix number of points (1 point equals 1/72 inches in the dpi unit).
    /// </summary>
    FixedPointSize
}

public enum WatermarkMarginMode
{
    /// <summary>
    /// Margin is a fix number of points (in the dpi unit).
    /// </summary>
    FixedPoint,

    /// <summary>
    /// Margin is a percentage of the image's long side.
    /// </summary>
    PercentOfLongSide
}

public enum WatermarkPosition
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    Top,
    Bottom,
    Left,
    Right,
    Center
}

public sealed record WatermarkGlow(bool Enabled, string Color, double Distance)
{
    /// <summary>
    /// The expression body builds a new instance on every read.
    /// </summary>
    public static WatermarkGlow Off => new(false, "#000000", 10d);

    /// <summary>
    /// Enabled is kept as it is. A blank colour becomes black; any other colour is trimmed but not
    /// checked. A non-finite Distance falls back to 10, and a finite one is clamped to 0–100.
    /// </summary>
    public WatermarkGlow Normalized() => this with
    {
        Color = string.IsNullOrWhiteSpace(Color) ? "#000000" : Color.Trim(),
        Distance = double.IsFinite(Distance) ? Math.Clamp(Distance, 0d, 100d) : 10d
    };
}

public sealed record WatermarkSettings
{
    public WatermarkKind Kind { get; init; } = WatermarkKind.Text;

    // Text watermark
    public string Text { get; init; } = string.Empty;
    public string FontFamily { get; init; } = string.Empty;
    public bool Bold { get; init; } = false;
    public bool Italic { get; init; } = false;
    public string Color { get; init; } = "#FFFFFF";
    public double Opacity { get; init; } = 0.6;
    public WatermarkGlow OuterGlow { get; init; } = WatermarkGlow.Off;
    public WatermarkGlow InnerGlow { get; init; } = WatermarkGlow.Off;

    // Image watermark
    public string? ImagePath { get; init; }
    public WatermarkSizeMode SizeMode { get; init; } = WatermarkSizeMode.PercentOfLongSide;

    /// <summary>
    /// A percentage (0–100) of the watermark's long side to the image's long side,
    /// or a fixed points (1/72 inch).
    /// </summary>
    public double Size { get; init; } = 4.0;

    public WatermarkMarginMode MarginMode { get; init; } = WatermarkMarginMode.FixedPoint;

    /// <summary>
    /// Distances from the edges, measured in 1/72 inch (fixed mode) or percentage of the long side (percent mode).
    /// </summary>
    public double Margin { get; init; } = 24.0;

    /// <summary>
    /// Dots per inch used to convert point-based sizes and fixed margins to pixels.
    /// </summary>
    public double Dpi { get; init; } = 300.0;

    /// <summary>
    /// Clockwise rotation in degrees.
    /// </summary>
    public double RotationDegrees { get; init; } = 0.0;

    public WatermarkPosition Position { get; init; } = WatermarkPosition.BottomRight;

    public WatermarkSettings Normalized()
    {
        // Non-finite values are replaced before clamping because Math.Clamp passes NaN through.
        // Infinity also gets the default rather than a bound, so an Opacity of +∞ becomes 0.6, not
        // 1.
        static double Finite(double value, double fallback) =>
            double.IsFinite(value) ? value : fallback;

        // Returns a copy. Enum.IsDefined catches out-of-range numbers cast or deserialized into
        // the enums. The ?? guards cover nulls that deserialization can place in non-nullable
        // properties. The literal limits match MaxSizeOrMargin, MinDpi and MaxDpi, so change them
        // together. Text is kept untrimmed, while FontFamily, Color and ImagePath are trimmed and
        // a blank ImagePath becomes null.
        return this with
        {
            Kind = Enum.IsDefined(Kind) ? Kind : WatermarkKind.Text,
            Text = Text ?? string.Empty,
            FontFamily = FontFamily?.Trim() ?? string.Empty,
            Color = string.IsNullOrWhiteSpace(Color) ? "#FFFFFF" : Color.Trim(),
            Opacity = Math.Clamp(Finite(Opacity, 0.6), 0d, 1d),
            OuterGlow = (OuterGlow ?? WatermarkGlow.Off).Normalized(),
            InnerGlow = (InnerGlow ?? WatermarkGlow.Off).Normalized(),
            ImagePath = string.IsNullOrWhiteSpace(ImagePath) ? null : ImagePath.Trim(),
            SizeMode = Enum.IsDefined(SizeMode) ? SizeMode : WatermarkSizeMode.PercentOfLongSide,
            Size = Math.Clamp(Finite(Size, 4.0), 0d, 100000d),
            MarginMode = Enum.IsDefined(MarginMode) ? MarginMode : WatermarkMarginMode.FixedPoint,
            Margin = Math.Clamp(Finite(Margin, 24.0), 0d, 100000d),
            Dpi = Math.Clamp(Finite(Dpi, 300.0), 1d, 2400d),
            RotationDegrees = NormalizeDegrees(Finite(RotationDegrees, 0d)),
            Position = Enum.IsDefined(Position) ? Position : WatermarkPosition.BottomRight
        };
    }

    /// <summary>
    /// Maps any angle into a single turn: -90 gives 270, 450 gives 90, and 360 gives 0. In C#, %
    /// keeps the sign of the dividend, hence adding 360 to negative results.
    /// </summary>
    private static double NormalizeDegrees(double degrees)
    {
        double value = degrees % 360d;
        return value < 0d ? value + 360d : value;
    }

    /// <summary>
    /// Derived, so it is kept out of JSON. Any Kind other than Image, including undefined values,
    /// is judged by Text.
    /// </summary>
    [JsonIgnore]
    public bool HasContent => Kind switch
    {
        WatermarkKind.Image => !string.IsNullOrWhiteSpace(ImagePath),
        _ => !string.IsNullOrWhiteSpace(Text)
    };

    /// <summary>
    /// Maximum value accepted for <see cref="Size"/> and <see cref="Margin"/>.
    /// </summary>
    public const double MaxSizeOrMargin = 100000d;

    /// <summary>
    /// Maximum dpi accepted by <see cref="Dpi"/>.
    /// </summary>
    public const double MaxDpi = 2400d;

    /// <summary>
    /// Minimum dpi accepted by <see cref="Dpi"/>.
    /// </summary>
    public const double MinDpi = 1d;
}
