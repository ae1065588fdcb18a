/*
 * Carries typed service calls and events between a UI-side proxy and an engine-side dispatcher,
 * with JSON as the wire format for both. The proxy turns each contract call into a session
 * InvokeAsync call and keeps event subscriptions locally, raising them when Deliver is fed an
 * event. The dispatcher maps method keys to registered service methods, binds JSON arguments,
 * invokes the method, and returns the result together with by-ref values. Service events are
 * copied into bounded per-session buffers that clients drain with "rpc/events" polls.
 * State-changing commands are deduplicated per session by request ID and argument fingerprint, and
 * their results are cached under count and byte budgets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SytaRio.Core.Interfaces;

namespace SytaRio.Services.EngineRemote;

/// <summary>Typed UI-side proxy that forwards contract calls and event subscriptions to the engine session.</summary>
public class EngineServiceProxy : DispatchProxy
{
    /// <summary>
    /// One multicast delegate per event name. Add and remove calls only update this map and never
    /// reach the session.
    /// </summary>
    private readonly Dictionary<string, Delegate> handlers = new();
    private readonly object eventGate = new();
    private EngineRemoteSession? session;
    private Type? contract;
    internal object ServiceProxy { get; private set; } = null!;
    /// <summary>
    /// Must run before Invoke or Deliver, which dereference session and contract with the
    /// null-forgiving operator.
    /// </summary>
    internal void Initialize(EngineRemoteSession owner, Type serviceType, object proxy) { session = owner; contract = serviceType; ServiceProxy = proxy; }
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        MethodInfo target = targetMethod ?? throw new MissingMethodException();
        args ??= Array.Empty<object>();
        if (target.Name.StartsWith("add_", StringComparison.Ordinal) || target.Name.StartsWith("remove_", StringComparison.Ordinal))
        {
            // The "add_" prefix is 4 characters and "remove_" is 7, so "remove_Changed" yields
            // "Changed".
            string eventName = target.Name[4..]; if (target.Name.StartsWith("remove_", StringComparison.Ordinal)) eventName = target.Name[7..];
            // Combine with a missing entry yields the handler itself. Removing the last handler
            // stores null, which Deliver treats as having no subscribers.
            lock (eventGate) { handlers.TryGetValue(eventName, out Delegate? current); handlers[eventName] = target.Name.StartsWith("add_", StringComparison.Ordinal) ? Delegate.Combine(current, (Delegate)args[0]!) : Delegate.Remove(current, (Delegate)args[0]!); }
            return null;
        }
        // Every other member goes to the session, including property getters and setters.
        Task<JsonElement> invocation = session!.InvokeAsync(contract!, target, args);
        if (target.ReturnType == typeof(Task)) return AwaitVoidAsync(invocation);
        // AwaitResultAsync is closed over T by reflection, so the returned object is a genuine
        // Task<T> that matches the contract's declared return type.
        if (target.ReturnType.IsGenericType && target.ReturnType.GetGenericTypeDefinition() == typeof(Task<>))
            return typeof(EngineServiceProxy).GetMethod(nameof(AwaitResultAsync), BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(target.ReturnType.GenericTypeArguments[0]).Invoke(null, new object[] { invocation });
        // Synchronous members block the calling thread until the session's response arrives.
        JsonElement element = invocation.GetAwaiter().GetResult();
        return target.ReturnType == typeof(void) ? null : JsonSerializer.Deserialize(element, target.ReturnType, EngineRpcJson.Options);
    }
    private static async Task AwaitVoidAsync(Task<JsonElement> invocation) => await invocation.ConfigureAwait(false);
    private static async Task<T?> AwaitResultAsync<T>(Task<JsonElement> invocation) => JsonSerializer.Deserialize<T>(await invocation.ConfigureAwait(false), EngineRpcJson.Options);
    internal void Deliver(string name, JsonElement value)
    {
        Delegate? target; lock (eventGate) handlers.TryGetValue(name, out target);
        if (target == null) return;
        // The payload type is the second parameter of the handler's Invoke method, following the
        // (sender, args) pattern.
        Type eventArgsType = contract!.GetEvent(name)!.EventHandlerType!.GetMethod("Invoke")!.GetParameters()[1].ParameterType;
        object? args = eventArgsType == typeof(EventArgs) ? EventArgs.Empty : JsonSerializer.Deserialize(value, eventArgsType, EngineRpcJson.Options);
        // Handlers run on the caller's thread with the proxy as sender. DynamicInvoke wraps
        // handler exceptions in TargetInvocationException.
        target.DynamicInvoke(ServiceProxy, args);
    }
    internal void Invalidate()
    {
        // Raises every plain EventHandler event with an empty payload, so those subscribers get
        // EventArgs.Empty. Events with typed arguments are not raised.
        foreach (EventInfo info in contract!.GetEvents().Where(item => item.EventHandlerType == typeof(EventHandler))) Deliver(info.Name, EngineRpcJson.Element(null));
    }
}

/// <summary>
/// Executes a bounded set of registered contracts.
/// </summary>
public sealed class EngineRpcDispatcher : IDisposable
{
    /// <summary>
    /// When a session's buffer reaches this size, the oldest events are dropped and the buffer is
    /// flagged for a resync marker.
    /// </summary>
    private const int MaximumQueuedEvents = 4_096;
    /// <summary>
    /// Also caps how many events a single "rpc/events" poll returns, counting the resync marker.
    /// </summary>
    private const int MaximumCompletedResults = 256;
    /// <summary>
    /// Request IDs stay known this long for duplicate detection, even after their cached results
    /// have been evicted.
    /// </summary>
    private const int MaximumCompletedCommandIds = 4_096;
    private readonly int completedResultBudget;
    /// <summary>
    /// Keyed by EngineRpcJson.MethodKey. Add throws on a duplicate key, so registering the same
    /// contract twice fails.
    /// </summary>
    private readonly Dictionary<string, (Type Contract, object Service, MethodInfo Method)> methods = new();
    private readonly List<(object Service, EventInfo Event, Delegate Handler)> eventSubscriptions = new();
    /// <summary>
    /// Created lazily by DispatchAsync, so a session only receives events published after its first
    /// call.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, EventBuffer> events = new();
    private readonly ConcurrentDictionary<(Guid SessionId, Guid RequestId), PendingInvocation> invocations = new();
    private readonly Dictionary<Guid, CompletedSession> completedInvocations = new();
    private readonly object completedGate = new();
    /// <summary>
    /// Serializes the calls selected by RequiresSettingsGate, one at a time across all sessions.
    /// </summary>
    private readonly SemaphoreSlim settingsGate = new(1, 1);

    /// <summary>
    /// The Lazy wrapper runs a command once even when duplicate requests race. Result is a field so
    /// that Volatile can act on it, and it is nulled once the cached response expires.
    /// </summary>
    private sealed class PendingInvocation(string method, string argumentsFingerprint,
        Lazy<Task<JsonElement>> result)
    {
        public string Method { get; } = method;
        public string ArgumentsFingerprint { get; } = argumentsFingerprint;
        public Lazy<Task<JsonElement>> Result = result;
    }

    private sealed class CompletedSession
    {
        /// <summary>
        /// Requests enforces the ID-count cap in completion order. Results pairs each ID with its
        /// byte size for the byte budget.
        /// </summary>
        public Queue<Guid> Requests { get; } = [];
        public Queue<(Guid RequestId, int ByteCount)> Results { get; } = [];
        public long ResultBytes { get; set; }
    }

    /// <summary>
    /// The default budget is 16 MiB (16,777,216 bytes) of cached results per session.
    /// </summary>
    public EngineRpcDispatcher(int maximumCompletedResultBytes = 16 * 1024 * 1024)
    {
        if (maximumCompletedResultBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumCompletedResultBytes));
        completedResultBudget = maximumCompletedResultBytes;
    }

    /// <summary>
    /// The check uses the static type T, so a service registered as its concrete class is rejected.
    /// </summary>
    public void Register<T>(T service) where T : class
    {
        Type contract = typeof(T);
        if (!EngineRpcJson.AllowedServices.Contains(contract))
            throw new ArgumentException($"The engine contract {contract.Name} is not allowed.", nameof(service));
        // Event accessors are skipped, but property getters and setters become callable methods.
        foreach (MethodInfo method in contract.GetMethods().Where(method =>
            !method.Name.StartsWith("add_", StringComparison.Ordinal) &&
            !method.Name.StartsWith("remove_", StringComparison.Ordinal)))
            methods.Add(EngineRpcJson.MethodKey(contract, method), (contract, service, method));
        // For each event, compiles a delegate of the exact handler type that calls Publish with
        // the contract name, event name, boxed argument and static argument type. The sender is
        // ignored. The delegate is kept so Dispose can unsubscribe it.
        foreach (EventInfo eventInfo in contract.GetEvents())
        {
            Type handlerType = eventInfo.EventHandlerType!;
            // parameters[1] below assumes a two-parameter (sender, args) handler signature.
            ParameterExpression[] parameters = handlerType.GetMethod("Invoke")!.GetParameters()
                .Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
            MethodCallExpression body = Expression.Call(Expression.Constant(this),
                typeof(EngineRpcDispatcher).GetMethod(nameof(Publish), BindingFlags.Instance | BindingFlags.NonPublic)!,
                Expression.Constant(contract.Name), Expression.Constant(eventInfo.Name),
                Expression.Convert(parameters[1], typeof(object)), Expression.Constant(parameters[1].Type));
            Delegate handler = Expression.Lambda(handlerType, body, parameters).Compile();
            eventInfo.AddEventHandler(service, handler);
            eventSubscriptions.Add((service, eventInfo, handler));
        }
    }

    public async Task<JsonElement> DispatchAsync(Guid sessionId, string methodKey, JsonElement arguments,
        CancellationToken ct = default)
    {
        EventBuffer queue = events.GetOrAdd(sessionId, _ => new EventBuffer());
        // A poll returns a resync marker first if the buffer overflowed since the last poll, then
        // queued events, at most 256 items in total.
        if (methodKey == "rpc/events")
        {
            List<EngineRpcEvent> batch = new();
            // Exchange reads and clears the flag in one step, so each overflow produces one
            // marker.
            if (Interlocked.Exchange(ref queue.Overflowed, 0) != 0)
                batch.Add(new("__engine", "resync", EngineRpcJson.Element(null), null));
            while (batch.Count < MaximumCompletedResults && queue.Messages.TryDequeue(out EngineRpcEvent? ev))
                batch.Add(ev);
            return EngineRpcJson.Element(batch);
        }
        if (!methods.TryGetValue(methodKey, out var entry)) throw new InvalidOperationException("Unknown engine service method.");
        var request = JsonSerializer.Deserialize<EngineRpcArguments>(arguments, EngineRpcJson.Options)
            ?? throw new InvalidDataException("The engine method arguments are missing.");
        // The count includes CancellationToken and out slots, whose payloads are ignored by
        // InvokeCoreAsync.
        if (entry.Method.GetParameters().Length != request.Arguments.Length)
            throw new InvalidDataException("The engine method argument count is invalid.");
        if (request.RequestId == Guid.Empty) throw new InvalidDataException("The engine request ID is missing.");
        // Read-only methods run on every call and are neither deduplicated nor cached.
        if (!RetainsCommandResult(entry.Contract, entry.Method))
            return await InvokeCoreAsync(sessionId, entry, request, ct).ConfigureAwait(false);
        // Hashes the raw JSON of the whole payload, including RequestId. Any textual difference,
        // such as whitespace or property order, counts as a different command.
        string argumentsFingerprint = Convert.ToHexString(SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(arguments.GetRawText())));
        var pending = new PendingInvocation(methodKey, argumentsFingerprint,
            new(() => InvokeCoreAsync(sessionId, entry, request, ct)));
        // The first request with an ID wins. A retry with the same ID gets the existing entry and
        // awaits the same Lazy task, so the command runs once and the token captured is the first
        // caller's.
        PendingInvocation active = invocations.GetOrAdd((sessionId, request.RequestId), pending);
        if (active.Method != methodKey || active.ArgumentsFingerprint != argumentsFingerprint)
            throw new InvalidDataException("The engine request ID was already used for another command.");
        // Null means the ID is still remembered but its result was evicted by RememberCompletion.
        // The command is not re-run.
        Lazy<Task<JsonElement>> invocation = Volatile.Read(ref active.Result)
            ?? throw new InvalidOperationException(
                "This engine command already completed, but its cached response expired. Read the current operation state before issuing another command.");
        try { return await invocation.Value.ConfigureAwait(false); }
        finally
        {
            // Only the request that created the entry records the completion. This also runs on
            // failure, so a faulted task is cached and a replay rethrows the same exception.
            if (ReferenceEquals(active, pending)) RememberCompletion(sessionId, request.RequestId, active, invocation.Value);
        }
    }

    /// <summary>
    /// Binds each parameter from its slot. Out slots get null, ref slots are deserialized as the
    /// element type, CancellationToken takes the dispatcher's token, and IProgress slots carry a
    /// callback ID. A null callback becomes a null progress.
    /// </summary>
    private async Task<JsonElement> InvokeCoreAsync(Guid sessionId,
        (Type Contract, object Service, MethodInfo Method) entry, EngineRpcArguments request, CancellationToken ct)
    {
        var parameters = entry.Method.GetParameters();
        var actual = new object?[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
        {
            Type type = parameters[i].ParameterType;
            if (type.IsByRef)
                actual[i] = parameters[i].IsOut ? null : JsonSerializer.Deserialize(request.Arguments[i], type.GetElementType()!, EngineRpcJson.Options);
            else if (type == typeof(CancellationToken)) actual[i] = ct;
            else if (EngineRpcJson.IsProgress(type))
            {
                var callback = JsonSerializer.Deserialize<EngineRpcCallback>(request.Arguments[i], EngineRpcJson.Options);
                actual[i] = callback is null ? null : CreateProgress(type, sessionId, callback.CallbackId);
            }
            else actual[i] = JsonSerializer.Deserialize(request.Arguments[i], type, EngineRpcJson.Options);
        }
        bool serialSettings = RequiresSettingsGate(entry.Contract, entry.Method);
        // The wait happens before the try block, so a cancelled wait never releases a slot it did
        // not take.
        if (serialSettings) await settingsGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            object? result;
            try { result = entry.Method.Invoke(entry.Service, actual); }
            catch (TargetInvocationException wrapped) when (wrapped.InnerException is not null)
            {
                // Rethrows the service's own exception with its original stack instead of the
                // reflection wrapper.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(wrapped.InnerException).Throw();
                throw;
            }
            Type returnType = entry.Method.ReturnType;
            if (result is Task task)
            {
                // The await happens inside the gate, so gated methods hold it for their whole
                // asynchronous run.
                await task.ConfigureAwait(false);
                // A non-generic Task completes with a null result.
                if (!returnType.IsGenericType) return InvocationResult(null, typeof(object), parameters, actual);
                Type resultType = returnType.GenericTypeArguments[0];
                // Result is read through reflection because T is known only at run time.
                return InvocationResult(returnType.GetProperty(nameof(Task<object>.Result))!.GetValue(task), resultType, parameters, actual);
            }
            if (returnType == typeof(void)) return InvocationResult(null, typeof(object), parameters, actual);
            return InvocationResult(result, returnType, parameters, actual);
        }
        finally { if (serialSettings) settingsGate.Release(); }
    }

    private static bool RequiresSettingsGate(Type contract, MethodInfo method)
    {
        // Every navigation state call is gated, and so is every library call except the four
        // catalog-structure methods named below.
        if (contract == typeof(INavigationStateService)) return true;
        return contract == typeof(ILibraryService) && method.Name is not
            ("RegisterCatalogAsync" or "RemoveCatalogAsync" or "RemoveCatalogTreeAsync" or "RenameCatalogTreeAsync");
    }

    /// <summary>
    /// Drops the session's buffer, cached results and all of its request IDs. An invocation still
    /// running then finds no entry in RememberCompletion and records nothing.
    /// </summary>
    public void RemoveSession(Guid sessionId)
    {
        events.TryRemove(sessionId, out _);
        lock (completedGate)
        {
            completedInvocations.Remove(sessionId);
            foreach ((Guid Session, Guid Request) key in invocations.Keys
                .Where(key => key.SessionId == sessionId).ToArray())
                invocations.TryRemove(key, out _);
        }
    }

    /// <summary>Returns whether a command response may advance mutable library/job/settings state.</summary>
    private static bool RetainsCommandResult(Type contract, MethodInfo method)
    {
        // Classifies by name only. For example, "GetStateAsync" is read-only and runs freshly each
        // time, while any name not matched here is treated as a command.
        string name = method.Name;
        return !(name.StartsWith("get_", StringComparison.Ordinal)
            || name.StartsWith("Get", StringComparison.Ordinal)
            || name.StartsWith("Resolve", StringComparison.Ordinal)
            || name.StartsWith("FindPending", StringComparison.Ordinal)
            || name == "EnumerateVolumes"
            || name == "TryEnumerateVolumes"
            || name == "IsEntitled"
            || contract == typeof(IAiJobStorageService) && name == "LoadPendingJobsAsync"
            || contract == typeof(IIdleIndexerService) && name == "WaitForCurrentWorkAsync");
    }

    private void RememberCompletion(Guid sessionId, Guid requestId, PendingInvocation invocation,
        Task<JsonElement> result)
    {
        // The size is measured before taking the lock. A faulted task counts the bytes of its
        // exception text, and a cancelled task counts 0.
        int byteCount = result.IsCompletedSuccessfully
            ? System.Text.Encoding.UTF8.GetByteCount(result.Result.GetRawText())
            : System.Text.Encoding.UTF8.GetByteCount(result.Exception?.ToString() ?? string.Empty);
        lock (completedGate)
        {
            // Skips recording if the session was removed or the ID was dropped in the meantime.
            if (!invocations.TryGetValue((sessionId, requestId), out PendingInvocation? active)
                || !ReferenceEquals(active, invocation)) return;
            if (!completedInvocations.TryGetValue(sessionId, out CompletedSession? state))
                completedInvocations[sessionId] = state = new();
            state.Requests.Enqueue(requestId);
            state.Results.Enqueue((requestId, byteCount));
            state.ResultBytes += byteCount;
            // Both budgets must be respected simultaneously. Exceeding the entry budget for a
            // large result necessarily expires that command's replay cache.
            while (state.Results.Count > MaximumCompletedResults || state.ResultBytes > completedResultBudget)
            {
                // Evicts the oldest results first. With the 16 MiB budget, a 10 MiB result
                // followed by an 8 MiB one totals 18 MiB, so the first is evicted. A single 20 MiB
                // result evicts itself at once.
                var expired = state.Results.Dequeue();
                state.ResultBytes -= expired.ByteCount;
                if (invocations.TryGetValue((sessionId, expired.RequestId), out PendingInvocation? expiredInvocation))
                    Volatile.Write(ref expiredInvocation.Result, null!);
            }
            // Beyond 4,096 IDs the entries are removed entirely, so that old ID is accepted as a
            // new command again.
            while (state.Requests.Count > MaximumCompletedCommandIds)
                invocations.TryRemove((sessionId, state.Requests.Dequeue()), out _);
        }
    }

    /// <summary>
    /// Wraps the return value with one element per parameter: the final value for by-ref slots and
    /// JSON null for the rest.
    /// </summary>
    private static JsonElement InvocationResult(object? result, Type resultType, ParameterInfo[] parameters, object?[] values)
    {
        var byRef = new JsonElement[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
            byRef[i] = parameters[i].ParameterType.IsByRef ? EngineRpcJson.Element(values[i], parameters[i].ParameterType.GetElementType()) : EngineRpcJson.Element(null);
        return EngineRpcJson.Element(new EngineRpcInvocationResult(EngineRpcJson.Element(result, resultType), byRef));
    }

    private object CreateProgress(Type progressType, Guid sessionId, Guid callbackId) =>
        Activator.CreateInstance(typeof(RpcProgress<>).MakeGenericType(progressType.GenericTypeArguments[0]), this, sessionId, callbackId)!;
    /// <summary>
    /// Reports go only to the owning session's buffer, tagged with the callback ID. They are
    /// dropped once that session is removed.
    /// </summary>
    private sealed class RpcProgress<T>(EngineRpcDispatcher dispatcher, Guid sessionId, Guid callbackId) : IProgress<T>
    { public void Report(T value) { if (dispatcher.events.TryGetValue(sessionId, out EventBuffer? buffer)) Enqueue(buffer, new(string.Empty, "progress", EngineRpcJson.Element(value, typeof(T)), callbackId)); } }

    private void Publish(string service, string name, object? value, Type valueType)
    {
        var ev = new EngineRpcEvent(service, name, EngineRpcJson.Element(value, valueType), null);
        // Fans out to every session buffer that exists at this moment.
        foreach (EventBuffer queue in events.Values) Enqueue(queue, ev);
    }

    private static void Enqueue(EventBuffer queue, EngineRpcEvent message)
    {
        // Drops the oldest events until there is room below the cap, and sets the overflow flag
        // for each one dropped.
        while (queue.Messages.Count >= MaximumQueuedEvents && queue.Messages.TryDequeue(out _))
            Interlocked.Exchange(ref queue.Overflowed, 1);
        queue.Messages.Enqueue(message);
    }

    public void Dispose()
    {
        // Detaches the compiled handlers so the services stop publishing into this dispatcher.
        foreach (var (service, eventInfo, handler) in eventSubscriptions)
            eventInfo.RemoveEventHandler(service, handler);
        eventSubscriptions.Clear();
        events.Clear();
        lock (completedGate)
        {
            invocations.Clear();
            completedInvocations.Clear();
        }
        settingsGate.Dispose();
    }

    private sealed class EventBuffer
    {
        /// <summary>
        /// An int, so Interlocked.Exchange can set and clear it atomically.
        /// </summary>
        internal int Overflowed;
        internal ConcurrentQueue<EngineRpcEvent> Messages { get; } = new();
    }
}

public static class EngineRpcJson
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        // Records do not reliably round-trip public readonly fields by default.
        IncludeFields = true,
    };
    /// <summary>
    /// Register rejects any contract not listed here.
    /// </summary>
    internal static readonly HashSet<Type> AllowedServices = new()
    {
        typeof(ILibraryService), typeof(INavigationStateService), typeof(IAttributionQueueService), typeof(IAiJobQueueService), typeof(IAiJobStorageService), typeof(IIdleIndexerService), typeof(IOperationRecoveryService), typeof(ICatalogStorageManagementService), typeof(ISearchIndexService), typeof(IStorageVolumeResolver), typeof(ILicensingService), typeof(SytaRio.Services.Trial.ITrialService), typeof(IMediaVolumeEnumerator), typeof(IImageAttributionService), typeof(IMediaAttributionService), typeof(IGeoPlaceResolverService)
    };

    /// <summary>
    /// Without an explicit type the runtime type is used, and null serializes as JSON null.
    /// </summary>
    internal static JsonElement Element(object? value, Type? type = null) =>
        JsonSerializer.SerializeToElement(value, type ?? value?.GetType() ?? typeof(object), Options);
    /// <summary>
    /// For a method Open(string, int) on ILibraryService the key is
    /// "ILibraryService/Open(System.String,System.Int32)", so overloads get distinct keys.
    /// </summary>
    internal static string MethodKey(Type service, MethodInfo method) =>
        service.Name + "/" + method.Name + "(" + string.Join(",", method.GetParameters().Select(p => p.ParameterType.FullName)) + ")";
    internal static bool IsProgress(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IProgress<>);
}

/// <summary>
/// RequestId must be non-empty, and Arguments holds one element per method parameter.
/// </summary>
internal sealed record EngineRpcArguments(Guid RequestId, JsonElement[] Arguments, Guid? TransferClaimId = null);
