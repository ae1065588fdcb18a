/*
 * Resolves a photo's place from an in-memory metadata document against a small SQLite geo
 * database. Each test instance builds that database in its own temporary folder. The constructor
 * writes tables for countries, first-level regions, settlements and geo_objects. CreateResolver
 * stubs the geo package service to report that database as installed and valid under the runtime
 * mode a test picks. The tests pass EXIF GPS fields and optional IPTC fields to ResolveAsync.
 * Dispose clears the SQLite pools before it deletes the folder.
 */
using Xunit;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using SytaRio.Tests.Ai;

namespace SytaRio.Tests.Analysis;

public sealed class GeoPlaceResolverTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets a fresh temp directory and
    /// database.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("sytario-geo-").FullName;
    private readonly string _dbPath;

    public GeoPlaceResolverTests()
    {
        _dbPath = Path.Combine(_directory, "geo.db");
        // With pooling off, no connection stays open on the file after this block, so the
        // constructor leaves geo.db closed.
        using var connection = new SqliteConnection($"Data Source={_dbPath};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        // admin2 stays empty and every admin2_code is NULL, so expected places have three parts:
        // settlement, region, country. The class T "Fjord lookout" sits exactly on the second test
        // position, while Bergen's row is a hair away.
        command.CommandText = """
            CREATE TABLE countries (iso TEXT, name TEXT);
            CREATE TABLE admin1 (code TEXT, name TEXT);
            CREATE TABLE admin2 (code TEXT, name TEXT);
            CREATE TABLE settlements (name TEXT, latitude REAL, longitude REAL, admin1_code TEXT, admin2_code TEXT, country_iso TEXT, population INTEGER);
            CREATE TABLE geo_objects (name TEXT, latitude REAL, longitude REAL, admin1_code TEXT, admin2_code TEXT, country_iso TEXT, population INTEGER, feature_class TEXT);
            INSERT INTO countries VALUES ('AR', 'Argentina'), ('NO', 'Norway');
            INSERT INTO admin1 VALUES ('AR.01', 'Buenos Aires'), ('NO.46', 'Vestland');
            INSERT INTO settlements VALUES ('La Plata', -34.921, -57.954, 'AR.01', NULL, 'AR', 700000);
            INSERT INTO settlements VALUES ('Ensenada', -34.86, -57.91, 'AR.01', NULL, 'AR', 50000);
            INSERT INTO settlements VALUES ('Bergen', 60.39, 5.32, 'NO.46', NULL, 'NO', 280000);
            INSERT INTO geo_objects VALUES ('Fjord lookout', 60.3901, 5.3201, 'NO.46', NULL, 'NO', 0, 'T');
            INSERT INTO geo_objects VALUES ('Bergen', 60.39, 5.32, 'NO.46', NULL, 'NO', 280000, 'P');
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// For the first row, 34° 55' 12" is 34 + 55/60 + 12/3600 = 34.92, and S makes it -34.92. 57°
    /// 57' 0" is 57.95, and W makes it -57.95. That point is about 0.005° from La Plata against
    /// roughly 0.07° from Ensenada.
    /// </summary>
    [Theory]
    // South/West references turn DMS values negative; the nearest settlement is joined with its region and country.
    [InlineData(GeoRuntimeMode.BasicOnly, "34° 55' 12\"", "S", "57° 57' 0\"", "W", "La Plata, Buenos Aires, Argentina")]
    // In the full mode only populated places (feature class P) of geo_objects count, so a closer landmark is passed over.
    [InlineData(GeoRuntimeMode.FullWithFallback, "60.3901", "N", "5.3201", "E", "Bergen, Vestland, Norway")]
    public async Task Gps_position_resolves_to_the_nearest_place(GeoRuntimeMode mode, string lat, string latRef, string lon, string lonRef, string expected)
    {
        // The path only has to lie in the temp folder, because the metadata arrives as a ready
        // document. The metadata service stub has no handlers, so any call to it would fail the
        // test.
        var result = await CreateResolver(mode).ResolveAsync(Path.Combine(_directory, "photo.jpg"), Document(Gps(lat, latRef, lon, lonRef)));

        Assert.Equal(GeoPlaceResolutionSource.GpsNearestPlace, result.Source);
        Assert.Equal(expected, result.Place);
    }

    [Fact]
    public async Task Iptc_place_wins_over_gps()
    {
        // The GPS position would resolve to Bergen, so an "Oslo" result shows that the IPTC city
        // and country were taken over the coordinates.
        var iptc = new[] { Field("IPTC", "ImageCity", "Oslo"), Field("IPTC", "ImageCountry", "Norway") };
        var result = await CreateResolver(GeoRuntimeMode.BasicOnly)
            .ResolveAsync(Path.Combine(_directory, "photo.jpg"), Document(Gps("60.39", "N", "5.32", "E"), iptc));

        Assert.Equal(GeoPlaceResolutionSource.Iptc, result.Source);
        Assert.Equal("Oslo, Norway", result.Place);
    }

    /// <summary>
    /// Both rows still carry coordinates, so HasGpsCoordinates stays true while Source is None and
    /// Place is empty. 0 N 150 E lies far from every row in the database.
    /// </summary>
    [Theory]
    // Nothing within the largest search box (20°).
    [InlineData(GeoRuntimeMode.BasicOnly, "0", "N", "150", "E")]
    // The runtime is off: GPS is reported but not resolved.
    [InlineData(GeoRuntimeMode.Unavailable, "60.39", "N", "5.32", "E")]
    public async Task No_place_without_a_match_or_a_runtime(GeoRuntimeMode mode, string lat, string latRef, string lon, string lonRef)
    {
        var result = await CreateResolver(mode).ResolveAsync(Path.Combine(_directory, "photo.jpg"), Document(Gps(lat, latRef, lon, lonRef)));

        Assert.Equal(GeoPlaceResolutionSource.None, result.Source);
        Assert.True(result.HasGpsCoordinates);
        Assert.True(string.IsNullOrEmpty(result.Place));
    }

    private GeoPlaceResolverService CreateResolver(GeoRuntimeMode mode)
    {
        // The package record points at this test's database. The mode passed in decides how the
        // resolver uses it.
        var package = new GeoPackageInfo { Installed = true, Valid = true, DbPath = _dbPath };
        // Only these three members answer. DispatchProxy sees a property read as a call to its
        // getter method, so getters are keyed as "get_" plus the property name.
        var geo = Stub<IGeoPackageService>.Create(new()
        {
            ["get_CurrentRuntimeMode"] = _ => mode,
            ["get_RestartRequired"] = _ => false,
            ["GetPackageAsync"] = _ => Task.FromResult(package),
        });
        var metadata = Stub<IFileMetadataService>.Create(new());
        return new GeoPlaceResolverService(metadata, geo, NullLogger<GeoPlaceResolverService>.Instance);
    }

    private static FileMetadataField[] Gps(string lat, string latRef, string lon, string lonRef) =>
    [
        Field("EXIF", "GPSLatitude", lat), Field("EXIF", "GPSLatitudeRef", latRef),
        Field("EXIF", "GPSLongitude", lon), Field("EXIF", "GPSLongitudeRef", lonRef),
    ];

    /// <summary>
    /// FilePath and CanWrite are fixed. Only the EXIF and IPTC arrays vary, and a missing IPTC
    /// array becomes an empty one rather than null.
    /// </summary>
    private static FileMetadataDocument Document(FileMetadataField[] exif, FileMetadataField[]? iptc = null) => new()
    {
        FilePath = "photo.jpg",
        CanWrite = false,
        ExifFields = exif,
        IptcFields = iptc ?? [],
    };

    /// <summary>
    /// Section and GroupName take the same value, and every value is typed as a string, whether it
    /// holds DMS text, decimal text or a reference letter.
    /// </summary>
    private static FileMetadataField Field(string section, string key, string value) => new()
    {
        Section = section,
        GroupName = section,
        TagKey = key,
        DisplayName = key,
        Value = value,
        ValueTypeName = "string",
    };

    public void Dispose()
    {
        // Pools are cleared first so any pooled connection to geo.db is closed before the
        // recursive delete runs.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, recursive: true);
    }
}
