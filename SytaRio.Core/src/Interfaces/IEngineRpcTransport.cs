/*
 * Sends JSON arguments to an engine method named by key and returns a JSON element.
 */
using System.Text.Json;

namespace SytaRio.Core.Interfaces;

public interface IEngineRpcTransport
{
    Task<JsonElement> InvokeAsync(
        string methodKey,
        JsonElement arguments,
        CancellationToken ct = default);
}
