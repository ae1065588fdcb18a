/*
 * Wires a licensing service, a trial service and the combined entitlement gate to a loopback HTTP
 * server that answers every request with 403. It runs the startup coordinator once. It then checks
 * that the licence stays invalid while the combined gate still grants an AI feature through the
 * trial. The server records request paths, so the test can see that the evaluation endpoint was
 * contacted. The token store, fingerprint, trial slot and licence file gate all live in one temp
 * folder, which is deleted on dispose.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using SytaRio.Core.Models;
using SytaRio.Services.Licensing;
using SytaRio.Services.Trial;
using Xunit;

namespace SytaRio.Tests.Trial;

/// <summary>
/// The licensing start against a licence server on loopback that refuses every request, as the
/// program's licence server stand-in does.
/// </summary>
public sealed class LicensingStartTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("sytario-licensing-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task RefusingLicenceServerLeavesTheAppOnItsTrial()
    {
        using var server = new RefusingServer();
        var config = new LicensingConfig
        {
            ProductCode = "sytario",
            ProductId = Guid.NewGuid().ToString(),
            BaseUrl = server.BaseUrl,
            AllowInsecureTls = true,
            PublicKeys = new Dictionary<string, string> { ["test"] = Convert.ToBase64String(new byte[32]) },
        };
        // The verifier's key id matches the config's "test" public key entry.
        using var licensing = new LicensingService(
            config,
            new LicSrvTokenVerifier(new Dictionary<string, byte[]> { ["test"] = new byte[32] }),
            new FileLicenseTokenStore(_folder),
            new DeviceFingerprintProvider(_folder),
            NullLogger<LicensingService>.Instance);
        // The trial slot file is new in the temp folder, so the trial is fresh when the gate is
        // asked.
        var trial = new TrialService(
            new ReconcilingTrialStore([new FileTrialSlot(Path.Combine(_folder, "trial.bin"))]),
            LicenseFileGate.CreateDefault(_folder), new SystemTrialClock(), versionOrdinal: 1);
        var gate = new EntitlementGate(licensing, new TrialFeatureGate(trial, new SystemTrialClock()));
        using var coordinator = new LicensingStartupCoordinator(
            licensing, config, NullLogger<LicensingStartupCoordinator>.Instance);

        // One startup run against the refusing server.
        await coordinator.RunStartupAsync("1.0");

        Assert.Contains("/capi/v1/eval", server.Paths);
        // After the refusal no licence is held and the state is Invalid, so licensing alone
        // refuses "ai.tagging". The gate grants it through the trial.
        Assert.Null(licensing.Current);
        Assert.Equal(LicenseState.Invalid, licensing.State);
        Assert.False(licensing.IsEntitled("ai.tagging"));
        Assert.True(gate.IsEntitled("ai.tagging"));
        Assert.True(gate.AiFeaturesEnabled);
    }

    /// <summary>Answers every request with 403 and a problem document.</summary>
    private sealed class RefusingServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Task _loop;

        public RefusingServer()
        {
            // Binding a TcpListener to port 0 makes the OS pick a free port. The probe is then
            // released so the HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end with a slash.
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // The serve loop runs on the thread pool until the listener is closed.
            _loop = Task.Run(ServeAsync);
        }

        public string BaseUrl { get; }
        /// <summary>
        /// Written under a lock on the loop's thread.
        /// </summary>
        public List<string> Paths { get; } = [];

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                lock (Paths) Paths.Add(context.Request.Url!.AbsolutePath);
                // A problem+json body with a code and a title, sent with status 403.
                var body = Encoding.UTF8.GetBytes("{\"code\":\"TRIAL_REFUSED\",\"title\":\"Refused\"}");
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/problem+json";
                await context.Response.OutputStream.WriteAsync(body);
                // Closing the response sends it and frees the connection.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // Close alone: Stop then Close re-binds the port on Unix, which another test may hold by then.
            _listener.Close();
            // Waits up to 5 seconds for the loop to end and ignores a fault it ended with.
            try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        }
    }
}
