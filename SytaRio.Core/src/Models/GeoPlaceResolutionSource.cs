/*
 * Where a place name came from; None is zero, the default.
 */
namespace SytaRio.Core.Models;

public enum GeoPlaceResolutionSource
{
    None,
    Iptc,
    GpsNearestPlace,
}
