/*
 * Runs the engine server in process against a fresh temp data folder and talks to it through
 * EngineClient over a named pipe. The tests cover UI registration and service calls, folder leases
 * that lapse when their client's process dies, busy errors, the two-window cap with launch
 * reservations, and the handshake's check of the claimed process. Clients claim the identity of a
 * child sleep process so the engine sees a separate desktop; killing that child is how a test
 * makes a client vanish. All waits share one 60-second cancellation source, which each test
 * cancels to stop its engine.
 */
using System.Diagnostics;
using System.Text.Json;
using SytaRio.Core.Engine;
using SytaRio.Core.Models;
using SytaRio.Services.Engine;
using SytaRio.Services.EngineRemote;
using SytaRio.Services.Trial;
using Xunit;

namespace SytaRio.Tests.Engine;

/// <summary>
/// An engine server in a temp data folder with desktop clients over the real pipe. Each test runs
/// its own engine on its own data folder, so pipes and lock files never meet.
/// </summary>
public sealed class EngineServerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test gets its own data
    /// folder.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("sytario-engine-").FullName;
    /// <summary>
    /// Caps a test at 60 seconds: the engine run, every pipe call and every retry delay take this
    /// token.
    /// </summary>
    private readonly CancellationTokenSource _stop = new(TimeSpan.FromSeconds(60));

    public void Dispose()
    {
        // Cancelling before disposing stops any engine still bound to the token.
        _stop.Cancel();
        _stop.Dispose();
        // Deletion can fail while files are still held open; that failure is ignored.
        try { Directory.Delete(_data, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task DesktopClientRegistersItsWindowAndCallsARegisteredService()
    {
        using var rpc = new EngineRpcDispatcher();
        var trialFolder = Directory.CreateDirectory(Path.Combine(_data, "trial")).FullName;
        // The trial service keeps its slot file and its license gate inside the test's data
        // folder.
        rpc.Register<ITrialService>(new TrialService(
            new ReconcilingTrialStore([new FileTrialSlot(Path.Combine(trialFolder, "slot.bin"))]),
            LicenseFileGate.CreateDefault(trialFolder), new SystemTrialClock(), versionOrdinal: 1));
        var pipe = "sytario-test-" + Guid.NewGuid().ToString("N");
        // The desktop is another process than the engine: a child stands in for it, and the
        // server takes the client's word for it (peer checks are the next test's subject).
        using var desktopProcess = StartChild();
        // The engine runs inside the test process, which is why the EngineProcess check below
        // expects Environment.ProcessId. Every method call is dispatched to rpc under the caller's
        // session id.
        var engine = EngineServer.RunCoreAsync(
            _data, pipe, new EngineProcessProbe(), TimeSpan.FromSeconds(60),
            (context, method, arguments, ct) => rpc.DispatchAsync(context.SessionId, method, arguments, ct),
            null, null, null, _stop.Token, verifyPeerIdentity: false);
        try
        {
            var client = await ConnectAsync(pipe, IdentityOf(desktopProcess));
            await client.PingAsync(_stop.Token);
            Assert.Equal(Environment.ProcessId, client.EngineProcess.ProcessId);

            // A null launch token registers the first window, which needs no reservation.
            var registration = await client.InvokeAsync("registerUi",
                JsonSerializer.SerializeToElement(new { launchToken = (Guid?)null }), _stop.Token);
            Assert.True(registration.GetProperty("registered").GetBoolean());
            var status = JsonSerializer.Deserialize<EngineWindowStatus>(await client.InvokeAsync(
                "windowStatus", JsonSerializer.SerializeToElement(new { }), _stop.Token));
            Assert.Equal(1, status!.OpenWindowCount);

            using (var remote = new EngineRemoteSession(client, pollEvents: false))
            {
                var trial = remote.Create<ITrialService>();
                Assert.Equal(TrialState.Active, (await Task.Run(trial.Evaluate)).State);
                Assert.Equal(TrialOptions.Default.Duration, await Task.Run(() => trial.Options.Duration));
            }

            // The last window's exit drains the engine, which then stops without its idle minute.
            var exit = await client.PrepareDesktopExitAsync(forUpdate: false, _stop.Token);
            Assert.Equal(EngineDesktopExitStatus.Exiting, exit.Status);
            // Disposing the client ends the last session; the engine must exit with code 0 well
            // before its 60-second idle time would pass.
            await client.DisposeAsync();
            Assert.Equal(0, await engine.WaitAsync(TimeSpan.FromSeconds(15)));
        }
        finally
        {
            // Runs even when an assertion fails, so that neither the child nor the engine outlives
            // the test.
            desktopProcess.Kill();
            _stop.Cancel();
            await engine.WaitAsync(TimeSpan.FromSeconds(15));
        }
    }

    [Fact]
    public async Task LeaseOfAVanishedClientExpires()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_data, "photos")).FullName;
        var pipe = "sytario-test-" + Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously stops the engine's expiry callback from running the
        // test's continuation inline on the engine's own thread.
        var expired = new TaskCompletionSource<Guid>(TaskCreationOptions.RunContinuationsAsynchronously);
        var engine = EngineServer.RunCoreAsync(
            _data, pipe, new EngineProcessProbe(), TimeSpan.FromSeconds(60), null, null, null, null, _stop.Token,
            verifyPeerIdentity: false, onSessionExpired: id => expired.TrySetResult(id));

        using var child = StartChild();
        try
        {
            await using var vanishing = await ConnectAsync(pipe, IdentityOf(child));
            await using var desktop = await ConnectAsync(pipe, EngineProcessProbe.Current());

            // The first client takes the folder lease; the second is refused and told the child's
            // process id as the owner.
            Assert.True((await vanishing.TryOpenAsync(folder, _stop.Token)).Granted);
            var refused = await desktop.TryOpenAsync(folder, _stop.Token);
            Assert.False(refused.Granted);
            Assert.Equal(child.Id, refused.OwnerProcessId);

            // Waiting for exit makes sure the owner process is gone before the next open is tried.
            child.Kill();
            await child.WaitForExitAsync(_stop.Token);

            // Once the owner is dead, the desktop's retry must succeed and the expiry callback
            // must name the vanished session.
            var granted = await desktop.TryOpenAsync(folder, _stop.Token);
            Assert.True(granted.Granted);
            Assert.Equal(vanishing.SessionId, await expired.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            if (!child.HasExited) child.Kill();
            _stop.Cancel();
            await engine.WaitAsync(TimeSpan.FromSeconds(15));
        }
    }

    [Fact]
    public async Task RefusedWorkReachesTheClientAsCatalogBusyWithItsFields()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_data, "photos")).FullName;
        var pipe = "sytario-test-" + Guid.NewGuid().ToString("N");
        using var holder = StartChild();
        using var contender = StartChild();
        var engine = EngineServer.RunCoreAsync(
            _data, pipe, new EngineProcessProbe(), TimeSpan.FromSeconds(60), null, null, null, null, _stop.Token,
            verifyPeerIdentity: false);
        try
        {
            await using var a = await ConnectAsync(pipe, IdentityOf(holder));
            await using var b = await ConnectAsync(pipe, IdentityOf(contender));
            // Both clients ask to work on the same folder, sent as a folderPaths array holding one
            // path.
            var work = JsonSerializer.SerializeToElement(new { folderPaths = new[] { folder } });
            await a.InvokeAsync("acquireWork", work, _stop.Token);

            // The registry's refusal is answered, not left pending, and comes back as itself.
            var busy = await Assert.ThrowsAsync<EngineCatalogBusyException>(
                () => b.InvokeAsync("acquireWork", work, _stop.Token).WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(folder, busy.CanonicalFolderPath);
            Assert.Equal(holder.Id, busy.OwnerProcessId);
            Assert.True(busy.IsWorkConflict);
        }
        finally
        {
            holder.Kill();
            contender.Kill();
            _stop.Cancel();
            await engine.WaitAsync(TimeSpan.FromSeconds(15));
        }
    }

    [Fact]
    public async Task ANewWindowNeedsALaunchReservationWithinTheCapOfTwo()
    {
        var pipe = "sytario-test-" + Guid.NewGuid().ToString("N");
        // Three children give three distinct processes for the three clients.
        using var first = StartChild();
        using var second = StartChild();
        using var third = StartChild();
        var engine = EngineServer.RunCoreAsync(
            _data, pipe, new EngineProcessProbe(), TimeSpan.FromSeconds(60), null, null, null, null, _stop.Token,
            verifyPeerIdentity: false);
        try
        {
            await using var a = await ConnectAsync(pipe, IdentityOf(first));
            await using var b = await ConnectAsync(pipe, IdentityOf(second));
            await using var c = await ConnectAsync(pipe, IdentityOf(third));
            // Client a takes the first of the two window slots.
            Assert.True(await RegisterAsync(a, null));

            var reserved = await a.InvokeAsync("reserveWindowLaunch", JsonSerializer.SerializeToElement(new { }), _stop.Token);
            // The reservation holds the second slot and hands back its token.
            var token = reserved.GetProperty("launchToken").GetGuid();
            // The held slot goes to the launched window only: the pending launch fills the cap.
            Assert.False(await RegisterAsync(c, null));
            Assert.True(await RegisterAsync(b, token));
            // Once b has taken the reserved slot both slots are in use, so c is still refused.
            Assert.False(await RegisterAsync(c, null));
            var again = await a.InvokeAsync("reserveWindowLaunch", JsonSerializer.SerializeToElement(new { }), _stop.Token);
            // With both slots in use, a new reservation yields a null token rather than an error.
            Assert.Equal(JsonValueKind.Null, again.GetProperty("launchToken").ValueKind);
        }
        finally
        {
            foreach (var process in new[] { first, second, third }) process.Kill();
            _stop.Cancel();
            await engine.WaitAsync(TimeSpan.FromSeconds(15));
        }
    }

    /// <summary>
    /// Sends registerUi with the given token, or null for none, and returns the registered flag.
    /// </summary>
    private async Task<bool> RegisterAsync(EngineClient client, Guid? launchToken) =>
        (await client.InvokeAsync("registerUi", JsonSerializer.SerializeToElement(new { launchToken }), _stop.Token))
            .GetProperty("registered").GetBoolean();

    [Fact]
    public async Task ThePipeTellsWhoIsConnecting()
    {
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Unlike the tests above, this one starts the full RunAsync entry without switching peer
        // identity off; onStarted signals when the engine is ready.
        var engine = EngineServer.RunAsync(_data, _stop.Token,
            onStarted: _ => { started.SetResult(); return Task.CompletedTask; });
        await started.Task.WaitAsync(_stop.Token);
        // The pipe name is derived from the data folder, the same way a client would find this
        // engine.
        var pipe = EngineEndpoint.GetPipeName(_data);

        await using (var honest = await ConnectAsync(pipe))
            await honest.PingAsync(_stop.Token);
        var error = await Assert.ThrowsAsync<IOException>(() =>
            ConnectAsync(pipe, new EngineProcessIdentity(Environment.ProcessId + 100_000, 1)));
        Assert.Contains("incompatible-handshake", error.Message);

        _stop.Cancel();
        await engine.WaitAsync(TimeSpan.FromSeconds(15));
    }

    /// <summary>
    /// sleep 60 keeps a real process alive for the length of a test and needs a sleep command on
    /// the path.
    /// </summary>
    private static Process StartChild() =>
        Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;

    /// <summary>
    /// A pid alone can be reused by the system; pairing it with the start time in UTC ticks tells
    /// two processes apart.
    /// </summary>
    private static EngineProcessIdentity IdentityOf(Process process) =>
        new(process.Id, process.StartTime.ToUniversalTime().Ticks);

    /// <summary>
    /// Without a given identity, the client claims this test process.
    /// </summary>
    private Task<EngineClient> ConnectAsync(string pipe, EngineProcessIdentity? process = null) =>
        RetryAsync(() => EngineClient.ConnectCoreAsync(pipe, process ?? EngineProcessProbe.Current(), _stop.Token));

    /// <summary>The accept loop may not be listening yet right after start.</summary>
    private async Task<EngineClient> RetryAsync(Func<Task<EngineClient>> connect)
    {
        // Retries up to 50 times, 100 ms apart (about five seconds), on timeouts, socket errors
        // and IO errors. A handshake refusal is not retried and is rethrown at once, so the
        // refusal test sees it.
        for (var attempt = 0; ; attempt++)
        {
            try { return await connect(); }
            catch (Exception exception) when (attempt < 50 && (exception is TimeoutException
                or System.Net.Sockets.SocketException
                || exception is IOException { Message: not "Engine request failed: incompatible-handshake" }))
            {
                await Task.Delay(100, _stop.Token);
            }
        }
    }
}
