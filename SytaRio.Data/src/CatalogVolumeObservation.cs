using SytaRio.Core.Models;

namespace SytaRio.Data;

/// <summary>What the removable-catalogue store knows of one volume: its placement and when it was seen.</summary>
public sealed record CatalogVolumeObservation(
    string VolumeId,
    CatalogStoragePreference Preference,
    DateTimeOffset? FirstSeenUtc,
    DateTimeOffset? LastSeenUtc,
    long SeenDays);
