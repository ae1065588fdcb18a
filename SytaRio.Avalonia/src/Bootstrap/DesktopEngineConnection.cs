/*
 * Forwards catalog calls and raw RPC calls to a replaceable engine client, reconnecting when
 * needed. Each public call links the caller's token to a shutdown source, gets a connected client
 * from GetClientAsync, and passes the request on. A semaphore lets only one reconnect run at a
 * time. A new client is installed only after the engine reports a build id that matches this
 * assembly's module version id. A lock guards the current client, the record of an interrupted
 * session and a count of local work that DrainLocalWorkAsync waits on.
 */
namespace SytaRio.App.Avalonia.Bootstrap;

using System.Text.Json;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Engine;

internal sealed class DesktopEngineConnection :
    IEngineCatalogSession,
    IEngineRpcTransport,
    IDisposable
{
    private readonly string? userDataPath;
    /// <summary>
    /// Callers that queue behind a running reconnect check IsConnected again and reuse the client
    /// it installed.
    /// </summary>
    private readonly SemaphoreSlim reconnect = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose and linked into every forwarded call, so calls that are still running
    /// end.
    /// </summary>
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Linked only into the reconnect wait and attempt, so calls on a client that is already
    /// connected still go through.
    /// </summary>
    private readonly CancellationTokenSource stopReconnect = new();
    private readonly object connectionGate = new();
    private EngineClient client;
    private Guid? interruptedSession;
    private int localWorkCount;
    /// <summary>
    /// Set once draining starts and never cleared here; while it is set, StartLocalWork refuses new
    /// work.
    /// </summary>
    private TaskCompletionSource? localWorkDrained;
    /// <summary>
    /// Holds 0 or 1 and is flipped with Interlocked, so Dispose does its work only once.
    /// </summary>
    private int disposed;

    public DesktopEngineConnection(string userDataPath, EngineClient initialClient)
    {
        this.userDataPath = userDataPath;
        this.client = initialClient;
    }

    public event EventHandler? Disconnected;

    internal bool IsConnected => this.client.IsConnected;

    /// <summary>
    /// True while the current client has the session id that was recorded when a client dropped.
    /// Reconnecting to a new session makes it false, but RestoreExitConnectionAsync reattaches the
    /// same session, so it stays true.
    /// </summary>
    internal bool SessionWasInterrupted
    {
        get
        {
            lock (this.connectionGate)
            {
                return this.interruptedSession == this.client.SessionId;
            }
        }
    }

    /// <summary>
    /// Each successful call must be matched by one EndLocalWork call.
    /// </summary>
    internal void StartLocalWork()
    {
        lock (this.connectionGate)
        {
            this.ThrowIfLocalWorkDraining();
            this.localWorkCount++;
        }
    }

    internal void ThrowIfLocalWorkDraining()
    {
        if (Volatile.Read(ref this.localWorkDrained) is not null)
        {
            throw new OperationCanceledException("The desktop is closing its catalog.");
        }
    }

    internal void EndLocalWork()
    {
        lock (this.connectionGate)
        {
            // When the last unit ends while a drain is pending, this completes the drain task;
            // with no drain pending nothing happens.
            if (--this.localWorkCount == 0)
            {
                this.localWorkDrained?.TrySetResult();
            }
        }
    }

    internal Task DrainLocalWorkAsync()
    {
        lock (this.connectionGate)
        {
            // Repeated drain calls share one task. Asynchronous continuations keep awaiters from
            // running inside this lock when EndLocalWork completes the task.
            this.localWorkDrained ??= new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);

            // With no outstanding work the drain completes at once.
            if (this.localWorkCount == 0)
            {
                this.localWorkDrained.TrySetResult();
            }

            return this.localWorkDrained.Task;
        }
    }

    public void ObserveConnection()
    {
        this.client.Disconnected += this.OnDisconnected;
    }

    public void StopReconnecting()
    {
        this.stopReconnect.Cancel();
    }

    /// <summary>
    /// The ReferenceEquals check ignores a late event from a client that has already been swapped
    /// out. The outer event is still raised, outside the lock.
    /// </summary>
    private void OnDisconnected(object? sender, EventArgs args)
    {
        lock (this.connectionGate)
        {
            if (ReferenceEquals(sender, this.client))
            {
                this.interruptedSession = this.client.SessionId;
            }
        }

        this.Disconnected?.Invoke(this, EventArgs.Empty);
    }

    private async Task<EngineClient> GetClientAsync(
        CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(
            Volatile.Read(ref this.disposed) != 0,
            this);

        // Fast path that skips the semaphore.
        if (this.client.IsConnected)
        {
            return this.client;
        }

        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(
            ct,
            this.stopReconnect.Token);
        await this.reconnect.WaitAsync(attempt.Token).ConfigureAwait(false);
        try
        {
            // Checked again because another caller may have reconnected while this one waited.
            if (!this.client.IsConnected)
            {
                var replacement = await EngineProcessLauncher
                    .ConnectOrStartAsync(this.userDataPath, attempt.Token)
                    .ConfigureAwait(false);
                // A replacement that fails the build check is disposed and never installed.
                try
                {
                    await CheckApplicationBuildAsync(replacement, attempt.Token)
                        .ConfigureAwait(false);
                }
                catch
                {
                    replacement.Dispose();
                    throw;
                }

                this.ReplaceClient(replacement);
            }

            return this.client;
        }
        finally
        {
            this.reconnect.Release();
        }
    }

    /// <summary>
    /// Connects to the existing pipe without starting an engine and ignores stopReconnect, so it
    /// still works after StopReconnecting.
    /// </summary>
    internal async Task RestoreExitConnectionAsync(CancellationToken ct)
    {
        await this.reconnect.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (this.client.IsConnected)
            {
                return;
            }

            var previous = this.client;
            var replacement = await EngineClient.ConnectAsync(
                EngineEndpoint.GetPipeName(this.userDataPath),
                ct).ConfigureAwait(false);
            // If the previous client has no known process, or the process or session differs, the
            // old session cannot be resumed.
            if (previous.EngineProcess is null ||
                replacement.EngineProcess != previous.EngineProcess ||
                replacement.SessionId != previous.SessionId)
            {
                replacement.Dispose();
                throw new IOException(
                    "The original desktop engine session is no longer available.");
            }

            this.ReplaceClient(replacement);
        }
        finally
        {
            this.reconnect.Release();
        }
    }

    /// <summary>
    /// If Dispose has already run, the replacement is disposed and an exception is thrown, so the
    /// client does not leak. The old client is disposed outside the lock.
    /// </summary>
    private void ReplaceClient(EngineClient replacement)
    {
        EngineClient previous;
        lock (this.connectionGate)
        {
            if (Volatile.Read(ref this.disposed) != 0)
            {
                replacement.Dispose();
                throw new ObjectDisposedException(nameof(DesktopEngineConnection));
            }

            previous = this.client;
            if (!previous.IsConnected)
            {
                // Records the lost session so SessionWasInterrupted can report it.
                this.interruptedSession = previous.SessionId;
            }

            previous.Disconnected -= this.OnDisconnected;
            replacement.Disconnected += this.OnDisconnected;
            this.client = replacement;
        }

        previous.Dispose();
    }

    /// <summary>
    /// A missing applicationBuildId, or a GUID that differs from this module's version id, throws
    /// EngineCompatibilityException.
    /// </summary>
    internal static async Task CheckApplicationBuildAsync(
        IEngineRpcTransport connection,
        CancellationToken ct)
    {
        var ready = await connection.InvokeAsync(
            "engine/ready",
            JsonSerializer.SerializeToElement(new { }),
            ct).ConfigureAwait(false);
        if (!ready.TryGetProperty("applicationBuildId", out var build) ||
            build.GetGuid() != typeof(Program).Module.ModuleVersionId)
        {
            throw new EngineCompatibilityException(
                "The running engine belongs to a different application build.");
        }
    }

    public async Task<CatalogViewOpenResult?> TryOpenAsync(
        string folderPath,
        CancellationToken ct = default)
    {
        // The shutdown token is added to the caller's, so Dispose also cancels this call.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            ct,
            this.shutdown.Token);
        return await (await this.GetClientAsync(linked.Token)
            .ConfigureAwait(false))
            .TryOpenAsync(folderPath, linked.Token)
            .ConfigureAwait(false);
    }

    public async Task ReleaseAsync(
        Guid leaseId,
        CancellationToken ct = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            ct,
            this.shutdown.Token);
        await (await this.GetClientAsync(linked.Token)
            .ConfigureAwait(false))
            .ReleaseAsync(leaseId, linked.Token)
            .ConfigureAwait(false);
    }

    public async Task PrepareForAccessAsync(
        string folderPath,
        CancellationToken ct = default)
    {
        // Sends the single folder as a one-element folderPaths array through the generic RPC path.
        await this.InvokeAsync(
            "engine/prepareWork",
            JsonSerializer.SerializeToElement(new { folderPaths = new[] { folderPath } }),
            ct).ConfigureAwait(false);
    }

    public async Task<JsonElement> InvokeAsync(
        string methodKey,
        JsonElement arguments,
        CancellationToken ct = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            ct,
            this.shutdown.Token);
        return await (await this.GetClientAsync(linked.Token)
            .ConfigureAwait(false))
            .InvokeAsync(methodKey, arguments, linked.Token)
            .ConfigureAwait(false);
    }

    public void Dispose()
    {
        EngineClient current;
        lock (this.connectionGate)
        {
            // The lock orders this against ReplaceClient, which either installs its client first,
            // so that client is disposed below, or sees the flag and refuses.
            if (Interlocked.Exchange(ref this.disposed, 1) != 0)
            {
                return;
            }

            current = this.client;
            current.Disconnected -= this.OnDisconnected;
        }

        // Runs outside the lock and cancels forwarded calls and the reconnect waits linked to
        // them.
        this.shutdown.Cancel();
        current.Dispose();
    }
}
