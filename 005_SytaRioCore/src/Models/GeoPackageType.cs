namespace SytaRio.Core.Models;

public enum GeoPackageType
{
    Lite,
    Extended,
    GeoFallback,
    GeoBasic,
}
