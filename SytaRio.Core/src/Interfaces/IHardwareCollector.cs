using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Collects the per-component hardware snapshot that the fingerprint builder
/// consumes. Implementations are OS-specific and live in the Infrastructure
/// layer; a host that cannot supply a component must mark it unknown rather
/// than guessing, and the failure surface is whatever its queries raise.
/// </summary>
public interface IHardwareCollector
{
    /// <summary>
    /// Components a host cannot supply come back marked unknown, not guessed, which fails
    /// fingerprint comparison as COLLECTION_FAILED.
    /// </summary>
    Task<HardwareProfile> CollectAsync(CancellationToken ct = default);
}
