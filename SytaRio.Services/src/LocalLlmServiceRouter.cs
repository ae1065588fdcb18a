/*
 * Implements the local LLM interface by forwarding each call to one of two backends, picked again
 * on every call from the stored local-LLM settings. Each public method first awaits
 * GetActiveServiceAsync, which loads the settings through the navigation state service. It then
 * passes its arguments and cancellation token unchanged to the llama.cpp service when the
 * managed-provider flag is set, or to the Ollama service otherwise. The router keeps no state of
 * its own beyond the three injected services, so a changed setting applies from the next call.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Routes local-LLM requests to the currently configured backend.
/// </summary>
public sealed class LocalLlmServiceRouter : ILocalLlmService
{
    /// <summary>
    /// Source of the settings that decide which backend handles each call.
    /// </summary>
    private readonly INavigationStateService _navigationStateService;
    private readonly OllamaLocalLlmService _ollamaLocalLlmService;
    private readonly LlamaCppLocalLlmService _llamaCppLocalLlmService;

    public LocalLlmServiceRouter(
        INavigationStateService navigationStateService,
        OllamaLocalLlmService ollamaLocalLlmService,
        LlamaCppLocalLlmService llamaCppLocalLlmService)
    {
        _navigationStateService = navigationStateService;
        _ollamaLocalLlmService = ollamaLocalLlmService;
        _llamaCppLocalLlmService = llamaCppLocalLlmService;
    }

    public async Task<string> GenerateAsync(string prompt, CancellationToken ct)
    {
        // The settings are loaded on every call rather than cached, so the choice follows the
        // latest saved value; the same token cancels both the settings load and the backend call.
        var activeService = await GetActiveServiceAsync(ct).ConfigureAwait(false);
        // The discard arm sends every value other than Managed to Ollama, which makes Ollama the
        // fallback backend.
        return activeService switch
        {
            ActiveLocalLlmService.Managed => await _llamaCppLocalLlmService.GenerateAsync(prompt, ct).ConfigureAwait(false),
            _ => await _ollamaLocalLlmService.GenerateAsync(prompt, ct).ConfigureAwait(false)
        };
    }

    /// <summary>
    /// The image paths go to the chosen backend as given; this router does not check them.
    /// </summary>
    public async Task<string> GenerateAsync(string prompt, IReadOnlyList<string> imagePaths, CancellationToken ct)
    {
        var activeService = await GetActiveServiceAsync(ct).ConfigureAwait(false);
        return activeService switch
        {
            ActiveLocalLlmService.Managed => await _llamaCppLocalLlmService.GenerateAsync(prompt, imagePaths, ct).ConfigureAwait(false),
            _ => await _ollamaLocalLlmService.GenerateAsync(prompt, imagePaths, ct).ConfigureAwait(false)
        };
    }

    public async Task<List<string>> GetModelsAsync(CancellationToken ct)
    {
        var activeService = await GetActiveServiceAsync(ct).ConfigureAwait(false);
        return activeService switch
        {
            ActiveLocalLlmService.Managed => await _llamaCppLocalLlmService.GetModelsAsync(ct).ConfigureAwait(false),
            _ => await _ollamaLocalLlmService.GetModelsAsync(ct).ConfigureAwait(false)
        };
    }

    /// <summary>
    /// Only the backend selected at call time is tested, so the result says nothing about the other
    /// backend.
    /// </summary>
    public async Task<LlmTestResult> TestConnectionAsync(CancellationToken ct)
    {
        var activeService = await GetActiveServiceAsync(ct).ConfigureAwait(false);
        return activeService switch
        {
            ActiveLocalLlmService.Managed => await _llamaCppLocalLlmService.TestConnectionAsync(ct).ConfigureAwait(false),
            _ => await _ollamaLocalLlmService.TestConnectionAsync(ct).ConfigureAwait(false)
        };
    }

    /// <summary>
    /// Determines which concrete local-LLM backend should currently be used.
    /// </summary>
    /// <param name="ct">Cancellation token for loading settings.</param>
    /// <returns>The active backend kind.</returns>
    private async Task<ActiveLocalLlmService> GetActiveServiceAsync(CancellationToken ct)
    {
        // For example, IsManagedProvider true yields Managed and routes calls to llama.cpp, while
        // false yields Ollama.
        var settings = await _navigationStateService.GetLocalLlmSettingsAsync(ct).ConfigureAwait(false);
        return settings.IsManagedProvider
            ? ActiveLocalLlmService.Managed
            : ActiveLocalLlmService.Ollama;
    }

    /// <summary>
    /// Enumerates the concrete local-LLM backend implementations.
    /// </summary>
    private enum ActiveLocalLlmService
    {
        /// <summary>
        /// Uses the external Ollama service.
        /// </summary>
        Ollama,

        /// <summary>
        /// Uses the internally managed llama.cpp service.
        /// </summary>
        Managed
    }
}
