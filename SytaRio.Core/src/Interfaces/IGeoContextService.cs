using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Resolves exact coordinates to a named place for the optional adulteration screen.
/// Coordinates never leave the device from this service — the
/// free-text geocoder is called only with a search string the user explicitly
/// supplied, never with coordinates.
/// </summary>
public interface IGeoContextService
{
    /// <summary>
    /// Reverse-geocodes exact coordinates using only the locally installed,
    /// SHA-256-verified GeoNames asset; never performs network I/O. When the
    /// asset is absent the result is LOCAL_DATA_UNAVAILABLE and the caller's
    /// free-text path remains available.
    /// </summary>
    Task<GeoContextResult> ResolveAsync(GeoCoordinates coordinates, CancellationToken ct = default);
}
