/*
 * Works out a readable place name for a file from its metadata. IPTC location fields take
 * priority. Without them, EXIF GPS latitude and longitude are parsed and looked up in a read-only
 * SQLite geo package, using bounding boxes that grow until one contains a place. The runtime mode
 * and the restart flag are read once, then read again after the package is fetched, so the
 * returned flags describe the state after that fetch. Every path ends in a
 * GeoPlaceResolutionResult that records which data was found, where the place came from and the
 * geo runtime state.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class GeoPlaceResolverService : IGeoPlaceResolverService
{
    /// <summary>
    /// Matches degree-minute-second text such as 12°34'56.7", with either degree sign, an optional
    /// straight or curly closing quote, and a dot or comma as the decimal separator; only the
    /// degrees part may carry a minus sign.
    /// </summary>
    private static readonly Regex DmsCoordinateRegex = new(
        "^\\s*(?<deg>-?\\d+(?:[\\.,]\\d+)?)\\s*(?:°|º)\\s*(?<min>\\d+(?:[\\.,]\\d+)?)\\s*'\\s*(?<sec>\\d+(?:[\\.,]\\d+)?)\\s*(?:\"|”)?\\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Search radii in degrees, tried in ascending order; the first radius whose box holds a
    /// matching row wins, so a close place is found before the box grows. As a rough guide, 0.25
    /// degrees of latitude is about 28 km.
    /// </summary>
    private static readonly double[] SearchRadiiDegrees = [0.25d, 0.5d, 1.0d, 2.0d, 5.0d, 10.0d, 20.0d];

    private readonly IFileMetadataService _fileMetadataService;
    private readonly IGeoPackageService _geoPackageService;
    private readonly ILogger<GeoPlaceResolverService> _logger;

    public GeoPlaceResolverService(
        IFileMetadataService fileMetadataService,
        IGeoPackageService geoPackageService,
        ILogger<GeoPlaceResolverService> logger)
    {
        _fileMetadataService = fileMetadataService;
        _geoPackageService = geoPackageService;
        _logger = logger;
    }

    public async Task<GeoPlaceResolutionResult> ResolveAsync(string filePath, CancellationToken ct = default)
    {
        // Passing null makes ResolveCoreAsync load the metadata itself.
        return await ResolveCoreAsync(filePath, null, ct).ConfigureAwait(false);
    }

    public async Task<GeoPlaceResolutionResult> ResolveAsync(
        string filePath,
        FileMetadataDocument metadataDocument,
        CancellationToken ct = default)
    {
        // Rejecting null here means a document the caller supplies is never silently replaced by a
        // fresh load.
        ArgumentNullException.ThrowIfNull(metadataDocument);

        return await ResolveCoreAsync(filePath, metadataDocument, ct).ConfigureAwait(false);
    }

    private async Task<GeoPlaceResolutionResult> ResolveCoreAsync(
        string filePath,
        FileMetadataDocument? metadataDocument,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // The full path is used both to load the metadata and as FilePath in every result.
        string normalizedPath = Path.GetFullPath(filePath);
        FileMetadataDocument resolvedMetadataDocument = metadataDocument
            ?? await _fileMetadataService.LoadAsync(normalizedPath, ct).ConfigureAwait(false);
        IReadOnlyDictionary<string, string> exifFields = ToFieldMap(resolvedMetadataDocument.ExifFields);
        string? iptcPlace = BuildIptcPlace(ToFieldMap(resolvedMetadataDocument.IptcFields));
        // IPTC data counts only if BuildIptcPlace produced non-blank text, so its empty-string
        // result means none.
        bool hasIptcLocationData = !string.IsNullOrWhiteSpace(iptcPlace);
        // This flag needs all four GPS fields present and non-blank, while hasGpsCoordinates needs
        // the values to parse; a coordinate with no Ref field still parses, so the two flags can
        // differ.
        bool hasGpsCoordinateFieldSet = HasGpsCoordinateFieldSet(exifFields);
        bool hasGpsCoordinates = TryParseGpsCoordinates(exifFields, out double latitude, out double longitude);
        GeoRuntimeMode runtimeMode = _geoPackageService.CurrentRuntimeMode;
        bool restartRequired = _geoPackageService.RestartRequired;
        bool geoRuntimeAvailable = IsGeoRuntimeAvailableForResolution(runtimeMode, restartRequired);

        // IPTC wins even when GPS coordinates exist, and no database lookup happens in that case.
        if (hasIptcLocationData)
        {
            return new GeoPlaceResolutionResult
            {
                FilePath = normalizedPath,
                Place = iptcPlace,
                Source = GeoPlaceResolutionSource.Iptc,
                HasIptcLocationData = true,
                HasGpsCoordinateFieldSet = hasGpsCoordinateFieldSet,
                HasGpsCoordinates = hasGpsCoordinates,
                GeoRuntimeAvailable = geoRuntimeAvailable,
                RestartRequired = restartRequired,
                RuntimeMode = runtimeMode
            };
        }

        if (!hasGpsCoordinates)
        {
            return new GeoPlaceResolutionResult
            {
                FilePath = normalizedPath,
                Place = null,
                Source = GeoPlaceResolutionSource.None,
                HasIptcLocationData = false,
                HasGpsCoordinateFieldSet = hasGpsCoordinateFieldSet,
                HasGpsCoordinates = false,
                GeoRuntimeAvailable = geoRuntimeAvailable,
                RestartRequired = restartRequired,
                RuntimeMode = runtimeMode
            };
        }

        if (!geoRuntimeAvailable)
        {
            return new GeoPlaceResolutionResult
            {
                FilePath = normalizedPath,
                Place = null,
                Source = GeoPlaceResolutionSource.None,
                HasIptcLocationData = false,
                HasGpsCoordinateFieldSet = hasGpsCoordinateFieldSet,
                HasGpsCoordinates = true,
                GeoRuntimeAvailable = false,
                RestartRequired = restartRequired,
                RuntimeMode = runtimeMode
            };
        }

        // The mode here is BasicOnly or FullWithFallback, because geoRuntimeAvailable was true.
        // FullWithFallback asks for the fallback package, and BasicOnly asks for the basic one.
        GeoPackageType requestedPackage = runtimeMode == GeoRuntimeMode.FullWithFallback
            ? GeoPackageType.GeoFallback
            : GeoPackageType.GeoBasic;
        GeoPackageInfo geoPackage = await _geoPackageService.GetPackageAsync(requestedPackage, ct).ConfigureAwait(false);
        // The state is read again after the fetch, so the checks and results below use the values
        // that hold after it.
        runtimeMode = _geoPackageService.CurrentRuntimeMode;
        restartRequired = _geoPackageService.RestartRequired;
        geoRuntimeAvailable = IsGeoRuntimeAvailableForResolution(runtimeMode, restartRequired);

        // A package that is invalid, has no path, or whose database file is missing is reported as
        // GeoRuntimeAvailable false, even if the runtime itself looks usable.
        if (!geoRuntimeAvailable
            || !geoPackage.Valid
            || string.IsNullOrWhiteSpace(geoPackage.DbPath)
            || !File.Exists(geoPackage.DbPath))
        {
            return new GeoPlaceResolutionResult
            {
                FilePath = normalizedPath,
                Place = null,
                Source = GeoPlaceResolutionSource.None,
                HasIptcLocationData = false,
                HasGpsCoordinateFieldSet = hasGpsCoordinateFieldSet,
                HasGpsCoordinates = true,
                GeoRuntimeAvailable = false,
                RestartRequired = restartRequired,
                RuntimeMode = runtimeMode
            };
        }

        string? resolvedPlace = await ResolveFromDatabaseAsync(
            geoPackage.DbPath,
            runtimeMode,
            latitude,
            longitude,
            ct).ConfigureAwait(false);

        // ResolveFromDatabaseAsync returns either null or non-blank text, so Source is None
        // exactly when no place was found.
        return new GeoPlaceResolutionResult
        {
            FilePath = normalizedPath,
            Place = resolvedPlace,
            Source = string.IsNullOrWhiteSpace(resolvedPlace)
                ? GeoPlaceResolutionSource.None
                : GeoPlaceResolutionSource.GpsNearestPlace,
            HasIptcLocationData = false,
            HasGpsCoordinateFieldSet = hasGpsCoordinateFieldSet,
            HasGpsCoordinates = true,
            GeoRuntimeAvailable = true,
            RestartRequired = restartRequired,
            RuntimeMode = runtimeMode
        };
    }

    private async Task<string?> ResolveFromDatabaseAsync(
        string databasePath,
        GeoRuntimeMode runtimeMode,
        double latitude,
        double longitude,
        CancellationToken ct)
    {
        try
        {
            // The connection is read-only and not pooled, so disposing it releases the database
            // file instead of keeping it open in a pool.
            SqliteConnectionStringBuilder builder = new()
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            };

            await using SqliteConnection connection = new(builder.ToString());
            await connection.OpenAsync(ct).ConfigureAwait(false);

            // One open connection serves every radius, and the loop returns on the first non-blank
            // place.
            foreach (double radiusDegrees in SearchRadiiDegrees)
            {
                double latitudeDelta = radiusDegrees;
                // Longitude degrees shrink toward the poles, so the longitude half-width is
                // widened to cover about the same ground as the latitude half-width.
                double longitudeDelta = CalculateLongitudeDelta(latitude, radiusDegrees);
                string? resolvedPlace = await QueryNearestPlaceAsync(
                    connection,
                    runtimeMode,
                    latitude,
                    longitude,
                    latitudeDelta,
                    longitudeDelta,
                    ct).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(resolvedPlace))
                {
                    return resolvedPlace;
                }
            }
        }
        catch (Exception exception)
            when (exception is SqliteException or IOException or InvalidOperationException)
        {
            // Only SQLite, IO and invalid-operation errors are caught; anything else, including
            // cancellation, propagates to the caller.
            _logger.LogWarning(exception, "Failed to resolve a place from Geo Context DB {DatabasePath}.", databasePath);

            try
            {
                // Asks the package service for its package list again after a failed lookup; the
                // result is discarded. Any failure here is logged and swallowed, so the lookup
                // still returns null.
                await _geoPackageService.GetPackagesAsync(ct).ConfigureAwait(false);
            }
            catch (Exception refreshException)
            {
                _logger.LogWarning(refreshException, "Failed to refresh Geo Context package state after a lookup failure.");
            }
        }

        // Reached when every radius missed or the lookup failed.
        return null;
    }

    private static async Task<string?> QueryNearestPlaceAsync(
        SqliteConnection connection,
        GeoRuntimeMode runtimeMode,
        double latitude,
        double longitude,
        double latitudeDelta,
        double longitudeDelta,
        CancellationToken ct)
    {
        // The table name comes from one of two fixed literals, never from input, and it is
        // interpolated because table names can't be parameters. In fallback mode, rows are limited
        // to feature_class 'P'.
        string placeTable = runtimeMode == GeoRuntimeMode.FullWithFallback ? "geo_objects" : "settlements";
        string fallbackFilter = runtimeMode == GeoRuntimeMode.FullWithFallback
            ? "AND g.feature_class = 'P'"
            : string.Empty;

        await using SqliteCommand command = connection.CreateCommand();
        // The box filter uses BETWEEN on both axes. Rows are ordered by squared planar distance in
        // degrees (longitude is not scaled here), then by larger population, then by name ignoring
        // case, and only the first row is taken.
        command.CommandText = $"""
            SELECT
                g.name,
                a2.name AS admin2_name,
                a1.name AS admin1_name,
                c.name AS country_name
            FROM {placeTable} g
            LEFT JOIN admin1 a1 ON a1.code = g.admin1_code
            LEFT JOIN admin2 a2 ON a2.code = g.admin2_code
            LEFT JOIN countries c ON c.iso = g.country_iso
            WHERE g.latitude BETWEEN @latitudeMin AND @latitudeMax
              AND g.longitude BETWEEN @longitudeMin AND @longitudeMax
              {fallbackFilter}
            ORDER BY
                ((g.latitude - @latitude) * (g.latitude - @latitude)) +
                ((g.longitude - @longitude) * (g.longitude - @longitude)) ASC,
                g.population DESC,
                g.name COLLATE NOCASE ASC
            LIMIT 1;
            """;
        // The bounds are the centre plus or minus the deltas. For latitude 10 with delta 0.5,
        // @latitudeMin is 9.5 and @latitudeMax is 10.5.
        command.Parameters.AddWithValue("@latitude", latitude);
        command.Parameters.AddWithValue("@longitude", longitude);
        command.Parameters.AddWithValue("@latitudeMin", latitude - latitudeDelta);
        command.Parameters.AddWithValue("@latitudeMax", latitude + latitudeDelta);
        command.Parameters.AddWithValue("@longitudeMin", longitude - longitudeDelta);
        command.Parameters.AddWithValue("@longitudeMax", longitude + longitudeDelta);

        await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // An empty box gives null, which sends the caller on to the next radius.
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            return null;
        }

        // Joins the place, second-level admin, first-level admin and country names, skipping
        // nulls, blanks and case-insensitive repeats; a city and region with the same name appear
        // once.
        return JoinDistinct(
            ReadNullableString(reader, 0),
            ReadNullableString(reader, 1),
            ReadNullableString(reader, 2),
            ReadNullableString(reader, 3));
    }

    private static IReadOnlyDictionary<string, string> ToFieldMap(
        IReadOnlyList<FileMetadataField> fields)
    {
        // Entries with a blank key or value are dropped. Keys that differ only by case are merged,
        // and the last entry's trimmed value wins: ("GPSLatitude","1"), ("gpslatitude"," 2 ")
        // gives "2".
        return fields
            .Where(field => !string.IsNullOrWhiteSpace(field.TagKey) && !string.IsNullOrWhiteSpace(field.Value))
            .GroupBy(field => field.TagKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Last().Value.Trim(),
                StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsGeoRuntimeAvailableForResolution(GeoRuntimeMode runtimeMode, bool restartRequired)
    {
        // Needs both no pending restart and one of the two usable modes; any other mode gives
        // false.
        return !restartRequired
            && runtimeMode is GeoRuntimeMode.BasicOnly or GeoRuntimeMode.FullWithFallback;
    }

    private static string? BuildIptcPlace(IReadOnlyDictionary<string, string> iptcFields)
    {
        string? subLocation = GetValue(iptcFields, "SubLocation");
        string? city = GetValue(iptcFields, "ImageCity");
        string? provinceState = GetValue(iptcFields, "ImageProvinceState");
        string? country = GetValue(iptcFields, "ImageCountry");
        // The country code is used only when there is no country name, so the code never appears
        // next to the name.
        string? countryCode = string.IsNullOrWhiteSpace(country)
            ? GetValue(iptcFields, "CountryCode")
            : null;

        return JoinDistinct(subLocation, city, provinceState, country, countryCode);
    }

    private static bool TryParseGpsCoordinates(
        IReadOnlyDictionary<string, string> exifFields,
        out double latitude,
        out double longitude)
    {
        // Both outputs start at 0, and if latitude fails to parse, the short-circuit below leaves
        // longitude at 0.
        latitude = 0d;
        longitude = 0d;

        string? latitudeValue = GetValue(exifFields, "GPSLatitude");
        string? longitudeValue = GetValue(exifFields, "GPSLongitude");
        string? latitudeRef = GetValue(exifFields, "GPSLatitudeRef");
        string? longitudeRef = GetValue(exifFields, "GPSLongitudeRef");

        return TryParseGpsCoordinate(latitudeValue, latitudeRef, isLatitude: true, out latitude)
            && TryParseGpsCoordinate(longitudeValue, longitudeRef, isLatitude: false, out longitude);
    }

    private static bool HasGpsCoordinateFieldSet(IReadOnlyDictionary<string, string> exifFields)
    {
        return !string.IsNullOrWhiteSpace(GetValue(exifFields, "GPSLatitude"))
            && !string.IsNullOrWhiteSpace(GetValue(exifFields, "GPSLatitudeRef"))
            && !string.IsNullOrWhiteSpace(GetValue(exifFields, "GPSLongitude"))
            && !string.IsNullOrWhiteSpace(GetValue(exifFields, "GPSLongitudeRef"));
    }

    private static bool TryParseGpsCoordinate(
        string? coordinateText,
        string? reference,
        bool isLatitude,
        out double value)
    {
        if (!TryParseCoordinateMagnitude(coordinateText, out value))
        {
            return false;
        }

        // A missing or unrecognised Ref leaves the parsed sign as it is, so "-33.9" with no Ref
        // stays negative. S or W forces a negative value even when the text already had a minus
        // sign.
        string normalizedReference = reference?.Trim().ToUpperInvariant() ?? string.Empty;
        if (normalizedReference is "S" or "W")
        {
            value = -Math.Abs(value);
        }
        else if (normalizedReference is "N" or "E")
        {
            value = Math.Abs(value);
        }

        // Range checking happens after the sign is applied. NaN, infinity and values beyond ±90 or
        // ±180 are rejected, and the output is reset to 0.
        double limit = isLatitude ? 90d : 180d;
        if (!double.IsFinite(value) || Math.Abs(value) > limit)
        {
            value = 0d;
            return false;
        }

        return true;
    }

    private static bool TryParseCoordinateMagnitude(string? coordinateText, out double value)
    {
        value = 0d;
        if (string.IsNullOrWhiteSpace(coordinateText))
        {
            return false;
        }

        string trimmed = coordinateText.Trim();
        // A plain decimal such as "48.8566" parses here and skips the slower branches.
        if (TryParseFlexibleDouble(trimmed, out value))
        {
            return true;
        }

        // Handles text like "48.85 (48°51'...)" by parsing the part before the parenthesis; an
        // index of 0 means nothing precedes it, so that case is skipped.
        int parenthesisIndex = trimmed.IndexOf('(');
        if (parenthesisIndex > 0)
        {
            string leadingValue = trimmed[..parenthesisIndex].Trim();
            if (TryParseFlexibleDouble(leadingValue, out value))
            {
                return true;
            }
        }

        Match dmsMatch = DmsCoordinateRegex.Match(trimmed);
        if (!dmsMatch.Success
            || !TryParseFlexibleDouble(dmsMatch.Groups["deg"].Value, out double degrees)
            || !TryParseFlexibleDouble(dmsMatch.Groups["min"].Value, out double minutes)
            || !TryParseFlexibleDouble(dmsMatch.Groups["sec"].Value, out double seconds))
        {
            return false;
        }

        // Minutes and seconds are added to the absolute degrees, and then the sign is restored.
        // For -12°30'36": 12 + 30/60 + 36/3600 = 12.51, which becomes -12.51.
        value = Math.Abs(degrees) + minutes / 60d + seconds / 3600d;
        if (degrees < 0d)
        {
            value *= -1d;
        }

        return true;
    }

    private static bool TryParseFlexibleDouble(string value, out double result)
    {
        // Tries the invariant culture first, then the same text with commas turned into dots, then
        // the current culture. "12,5" fails the first try, because Float style allows no thousands
        // separator, and the second try gives 12.5.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result)
            || double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result)
            || double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
    }

    private static double CalculateLongitudeDelta(double latitude, double radiusDegrees)
    {
        // Scales by the cosine of latitude, clamped to a magnitude of at least 0.25 so the
        // longitude delta never exceeds four times the radius. At 60° with radius 1 the delta is
        // 2; at 80° the cosine of about 0.17 is clamped, which gives 4.
        double cosine = Math.Cos(latitude * Math.PI / 180d);
        if (Math.Abs(cosine) < 0.25d)
        {
            cosine = cosine < 0 ? -0.25d : 0.25d;
        }

        return radiusDegrees / Math.Abs(cosine);
    }

    private static string? ReadNullableString(SqliteDataReader reader, int ordinal)
    {
        // Database NULL becomes null, and any other value is trimmed.
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal).Trim();
    }

    private static string? GetValue(IReadOnlyDictionary<string, string> values, string key)
    {
        // Missing keys give null; the map already excludes blank values.
        return values.TryGetValue(key, out string? value) ? value : null;
    }

    private static string JoinDistinct(params string?[] values)
    {
        // Drops blanks, trims, and removes case-insensitive repeats while keeping first-seen
        // order: ("Paris", "paris", "France") gives "Paris, France". An empty string comes back
        // when nothing is left.
        List<string> normalized = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return normalized.Count == 0
            ? string.Empty
            : string.Join(", ", normalized);
    }
}
