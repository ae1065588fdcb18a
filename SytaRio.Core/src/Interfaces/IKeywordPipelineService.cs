using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Orchestrates the full per-image keyword pipeline: loads
/// the image preserving the scoring-stage handoff between ImageProcessingPipeline and linked embedding lookup,
/// normalizes candidates, scores them in parallel
/// against ViT/CLIP, merges/filters/selects maximum-diversity winners, and —
/// when composite-gated survivors fall short of the target — runs the bounded
/// similarity-based fallback expansion. Safe to run concurrently for
/// multiple images in one batch, up to <see cref="MemoryGovernor"/>'s
/// derived pipeline cap of four — the shell already gates each shortlist
/// image through <see cref="BackgroundWorkCoordinator"/>, so this service
/// never enqueues its own jobs.
/// </summary>
public interface IKeywordPipelineService
{
    /// <summary>
    /// Does not enqueue its own jobs; callers must gate concurrency, at most four images in one
    /// batch.
    /// </summary>
    Task<KeywordPipelineResult> ProcessAsync(
        KeywordPipelineRequest request,
        CancellationToken cancellationToken = default);
}
