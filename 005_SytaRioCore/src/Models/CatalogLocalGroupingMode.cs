namespace SytaRio.Core.Models;

public enum CatalogLocalGroupingMode
{
    None,
    FileType,
    DateTaken,
    Camera,
    Lens,
    Iso,
    Date,
    CameraModel,
    LensModel,
    YearMonthWithLocation,
    ISO,
}
