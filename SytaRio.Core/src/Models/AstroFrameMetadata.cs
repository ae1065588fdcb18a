/*
 * Carries one frame's header-derived metadata as an immutable record, so changes are made by
 * copying with a with-expression. Record equality compares each property, but OtherHeaders is a
 * list and is compared by reference.
 */
namespace SytaRio.Core.Models;

public sealed record AstroFrameMetadata
{
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>
    /// Defaults to 1 plane, while Width, Height and BitPix default to 0.
    /// </summary>
    public int PlaneCount { get; init; } = 1;
    public int BitPix { get; init; }

    /// <summary>
    /// Optional values are nullable, so a missing header stays null and is never confused with a
    /// real zero.
    /// </summary>
    public double? ExposureSeconds { get; init; }
    public string? ObservedRaw { get; init; }
    public DateTime? Observed { get; init; }
    public double? Gain { get; init; }
    public double? Offset { get; init; }
    public double? SensorTemperatureC { get; init; }
    public int? BinningX { get; init; }
    public int? BinningY { get; init; }
    public string? BayerPattern { get; init; }
    public string? Filter { get; init; }
    public string? Telescope { get; init; }
    public string? Instrument { get; init; }
    public string? Object { get; init; }
    public double? FocalLengthMm { get; init; }
    /// <summary>
    /// Raw header strings are kept alongside their parsed degree values; either may be null
    /// independently of the other.
    /// </summary>
    public string? RightAscensionRaw { get; init; }
    public double? RightAscensionDegrees { get; init; }
    public string? DeclinationRaw { get; init; }
    public double? DeclinationDegrees { get; init; }
    public double? PixelSizeXMicrons { get; init; }
    public double? PixelSizeYMicrons { get; init; }

    public string? FrameTypeRaw { get; init; }
    /// <summary>
    /// Defaults to Unknown when nothing records where the frame type came from.
    /// </summary>
    public AstroFrameTypeSource FrameTypeSource { get; init; } = AstroFrameTypeSource.Unknown;

    public IReadOnlyList<AstroHeaderEntry> OtherHeaders { get; init; } = Array.Empty<AstroHeaderEntry>();
    public int HeaderCardCount { get; init; }
}
