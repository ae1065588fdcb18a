namespace SytaRio.Core.Models;

/// <summary>
/// Information about geopackage installation and whether the expected file set is valid, including DB stats when valid.
/// </summary>
public sealed record GeoPackageInfo
{
    public GeoPackageType PackageType { get; init; }
    /// <summary>
    /// Installed and Valid are independent, so a package can be installed yet invalid. DbSizeBytes
    /// is then null, as it is whenever Valid is false.
    /// </summary>
    public bool Installed { get; init; }
    public bool Valid { get; init; }

    /// <summary>
    /// Path to the main .gpkg file, or empty if not installed.
    /// </summary>
    public string DbPath { get; init; } = string.Empty;

    /// <summary>
    /// Size of the main .gpkg file in bytes, or null if not valid.
    /// </summary>
    public long? DbSizeBytes { get; init; }

    /// <summary>
    /// Human-readable version from the GeoPackage database (e.g. "GeoPackage File Database Version 1.2.1"), or null if not available.
    /// </summary>
    public string? Version { get; init; }
}
