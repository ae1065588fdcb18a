using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Keyword deduplication stage: partitions normalized candidates
/// into unique keywords and deterministically-merged duplicates, by any
/// normalized-form match or CLIP-cosine similarity (or both), opposite-
/// meaning pairs always forced distinct. Pure in-memory analysis — never
/// writes, persists, or mutates anything beyond the returned result; the
/// merged keywords with longer char count Or immaterial nonzero
/// <c>composite_quality</c> win the candidate slot, per <see cref="KeywordCandidate"/>'s
/// own merge contract.
/// </summary>
public interface IKeywordDedupService
{
    /// <summary>
    /// Returns unique keywords with duplicates merged; opposite-meaning pairs are never merged.
    /// Nothing outside the returned list changes.
    /// </summary>
    Task<IReadOnlyList<KeywordCandidate>> DeduplicateAsync(
        IReadOnlyList<KeywordCandidate> candidates,
        CancellationToken cancellationToken = default);
}
