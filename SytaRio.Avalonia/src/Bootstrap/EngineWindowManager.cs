/*
 * Forwards desktop UI registration, window status, launch reservations and exit preparation to the
 * engine over a single RPC transport. A one-permit semaphore serializes registerUi with
 * unregistration and with drained-lease release. Both of those set the stopped flag, so every
 * later registration returns false without contacting the engine. Status and launch reservation
 * register first, so each of those calls resends registerUi and is refused once the manager has
 * stopped.
 */
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using SytaRio.Services.Engine;

namespace SytaRio.App.Avalonia.Bootstrap;

/// <summary>
/// Thin Avalonia adapter for desktop-UI leases. No settings or history live here.
/// </summary>
internal sealed class EngineWindowManager : IEngineWindowManager
{
    private IEngineRpcTransport _transport;
    private readonly SemaphoreSlim registrationGate;
    /// <summary>
    /// Only read and written while registrationGate is held.
    /// </summary>
    private bool stopped;
    public EngineWindowManager(IEngineRpcTransport transport)
    {
        _transport = transport;
        registrationGate = new SemaphoreSlim(1, 1);
    }

    public async Task<bool> RegisterAsync(
        Guid? launchToken = null,
        CancellationToken ct = default)
    {
        // Serialize registration with unregistration so a stopped manager
        // never registers again.
        await registrationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (stopped) return false;
            var response = await _transport.InvokeAsync(
                "registerUi",
                JsonSerializer.SerializeToElement(new { launchToken }),
                ct).ConfigureAwait(false);
            // A response without a boolean registered property throws rather than counting as a
            // refusal.
            return response.GetProperty("registered").GetBoolean();
        }
        finally { registrationGate.Release(); }
    }

    public async Task<EngineWindowStatus?> GetStatusAsync(CancellationToken ct = default)
    {
        // When registration is refused, report more than one open window.
        if (!await RegisterAsync(ct: ct).ConfigureAwait(false))
        {
            return new EngineWindowStatus { OpenWindowCount = 2 };
        }

        // A JSON null body becomes an IOException.
        return JsonSerializer.Deserialize<EngineWindowStatus>(
                   await _transport.InvokeAsync("windowStatus", JsonSerializer.SerializeToElement(new { }), ct).ConfigureAwait(false))
               ?? throw new IOException("The engine window status is unavailable.");
    }

    public async Task<Guid?> TryReserveLaunchAsync(CancellationToken ct = default)
    {
        if (!await RegisterAsync(ct: ct).ConfigureAwait(false)) return null;

        var response = await _transport.InvokeAsync(
            "reserveWindowLaunch",
            JsonSerializer.SerializeToElement(new { }),
            ct).ConfigureAwait(false);
        // A JSON null launchToken means the engine reserved no launch; any other value must parse
        // as a Guid.
        return response.GetProperty("launchToken").ValueKind == JsonValueKind.Null
            ? null
            : response.GetProperty("launchToken").GetGuid();
    }

    /// <summary>
    /// Does not take registrationGate, so a reserved token can still be released after the manager
    /// has stopped.
    /// </summary>
    public async Task ReleaseLaunchAsync(Guid launchToken, CancellationToken ct = default)
    {
        await _transport.InvokeAsync(
            "releaseWindowLaunch",
            JsonSerializer.SerializeToElement(new { launchToken }),
            ct).ConfigureAwait(false);
    }

    public async Task UnregisterAsync(CancellationToken ct = default)
    {
        await registrationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
        // Set before the RPC, so the manager stays stopped even when unregisterUi fails.
        stopped = true;
        await _transport.InvokeAsync(
            "unregisterUi",
            JsonSerializer.SerializeToElement(new { }),
            ct).ConfigureAwait(false);
        }
        finally { registrationGate.Release(); }
    }

    // Stops further registration and releases drained desktop work and views.
    public async Task ReleaseDrainedDesktopLeasesAsync(CancellationToken ct)
    {
        await registrationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            stopped = true;
            // Drained work is released before desktop views, and both run under the gate so no
            // registration can slip in between them.
            await EngineDesktopExit
                .ReleaseDrainedDesktopWorkAsync(_transport, ct)
                .ConfigureAwait(false);
            await EngineDesktopExit.ReleaseDesktopViewsAsync(_transport, ct).ConfigureAwait(false);
        }
        finally
        {
            registrationGate.Release();
        }
    }

    /// <summary>
    /// Runs outside registrationGate and leaves stopped unchanged.
    /// </summary>
    public Task<EngineDesktopExitResult> PrepareDesktopExitAsync(
        bool forUpdate,
        CancellationToken ct) =>
        EngineDesktopExit.PrepareDesktopExitAsync(_transport, forUpdate, ct);
}
