/*
 * Local grouping modes; Date and ISO alias DateTaken and Iso, None is the default.
 */
namespace SytaRio.Core.Models;

public enum CatalogLocalGroupingMode
{
    None,
    FileType,
    DateTaken,
    Camera,
    Lens,
    Iso,
    CameraModel,
    LensModel,
    YearMonthWithLocation,
    Date = DateTaken,
    ISO = Iso,
}
