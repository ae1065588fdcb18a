using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Publishes one transient launch privilege and later claims the matching fence-matched window.
/// Access proof never transfers ownership: the launcher retains the durable launch mutex.
/// </summary>
public interface IEngineWindowManager
{
    /// <summary>
    /// Registers this window, optionally matching a launch token from a reservation.
    /// </summary>
    Task<bool> RegisterAsync(
        Guid? launchToken = null,
        CancellationToken ct = default);

    Task<EngineWindowStatus> GetStatusAsync(
        CancellationToken ct = default);

    /// <summary>
    /// Durable okay from a running engine, or the freshly consumed reservation from the
    /// sole new launcher process. Retry resets the expiry without extending its lifetime.
    /// </summary>
    Task<Guid?> TryReserveLaunchAsync(
        CancellationToken ct = default);

    /// <summary>
    /// Hands the already-held launch mutex back to the same mutual-exclusion
    /// okay when launcher/model loading fails before process handoff.
    /// </summary>
    Task ReleaseLaunchAsync(
        Guid launchToken,
        CancellationToken ct = default);

    /// <summary>
    /// Removes registration so no later launch claims this window.
    /// </summary>
    Task UnregisterAsync(
        CancellationToken ct = default);
}
