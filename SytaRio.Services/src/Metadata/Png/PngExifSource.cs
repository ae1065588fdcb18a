namespace SytaRio.Services.Metadata.Png;

/// <summary>
/// Describes the source location of EXIF data in a PNG image.
/// </summary>
public enum PngExifSource
{
   /// <summary>
   /// No EXIF data found.
   /// </summary>
   None,

   /// <summary>
   /// The eXIf chunk contains the raw TIFF data (standard per PNG specification).
   /// </summary>
   ExifChunk,

   /// <summary>
   /// EXIF data is stored in a legacy zTXt or iTXt chunk with the keyword "Raw profile type exif".
   /// This was a non-standard method used by tools (especially ExifTool) for EXIF injection into PNG files.
   /// </summary>
   LegacyRawProfile,
}
