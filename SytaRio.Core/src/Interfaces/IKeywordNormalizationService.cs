using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Keyword normalization stage: canonicalizes a noisy batch of
/// candidate keywords into deduplicated, stoplist-filtered work items for
/// the scoring pipeline. Pure transformation — no model calls, no I/O; the
/// caller supplies the already-reconciled stoplist (the bundled stoplist asset
/// minus per-installation suppressions plus user additions).
/// </summary>
public interface IKeywordNormalizationService
{
    /// <summary>
    /// Lowercases, strips accents, reduces to singular form, filters stoplist
    /// matches, and merges duplicates — producing up to keep_limit
    /// (2 × target_count) survivors, recorded in
    /// <see cref="KeywordCandidate"/>'s hierarchy/composition/merged-source
    /// tracking fields. Output order: eligible normalized words come first;
    /// blocked words are retained in the returned list for observability only
    /// and always rank after every eligible option.
    /// </summary>
    Task<IReadOnlyList<KeywordCandidate>> NormalizeAsync(
        IReadOnlyList<KeywordCandidate> candidates,
        CancellationToken cancellationToken = default);
}
