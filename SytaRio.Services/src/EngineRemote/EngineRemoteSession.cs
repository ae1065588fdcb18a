/*
 * Turns calls on contract interfaces into remote engine invocations and routes engine events back
 * to the proxies. Create builds one DispatchProxy per allowed contract. InvokeAsync encodes the
 * arguments, registers progress callbacks under fresh ids, sends the call over the main transport
 * and copies by-ref results back into the argument array. A background pump, or the caller through
 * PollOnceAsync, fetches event batches from the event transport and hands each one to its callback
 * or proxy through the dispatch delegate. Dispose cancels the shared shutdown token, which both
 * pending calls and the pump observe.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using SytaRio.Core.Interfaces;

namespace SytaRio.Services.EngineRemote;

// A session owns the service proxies and outstanding progress callbacks of one
// engine connection.
public sealed class EngineRemoteSession : IDisposable
{
	private readonly IEngineRpcTransport transport;
	private readonly IEngineRpcTransport eventTransport;
	private readonly Action<Action> dispatch;
	private readonly Task eventPump;
	/// <summary>
	/// Keyed by the contract's simple type name, so two contracts with the same Name share one
	/// entry.
	/// </summary>
	private readonly ConcurrentDictionary<string, EngineServiceProxy> proxies = new();
	/// <summary>
	/// Entries exist only while the call that registered them is in flight.
	/// </summary>
	private readonly ConcurrentDictionary<Guid, Action<JsonElement>> callbacks = new();
	private readonly CancellationTokenSource shutdown = new();
	private int disposed;

	public EngineRemoteSession(IEngineRpcTransport transport, IEngineRpcTransport? eventTransport = null, Action<Action>? dispatch = null, bool pollEvents = true)
	{
		this.transport = transport;
		this.eventTransport = eventTransport ?? transport;
		// Without a dispatcher, events run inline on the polling thread.
		this.dispatch = dispatch ?? (action => action());
		// With pollEvents false the pump is already complete, so Dispose releases the token source
		// at once.
		eventPump = pollEvents ? Task.Run(PollEventsAsync) : Task.CompletedTask;
	}

	public T Create<T>() where T : class
	{
		if (!EngineRpcJson.AllowedServices.Contains(typeof(T))) throw new ArgumentException($"The engine contract {typeof(T).Name} is not allowed.");
		T proxy = DispatchProxy.Create<T, EngineServiceProxy>();
		EngineServiceProxy pipe = (EngineServiceProxy)(object)proxy!;
		pipe.Initialize(this, typeof(T), proxy!);
		// If a proxy for this contract name was added first, the new one is discarded and the
		// existing instance is returned, so callers share one proxy.
		if (!proxies.TryAdd(typeof(T).Name, pipe)) return (T)proxies[typeof(T).Name].ServiceProxy;
		return proxy;
	}

	internal async Task<JsonElement> InvokeAsync(Type contract, MethodInfo method, object?[] arguments)
	{
		var parameters = method.GetParameters();
		var encoded = new JsonElement[arguments.Length];
		var registered = new List<Guid>();
		// Starts as the session token; a CancellationToken parameter replaces it, and both are
		// linked below.
		var cancellation = shutdown.Token;
		for (int index = 0; index < parameters.Length; index++)
		{
			var parameterType = parameters[index].ParameterType;
			// Out parameters send null; ref parameters send their current value as the element
			// type.
			if (parameterType.IsByRef) encoded[index] = parameters[index].IsOut ? EngineRpcJson.Element(null) : EngineRpcJson.Element(arguments[index], parameterType.GetElementType()!);
			else if (parameterType == typeof(CancellationToken))
			{
				cancellation = (CancellationToken)arguments[index]!;
				encoded[index] = EngineRpcJson.Element(null);
			}
			else if (EngineRpcJson.IsProgress(parameterType) && arguments[index] is { } progress)
			{
				var id = Guid.NewGuid();
				var report = parameterType.GetMethod("Report")!;
				var valueType = parameterType.GenericTypeArguments[0];
				// Progress values arrive as JSON and are deserialized to the IProgress type
				// argument before Report is invoked by reflection. A null progress argument falls
				// through and is encoded as a plain value.
				callbacks[id] = value => report.Invoke(progress, new[] { JsonSerializer.Deserialize(value, valueType, EngineRpcJson.Options) });
				registered.Add(id);
				encoded[index] = EngineRpcJson.Element(new EngineRpcCallback(id));
			}
			else encoded[index] = EngineRpcJson.Element(arguments[index], parameterType);
		}
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, shutdown.Token);
		// The finally removes the registered callbacks even when the call fails, so later events
		// with those ids no longer reach the reporter.
		try
		{
			var call = new EngineRpcArguments(Guid.NewGuid(), encoded, SytaRio.Core.Engine.CatalogWorkAccess.TransferClaimId);
			var result = JsonSerializer.Deserialize<EngineRpcInvocationResult>(await transport.InvokeAsync(EngineRpcJson.MethodKey(contract, method), EngineRpcJson.Element(call), linked.Token).ConfigureAwait(false), EngineRpcJson.Options)
				?? throw new InvalidDataException("The engine method response is missing.");
			for (int index = 0; index < parameters.Length; index++)
				if (parameters[index].ParameterType.IsByRef) arguments[index] = JsonSerializer.Deserialize(result.OutArguments[index], parameters[index].ParameterType.GetElementType()!, EngineRpcJson.Options);
			return result.Result;
		}
		finally { foreach (var id in registered) callbacks.TryRemove(id, out _); }
	}

	// Polls once. The event pump calls this in a loop; a session created with
	// pollEvents set to false drives polls itself.
	public async Task PollOnceAsync(CancellationToken ct = default)
	{
		var payload = await eventTransport.InvokeAsync("rpc/events", EngineRpcJson.Element(new EngineEvents()), ct).ConfigureAwait(false);
		var events = JsonSerializer.Deserialize<EngineRpcEvent[]>(payload, EngineRpcJson.Options) ?? Array.Empty<EngineRpcEvent>();
		for (int index = 0; index < events.Length; index++)
		{
			var message = events[index];
			// This control event triggers resynchronization; the rest of the batch is still
			// routed.
			if (message.Service == "__engine" && message.Name == "resync")
			{
				RequestResynchronization();
				continue;
			}
			// A known callback id takes priority over the service route, and events matching
			// neither are dropped.
			if (message.CallbackId is not null && callbacks.TryGetValue(message.CallbackId.Value, out var callback)) dispatch(() => callback(message.Value));
			else if (proxies.TryGetValue(message.Service, out var proxy)) dispatch(() => proxy.Deliver(message.Name, message.Value));
		}
	}

	private async Task PollEventsAsync()
	{
		bool reconnecting = false;
		int delayMs = 250;
		try
		{
			while (!shutdown.IsCancellationRequested)
			{
				try
				{
					await PollOnceAsync(shutdown.Token).ConfigureAwait(false);
					if (reconnecting)
					{
						// A successful poll after a failure means the service is back,
						// so the proxies resynchronize.
						RequestResynchronization();
						reconnecting = false;
					}
					// Delays run 250 ms while healthy; after failures they go 500, 1000, 2000,
					// 4000, then stay at 5000.
					delayMs = 250;
				}
				catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { return; }
				catch (Exception ex)
				{
					// Only the first failure of a run is logged; the delay backs off.
					if (!reconnecting) Serilog.Log.Warning(ex, "[ENGINE] Remote event connection interrupted; waiting to reconnect.");
					reconnecting = true;
					delayMs = Math.Min(Math.Max(500, delayMs * 2), 5000);
				}
				// The wait follows every poll, successful or not; a wait cancelled by shutdown is
				// caught by the outer handler.
				await Task.Delay(delayMs, shutdown.Token).ConfigureAwait(false);
			}
		}
		catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { }
	}

	public event EventHandler? ResynchronizationRequired;

	private void RequestResynchronization()
	{
		// Goes through dispatch, so invalidation runs in the same context as event delivery.
		dispatch(() =>
		{
			foreach (var proxy in proxies.Values) proxy.Invalidate();
			ResynchronizationRequired?.Invoke(this, EventArgs.Empty);
		});
	}

	public void Dispose()
	{
		// The atomic exchange makes Dispose run once even when several threads call it.
		if (Interlocked.Exchange(ref disposed, 1) != 0) return;
		shutdown.Cancel();
		callbacks.Clear();
		proxies.Clear();
		// The token source is disposed only after the event pump has finished,
		// without blocking the caller.
		eventPump.ContinueWith(_ => shutdown.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
	}
}
