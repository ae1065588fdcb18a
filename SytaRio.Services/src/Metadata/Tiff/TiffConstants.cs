/*
 * Byte order and numeric tag ids for reading or writing TIFF image file directories, including the
 * EXIF, GPS and interoperability links.
 */
namespace SytaRio.Services.Metadata.Tiff;

/// <summary>
/// Corresponds to the II (little-endian) or MM (big-endian) marker at the start of a TIFF header.
/// </summary>
public enum TiffByteOrder
{
   LittleEndian,
   BigEndian,
}

/// <summary>
/// Each constant is the 16-bit tag id stored in an IFD entry, as assigned by the TIFF and EXIF
/// standards.
/// </summary>
public static class TiffTag
{
   public const ushort ImageWidth = 0x0100;
   public const ushort ImageLength = 0x0101;
   public const ushort BitsPerSample = 0x0102;
   public const ushort Compression = 0x0103;
   public const ushort ImageDescription = 0x010E;
   public const ushort Make = 0x010F;
   public const ushort Model = 0x0110;
   /// <summary>
   /// StripOffsets pairs with StripByteCounts, and TileOffsets with TileByteCounts, giving where
   /// image data lies and how long each piece is.
   /// </summary>
   public const ushort StripOffsets = 0x0111;
   public const ushort Orientation = 0x0112;
   public const ushort StripByteCounts = 0x0117;
   public const ushort FreeOffsets = 0x0120;
   public const ushort FreeByteCounts = 0x0121;
   public const ushort Software = 0x0131;
   public const ushort DateTime = 0x0132;
   public const ushort Artist = 0x013B;
   public const ushort TileOffsets = 0x0144;
   public const ushort TileByteCounts = 0x0145;
   /// <summary>
   /// SubIfds, ExifIfd, GpsIfd and InteropIfd hold offsets to further directories rather than plain
   /// values.
   /// </summary>
   public const ushort SubIfds = 0x014A;
   public const ushort JpegTables = 0x015B;
   public const ushort Xmp = 0x02BC;
   public const ushort Copyright = 0x8298;
   public const ushort Iptc = 0x83BB;
   public const ushort Photoshop = 0x8649;
   public const ushort ExifIfd = 0x8769;
   public const ushort IccProfile = 0x8773;
   public const ushort GpsIfd = 0x8825;
   public const ushort InteropIfd = 0xA005;
   public const ushort MakerNote = 0x927C;
}
