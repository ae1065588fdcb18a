/*
 * Geo package types; GeoFallback aliases Extended, and GeoBasic aliases Lite.
 */
namespace SytaRio.Core.Models;

public enum GeoPackageType
{
    Lite,
    Extended,
    GeoFallback = Extended,
    GeoBasic = Lite,
}
