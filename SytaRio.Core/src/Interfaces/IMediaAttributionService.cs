/*
 * Produces an ImageAttributionResult for a media file path, with or without caller-supplied
 * AttributionPromptSettings.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IMediaAttributionService
{
    Task<ImageAttributionResult> GenerateMetadataAsync(string filePath, CancellationToken ct);

    Task<ImageAttributionResult> GenerateMetadataAsync(string filePath, AttributionPromptSettings settings, CancellationToken ct);
}
