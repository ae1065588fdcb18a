/*
 * Writes synthetic FITS light frames into a unique temp folder and stacks them with
 * AstroIntegrationService. PrepareSessionAsync builds every service over one file reader and the
 * same repository instances. It runs scanning, frame analysis and registration over the folder in
 * that order, then returns the integration service. The tests check four things: the integration
 * record, the star content of the FITS it writes, that a user-rejected frame is left out, and that
 * a user-chosen scratch folder keeps files it did not create.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using SytaRio.Astro.Fits;
using SytaRio.Astro.Measure;
using SytaRio.Core.Models;
using SytaRio.Data.Repositories;
using SytaRio.Services.Astro;
using Xunit;

namespace SytaRio.Tests.Astro;

/// <summary>
/// A session of FITS light frames on disk goes the program's way: scanned into a session,
/// analysed, registered, then stacked by the integration service into a file on disk.
/// </summary>
public sealed class IntegrationServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "sytario-astro-" + Guid.NewGuid().ToString("N"));

    public IntegrationServiceTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        // SQLite pools are cleared so pooled connections release their files. An IOException from
        // the delete is swallowed so cleanup cannot fail a test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task A_scanned_analysed_and_registered_session_is_stacked_into_a_fits_file()
    {
        const int width = 192, height = 144;
        // Four frames take the first four shifts of the table.
        var (stars, service, session, _) = await PrepareSessionAsync(width, height, 4);
        // Only StarTightening changes here. The assertions show that the default formats produce
        // both a .tif and a .fits output.
        var record = await service.IntegrateAsync(_folder, session.SessionKey,
            AstroIntegrationOptions.Default with { StarTightening = 40 });

        Assert.Equal(AstroIntegrationFailure.None, record.Failure);
        Assert.Equal(4, record.IncludedFrameCount);
        Assert.Equal((width, height), (record.Width, record.Height));
        Assert.Contains(record.Outputs, output => output.EndsWith(".tif", StringComparison.Ordinal));

        // The stacked FITS holds the field: the stars of the session are found in it.
        var fits = Path.Combine(_folder, Assert.Single(record.Outputs, output => output.EndsWith(".fits", StringComparison.Ordinal)));
        await using var stream = File.OpenRead(fits);
        var hdu = FitsHeaderReader.Read(stream).PrimaryImage!;
        var stacked = FitsPixelReader.ReadPlane(stream, hdu);
        Assert.Equal((width, height), (stacked.Width, stacked.Height));
        // The field has 40 stars, so the detection count must lie between 40 * 8 / 10 = 32 and 40
        // + 5 = 45.
        var found = StarDetector.Detect(stacked, BackgroundEstimator.Estimate(stacked), 0f);
        Assert.InRange(found.Count, stars.Length * 8 / 10, stars.Length + 5);
    }

    [Fact]
    public async Task A_frame_the_user_rejected_is_left_out_of_the_stack_and_its_record()
    {
        var (_, service, session, sessionService) = await PrepareSessionAsync(192, 144, 5);
        // The rejection is set after registration, through the session service that did the scan,
        // keyed by session id and file name.
        await sessionService.SetInclusionAsync(_folder, session.SessionId, "light_02.fits", AstroSessionInclusion.UserReject);

        // With five frames and ExcludeRejectedFrames on, four are stacked. light_02 stays in the
        // record, marked not included with UserExcluded as its reason.
        var record = await service.IntegrateAsync(_folder, session.SessionKey,
            AstroIntegrationOptions.Default with { ExcludeRejectedFrames = true, Formats = AstroOutputFormats.Fits });

        Assert.Equal(AstroIntegrationFailure.None, record.Failure);
        Assert.Equal(4, record.IncludedFrameCount);
        var rejected = Assert.Single(record.Frames, frame => !frame.Included);
        Assert.Equal(("light_02.fits", AstroExclusionReason.UserExcluded), (rejected.RelativePath, rejected.ExclusionReason));
    }

    [Fact]
    public async Task A_scratch_folder_the_user_chose_keeps_its_own_files_after_a_stack()
    {
        var (_, service, session, _) = await PrepareSessionAsync(192, 144, 4);
        // The scratch folder lies inside the session folder and already holds an unrelated file,
        // which must survive the stack.
        var scratch = Path.Combine(_folder, "scratch");
        Directory.CreateDirectory(scratch);
        File.WriteAllText(Path.Combine(scratch, "notes.txt"), "keep");

        var record = await service.IntegrateAsync(_folder, session.SessionKey,
            AstroIntegrationOptions.Default with { ScratchDirectory = scratch, Formats = AstroOutputFormats.Fits });

        Assert.Equal(AstroIntegrationFailure.None, record.Failure);
        Assert.True(File.Exists(Path.Combine(scratch, "notes.txt")));
    }

    /// <summary>Frames of a synthetic field written as FITS, then scanned, analysed and registered.</summary>
    private async Task<((double X, double Y, double Flux)[] Stars, AstroIntegrationService Service, AstroSessionRecord Session, AstroSessionService Sessions)> PrepareSessionAsync(
        int width, int height, int frames)
    {
        // All frames render the same 40-star field from seed 7. Each frame has its own fractional
        // shift and noise seed, so registration has a real offset to recover.
        var stars = SyntheticSky.Field(40, width, height, seed: 7);
        (double Dx, double Dy)[] shifts = [(0, 0), (1.5, -1), (-2, 0.5), (2.5, 2), (-1, -1.5)];
        for (int i = 0; i < frames; i++)
        {
            var plane = SyntheticSky.Render(width, height, stars, shifts[i].Dx, shifts[i].Dy, noiseSeed: i + 1);
            // Files are named light_00.fits, light_01.fits and so on. The rejection test refers to
            // light_02.fits by that name.
            await using var file = File.Create(Path.Combine(_folder, $"light_{i:00}.fits"));
            // All frames share the IMAGETYP, OBJECT, EXPTIME and FILTER cards, and their DATE-OBS
            // values are a minute apart. The scan is expected to group them into one session, as
            // Assert.Single below requires.
            FitsWriter.Write(file, plane,
            [
                ("IMAGETYP", "Light Frame", null), ("OBJECT", "M42", null), ("EXPTIME", "120", null),
                ("FILTER", "L", null), ("DATE-OBS", $"2026-01-10T22:{i:00}:00", null)
            ]);
        }

        var reader = new AstroFileReader(NullLogger<AstroFileReader>.Instance);
        var sessions = new AstroSessionRepository();
        var analyses = new AstroFrameAnalysisRepository();
        var registrations = new AstroRegistrationRepository();
        var sessionService = new AstroSessionService(reader, sessions, analyses, registrations,
            NullLogger<AstroSessionService>.Instance);
        // The scan runs first and creates the session that analysis and registration then process
        // over the same folder.
        var scan = await sessionService.RescanAsync(_folder);
        var session = Assert.Single(scan.Sessions);
        await new AstroCatalogAnalysisService(
            new AstroFrameAnalysisService(reader, NullLogger<AstroFrameAnalysisService>.Instance),
            sessions, analyses, NullLogger<AstroCatalogAnalysisService>.Instance).AnalyzeAsync(_folder);
        await new AstroRegistrationService(reader, sessions, analyses, registrations,
            NullLogger<AstroRegistrationService>.Instance).RegisterAsync(_folder);

        var service = new AstroIntegrationService(reader, sessions, analyses, registrations,
            new AstroIntegrationRepository(), NullLogger<AstroIntegrationService>.Instance);
        return (stars, service, session, sessionService);
    }
}
