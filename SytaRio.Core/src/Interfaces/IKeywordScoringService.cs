using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Keyword scoring stage: reads one normalized, deduplicated
/// candidate batch (the shared CLIP prompt embeddings with their
/// anchor centroids, per-candidate signals, physical image controls under the
/// v10 Safe Mode depth switch, and the quality bonus) and produces
/// one immutable score per kept candidate via the scoring
/// math. Pure in-memory computation — embedding calls happen exactly once,
/// upstream, in Conduit; nothing here writes, persists, or renders.
/// </summary>
public interface IKeywordScoringService
{
    /// <summary>
    /// Produces one immutable score per kept candidate with no writes; embeddings are computed
    /// upstream, once, and not repeated here.
    /// </summary>
    Task<IReadOnlyList<KeywordScore>> ScoreAsync(
        string imagePath,
        IReadOnlyList<KeywordCandidate> candidates,
        CancellationToken cancellationToken = default);
}
