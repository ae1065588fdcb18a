/*
 * Connects to a shared engine over a local named pipe and carries every request and response on
 * that one connection. ConnectCoreAsync performs a hello handshake before the client exists; the
 * constructor then starts a background reader that matches each response to a waiting request by
 * request id. Request methods funnel through RequestAsync, which writes under a single-writer lock
 * and waits outside it. Any transport failure goes through Disconnect, which acts once, fails
 * every waiting request and raises Disconnected. Acquisitions cancelled locally are reconciled
 * later so a lease the engine granted anyway is released.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using System.IO.Pipes;
using System.Text.Json;

namespace SytaRio.Services.Engine;

public sealed class EngineClient : IEngineCatalogSession, IEngineRpcTransport, IDisposable, IAsyncDisposable
{
    private readonly NamedPipeClientStream _pipe;
    private readonly Task _reader;
    /// <summary>
    /// Keeps framed messages from concurrent requests and cancel notices from interleaving on the
    /// pipe.
    /// </summary>
    private readonly SemaphoreSlim _writes = new(1, 1);
    /// <summary>
    /// Requests still waiting for a response, keyed by request id; RequestAsync adds entries, the
    /// reader loop completes and removes them, and Disconnect fails any left.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<EngineResponse>> _pending = new();
    /// <summary>
    /// Reconciliation tasks for locally cancelled acquisitions that are still running; each removes
    /// itself on completion, and DisposeAsync awaits the rest.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Task> _cancelledAcquisitions = new();
    /// <summary>
    /// 1 while connected, 0 afterwards; cleared with Interlocked.Exchange so only the first
    /// Disconnect call does the cleanup.
    /// </summary>
    private int _connected = 1;

    private EngineClient(
        NamedPipeClientStream pipe,
        Guid sessionId,
        EngineProcessIdentity engineProcess)
    {
        _pipe = pipe;
        SessionId = sessionId;
        EngineProcess = engineProcess;
        // From here on only ReadResponsesAsync reads the pipe, which is why the handshake is read
        // directly before construction.
        _reader = Task.Run(ReadResponsesAsync);
    }

    public Guid SessionId { get; }
    public EngineProcessIdentity EngineProcess { get; }
    public bool IsConnected => Volatile.Read(ref _connected) != 0;
    public event EventHandler? Disconnected;

    public static Task<EngineClient> ConnectAsync(
        string pipeName,
        CancellationToken ct = default) =>
        ConnectCoreAsync(pipeName, EngineProcessProbe.Current(), ct);

    internal static async Task<EngineClient> ConnectCoreAsync(
        string pipeName,
        EngineProcessIdentity process,
        CancellationToken ct)
    {
        // "." is the local machine; CurrentUserOnly requires the pipe server to run as the same
        // user.
        NamedPipeClientStream pipe = new(
            ".",
            pipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

        try
        {
            await pipe.ConnectAsync(ct).ConfigureAwait(false);

            var hello = new EngineRequest
            {
                Command = "hello",
                Process = process,
                ImplementationId = EngineWireProtocol.ImplementationId
            };
            await EngineWireProtocol.WriteAsync(pipe, hello, ct).ConfigureAwait(false);
            var response = await EngineWireProtocol.ReadAsync<EngineResponse>(pipe, ct).ConfigureAwait(false) ??
                throw new IOException("The engine closed the handshake.");
            // The handshake goes through the same build, version, request-id and error-code checks
            // as later responses.
            ValidateResponse(response, hello.RequestId);
            if (response.SessionId is not Guid guid || guid == Guid.Empty)
                throw new IOException("The engine did not create a session.");
            return new(pipe, guid, response.EngineProcess!);
        }
        catch
        {
            // Failure at any step, including cancellation, disposes the pipe before rethrowing, so
            // callers never receive a half-open connection.
            pipe.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A response that passes validation but carries no Catalog becomes an IOException; a busy
    /// catalog arrives as EngineCatalogBusyException from ValidateResponse.
    /// </summary>
    public async Task<CatalogViewOpenResult> TryOpenAsync(
        string folderPath,
        CancellationToken ct = default) =>
        (await RequestAsync(new()
        {
            Command = "acquire",
            FolderPath = folderPath
        }, ct).ConfigureAwait(false)).Catalog ?? throw new IOException(
            "The engine returned no catalog ownership result.");

    public async Task ReleaseAsync(
        Guid leaseId,
        CancellationToken ct = default)
    {
        await RequestAsync(new()
        {
            Command = "release",
            LeaseId = leaseId
        }, ct).ConfigureAwait(false);
    }

    public async Task PingAsync(CancellationToken ct = default) =>
        await RequestAsync(new() { Command = "ping" }, ct).ConfigureAwait(false);

    public async Task<JsonElement> InvokeAsync(
        string methodKey,
        JsonElement arguments,
        CancellationToken ct = default) =>
        (await RequestAsync(new()
        {
            Command = "invoke",
            MethodKey = methodKey,
            Arguments = arguments
        }, ct).ConfigureAwait(false)).Result ?? throw new IOException(
            "The engine returned no invocation result.");

    /// <summary>
    /// Returns the engine's ShutdownAccepted flag; a refusal is false rather than an exception.
    /// </summary>
    public async Task<bool> RequestShutdownAsync(CancellationToken ct = default) =>
        (await RequestAsync(new()
        {
            Command = "shutdown"
        }, ct).ConfigureAwait(false)).ShutdownAccepted;

    private async Task<EngineResponse> RequestAsync(
        EngineRequest request,
        CancellationToken ct)
    {
        // Fails fast before queuing on the lock; the check is repeated after acquiring it because
        // Disconnect may run while waiting.
        ThrowIfDisconnected();
        request = request with
        {
            SessionId = SessionId,
            ImplementationId = EngineWireProtocol.ImplementationId
        };
        var tcs = new TaskCompletionSource<EngineResponse>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        await _writes.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ThrowIfDisconnected();
            // Register before writing so the response reader cannot observe
            // a valid response for an unknown request identifier.
            _pending.TryAdd(request.RequestId, tcs);
            try
            {
                await EngineWireProtocol.WriteAsync(_pipe, request, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
            {
                _pending.TryRemove(request.RequestId, out _);
                // If the source was already completed, for example faulted by Disconnect, reading
                // Exception marks that fault as observed.
                if (!tcs.TrySetCanceled()) _ = tcs.Task.Exception;
                // A write that failed or was cancelled partway leaves the stream position unknown,
                // so the connection is dropped instead of reused.
                Disconnect(ex);
                throw;
            }
        }
        finally
        {
            // Only the write is held under the lock; waiting for the response happens outside it
            // so other requests can be written meanwhile.
            _writes.Release();
        }

        var cancelledBeforeResponse = false;
        try
        {
            // WaitAsync stops waiting on cancellation, but the completion source stays registered
            // and the reader may still complete it.
            EngineResponse response = await tcs.Task.WaitAsync(ct).ConfigureAwait(false);
            ValidateResponse(response, request.RequestId);
            return response;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Notifies the engine without awaiting; write failures there are handled inside
            // CancelRequestAsync.
            _ = CancelRequestAsync(request.RequestId);
            // Acquisitions may still succeed on the engine after local cancellation, so the
            // pending entry is kept alive for the late response. Example: acquire is cancelled,
            // the engine later replies LeaseCreated, and the reconciliation releases that lease.
            if (request.Command == "acquire" ||
                request is { Command: "invoke", MethodKey: "acquireWork" })
            {
                cancelledBeforeResponse = true;
                var reconciliation = ReconcileCancelledAcquisitionAsync(request, tcs.Task);
                _cancelledAcquisitions[request.RequestId] = reconciliation;
                // Drops the finished reconciliation from the map; it runs on the default scheduler
                // whether the reconciliation succeeded or failed.
                _ = reconciliation.ContinueWith(
                    _ => _cancelledAcquisitions.TryRemove(request.RequestId, out _),
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            throw;
        }
        finally
        {
            // Every other outcome removes the entry here; kept entries are removed by
            // ReconcileCancelledAcquisitionAsync instead.
            if (!cancelledBeforeResponse)
                _pending.TryRemove(request.RequestId, out _);
        }
    }

    /// <summary>
    /// Awaits the raw late response without ValidateResponse and undoes whatever it granted; an
    /// error response is taken as having granted nothing.
    /// </summary>
    private async Task ReconcileCancelledAcquisitionAsync(
        EngineRequest request,
        Task<EngineResponse> pending)
    {
        try
        {
            EngineResponse response = await pending.ConfigureAwait(false);
            if (response.Error is not null) return;
            if (request.Command == "acquire" && response.LeaseCreated &&
                response.Catalog?.LeaseId is { } leaseId)
                await ReleaseAsync(leaseId).ConfigureAwait(false);
            // For an acquireWork invocation, a workLeaseId in the result is sent back through
            // releaseWork with the same id.
            if (request.MethodKey == "acquireWork" &&
                response.Result is { } invocation &&
                invocation.TryGetProperty("workLeaseId", out var lease))
                await InvokeAsync(
                    "releaseWork",
                    JsonSerializer.SerializeToElement(new { workLeaseId = lease.GetGuid() })).ConfigureAwait(false);
        }
        catch (Exception ex)
            when (ex is IOException or OperationCanceledException
                or ObjectDisposedException or InvalidOperationException)
        {
            // A lease that could not be released leaves ownership uncertain, so the connection is
            // dropped; the check skips this when the failure came from an earlier disconnect.
            if (IsConnected) Disconnect(ex);
        }
        finally
        {
            // By this point the reader or Disconnect has usually removed the entry already; this
            // covers the remaining paths.
            _pending.TryRemove(request.RequestId, out _);
        }
    }

    private async Task CancelRequestAsync(Guid requestId)
    {
        try
        {
            // Waits without a token so the cancel notice itself cannot be cancelled, and writes
            // nothing once disconnected.
            await _writes.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!IsConnected) return;
                await EngineWireProtocol.WriteAsync(_pipe, new EngineRequest
                {
                    Command = "cancel",
                    SessionId = SessionId,
                    CancellationRequestId = requestId,
                    ImplementationId = EngineWireProtocol.ImplementationId
                }, CancellationToken.None).ConfigureAwait(false);
            }
            finally { _writes.Release(); }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            Disconnect(ex);
        }
    }

    private async Task ReadResponsesAsync()
    {
        try
        {
            while (IsConnected)
            {
                // Reads without a token; the loop ends when Disconnect disposes the pipe and the
                // pending read fails. End of stream comes back as null and becomes an IOException.
                EngineResponse response = await EngineWireProtocol.ReadAsync<EngineResponse>(
                        _pipe,
                        CancellationToken.None).ConfigureAwait(false) ??
                    throw new IOException("The engine connection was closed.");
                // A version change ends the whole connection, not just one request.
                if (response.Version != 1)
                    throw new IOException("The engine protocol version changed.");
                // Responses whose id is no longer pending, such as ones already failed by
                // Disconnect, are dropped.
                if (_pending.TryRemove(response.RequestId, out var tcs))
                    tcs.TrySetResult(response);
            }
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or
            ObjectDisposedException or InvalidOperationException)
        {
            // Only these exception types disconnect here; any other type faults the reader task,
            // which DisposeAsync then rethrows.
            Disconnect(ex);
        }
    }

    /// <summary>
    /// Checks run in order: build compatibility, then protocol version and request id, then known
    /// error codes mapped to typed exceptions, then any other error text as an IOException. A
    /// draining code without EngineProcess falls through to the later checks; a response with no
    /// Error and no recognised code passes.
    /// </summary>
    private static void ValidateResponse(EngineResponse response, Guid requestId)
    {
        if (response.ImplementationId != EngineWireProtocol.ImplementationId ||
            response.ErrorCode == "incompatible-build")
            throw new EngineCompatibilityException(
                "The running engine belongs to a different application build. " +
                "Close its UI windows and restart SytaRio.");
        if (response.Version != 1 ||
            response.RequestId != requestId)
            throw new IOException("The engine response does not match this request.");
        if (response.ErrorCode == "engine-draining" && response.EngineProcess is { } process)
            throw new EngineDrainingException(process);
        if (response.ErrorCode == "catalog-busy")
            throw new EngineCatalogBusyException(
                response.CanonicalFolderPath ?? string.Empty,
                response.OwnerProcessId,
                response.IsWorkConflict);
        if (response.ErrorCode == "cancelled")
            throw new OperationCanceledException("The engine request was cancelled.");
        if (response.ErrorCode == "provider-billing")
            throw new AiProviderBillingException(
                response.ErrorArgument ?? "insufficient_quota");
        if (response.ErrorCode == "unsupported-model")
            throw new OpenAiAttributionModelUnsupportedException(
                response.ErrorArgument ?? "unknown");
        if (response.ErrorCode == "unapproved-write")
            throw new UnapprovedWriteException(
                response.Error ?? "The write was not approved.");
        if (response.ErrorCode == "invalid-operation")
            throw new InvalidOperationException(response.Error);
        if (response.ErrorCode == "unauthorized")
            throw new UnauthorizedAccessException(response.Error);
        if (response.Error is not null)
            throw new IOException("Engine request failed: " + response.Error);
    }

    private void ThrowIfDisconnected()
    {
        if (!IsConnected)
            throw new IOException(
                "The shared engine is disconnected. Catalog ownership must be confirmed " +
                "before further work.");
    }

    private void Disconnect(Exception reason)
    {
        // Only the caller that flips the flag from 1 to 0 continues; later calls return
        // immediately.
        if (Interlocked.Exchange(ref _connected, 0) == 0) return;
        // Disposing the pipe makes the reader's pending read fail, which ends its loop.
        _pipe.Dispose();
        foreach (Guid id in _pending.Keys)
        {
            // TryRemove ensures each waiter is failed once even while the reader races to complete
            // it; the original cause is kept as the inner exception.
            if (_pending.TryRemove(id, out var tcs))
                tcs.TrySetException(new IOException("The shared engine disconnected.", reason));
        }
        // Handler exceptions are swallowed so they cannot escape into the reader loop or a request
        // path.
        try { Disconnected?.Invoke(this, EventArgs.Empty); }
        catch (Exception) { }
    }

    public void Dispose() =>
        Disconnect(new ObjectDisposedException(nameof(EngineClient)));

    public async ValueTask DisposeAsync()
    {
        // Synchronous disposal only disconnects; this method also waits for background work to
        // finish.
        Dispose();
        await _reader.ConfigureAwait(false);
        // Reconciliations end promptly because Disconnect failed the pending entries they await.
        await Task.WhenAll(_cancelledAcquisitions.Values).ConfigureAwait(false);
    }
}

/// <summary>
/// Carries the identity of the engine process that reported it is draining, for callers that want
/// to wait on that process.
/// </summary>
public sealed class EngineDrainingException : IOException
{
    public EngineDrainingException(EngineProcessIdentity process) :
        base("The previous desktop is waiting for its engine to finish.")
    {
        EngineProcess = process;
    }

    public EngineProcessIdentity EngineProcess { get; }
}

public sealed record EngineDesktopExitResult(
    EngineDesktopExitStatus Status,
    int EngineProcessId,
    long EngineStartedAtUtcTicks)
{
    /// <summary>
    /// Builds the process identity from the pid and start ticks, then opens and verifies that
    /// process.
    /// </summary>
    public EngineExitObservation ObserveEngineExit() =>
        new(new(EngineProcessId, EngineStartedAtUtcTicks));
}

public sealed class EngineExitObservation : IDisposable
{
    private readonly Process process;

    /// <summary>
    /// Checks the start time as well as the pid so a reused process id is not mistaken for the
    /// engine.
    /// </summary>
    internal EngineExitObservation(EngineProcessIdentity expected)
    {
        process = Process.GetProcessById(expected.ProcessId);
        try
        {
            // Reading SafeHandle on Windows opens the process handle now, tying later exit checks
            // to this process instance.
            if (OperatingSystem.IsWindows()) _ = process.SafeHandle;
            if (process.HasExited ||
                !EngineProcessProbe.IsSameStart(process.StartTime.ToUniversalTime().Ticks, expected.StartedAtUtcTicks))
                throw new InvalidOperationException(
                    "The engine process can no longer be verified.");
        }
        catch
        {
            // The process object is disposed if verification fails, so a failed constructor leaves
            // nothing open.
            process.Dispose();
            throw;
        }
    }

    public async Task WaitForExitAsync(
        bool requireSuccess,
        CancellationToken ct = default)
    {
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        // A non-zero exit code is an error only when requireSuccess is set; otherwise any exit
        // completes normally.
        if (requireSuccess && process.ExitCode != 0)
            throw new IOException(
                $"The shared engine exited with code {process.ExitCode}.");
    }

    public void Dispose() => process.Dispose();
}

/// <summary>
/// Extension methods that send desktop-exit commands as invoke calls over any IEngineRpcTransport,
/// with an empty JSON object when no arguments are needed.
/// </summary>
public static class EngineDesktopExit
{
    public static async Task ReleaseDrainedDesktopWorkAsync(
        this IEngineRpcTransport connection,
        CancellationToken ct = default) =>
        await connection.InvokeAsync(
            "releaseDrainedDesktopWork",
            JsonSerializer.SerializeToElement(new { }),
            ct).ConfigureAwait(false);

    public static async Task ReleaseDesktopViewsAsync(
        this IEngineRpcTransport connection,
        CancellationToken ct = default) =>
        await connection.InvokeAsync(
            "releaseDesktopViews",
            JsonSerializer.SerializeToElement(new { }),
            ct).ConfigureAwait(false);

    public static async Task<EngineDesktopExitResult> PrepareDesktopExitAsync(
        this IEngineRpcTransport connection,
        bool forUpdate,
        CancellationToken ct = default)
    {
        JsonElement element = await connection.InvokeAsync(
            "prepareDesktopExit",
            JsonSerializer.SerializeToElement(new { forUpdate }),
            ct).ConfigureAwait(false);
        EngineDesktopExitResult? result = JsonSerializer.Deserialize<EngineDesktopExitResult>(
            element);
        // Rejects a missing result, a non-positive pid or start tick count, or a status outside
        // EngineDesktopExitStatus.
        if (result is null || result.EngineProcessId <= 0 || result.EngineStartedAtUtcTicks <= 0 ||
            !Enum.IsDefined(result.Status))
            throw new IOException("The engine returned an invalid desktop exit result.");
        return result;
    }
}
