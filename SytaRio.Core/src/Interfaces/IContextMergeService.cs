/*
 * Merges a list of context fragments into a new fragment list.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IContextMergeService
{
    Task<IReadOnlyList<ContextFragment>> MergeAsync(IReadOnlyList<ContextFragment> fragments, CancellationToken ct = default);
}
