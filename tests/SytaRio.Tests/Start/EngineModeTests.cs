/*
 * Starts the desktop app's assembly as a separate engine process on a temp data folder. It
 * connects to that engine over the pipe whose name is derived from the folder. The test checks the
 * ready handshake and a UI registration, then round-trips one setting through a remote library
 * proxy. Finally it asks the engine to exit and expects exit code 0. One 90-second token bounds
 * every wait, and Dispose cancels it and deletes the folder.
 */
using System.Diagnostics;
using System.Text.Json;
using SytaRio.App.Avalonia;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Services.Engine;
using SytaRio.Services.EngineRemote;
using Xunit;

namespace SytaRio.Tests.Start;

/// <summary>
/// The engine as a desktop starts it: this same executable with <c>--engine --engine-data PATH</c>
/// in a process of its own, reached over the pipe of that data folder.
/// </summary>
public sealed class EngineModeTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own data folder, and the pipe name the client uses is computed
    /// from this path.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("sytario-start-").FullName;
    /// <summary>
    /// The token cancels itself after 90 seconds, so a connect or exit that never completes fails
    /// the test instead of blocking it.
    /// </summary>
    private readonly CancellationTokenSource _stop = new(TimeSpan.FromSeconds(90));

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
        // If deleting the folder throws an IOException, the folder is left behind instead of
        // failing the test.
        try { Directory.Delete(_data, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task EngineModeAnswersADesktopAndServesTheLibrary()
    {
        // Runs the current process's executable with the app assembly as its first argument,
        // followed by the engine flags and this test's data folder.
        using var engine = Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
        {
            ArgumentList = { typeof(Program).Assembly.Location, "--engine", "--engine-data", _data },
            UseShellExecute = false,
            RedirectStandardError = true,
        })!;
        try
        {
            // The pipe may not exist yet, so ConnectAsync retries until the engine has bound it.
            var client = await ConnectAsync(EngineEndpoint.GetPipeName(_data));

            var ready = await client.InvokeAsync("engine/ready", JsonSerializer.SerializeToElement(new { }), _stop.Token);
            Assert.True(ready.GetProperty("ready").GetBoolean());
            // The engine must report the module version id of the same assembly this test loaded,
            // which proves the child runs this build.
            Assert.Equal(typeof(Program).Module.ModuleVersionId, ready.GetProperty("applicationBuildId").GetGuid());

            // Registration with a null launch token must succeed before remote services are used.
            var registration = await client.InvokeAsync("registerUi",
                JsonSerializer.SerializeToElement(new { launchToken = (Guid?)null }), _stop.Token);
            Assert.True(registration.GetProperty("registered").GetBoolean());

            // The session is created with event polling off and is disposed before the exit
            // request.
            using (var remote = new EngineRemoteSession(client, pollEvents: false))
            {
                var library = remote.Create<ILibraryService>();
                await library.SetSettingAsync("start_test_setting", "kept by the engine", _stop.Token);
                Assert.Equal("kept by the engine", await library.GetSettingAsync("start_test_setting", _stop.Token));
            }

            // The last desktop leaving drains the engine, which then exits on its own.
            var exit = await client.PrepareDesktopExitAsync(forUpdate: false, _stop.Token);
            // With this client as the only desktop, the engine answers Exiting.
            Assert.Equal(EngineDesktopExitStatus.Exiting, exit.Status);
            await client.DisposeAsync();
            await engine.WaitForExitAsync(_stop.Token);
            Assert.Equal(0, engine.ExitCode);
        }
        finally
        {
            // Runs when an assertion fails, so a still-running engine is killed rather than left
            // behind.
            if (!engine.HasExited) engine.Kill();
        }
    }

    /// <summary>The engine binds its pipe only once its process has started.</summary>
    private async Task<EngineClient> ConnectAsync(string pipe)
    {
        // Filtered exceptions are caught on attempts 0 to 149, giving 150 retries 100 ms apart,
        // about 15 seconds. The failure on the next attempt propagates, and any other exception
        // type propagates at once.
        for (var attempt = 0; ; attempt++)
        {
            try { return await EngineClient.ConnectAsync(pipe, _stop.Token); }
            catch (Exception exception) when (attempt < 150 && exception is TimeoutException
                or System.Net.Sockets.SocketException or IOException)
            {
                await Task.Delay(100, _stop.Token);
            }
        }
    }
}
