using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Calls an out-of-process, configurable <i>local</i> LLM server (Ollama- and/or
/// OpenAI-API-compatible — e.g. LM Studio or llama.cpp's server — reachable at
/// <c>http://localhost:{port}</c>) over its native HTTP API, for image/context
/// descriptions. Deliberately named <c>LocalLlmService</c>, not
/// <c>AiAdapterService</c>, so the hosted-API <c>AiAdapterService</c> remains an
/// independent, separately-brief feature rather than being folded into this one.
///
/// For an optional inspection workflow only — never the required tagging
/// pipeline itself.
/// </summary>
public interface ILocalLlmService
{
    /// <summary>
    /// Context-text-only convenience overload — sends no image, so an
    /// implementation never attempts any image encoding.
    /// </summary>
    Task<string> GenerateAsync(string prompt, CancellationToken ct);
    /// <summary>
    /// Sends the prompt with the listed images attached; an empty list behaves like a text-only
    /// call. The server is a local endpoint on localhost only, and this path serves the optional
    /// inspection workflow, never required tagging.
    /// </summary>
    Task<string> GenerateAsync(string prompt, IReadOnlyList<string> imagePaths, CancellationToken ct);

    /// <summary>
    /// Fetches the union of the backend kinds' installed-model endpoints,
    /// normalized, for the model-selection UI to bind to directly.
    /// </summary>
    Task<List<string>> GetModelsAsync(CancellationToken ct);

    /// <summary>
    /// Verifies the configured endpoint responds AND supports a real chat
    /// generation, distinguished (a) and (b).
    /// </summary>
    Task<LlmTestResult> TestConnectionAsync(CancellationToken ct);
}
