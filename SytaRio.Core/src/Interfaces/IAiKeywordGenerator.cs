using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Produces candidate keywords for one image and intentionally excludes queueing,
/// result persistence, review lifecycle, and workspace write responsibilities.
/// </summary>
public interface IAiKeywordGenerator
{
    /// <summary>
    /// Generates one ordered batch of candidates from the image context and target count.
    /// </summary>
    Task<IReadOnlyList<KeywordCandidate>> GenerateCandidatesAsync(
        KeywordGenerationRequest image,
        int targetCount,
        CancellationToken cancellationToken = default);
}
