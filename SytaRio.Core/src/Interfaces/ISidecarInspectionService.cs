/*
 * Reports the sidecar state for a master file path, asynchronously.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface ISidecarInspectionService
{
    Task<SidecarState> InspectAsync(string masterPath, CancellationToken ct = default);
}
