namespace SytaRio.Core.Enums;

/// <summary>
/// Canonical image file types supported by the application.
/// </summary>
public enum ImageFileType
{
    /// <summary>
    /// Unknown or unsupported image type.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// JPEG image type.
    /// </summary>
    Jpeg = 1,

    /// <summary>
    /// PNG image type.
    /// </summary>
    Png = 2,

    /// <summary>
    /// GIF image type.
    /// </summary>
    Gif = 3,

    /// <summary>
    /// Bitmap image type.
    /// </summary>
    Bmp = 4,

    /// <summary>
    /// TIFF image type.
    /// </summary>
    Tiff = 5,

    /// <summary>
    /// WebP image type.
    /// </summary>
    WebP = 6,

    /// <summary>
    /// HEIC image type.
    /// </summary>
    Heic = 7,

    /// <summary>
    /// AVIF image type.
    /// </summary>
    Avif = 8
}
