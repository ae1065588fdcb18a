/*
 * Immutable outcome of resolving a place for one file, carrying location-data flags and geo
 * runtime state.
 */
namespace SytaRio.Core.Models;

public sealed record GeoPlaceResolutionResult
{
    public required string FilePath { get; init; }
    public string? Place { get; init; }
    public GeoPlaceResolutionSource Source { get; init; }
    public bool HasIptcLocationData { get; init; }
    public bool HasGpsCoordinateFieldSet { get; init; }
    public bool HasGpsCoordinates { get; init; }
    public bool GeoRuntimeAvailable { get; init; }
    public bool RestartRequired { get; init; }
    public GeoRuntimeMode RuntimeMode { get; init; }
    /// <summary>
    /// True when IPTC location data exists or the GPS field set is present, even without
    /// coordinates.
    /// </summary>
    public bool HasAnyLocationData => HasIptcLocationData || HasGpsCoordinateFieldSet;
    public bool CanApplyPlace => !string.IsNullOrWhiteSpace(Place);
}
