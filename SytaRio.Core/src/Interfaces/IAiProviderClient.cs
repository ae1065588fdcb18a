/*
 * Wraps a text-generation provider: it generates from a prompt with or without image paths, lists
 * models and tests the connection.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IAiProviderClient
{
    Task<string> GenerateAsync(string prompt, AttributionPromptSettings promptSettings, CancellationToken ct);
    Task<string> GenerateAsync(string prompt, IReadOnlyList<string> imagePaths, AttributionPromptSettings promptSettings, CancellationToken ct);
    Task<List<string>> GetModelsAsync(CancellationToken ct);
    Task<LlmTestResult> TestConnectionAsync(CancellationToken ct);
}
