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
    UnsupportedTiff,
    UnsupportedFormat,
    Other,
    MissingImage,
    MissingText,
    LogoTooLarge,
}
