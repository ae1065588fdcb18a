namespace SytaRio.Astro.Imaging;

/// <summary>
/// Colour of the photosite at row, column (0, 0) of the sensor mosaic. Every standard Bayer
/// layout is one of these four.
/// </summary>
public enum CfaPattern
{
    /// <summary>
    /// Names read row 0 left to right, then row 1, so Rggb is R G over G B.
    /// </summary>
    Rggb,
    Bggr,
    Grbg,
    Gbrg,
}
