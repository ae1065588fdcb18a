/*
 * Field sections; Any is zero, so it is the default section.
 */
namespace SytaRio.Core.Models;

public enum MetadataFieldSection
{
    Any,
    File,
    Exif,
    Iptc,
}
