/*
 * Turns coordinates into a nearest-place description read from a local SQLite database supplied by
 * the geo package service. ResolveAsync rejects missing or out-of-range coordinates and picks a
 * package from the runtime mode. It returns an empty result when the mode, package or file is
 * unusable, or when the query throws one of the caught errors. QueryAsync opens the database
 * read-only and widens a bounding box through fixed radii until the closest row yields a non-empty
 * place. It then measures the true distance with the haversine formula.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// Reverse-geocodes coordinates against the installed GeoNames package only; it never goes to
/// the network. With no usable package the result is empty (no names), which the callers treat
/// as "no local data".
/// </summary>
public sealed class GeoContextService : IGeoContextService
{
    /// <summary>
    /// Half-widths of the search box in degrees, tried in order. A hit in a small box ends the
    /// search, so the wide boxes are queried only for remote points.
    /// </summary>
    private static readonly double[] SearchRadiiDegrees = [0.25d, 0.5d, 1.0d, 2.0d, 5.0d, 10.0d, 20.0d];
    /// <summary>
    /// Places within this distance are shown by name alone; farther ones get an "about N km from"
    /// prefix.
    /// </summary>
    private const double NearDistanceKm = 10d;
    private const double EarthRadiusKm = 6371.0088d;

    private readonly IGeoPackageService _geoPackageService;
    private readonly ILogger<GeoContextService> _logger;

    public GeoContextService(IGeoPackageService geoPackageService, ILogger<GeoContextService> logger)
    {
        _geoPackageService = geoPackageService;
        _logger = logger;
    }

    public async Task<GeoContextResult> ResolveAsync(GeoCoordinates coordinates, CancellationToken ct = default)
    {
        // Exactly ±90 latitude and ±180 longitude are still accepted.
        if (coordinates is null
            || !coordinates.HasValue
            || Math.Abs(coordinates.Latitude) > 90d
            || Math.Abs(coordinates.Longitude) > 180d)
        {
            return new GeoContextResult();
        }

        GeoRuntimeMode runtimeMode = _geoPackageService.CurrentRuntimeMode;
        // A pending restart, or any mode other than the two handled, gives an empty result.
        if (_geoPackageService.RestartRequired
            || runtimeMode is not (GeoRuntimeMode.BasicOnly or GeoRuntimeMode.FullWithFallback))
        {
            return new GeoContextResult();
        }

        // FullWithFallback reads the GeoFallback package and the geo_objects table; BasicOnly
        // reads GeoBasic and the settlements table.
        GeoPackageType packageType = runtimeMode == GeoRuntimeMode.FullWithFallback
            ? GeoPackageType.GeoFallback
            : GeoPackageType.GeoBasic;
        GeoPackageInfo package = await _geoPackageService.GetPackageAsync(packageType, ct).ConfigureAwait(false);
        if (!package.Valid || string.IsNullOrWhiteSpace(package.DbPath) || !File.Exists(package.DbPath))
        {
            return new GeoContextResult();
        }

        try
        {
            // Only SQLite, IO and invalid-operation errors are logged and turned into an empty
            // result; cancellation and other exceptions propagate.
            return await QueryAsync(package.DbPath, runtimeMode, coordinates.Latitude, coordinates.Longitude, ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is SqliteException or IOException or InvalidOperationException)
        {
            _logger.LogWarning(exception, "Geo context lookup failed in {DatabasePath}.", package.DbPath);
            return new GeoContextResult();
        }
    }

    private static async Task<GeoContextResult> QueryAsync(
        string databasePath,
        GeoRuntimeMode runtimeMode,
        double latitude,
        double longitude,
        CancellationToken ct)
    {
        // With pooling off, disposing the connection closes the database file.
        SqliteConnectionStringBuilder builder = new()
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };
        await using SqliteConnection connection = new(builder.ToString());
        await connection.OpenAsync(ct).ConfigureAwait(false);

        // Only these fixed strings are interpolated into the SQL; the coordinates and box bounds
        // go in as parameters.
        string placeTable = runtimeMode == GeoRuntimeMode.FullWithFallback ? "geo_objects" : "settlements";
        string fallbackFilter = runtimeMode == GeoRuntimeMode.FullWithFallback ? "AND g.feature_class = 'P'" : string.Empty;

        foreach (double radius in SearchRadiiDegrees)
        {
            // A degree of longitude shrinks with latitude, so the longitude half-width is divided
            // by the cosine. The floor of 0.25 keeps the box at most four times wider near the
            // poles. At latitude 60, cos is 0.5, so radius 0.25 gives a longitude half-width of
            // 0.5.
            double cosine = Math.Max(Math.Abs(Math.Cos(latitude * Math.PI / 180d)), 0.25d);
            double longitudeDelta = radius / cosine;

            await using SqliteCommand command = connection.CreateCommand();
            // Rows are ranked by squared distance in raw degrees, with population breaking ties,
            // and only the top row is read.
            command.CommandText = $"""
                SELECT g.name, a1.name AS admin1_name, c.name AS country_name, g.latitude, g.longitude
                FROM {placeTable} g
                LEFT JOIN admin1 a1 ON a1.code = g.admin1_code
                LEFT JOIN countries c ON c.iso = g.country_iso
                WHERE g.latitude BETWEEN @latitudeMin AND @latitudeMax
                  AND g.longitude BETWEEN @longitudeMin AND @longitudeMax
                  {fallbackFilter}
                ORDER BY
                    ((g.latitude - @latitude) * (g.latitude - @latitude)) +
                    ((g.longitude - @longitude) * (g.longitude - @longitude)) ASC,
                    g.population DESC
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("@latitude", latitude);
            command.Parameters.AddWithValue("@longitude", longitude);
            command.Parameters.AddWithValue("@latitudeMin", latitude - radius);
            command.Parameters.AddWithValue("@latitudeMax", latitude + radius);
            command.Parameters.AddWithValue("@longitudeMin", longitude - longitudeDelta);
            command.Parameters.AddWithValue("@longitudeMax", longitude + longitudeDelta);

            await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // No row inside this box, so the next, wider radius is tried.
            if (!await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                continue;
            }

            string? name = reader.IsDBNull(0) ? null : reader.GetString(0).Trim();
            string? region = reader.IsDBNull(1) ? null : reader.GetString(1).Trim();
            string? country = reader.IsDBNull(2) ? null : reader.GetString(2).Trim();
            double distanceKm = HaversineKm(latitude, longitude, reader.GetDouble(3), reader.GetDouble(4));
            bool isNear = distanceKm <= NearDistanceKm;
            // Blank parts are dropped and parts equal ignoring case are merged, so "X, x, Y"
            // becomes "X, Y".
            string place = string.Join(", ", new[] { name, region, country }
                .Where(static part => !string.IsNullOrWhiteSpace(part))
                .Distinct(StringComparer.OrdinalIgnoreCase));
            // A row with no usable name widens the search instead of returning.
            if (place.Length == 0)
            {
                continue;
            }

            // Example: 23.46 km gives DistanceKm 23.5 and the text "about 23 km from …". The
            // invariant culture keeps the number format the same on every system.
            return new GeoContextResult
            {
                SettlementName = name,
                Region = region,
                Country = country,
                DistanceKm = Math.Round(distanceKm, 1),
                IsNear = isNear,
                HumanReadable = isNear
                    ? place
                    : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"about {Math.Round(distanceKm):0} km from {place}")
            };
        }

        // Nothing was found even in the widest box.
        return new GeoContextResult();
    }

    private static double HaversineKm(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = (lat2 - lat1) * Math.PI / 180d;
        double dLon = (lon2 - lon1) * Math.PI / 180d;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
            + Math.Cos(lat1 * Math.PI / 180d) * Math.Cos(lat2 * Math.PI / 180d) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Min(1, …) keeps rounding error from pushing the Asin argument above 1.
        return 2 * EarthRadiusKm * Math.Asin(Math.Min(1d, Math.Sqrt(a)));
    }
}
