/*
 * Watermark outcomes, with None as zero; five further names alias existing members, so
 * LogoTooLarge equals ImageTooLarge and MissingText equals NoText.
 */
namespace SytaRio.Core.Models;

public enum WatermarkFailureKind
{
    None,
    TiffIndexedDistorted,
    FormatUnsupported,
    SourceMissing,
    StampTooLarge,
    ImageUnreadable,
    ImageTooLarge,
    NoText,
    ImageMissing,
    Written,
    Other,
    UnsupportedTiff = TiffIndexedDistorted,
    UnsupportedFormat = FormatUnsupported,
    MissingImage = ImageMissing,
    MissingText = NoText,
    LogoTooLarge = ImageTooLarge,
}
