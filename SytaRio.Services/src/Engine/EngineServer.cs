/*
 * Runs a single engine instance per storage path: an exclusive lock file keeps a second copy out,
 * and a named pipe server hands each client to a session registry. RunAsync fills in the
 * production settings and calls RunCoreAsync. RunCoreAsync takes the lock, loads the registry from
 * its lease file, then runs an accept loop and an idle watcher together until either one ends.
 * Each connection is served by ServeAsync: a versioned hello attaches a session, then requests are
 * read in a loop and handled concurrently, and one semaphore keeps their responses from
 * interleaving. On stop, every open pipe is closed and its work awaited, and onStopping runs only
 * if onStarted completed.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;

namespace SytaRio.Services.Engine;

public static class EngineServer
{
    public const string RunArgument = "--engine";

    /// <summary>
    /// Derives the pipe name from the user data path, uses the real process probe and a 60-second
    /// idle timeout, and always verifies the peer's process. The result is RunCoreAsync's exit
    /// code: 2 when another engine holds the lock, otherwise 0.
    /// </summary>
    public static Task<int> RunAsync(
        string userDataPath,
        CancellationToken ct = default,
        Core.Engine.EngineRequestDispatcher? dispatcher = null,
        Func<CancellationToken, Task<bool>>? hasActiveWork = null,
        Func<CancellationToken, Task>? onStarted = null,
        Func<Task>? onStopping = null,
        Action<Guid>? onSessionExpired = null,
        Action? onLastDesktopClosing = null) =>
        RunCoreAsync(
            userDataPath, EngineEndpoint.GetPipeName(userDataPath), new EngineProcessProbe(),
            TimeSpan.FromSeconds(60), dispatcher, hasActiveWork, onStarted, onStopping, ct, true,
            onSessionExpired, onLastDesktopClosing);

    /// <summary>
    /// Takes the pipe name, process probe, idle timeout and peer check as parameters instead of
    /// deriving them. It returns 2 if the lock is taken and 0 after any orderly stop, including one
    /// the caller cancelled.
    /// </summary>
    internal static async Task<int> RunCoreAsync(
        string userDataPath, string pipeName, IEngineProcessProbe processes, TimeSpan idleTimeout,
        Core.Engine.EngineRequestDispatcher? dispatcher, Func<CancellationToken, Task<bool>>? hasActiveWork,
        Func<CancellationToken, Task>? onStarted, Func<Task>? onStopping, CancellationToken ct,
        bool verifyPeerIdentity = true, Action<Guid>? onSessionExpired = null,
        Action? onLastDesktopClosing = null)
    {
        var root = Path.Combine(EngineCatalogIdentity.ResolveStoragePath(userDataPath), "engine");
        // The engine directory must exist before the lock file can be opened inside it.
        Directory.CreateDirectory(root);
        FileStream lockFile;
        // FileShare.None makes the lock exclusive, so a second engine for the same storage path
        // gets an IOException and returns 2 before any pipe or registry exists. The lock is
        // released only when the using block below ends.
        try { lockFile = new FileStream(Path.Combine(root, "engine.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return 2; }

        using (lockFile)
        {
            // This one source ends the whole run. The idle watcher, the end of either loop and the
            // finally block all cancel it, and every connection's token links to it.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Leases persist in catalog-leases.json beside the lock; the remaining arguments are
            // passed through as given.
            var registry = new EngineSessionRegistry(
                new EngineLeaseStore(Path.Combine(root, "catalog-leases.json")), processes, onSessionExpired,
                null, 4194304);
            // The registry is loaded before the first client can connect, so attaches see the
            // persisted leases.
            await registry.InitializeAsync(stop.Token).ConfigureAwait(false);
            var connections = new ConcurrentDictionary<int, Connection>();
            var nextConnection = 0;
            // Stays false unless onStarted finished, which decides whether onStopping runs at the
            // end.
            var started = false;

            async Task AcceptAsync()
            {
                while (!stop.IsCancellationRequested)
                {
                    // Each client consumes its own server instance, so the loop creates a fresh
                    // one per iteration. CurrentUserOnly limits connections to the same user
                    // account.
                    var pipe = new NamedPipeServerStream(
                        pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    // When the wait is cancelled, the unconnected instance is disposed and the
                    // exception ends AcceptAsync. The filtered catch below treats that as a normal
                    // stop.
                    try { await pipe.WaitForConnectionAsync(stop.Token).ConfigureAwait(false); }
                    catch { pipe.Dispose(); throw; }
                    // At most 128 connections are served at once. A client arriving beyond that is
                    // connected and then immediately closed, and the loop waits for the next one.
                    if (connections.Count >= 128)
                    {
                        pipe.Dispose();
                        continue;
                    }
                    var id = Interlocked.Increment(ref nextConnection);
                    var connection = new Connection(pipe);
                    connections.TryAdd(id, connection);
                    // Serving runs on the thread pool so the loop returns to waiting at once.
                    // Passing CancellationToken.None means the task always starts, so its finally
                    // always disposes the pipe and frees the slot.
                    connection.Work = Task.Run(async () =>
                    {
                        try
                        {
                            await ServeAsync(
                                pipe, registry, dispatcher, hasActiveWork, stop, verifyPeerIdentity,
                                onLastDesktopClosing).ConfigureAwait(false);
                        }
                        finally
                        {
                            pipe.Dispose();
                            // Removing the entry frees one of the 128 slots and keeps it out of
                            // the shutdown snapshot.
                            connections.TryRemove(id, out _);
                        }
                    }, CancellationToken.None);
                }
            }

            // Polls the registry once a second and times how long one idle generation lasts.
            // Example with a 60-second timeout: generation 5 first seen at t=0 and still 5 at t=60
            // leads to a shutdown attempt. If it changes to 6 at t=30, timing restarts and the
            // attempt waits until t=90.
            async Task WatchIdleAsync()
            {
                // Null means no idle period is being timed, so the next idle tick starts a fresh
                // one.
                long? idleGeneration = null;
                var idleSince = 0L;
                while (!stop.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), stop.Token).ConfigureAwait(false);
                    var idle = await registry.GetIdleStateAsync(stop.Token).ConfigureAwait(false);
                    // A null idle state or active work from the host resets timing, so the full
                    // timeout must pass again afterwards.
                    if (idle is null || hasActiveWork is not null &&
                        await hasActiveWork(stop.Token).ConfigureAwait(false))
                    {
                        idleGeneration = null;
                        continue;
                    }
                    if (idleGeneration != idle.Value.Generation)
                    {
                        idleGeneration = idle.Value.Generation;
                        idleSince = System.Diagnostics.Stopwatch.GetTimestamp();
                    }
                    // Once a desktop window has been and gone, the idle state skips the timeout and tries to
                    // shut down on this tick.
                    if (!idle.Value.HadDesktopWindow &&
                        System.Diagnostics.Stopwatch.GetElapsedTime(idleSince) < idleTimeout)
                        continue;
                    // The generation that was timed is handed back to the registry, which decides
                    // whether shutdown may begin. If it refuses, polling simply continues; if it
                    // accepts, cancelling stop also ends the accept loop.
                    if (await registry.TryBeginIdleShutdownAsync(idle.Value.Generation, stop.Token).ConfigureAwait(false))
                    {
                        stop.Cancel();
                        return;
                    }
                }
            }

            try
            {
                // onStarted runs before any client is accepted. If it throws, started stays false,
                // onStopping is skipped, and the exception leaves the method after the finally
                // block.
                if (onStarted is not null)
                    await onStarted(stop.Token).ConfigureAwait(false);
                started = true;
                var accepting = AcceptAsync();
                var idle = WatchIdleAsync();
                // WhenAny yields whichever loop ended first, and the second await rethrows its
                // exception. Cancelling stop then ends the other loop so both can be awaited.
                await await Task.WhenAny(accepting, idle).ConfigureAwait(false);
                stop.Cancel();
                await Task.WhenAll(accepting, idle).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            finally
            {
                // Disposing each pipe breaks the pending reads, which ends every ServeAsync loop.
                // Their tasks are then awaited, so onStopping runs only after all sessions have
                // detached.
                stop.Cancel();
                var current = connections.Values.ToArray();
                foreach (var connection in current)
                    connection.Stream.Dispose();
                await Task.WhenAll(current.Select(connection => connection.Work)).ConfigureAwait(false);
                if (started && onStopping is not null)
                    await onStopping().ConfigureAwait(false);
            }
            return 0;
        }
    }

    /// <summary>
    /// Pairs a pipe with the task serving it, so shutdown can close the one and await the other.
    /// </summary>
    private sealed class Connection(NamedPipeServerStream stream)
    {
        internal NamedPipeServerStream Stream { get; } = stream;
        internal Task Work { get; set; } = Task.CompletedTask;
    }

    /// <summary>
    /// Cancellation and completion for one in-flight request. The token links to the connection, so
    /// closing the connection cancels every request. ServeAsync's cleanup awaits Completion before
    /// detaching the session.
    /// </summary>
    private sealed class RequestWork
    {
        private readonly CancellationTokenSource _stop;
        /// <summary>
        /// Continuations run asynchronously so awaiters are not resumed inline inside Complete.
        /// </summary>
        private readonly TaskCompletionSource _completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public RequestWork(CancellationToken connectionToken) =>
            _stop = CancellationTokenSource.CreateLinkedTokenSource(connectionToken);

        internal CancellationToken Token => _stop.Token;
        internal Task Completion => _completion.Task;

        /// <summary>
        /// A cancel request can arrive after Complete has disposed the source, which would
        /// otherwise throw ObjectDisposedException.
        /// </summary>
        internal void Cancel()
        {
            try { _stop.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// The source is disposed before completion is signalled, so once Completion finishes the
        /// token source is already gone.
        /// </summary>
        internal void Complete()
        {
            _stop.Dispose();
            _completion.TrySetResult();
        }
    }

    /// <summary>
    /// Handles one client: the handshake and session attach, then a read loop that starts each
    /// request as its own task. When the connection ends, it waits for those tasks and detaches the
    /// session.
    /// </summary>
    private static async Task ServeAsync(
        NamedPipeServerStream pipe, EngineSessionRegistry registry,
        Core.Engine.EngineRequestDispatcher? dispatcher,
        Func<CancellationToken, Task<bool>>? hasActiveWork, CancellationTokenSource stop,
        bool verifyPeerIdentity, Action? onLastDesktopClosing)
    {
        Guid? sessionId = null;
        // Ends only this connection, yet engine shutdown still reaches it through the link to
        // stop.
        using var connectionStop = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        // Handler tasks finish in any order, so every response write takes this one-slot semaphore
        // to keep messages whole on the pipe.
        var responses = new SemaphoreSlim(1, 1);
        var running = new ConcurrentDictionary<Guid, RequestWork>();
        try
        {
            using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            // The 10-second limit covers only the hello read and the rejection replies; the attach
            // and every later read are not bound by it.
            readTimeout.CancelAfter(TimeSpan.FromSeconds(10));
            var hello = await EngineWireProtocol.ReadAsync<EngineRequest>(pipe, readTimeout.Token)
                .ConfigureAwait(false);
            // Null means the client closed the pipe before sending a hello.
            if (hello is null)
                return;
            // Rejects a wrong version, a first command other than hello, or missing process
            // details. When verification is on, it also rejects a client whose actual pipe peer is
            // not the process it claims to be. The client gets an error and the connection closes.
            if (hello.Version != 1 || hello.Command != "hello"
                || hello.Process is null
                || (verifyPeerIdentity && !EnginePipePeer.Matches(pipe.SafePipeHandle, hello.Process.ProcessId)))
            {
                await EngineWireProtocol.WriteAsync(pipe, Error(hello, "incompatible-handshake"), readTimeout.Token)
                    .ConfigureAwait(false);
                return;
            }
            // A build mismatch is reported separately, with code incompatible-build, so the client
            // can tell it apart from a malformed handshake.
            if (hello.ImplementationId != EngineWireProtocol.ImplementationId)
            {
                await EngineWireProtocol.WriteAsync(pipe, Error(hello,
                    "The running engine belongs to a different application build.") with
                { ErrorCode = "incompatible-build" }, readTimeout.Token).ConfigureAwait(false);
                return;
            }
            // A draining engine refuses the attach. The client then receives code engine-draining
            // and the draining engine's process.
            try { sessionId = await registry.AttachAsync(hello.Process, stop.Token).ConfigureAwait(false); }
            catch (EngineDrainingException draining)
            {
                await EngineWireProtocol.WriteAsync(pipe, Error(hello, draining.Message) with
                {
                    ErrorCode = "engine-draining",
                    EngineProcess = draining.EngineProcess
                }, readTimeout.Token).ConfigureAwait(false);
                return;
            }
            // The success reply carries the new session id, which every later request must repeat.
            await EngineWireProtocol.WriteAsync(pipe, new EngineResponse
            {
                RequestId = hello.RequestId,
                SessionId = sessionId,
                EngineProcess = registry.EngineProcess
            }, stop.Token).ConfigureAwait(false);
            while (!connectionStop.IsCancellationRequested)
            {
                var request = await EngineWireProtocol.ReadAsync<EngineRequest>(
                    pipe, connectionStop.Token).ConfigureAwait(false);
                if (request is null)
                    return;
                // A wrong version, a foreign session or an empty request id ends the whole
                // connection after one error reply.
                if (request.Version != 1 || request.SessionId != sessionId
                    || request.RequestId == Guid.Empty)
                {
                    await EngineWireProtocol.WriteAsync(pipe, Error(request, "invalid-session-or-version"),
                        stop.Token).ConfigureAwait(false);
                    return;
                }
                // A cancel gets no reply of its own. An unknown or finished target id is ignored,
                // and the cancelled request still answers through its own handler.
                if (request.Command == "cancel")
                {
                    if (request.CancellationRequestId is { } targetId &&
                        running.TryGetValue(targetId, out var cancellable))
                        cancellable.Cancel();
                    continue;
                }
                // At most 64 requests run per connection, and a request id already running is
                // rejected. Both cases answer with an error and keep the connection open.
                if (running.Count >= 64 || running.ContainsKey(request.RequestId))
                {
                    await WriteAsync(Error(request, "too-many-or-duplicate-requests")).ConfigureAwait(false);
                    continue;
                }
                var work = new RequestWork(connectionStop.Token);
                // The entry is added before the handler starts, so a cancel read right after this
                // request already finds it.
                running.TryAdd(request.RequestId, work);
                // Handlers run without awaiting so the read loop keeps accepting cancels and new
                // requests; a handler exception is answered with the error the client turns back
                // into that exception.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // sessionId has a value here, since the loop is reached only after a
                        // successful attach.
                        await WriteAsync(await HandleAsync(
                            request, sessionId.Value, hello.Process.ProcessId, work.Token)
                            .ConfigureAwait(false)).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        await WriteAsync(Error(request, ex)).ConfigureAwait(false);
                    }
                    finally
                    {
                        // The entry is removed before Complete so the slot is free and a late
                        // cancel finds nothing.
                        running.TryRemove(request.RequestId, out _);
                        work.Complete();
                    }
                }, CancellationToken.None);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException
            or OperationCanceledException or ObjectDisposedException or InvalidOperationException
        ) { }
        finally
        {
            // Cancelling first aborts every handler token and any waiting write. Awaiting all
            // completions keeps the session attached until no handler can still use it.
            connectionStop.Cancel();
            await Task.WhenAll(running.Values.Select(work => work.Completion)).ConfigureAwait(false);
            if (sessionId is { } id)
                await registry.DetachAsync(id).ConfigureAwait(false);
            // The semaphore is disposed only after every writer has finished.
            responses.Dispose();
        }

        async Task WriteAsync(EngineResponse response)
        {
            // The wait uses the connection token, so a response still queued when the connection
            // ends is dropped instead of blocking.
            await responses.WaitAsync(connectionStop.Token).ConfigureAwait(false);
            try
            {
                await EngineWireProtocol.WriteAsync(pipe, response,
                    connectionStop.Token).ConfigureAwait(false);
            }
            finally { responses.Release(); }
        }

        // Chooses a case by command and method key. The response already carries the request and
        // session ids. A case whose guard fails falls through to later cases, so an invoke with a
        // known key but no arguments can end in unsupported-request.
        async Task<EngineResponse> HandleAsync(EngineRequest request, Guid session, int processId,
            CancellationToken ct)
        {
            var response = new EngineResponse
            {
                RequestId = request.RequestId,
                SessionId = session
            };
            switch (request.Command)
            {
                // Release needs a non-empty lease id; otherwise the request falls to the default
                // error.
                case "release" when request.LeaseId is { } release && release != Guid.Empty:
                    await registry.ReleaseAsync(session, release, ct).ConfigureAwait(false);
                    return response;
                case "ping":
                    return response;
                // The folder path must be 1 to 32768 characters; an empty or longer path is
                // unsupported.
                case "acquire" when request.FolderPath is { Length: > 0 and <= 32768 }:
                    var (catalog, leaseCreated) = await registry.AcquireAsync(session, request.FolderPath, ct)
                        .ConfigureAwait(false);
                    return response with { Catalog = catalog, LeaseCreated = leaseCreated };
                case "invoke" when request.MethodKey == "registerUi"
                    && request.Arguments is { } registration:
                    Guid? launchToken = registration.TryGetProperty("launchToken", out var supplied) &&
                        supplied.ValueKind != JsonValueKind.Null
                        ? supplied.GetGuid()
                        : null;
                    return response with
                    {
                        Result = JsonSerializer.SerializeToElement(new
                        {
                            registered = await registry.RegisterUiAsync(session, launchToken, ct).ConfigureAwait(false)
                        })
                    };
                case "invoke" when request.MethodKey == "windowStatus":
                    return response with
                    {
                        Result = JsonSerializer.SerializeToElement(
                            await registry.GetWindowStatusAsync(session, ct).ConfigureAwait(false))
                    };
                case "invoke" when request.MethodKey == "reserveWindowLaunch":
                    return response with
                    {
                        Result = JsonSerializer.SerializeToElement(new
                        {
                            launchToken = await registry.TryReserveWindowLaunchAsync(session, ct).ConfigureAwait(false)
                        })
                    };
                // A missing launchToken makes GetProperty throw, which comes back to the client as
                // an error.
                case "invoke" when request.MethodKey == "releaseWindowLaunch"
                    && request.Arguments is { } release:
                    await registry.ReleaseWindowLaunchAsync(
                        session, release.GetProperty("launchToken").GetGuid(), ct).ConfigureAwait(false);
                    return response with { Result = JsonSerializer.SerializeToElement(new { }) };
                case "invoke" when request.MethodKey == "unregisterUi":
                    await registry.UnregisterUiAsync(session, ct).ConfigureAwait(false);
                    return response with { Result = JsonSerializer.SerializeToElement(new { }) };
                case "invoke" when request.MethodKey == "releaseDesktopViews":
                    // The two release methods differ only in the boolean passed to the registry.
                    await registry.ReleaseDesktopLeasesAsync(session, false, ct).ConfigureAwait(false);
                    return response with { Result = JsonSerializer.SerializeToElement(new { }) };
                case "invoke" when request.MethodKey == "releaseDrainedDesktopWork":
                    await registry.ReleaseDesktopLeasesAsync(session, true, ct).ConfigureAwait(false);
                    return response with { Result = JsonSerializer.SerializeToElement(new { }) };
                case "invoke" when request.MethodKey == "prepareDesktopExit"
                    && request.Arguments is { } exit:
                    var prepared = await registry.PrepareDesktopExitAsync(
                        session, exit.GetProperty("forUpdate").GetBoolean(), ct).ConfigureAwait(false);
                    // The callback runs only when the registry reports that this exit started draining; a
                    // failure is only logged, so the exit result is still returned.
                    if (prepared.DrainStarted && onLastDesktopClosing is not null)
                    {
                        try { onLastDesktopClosing(); }
                        catch (Exception pauseFailure)
                        {
                            System.Diagnostics.Trace.TraceWarning(
                                "Could not pause background scheduling at desktop exit: {0}",
                                pauseFailure.Message);
                        }
                    }
                    // The result also reports this engine's process id and start ticks.
                    var process = registry.EngineProcess;
                    return response with
                    {
                        Result = JsonSerializer.SerializeToElement(new EngineDesktopExitResult(
                            prepared.Status, process.ProcessId, process.StartedAtUtcTicks))
                    };
                case "invoke" when request.MethodKey == "acquireWork"
                    && request.Arguments is { } work:
                    var folders = JsonSerializer.Deserialize<string[]>(work.GetProperty("folderPaths"))
                        ?? throw new ArgumentException("Work folders are required.");
                    var ownerSessionId = work.TryGetProperty("ownerSessionId", out var ownerSession) &&
                        ownerSession.ValueKind != JsonValueKind.Null
                        ? ownerSession.GetGuid()
                        : (Guid?)null;
                    var requireUnviewed = work.TryGetProperty("requireUnviewed", out var filter) &&
                        filter.GetBoolean();
                    var includeDescendants = work.TryGetProperty("includeDescendants", out var include) &&
                        include.GetBoolean();
                    var transferClaimId = work.TryGetProperty("transferClaimId", out var transferClaim) &&
                        transferClaim.ValueKind != JsonValueKind.Null
                        ? transferClaim.GetGuid()
                        : (Guid?)null;
                    var workId = await registry.AcquireWorkAsync(
                        session, folders, ct, ownerSessionId, requireUnviewed, includeDescendants,
                        transferClaimId).ConfigureAwait(false);
                    return response with { Result = JsonSerializer.SerializeToElement(new { workLeaseId = workId }) };
                case "invoke" when request.MethodKey == "releaseWork"
                    && request.Arguments is { } release:
                    await registry.ReleaseWorkAsync(
                        session, release.GetProperty("workLeaseId").GetGuid(), ct).ConfigureAwait(false);
                    return response with { Result = JsonSerializer.SerializeToElement(new { }) };
                // Every key starting with transfer/ goes to the registry, so the general
                // dispatcher below never receives those keys when arguments are present.
                case "invoke" when request.MethodKey?.StartsWith("transfer/",
                        StringComparison.Ordinal) == true && request.Arguments is { } transfer:
                    return response with
                    {
                        Result = await registry.DispatchTransferAsync(
                            session, request.MethodKey, transfer, ct).ConfigureAwait(false)
                    };
                // Any other invoke key of 1 to 4096 characters goes to the host's dispatcher,
                // along with the session and the process id from the hello.
                case "invoke" when dispatcher is not null && request.MethodKey is { Length: > 0 and <= 4096 }
                    && request.Arguments is { } arguments:
                    return response with
                    {
                        Result = await dispatcher(
                            new Core.Engine.EngineRequestContext(session, processId),
                            request.MethodKey, arguments, ct).ConfigureAwait(false)
                    };
                // Shutdown is accepted only when the host reports no active work and the registry
                // agrees. With active work the registry is never asked, and without a
                // hasActiveWork callback the registry alone decides.
                case "shutdown":
                    return response with
                    {
                        ShutdownAccepted = (hasActiveWork is null ||
                            !await hasActiveWork(ct).ConfigureAwait(false)) &&
                            await registry.TryBeginRequestedShutdownAsync(session, ct).ConfigureAwait(false)
                    };
                default:
                    return Error(request, "unsupported-request");
            }
        }
    }

    /// <summary>
    /// Plain error with no ErrorCode; the session id is not set.
    /// </summary>
    private static EngineResponse Error(EngineRequest request, string message) => new()
    {
        RequestId = request.RequestId,
        Error = message
    };

    // A handler's exception carries the code and fields EngineClient turns back into it; any
    // other exception is a plain error.
    private static EngineResponse Error(EngineRequest request, Exception ex) => ex switch
    {
        Core.Engine.EngineCatalogBusyException busy => Error(request, ex.Message) with { ErrorCode = "catalog-busy",
            CanonicalFolderPath = busy.CanonicalFolderPath, OwnerProcessId = busy.OwnerProcessId, IsWorkConflict = busy.IsWorkConflict },
        OperationCanceledException => Error(request, ex.Message) with { ErrorCode = "cancelled" },
        Core.Models.AiProviderBillingException billing => Error(request, ex.Message) with
            { ErrorCode = "provider-billing", ErrorArgument = billing.ErrorCode },
        Core.Models.OpenAiAttributionModelUnsupportedException model => Error(request, ex.Message) with
            { ErrorCode = "unsupported-model", ErrorArgument = model.ModelId },
        UnapprovedWriteException => Error(request, ex.Message) with { ErrorCode = "unapproved-write" },
        InvalidOperationException => Error(request, ex.Message) with { ErrorCode = "invalid-operation" },
        UnauthorizedAccessException => Error(request, ex.Message) with { ErrorCode = "unauthorized" },
        _ => Error(request, ex.Message)
    };
}
