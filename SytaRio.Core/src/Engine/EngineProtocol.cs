using System.Text.Json;
using SytaRio.Core.Interfaces;

namespace SytaRio.Core.Engine;

/// <summary>
/// Engine wire-format constants. The protocol does not execute admitted application methods;
/// SytaRio.Engine supplies that narrow dispatcher from the application composition root.
/// </summary>
public static class EngineProtocolVersion
{
    /// <summary>The protocol version this build speaks.</summary>
    public const int Current = 1;

    /// <summary>
    /// The transport frame ceiling. Result payloads are deliberately small because an import can return
    /// a full failure manifest on one envelope; large media copy/hash/mirror work runs in the engine's
    /// mutation queue, decomposed into cancellable catalog transactions.
    /// </summary>
    public const int MaximumMessageBytes = 64 * 1024 * 1024;
}

/// <summary>
/// Handles one validated non-control IPC method. The returned value is encoded as the response's
/// standard JSON envelope. Transport errors, adapter gates, and channel saturation remain engine-owned
/// protocol behavior; semantic handlers do not re-encode the outer message.
/// </summary>
public delegate Task<JsonElement> EngineRequestDispatcher(
    EngineRequestContext context,
    string methodKey,
    JsonElement arguments,
    CancellationToken ct);

/// <summary>
/// Identifies the engine-owned spool authority behind one dispatched import stream. Ordinary
/// methods deliberately do not satisfy this interface.
/// </summary>
public interface IEngineTransferWorkAccess : IEngineCatalogWorkAccess
{
    /// <summary>The claim identity of the active staging stream, or empty outside a transfer.</summary>
    Guid ClaimId { get; }
}

/// <summary>
/// The session and process behind one dispatched engine request.
/// </summary>
public sealed record EngineRequestContext(Guid SessionId, int ProcessId);
