namespace SytaRio.Astro.Fits;

/// <summary>What one 80-character header card is.</summary>
public enum FitsCardKind
{
    /// <summary>A keyword with a value, e.g. <c>EXPTIME = 120.0 / seconds</c>.</summary>
    Value,

    /// <summary>A keyword with no value: HISTORY, COMMENT, or a blank keyword.</summary>
    Commentary,

    /// <summary>A card that is entirely blank. Distinct from commentary.</summary>
    Blank,

    /// <summary>The END card that terminates the header.</summary>
    End,

    /// <summary>A string value continued across cards with the trailing ampersand convention.</summary>
    Continue,
}

/// <summary>
/// Whether a parsed header describes an image the load path can turn into frame values, and why
/// not if it does not. A refusal is decided from the header alone, before any pixel is read.
/// </summary>
public enum FitsImageSupport
{
    /// <summary>
    /// This is the only value under which pixels are read. Every other member is a refusal decided
    /// from the header.
    /// </summary>
    Supported,

    /// <summary>NAXIS is zero: an extension, a table, or a header with no data.</summary>
    NoImage,

    /// <summary>A sample width we do not decode. Nothing is guessed in its place.</summary>
    UnsupportedBitPix,

    /// <summary>The axis count is not one the load path reads.</summary>
    UnsupportedLayout,

    /// <summary>An axis is absent, non-positive, or too large.</summary>
    InvalidDimensions,

    /// <summary>The data is shorter than the header says it is.</summary>
    TruncatedPayload,
}
