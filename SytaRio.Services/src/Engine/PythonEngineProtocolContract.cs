using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SytaRio.Services.Engine;

/// <summary>
/// Immutable identity of the operating-system process that owned an engine
/// session. The start time is stored in ticks for compact JSON and an exact,
/// culture/timezone independent comparison.
/// </summary>
public sealed record EngineProcessIdentity(
    [property: JsonPropertyName("process_id")] int ProcessId,
    [property: JsonPropertyName("started_at_ticks")] long StartedAtUtcTicks)
{
    /// <summary>
    /// Waits for the exact session process to exit. Probing and PID reuse
    /// protection remain encapsulated beside the process probe.
    /// </summary>
    public async Task WaitForExitAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(ProcessId);
            // A matching PID with a different start time means the ID was reused by another
            // process, so the owning process has already exited.
            if (process.HasExited
                || !EngineProcessProbe.IsSameStart(process.StartTime.ToUniversalTime().Ticks, StartedAtUtcTicks))
            {
                return;
            }

            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (ArgumentException) { return; }
        catch (Exception exception)
            when (exception is InvalidOperationException or Win32Exception
                  && new EngineProcessProbe().GetStatus(this) == EngineProcessStatus.Dead)
        {
            return;
        }
    }
}

/// <summary>Reliable C#-to-engine request. UI and host trust is never a field here.</summary>
internal sealed record EngineRequest
{
    /// <summary>Exact stdio-wire version.</summary>
    [JsonPropertyName("version")] public int Version { get; init; } = 1;

    /// <summary>
    /// Durable identity of the AI implementation that must receive the
    /// request. Startup and discovery do not carry it; an operational
    /// request without an identity cannot be routed safely.
    /// </summary>
    [JsonPropertyName("implementation_id")]
    public Guid? ImplementationId { get; init; } = null;

    /// <summary>Unique write-once response/request identity.</summary>
    [JsonPropertyName("request_id")] public Guid RequestId { get; init; } = Guid.NewGuid();

    /// <summary>Exact lowercase engine command.</summary>
    [JsonPropertyName("command")] public required string Command { get; init; }

    /// <summary>Missing only for startup validation before the bootstrap is minted.</summary>
    [JsonPropertyName("session_id")] public Guid? SessionId { get; init; }

    /// <summary>Session OS identity the engine must verify during startup.</summary>
    [JsonPropertyName("process")] public EngineProcessIdentity? Process { get; init; }

    /// <summary>Model preparation authority.</summary>
    [JsonPropertyName("lease_id")] public Guid? LeaseId { get; init; }

    /// <summary>Model folder preparation authority.</summary>
    [JsonPropertyName("folder_path")] public string? FolderPath { get; init; }

    /// <summary>Exactly one descriptor method key for calls and cancellation.</summary>
    [JsonPropertyName("method_key")] public string? MethodKey { get; init; }

    /// <summary>Descriptor-schema typed argument object.</summary>
    [JsonPropertyName("arguments")] public JsonElement? Arguments { get; init; }

    /// <summary>Target request for cancelling a wire-known callback.</summary>
    [JsonPropertyName("cancellation_request_id")] public Guid? CancellationRequestId { get; init; }
}
