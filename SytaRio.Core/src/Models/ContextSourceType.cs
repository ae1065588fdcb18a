/*
 * Context source types; Geo aliases Location, and User is the default.
 */
namespace SytaRio.Core.Models;

public enum ContextSourceType
{
    User,
    Ocr,
    Barcode,
    Vision,
    Stars,
    Location,
    Exif,
    FileName,
    Folder,
    Geo = Location,
}
