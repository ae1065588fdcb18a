/*
 * Detects runtime information about the host system asynchronously.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface ISystemRuntimeDetector
{
    Task<SystemRuntimeInfo> DetectAsync(CancellationToken ct = default);
}
