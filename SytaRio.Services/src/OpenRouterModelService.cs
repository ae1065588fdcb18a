/*
 * Lists the models available at the configured OpenRouter base URL, requiring an API key and
 * sending the same title header as OpenRouterAiService.
 */
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed class OpenRouterModelService
{
    private static readonly IReadOnlyDictionary<string, string> OpenRouterHeaders = new Dictionary<string, string>
    {
        ["X-OpenRouter-Title"] = "SytaRio"
    };

    private readonly OpenAiCompatibleEndpointService _endpointService;

    public OpenRouterModelService(OpenAiCompatibleEndpointService endpointService)
    {
        _endpointService = endpointService;
    }

    public async Task<IReadOnlyList<AiModelCatalogEntry>> FetchModelsAsync(OpenRouterAiSettings settings, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(settings.ApiKey))
        {
            throw new InvalidOperationException("Enter an OpenRouter API key first.");
        }

        // Returns the endpoint's catalog entries unchanged, with no filtering and no free or paid
        // tracking around the request.
        return await _endpointService.FetchModelsAsync(
            "OpenRouter",
            settings.BaseUrl,
            settings.ApiKey,
            settings.TimeoutSeconds,
            additionalHeaders: OpenRouterHeaders,
            ct: ct).ConfigureAwait(false);
    }
}
