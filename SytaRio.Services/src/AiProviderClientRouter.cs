/*
 * Routes AI text generation, model listing and connection tests to one of several backend
 * services, based on provider settings read from the navigation state service on every call. For
 * generation, a routing service picks a selected provider, an optional fallback and effective
 * prompt settings. An InvalidOperationException or TimeoutException from the selected provider
 * causes one retry with the fallback. Model listing and connection tests skip the routing service
 * and branch on the normalized active provider kind instead, with llama.cpp as the final default.
 * External endpoints of kind "ollama" are converted to local settings so the Ollama service can
 * serve them. The router keeps no mutable state of its own.
 */
using System.Linq;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// Single AI generation boundary for shared services. Selects the configured provider
/// through the routing service and retries once with the fallback provider when the
/// primary one fails.
/// </summary>
public sealed class AiProviderClientRouter : IAiProviderClient
{
    private readonly INavigationStateService _navigationStateService;
    private readonly IAiRoutingService _aiRoutingService;
    /// <summary>
    /// One concrete service per backend. The Ollama service handles both the local Ollama provider
    /// and external endpoints whose kind is "ollama".
    /// </summary>
    private readonly LlamaCppLocalLlmService _llamaCppLocalLlmService;
    private readonly OllamaLocalLlmService _ollamaLocalLlmService;
    private readonly OpenAiCompatibleEndpointService _openAiCompatibleEndpointService;
    private readonly OpenRouterAiService _openRouterAiService;
    private readonly OpenAiService _openAiService;
    private readonly ILogger<AiProviderClientRouter> _logger;

    public AiProviderClientRouter(
        INavigationStateService navigationStateService,
        IAiRoutingService aiRoutingService,
        LlamaCppLocalLlmService llamaCppLocalLlmService,
        OllamaLocalLlmService ollamaLocalLlmService,
        OpenAiCompatibleEndpointService openAiCompatibleEndpointService,
        OpenRouterAiService openRouterAiService,
        ILogger<AiProviderClientRouter> logger,
        OpenAiService? openAiService = null)
    {
        _navigationStateService = navigationStateService;
        _aiRoutingService = aiRoutingService;
        _llamaCppLocalLlmService = llamaCppLocalLlmService;
        _ollamaLocalLlmService = ollamaLocalLlmService;
        _openAiCompatibleEndpointService = openAiCompatibleEndpointService;
        _openRouterAiService = openRouterAiService;
        _logger = logger;
        // When no OpenAiService is injected, one is built on top of the same OpenAI-compatible
        // endpoint service used for external endpoints.
        _openAiService = openAiService ?? new OpenAiService(openAiCompatibleEndpointService);
    }

    public async Task<string> GenerateAsync(string prompt, AttributionPromptSettings promptSettings, CancellationToken ct)
    {
        // Settings are fetched on every call rather than cached in a field. A text-only request
        // passes an empty image list, so downstream code always gets a non-null list.
        AiProviderSettings providerSettings = await _navigationStateService.GetAiProviderSettingsAsync(ct).ConfigureAwait(false);
        LocalLlmSettings localSettings = await _navigationStateService.GetLocalLlmSettingsAsync(ct).ConfigureAwait(false);
        return await GenerateCoreAsync(providerSettings, localSettings, prompt, Array.Empty<string>(), promptSettings, ct).ConfigureAwait(false);
    }

