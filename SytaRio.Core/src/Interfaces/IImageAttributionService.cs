using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Generates the three-part Adobe-style file metadata block (1–3 sentences of
/// description + up to 50 comma-separated keywords + up to 10 comma-separated
/// categories) from a file's own content, reusing the same local-LLM, global-
/// context, folder-context, and geo-context seams the text-only keyword pipeline
/// uses — but grounded in up to <see cref="ImageAttributionLimits.MAX_IMAGES_SENT_TO_LLM"/>
/// media frame(s) (one for an image; sampled frames for a video) rather than the
/// original ViT + anchor-similarity keyword pipeline. The file content IS itself
/// a signal, so every contextual signal still PROVIDED (global context, folder
/// context, a supplied or reverse-geocoded location, a non-default writing
/// context/creative intent) is GUARANTEED to reach the prompt, independently
/// toggled. Image-only callers use the controller-curated image
/// overloads; media callers use the explicit media-file overloads. None
/// writes to the file on disk — implementations return a result for the shell's
/// existing preview / metadata editor to display, never commit. Triggered
/// automatically the instant a file lands in the working queue (not
/// user-triggered from the inspector — that manual inspector button is the
/// one-photo "stat pull" this pipeline replaces).
/// </summary>
public interface IImageAttributionService
{
    /// <summary>
    /// Reads the global default toggles for this call and returns a result only; nothing is written
    /// to the file on disk.
    /// </summary>
    Task<ImageAttributionResult> GenerateMetadataAsync(string imagePath, CancellationToken ct);

    /// <summary>
    /// Explicit-settings variant — the caller's three per-action toggles win
    /// for this call instead of reading the global defaults. This is what the
    /// "Generate Description Now" button already in the inspector calls, since
    /// that button is exactly the one-photo trigger this pipeline now runs
    /// automatically on queue landing.
    /// </summary>
    Task<ImageAttributionResult> GenerateMetadataAsync(string imagePath, AttributionPromptSettings settings, CancellationToken ct);
}
