/*
 * Declares immutable records for engine RPC messages: invocation results with out arguments,
 * callback identifiers, and service events carrying JSON values.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace SytaRio.Services.EngineRemote;

internal sealed record EngineRpcInvocationResult(JsonElement Result, JsonElement[] OutArguments);

internal sealed record EngineRpcCallback(Guid CallbackId);

internal sealed record EngineRpcEvent(string Service, string Name, JsonElement Value, Guid? CallbackId = null);
