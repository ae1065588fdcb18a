/*
 * AI routing providers; OpenAi is zero and thus the default value.
 */
namespace SytaRio.Core.Models;

public enum AiRoutingProvider
{
    OpenAi,
    LlamaCpp,
    Ollama,
    ExternalEndpointAsOllama,
    OpenRouter,
    ExternalOpenAiCompatible,
}
