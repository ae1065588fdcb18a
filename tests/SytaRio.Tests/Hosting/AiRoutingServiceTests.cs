/*
 * Checks that AiRoutingService turns three settings into one AiRoutingProvider with no fallback:
 * the active provider kind, the external endpoint kind and the local provider kind. Each case
 * builds a request on a service backed by AiModeResolver and compares the decision's fields. The
 * decision must also carry the mode's own prompt settings.
 */
using SytaRio.Core.Models;
using SytaRio.Services;
using Xunit;

namespace SytaRio.Tests.Hosting;

public class AiRoutingServiceTests
{
    /// <summary>
    /// The padded, mixed-case OpenRouter row passes only if the kind is matched after trimming and
    /// regardless of case. The two external-endpoint rows show the endpoint kind choosing between
    /// two providers. The last row shows that an unrecognised kind lands on Ollama.
    /// </summary>
    [Theory]
    [InlineData("openai", "ollama", "ollama", AiRoutingProvider.OpenAi)]
    [InlineData(" OpenRouter ", "ollama", "ollama", AiRoutingProvider.OpenRouter)]
    [InlineData("external-endpoint", "ollama", "ollama", AiRoutingProvider.ExternalEndpointAsOllama)]
    [InlineData("external-endpoint", "openai-compatible", "ollama", AiRoutingProvider.ExternalOpenAiCompatible)]
    [InlineData("managed-local", "ollama", "managed-llama-cpp", AiRoutingProvider.LlamaCpp)]
    [InlineData("unknown", "ollama", "ollama", AiRoutingProvider.Ollama)]
    public void Provider_kind_selects_the_provider_the_router_calls(string activeKind, string endpointKind, string localKind, AiRoutingProvider expected)
    {
        var service = new AiRoutingService(new AiModeResolver());

        AiRoutingDecision decision = service.SelectProvider(new AiRoutingRequest
        {
            ProviderSettings = new AiProviderSettings
            {
                ActiveProviderKind = activeKind,
                ExternalEndpoint = new ExternalEndpointAiSettings { EndpointKind = endpointKind },
            },
            LocalSettings = new LocalLlmSettings { ProviderKind = localKind },
            PromptSettings = new AttributionPromptSettings { AiMode = AiMode.Fast, MaxTokens = 8000 },
        });

        Assert.Equal(expected, decision.SelectedProvider);
        Assert.Null(decision.FallbackProvider);
        // The provider is handed the mode's prompt settings, not the caller's: Fast caps tokens.
        Assert.Equal(AiMode.Fast, decision.Mode);
        // The request asks for 8000 tokens, so a value of 2048 or less can only come from the Fast
        // mode's settings.
        Assert.True(decision.EffectivePromptSettings.EffectiveMaxTokens <= 2048);
    }
}
