/*
 * Geo runtime modes; FullWithFallback and BasicOnly alias Extended and Lite.
 */
namespace SytaRio.Core.Models;

public enum GeoRuntimeMode
{
    Lite,
    Extended,
    Unavailable,
    FullWithFallback = Extended,
    BasicOnly = Lite,
}
