/*
 * Reports discovery state and runs discovery work one slice at a time.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IDiscoveryService
{
    Task<DiscoveryStateRecord> GetStateAsync(CancellationToken ct = default);

    /// <summary>
    /// shouldContinueWork is a callback passed in with the slice, and current paths are reported as
    /// strings through the optional progress.
    /// </summary>
    Task<DiscoverySliceResult> RunNextSliceAsync(
        string trigger,
        Func<bool> shouldContinueWork,
        IProgress<string>? currentPathProgress = null,
        CancellationToken ct = default);
}
