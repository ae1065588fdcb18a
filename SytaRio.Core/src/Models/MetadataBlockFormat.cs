/*
 * Metadata block formats; None is zero, so it is the default.
 */
namespace SytaRio.Core.Models;

public enum MetadataBlockFormat
{
    None,
    Jpeg,
    Png,
    Xmp,
}
