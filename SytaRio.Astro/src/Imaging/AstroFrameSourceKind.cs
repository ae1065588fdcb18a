namespace SytaRio.Astro.Imaging;

/// <summary>The file layout a frame came from. Independent of how it was demosaiced.</summary>
public enum AstroFrameSourceKind
{
    /// <summary>Sensor samples as stored, e.g. DNG, CFA TIFF, FITS.</summary>
    Raw,

    /// <summary>A FITS or XISF image.</summary>
    Fits,

    /// <summary>
    /// An image file in display-referred pixel values - a TIFF or Flat TIFF - that already holds
    /// its demosaiced channels, not Bayer sensor samples.
    /// </summary>
    Tiff,
}
