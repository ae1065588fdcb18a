using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Provides the exact host-machine identity needed by catalog portability
/// rules.
/// </summary>
public interface ISystemMachineContextService
{
    /// <summary>
    /// Current is meaningful only after EnsureInitializedAsync has completed.
    /// </summary>
    SystemMachineContext Current { get; }

    Task<SystemMachineContext> EnsureInitializedAsync(CancellationToken ct = default);
}
