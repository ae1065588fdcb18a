/*
 * Each test starts a loopback server that replies with a fixed status and body. CheckAsync points
 * the manifest variable at that server and runs a forced check with a fresh update service over a
 * temp user-data folder. The tests cover a manifest with a newer version, one with an older
 * version, and a feed that answers 503. The variable's previous value is restored after every
 * check.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using SytaRio.Core.Models;
using SytaRio.Services;
using SytaRio.Tests.Ai;
using Xunit;

namespace SytaRio.Tests.Update;

/// <summary>
/// The update check as the program runs it: the manifest URL comes from SYTARIO_UPDATE_MANIFEST_URL
/// (the variable the service reads over its defaults), and the feed is a loopback server the test starts.
/// </summary>
public sealed class ApplicationUpdateServiceTests : IDisposable
{
    /// <summary>
    /// The service writes update-state.json here. Dispose deletes the folder.
    /// </summary>
    private readonly string _userData = Directory.CreateTempSubdirectory("sytario-update-").FullName;

    [Fact]
    public async Task A_newer_version_in_the_manifest_is_reported_with_its_installer_resolved_against_the_feed()
    {
        // The version must compare above the running one. The installer URL is relative, so it is
        // resolved against the manifest URL.
        var manifest = JsonSerializer.Serialize(new
        {
            version = "999.1.0",
            channel = "beta",
            installerUrl = "files/SytaRio-999.1.0.exe",
            installerSha256 = "ab12",
            releaseNotes = "Faster search.",
        });
        using var feed = new LoopbackServer(_ => (200, manifest));

        var result = await CheckAsync(feed.BaseUrl + "/feed/version");

        // The check makes exactly one GET, to the configured path.
        var request = Assert.Single(feed.Requests);
        Assert.Equal(("GET", "/feed/version"), (request.Method, request.Path));
        Assert.Equal(ApplicationUpdateCheckStatus.UpdateAvailable, result!.Status);
        Assert.NotNull(result.Update);
        Assert.Equal("999.1.0", result.Update!.LatestVersion);
        Assert.Equal(("beta", "ab12", "Faster search."), (result.Update.Channel, result.Update.InstallerSha256, result.Update.ReleaseNotes));
        // Resolving "files/SytaRio-999.1.0.exe" against ".../feed/version" replaces the last
        // segment, giving ".../feed/files/SytaRio-999.1.0.exe".
        Assert.Equal(feed.BaseUrl + "/feed/files/SytaRio-999.1.0.exe", result.Update.InstallerUrl);
        // The check is recorded for the once-a-day schedule.
        Assert.Contains("UpdateAvailable", File.ReadAllText(Path.Combine(_userData, "update-state.json")));
    }

    [Fact]
    public async Task A_version_older_than_the_running_one_is_no_update()
    {
        // Version 0.0.1 ranks below the running version, so the status is UpToDate with no update.
        using var feed = new LoopbackServer(_ => (200, "{\"version\": \"0.0.1\"}"));

        var result = await CheckAsync(feed.BaseUrl + "/version");

        Assert.Equal(ApplicationUpdateCheckStatus.UpToDate, result!.Status);
        Assert.Null(result.Update);
    }

    [Fact]
    public async Task A_failing_feed_ends_the_check_with_its_error_and_no_update()
    {
        // Every request fails with status 503.
        using var feed = new LoopbackServer(_ => (503, "{}"));

        var result = await CheckAsync(feed.BaseUrl + "/version");

        // Failed in a release build, Unavailable in a debug one: never an update.
        Assert.Contains(result!.Status, new[] { ApplicationUpdateCheckStatus.Failed, ApplicationUpdateCheckStatus.Unavailable });
        // The result message carries the HTTP status code.
        Assert.Contains("503", result.Message);
        Assert.Null(result.Update);
    }

    private async Task<ApplicationUpdateCheckResult?> CheckAsync(string manifestUrl)
    {
        // The environment variable is process-wide, so its previous value is kept and restored in
        // the finally block, even when the check throws.
        var previous = Environment.GetEnvironmentVariable("SYTARIO_UPDATE_MANIFEST_URL");
        Environment.SetEnvironmentVariable("SYTARIO_UPDATE_MANIFEST_URL", manifestUrl);
        try
        {
            // The service is created and disposed inside each call, so every check starts with no
            // in-memory state.
            using var service = new ApplicationUpdateService(_userData, NullLogger<ApplicationUpdateService>.Instance);
            return await service.CheckForUpdatesAsync(force: true);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SYTARIO_UPDATE_MANIFEST_URL", previous);
        }
    }

    public void Dispose() => Directory.Delete(_userData, recursive: true);
}
