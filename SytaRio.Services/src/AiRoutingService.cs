/*
 * SelectProvider resolves the mode from the prompt settings and normalizes the active provider
 * kind. It then picks the provider and adds OpenRouter as a fallback only for local providers. The
 * decision carries the resolved mode, the effective prompt settings and a reason string.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Maps the active provider kind to the provider that serves a request. Local requests may
/// fall back to OpenRouter only when the mode's routing policy, the request and a configured
/// OpenRouter key all allow it.
/// </summary>
public sealed class AiRoutingService : IAiRoutingService
{
    private readonly IAiModeResolver _modeResolver;

    public AiRoutingService(IAiModeResolver modeResolver)
    {
        _modeResolver = modeResolver;
    }

    public AiRoutingDecision SelectProvider(AiRoutingRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        AiModeResolution resolution = _modeResolver.Resolve(request.PromptSettings);
        string kind = AiBackendKinds.Normalize(request.ProviderSettings.ActiveProviderKind);

        // Any kind other than OpenAi, OpenRouter or ExternalEndpoint, including an unknown one,
        // falls to local: LlamaCpp when managed, otherwise Ollama.
        AiRoutingProvider selected = kind switch
        {
            AiBackendKinds.OpenAi => AiRoutingProvider.OpenAi,
            AiBackendKinds.OpenRouter => AiRoutingProvider.OpenRouter,
            AiBackendKinds.ExternalEndpoint => ExternalAiEndpointKinds.Normalize(request.ProviderSettings.ExternalEndpoint.EndpointKind) == ExternalAiEndpointKinds.Ollama
                ? AiRoutingProvider.ExternalEndpointAsOllama
                : AiRoutingProvider.ExternalOpenAiCompatible,
            _ => request.LocalSettings.IsManagedProvider ? AiRoutingProvider.LlamaCpp : AiRoutingProvider.Ollama,
        };

        bool isLocal = selected is AiRoutingProvider.LlamaCpp or AiRoutingProvider.Ollama;
        bool allowsCloudFallback = resolution.AllowsCloudFallback && request.AllowCloudFallback;
        // With mode and request both allowing fallback but a blank key, AllowsCloudFallback stays
        // true while FallbackProvider is null.
        AiRoutingProvider? fallback = isLocal && allowsCloudFallback && !string.IsNullOrWhiteSpace(request.ProviderSettings.OpenRouter.ApiKey)
            ? AiRoutingProvider.OpenRouter
            : null;

        return new AiRoutingDecision
        {
            SelectedProvider = selected,
            FallbackProvider = fallback,
            EffectivePromptSettings = resolution.EffectivePromptSettings,
            Mode = resolution.Mode,
            AllowsCloudFallback = allowsCloudFallback,
            Reason = fallback is null
                ? $"provider={kind}; policy={resolution.ModelRoutingPolicy}"
                : $"provider={kind}; policy={resolution.ModelRoutingPolicy}; cloud fallback=openrouter"
        };
    }
}
