/*
 * Applies weights to context fragments and returns a list of fragments.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IContextWeightingService
{
    Task<IReadOnlyList<ContextFragment>> ApplyWeightsAsync(IReadOnlyList<ContextFragment> fragments, CancellationToken ct = default);
}
