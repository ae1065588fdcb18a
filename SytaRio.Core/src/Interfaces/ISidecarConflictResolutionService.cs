/*
 * Asks for an answer to one sidecar conflict request, asynchronously.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface ISidecarConflictResolutionService
{
    Task<SidecarConflictAnswer> AskAsync(SidecarConflictRequest request, CancellationToken ct = default);
}
