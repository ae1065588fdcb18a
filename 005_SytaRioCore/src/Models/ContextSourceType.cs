namespace SytaRio.Core.Models;

public enum ContextSourceType
{
    Geo,
    User,
    Ocr,
    Barcode,
    Vision,
    Stars,
    Location,
    Exif,
    FileName,
    Folder,
}