    public async Task<string> GenerateAsync(string prompt, IReadOnlyList<string> imagePaths, AttributionPromptSettings promptSettings, CancellationToken ct)
    {
        AiProviderSettings providerSettings = await _navigationStateService.GetAiProviderSettingsAsync(ct).ConfigureAwait(false);
        LocalLlmSettings localSettings = await _navigationStateService.GetLocalLlmSettingsAsync(ct).ConfigureAwait(false);
        return await GenerateCoreAsync(providerSettings, localSettings, prompt, imagePaths, promptSettings, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns model IDs for the active provider kind, not for the provider the routing service
    /// would select for generation.
    /// </summary>
    public async Task<List<string>> GetModelsAsync(CancellationToken ct)
    {
        AiProviderSettings providerSettings = await _navigationStateService.GetAiProviderSettingsAsync(ct).ConfigureAwait(false);
        return await GetModelsCoreAsync(providerSettings, ct).ConfigureAwait(false);
    }

    public async Task<LlmTestResult> TestConnectionAsync(CancellationToken ct)
    {
        AiProviderSettings providerSettings = await _navigationStateService.GetAiProviderSettingsAsync(ct).ConfigureAwait(false);
        return await TestConnectionCoreAsync(providerSettings, ct).ConfigureAwait(false);
    }

    private async Task<string> GenerateCoreAsync(
        AiProviderSettings providerSettings,
        LocalLlmSettings localSettings,
        string prompt,
        IReadOnlyList<string> imagePaths,
        AttributionPromptSettings promptSettings,
        CancellationToken ct)
    {
        // The decision carries the selected provider, an optional fallback, a mode, a reason and
        // EffectivePromptSettings. Both attempts use those effective settings in place of the
        // caller's promptSettings.
        AiRoutingDecision decision = _aiRoutingService.SelectProvider(new AiRoutingRequest
        {
            ProviderSettings = providerSettings,
            LocalSettings = localSettings,
            PromptSettings = promptSettings,
        });

        _logger.LogInformation(
            "AI routing decision. ActiveProviderKind={ActiveProviderKind}; Selected={SelectedProvider}; Fallback={FallbackProvider}; Mode={AiMode}; ImageCount={ImageCount}; Reason={Reason}",
            providerSettings.ActiveProviderKind,
            decision.SelectedProvider,
            decision.FallbackProvider?.ToString() ?? "<none>",
            decision.Mode,
            imagePaths.Count,
            decision.Reason);

        // Only InvalidOperationException and TimeoutException trigger the fallback. Any other
        // exception propagates immediately, including cancellation from ct. An unsupported
        // provider value also throws InvalidOperationException, so it can fall back too.
        try
        {
            return await GenerateWithProviderAsync(
                decision.SelectedProvider,
                providerSettings,
                localSettings,
                prompt,
                imagePaths,
                decision.EffectivePromptSettings,
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            if (decision.FallbackProvider is null)
            {
                // Rethrows with the original stack trace when the decision has no fallback.
                throw;
            }

            _logger.LogWarning(
                ex,
                "Primary AI routing failed. Selected={SelectedProvider}; Fallback={FallbackProvider}; Mode={AiMode}",
                decision.SelectedProvider,
                decision.FallbackProvider.Value,
                decision.Mode);

            // The fallback runs once with the same settings, prompt and images. If it also fails,
            // its exception reaches the caller, and the primary exception appears only in the
            // warning log.
            return await GenerateWithProviderAsync(
                decision.FallbackProvider.Value,
                providerSettings,
                localSettings,
                prompt,
                imagePaths,
                decision.EffectivePromptSettings,
                ct).ConfigureAwait(false);
        }
    }

    private async Task<List<string>> GetModelsCoreAsync(AiProviderSettings settings, CancellationToken ct)
    {
        // "openai" is matched with ordinal equality and the other kinds case-insensitively. Any
        // kind that matches none of them, unrecognized values included, falls through to
        // llama.cpp.
        string normalizedProviderKind = AiBackendKinds.Normalize(settings.ActiveProviderKind);

        if (normalizedProviderKind == "openai")
        {
            IReadOnlyList<AiModelCatalogEntry> models = await _openAiService.FetchModelsAsync(settings.OpenAi, ct).ConfigureAwait(false);
            return models.Select(static model => model.ModelId).ToList();
        }

        if (string.Equals(normalizedProviderKind, "openrouter", StringComparison.OrdinalIgnoreCase))
        {
            return await _openRouterAiService.GetModelsAsync(settings.OpenRouter, ct).ConfigureAwait(false);
        }

        if (string.Equals(normalizedProviderKind, "external-endpoint", StringComparison.OrdinalIgnoreCase))
        {
            // An external endpoint whose EndpointKind is "ollama", in any casing, is served by the
            // Ollama service through mapped settings. Every other EndpointKind is treated as
            // OpenAI-compatible.
            if (string.Equals(settings.ExternalEndpoint.EndpointKind, "ollama", StringComparison.OrdinalIgnoreCase))
            {
                LocalLlmSettings localSettings = MapExternalEndpointToLocalSettings(settings.ExternalEndpoint);
                return await _ollamaLocalLlmService.GetModelsAsync(localSettings, ct).ConfigureAwait(false);
            }

            // "External / LAN AI" is the label passed to the shared endpoint service for this
            // source. The catalog entries are then reduced to their model IDs.
            IReadOnlyList<AiModelCatalogEntry> externalModels = await _openAiCompatibleEndpointService.FetchModelsAsync(
                "External / LAN AI",
                settings.ExternalEndpoint.BaseUrl,
                settings.ExternalEndpoint.ApiKey,
                settings.ExternalEndpoint.TimeoutSeconds,
                settings.ExternalEndpoint.Organization,
                settings.ExternalEndpoint.Project,
                null,
                ct).ConfigureAwait(false);
            return externalModels.Select(static model => model.ModelId).ToList();
        }

        // The llama.cpp service takes no settings argument here.
        return await _llamaCppLocalLlmService.GetModelsAsync(ct).ConfigureAwait(false);
    }

    private async Task<LlmTestResult> TestConnectionCoreAsync(AiProviderSettings settings, CancellationToken ct)
    {
        string providerKind = AiBackendKinds.Normalize(settings.ActiveProviderKind);

        // OpenAI returns before the attribution prompt settings are read.
        if (providerKind == "openai")
        {
            return await _openAiService.TestConnectionAsync(settings.OpenAi, ct).ConfigureAwait(false);
        }

        // These prompt settings supply only the max-token budget for the external
        // OpenAI-compatible test.
        AttributionPromptSettings promptSettings = await _navigationStateService.GetAttributionPromptSettingsAsync(ct).ConfigureAwait(false);

        if (string.Equals(providerKind, "openrouter", StringComparison.OrdinalIgnoreCase))
        {
            return await _openRouterAiService.TestConnectionAsync(settings.OpenRouter, ct).ConfigureAwait(false);
        }

        if (string.Equals(providerKind, "external-endpoint", StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(settings.ExternalEndpoint.EndpointKind, "ollama", StringComparison.OrdinalIgnoreCase))
            {
                LocalLlmSettings localSettings = MapExternalEndpointToLocalSettings(settings.ExternalEndpoint);
                return await _ollamaLocalLlmService.TestConnectionAsync(localSettings, ct).ConfigureAwait(false);
            }

            // The resolved model ID is passed unchanged here. The generation path, by contrast,
            // replaces a null ID with an empty string.
            return await _openAiCompatibleEndpointService.TestConnectionAsync(
                "External / LAN AI",
                settings.ExternalEndpoint.BaseUrl,
                settings.ExternalEndpoint.ApiKey,
                settings.ExternalEndpoint.ResolveModelId(),
                settings.ExternalEndpoint.TimeoutSeconds,
                promptSettings.EffectiveMaxTokens,
                settings.ExternalEndpoint.Organization,
                settings.ExternalEndpoint.Project,
                null,
                ct).ConfigureAwait(false);
        }

        return await _llamaCppLocalLlmService.TestConnectionAsync(ct).ConfigureAwait(false);
    }

    private async Task<string> GenerateWithProviderAsync(
        AiRoutingProvider provider,
        AiProviderSettings providerSettings,
        LocalLlmSettings localSettings,
        string prompt,
        IReadOnlyList<string> imagePaths,
        AttributionPromptSettings effectivePromptSettings,
        CancellationToken ct)
    {
        // Each routing provider maps to one service call. Ollama and ExternalEndpointAsOllama
        // receive no prompt settings. LlamaCpp receives prompt settings but no local settings. The
        // external OpenAI-compatible call receives only EffectiveMaxTokens from them.
        return provider switch
        {
            AiRoutingProvider.OpenAi => await _openAiService.GenerateAsync(
                providerSettings.OpenAi,
                effectivePromptSettings,
                prompt,
                imagePaths,
                ct).ConfigureAwait(false),

            AiRoutingProvider.LlamaCpp => await _llamaCppLocalLlmService.GenerateAsync(
                prompt,
                imagePaths,
                effectivePromptSettings,
                ct).ConfigureAwait(false),

            AiRoutingProvider.Ollama => await _ollamaLocalLlmService.GenerateAsync(
                localSettings,
                prompt,
                imagePaths,
                ct).ConfigureAwait(false),

            AiRoutingProvider.ExternalEndpointAsOllama => await _ollamaLocalLlmService.GenerateAsync(
                MapExternalEndpointToLocalSettings(providerSettings.ExternalEndpoint),
                prompt,
                imagePaths,
                ct).ConfigureAwait(false),

            AiRoutingProvider.OpenRouter => await _openRouterAiService.GenerateAsync(
                providerSettings.OpenRouter,
                effectivePromptSettings,
                prompt,
                imagePaths,
                ct).ConfigureAwait(false),

            AiRoutingProvider.ExternalOpenAiCompatible => await _openAiCompatibleEndpointService.GenerateAsync(
                "External / LAN AI",
                providerSettings.ExternalEndpoint.BaseUrl,
                providerSettings.ExternalEndpoint.ApiKey,
                providerSettings.ExternalEndpoint.ResolveModelId() ?? string.Empty,
                providerSettings.ExternalEndpoint.TimeoutSeconds,
                prompt,
                imagePaths,
                effectivePromptSettings.EffectiveMaxTokens,
                providerSettings.ExternalEndpoint.Organization,
                providerSettings.ExternalEndpoint.Project,
                null,
                ct).ConfigureAwait(false),

            _ => throw new InvalidOperationException($"Unsupported AI routing provider '{provider}'."),
        };
    }

    /// <summary>
    /// Builds a new LocalLlmSettings on each call, with provider kind "ollama", the endpoint's URL,
    /// resolved model and timeout, a fixed managed port and auto-start disabled.
    /// </summary>
    private static LocalLlmSettings MapExternalEndpointToLocalSettings(ExternalEndpointAiSettings settings)
    {
        return new LocalLlmSettings
        {
            ProviderKind = "ollama",
            BaseUrl = settings.BaseUrl,
            SelectedModel = settings.ResolveModelId(),
            TimeoutSeconds = settings.TimeoutSeconds,
            ManagedPort = 41434,
            ManagedAutoStart = false,
        };
    }
}
