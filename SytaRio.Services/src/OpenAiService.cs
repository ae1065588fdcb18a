/*
 * Wraps the shared OpenAI-compatible endpoint service for the fixed OpenAI base URL, forwarding
 * the key, timeout, organization and project from OpenAiSettings. Every public method checks the
 * key first. Generation and the connection test also resolve a model ID and check it against
 * OpenAiAttributionModelCatalog before any request is sent. Model listing passes the fetched
 * entries through that catalog's Filter, and the connection test turns expected failures into an
 * LlmTestResult instead of throwing.
 */
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed class OpenAiService
{
    /// <summary>
    /// Token cap for the connection-test reply, used in place of the prompt settings'
    /// EffectiveMaxTokens.
    /// </summary>
    private const int ConnectionTestMaxTokens = 1024;
    private readonly OpenAiCompatibleEndpointService _endpointService;

    public OpenAiService(OpenAiCompatibleEndpointService endpointService)
    {
        _endpointService = endpointService;
    }

    public async Task<IReadOnlyList<AiModelCatalogEntry>> FetchModelsAsync(OpenAiSettings settings, CancellationToken ct = default)
    {
        EnsureApiKey(settings);
        return OpenAiAttributionModelCatalog.Filter(await _endpointService.FetchModelsAsync(
                "OpenAI",
                "https://api.openai.com/v1",
                settings.ApiKey,
                settings.TimeoutSeconds,
                settings.Organization,
                settings.Project,
                ct: ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Not async, so a missing key or an unresolved or unsupported model throws straight to the
    /// caller before any Task exists.
    /// </summary>
    public Task<string> GenerateAsync(OpenAiSettings settings, AttributionPromptSettings promptSettings, string prompt, IReadOnlyList<string> imagePaths, CancellationToken ct = default)
    {
        EnsureApiKey(settings);
        var modelId = RequireModel(settings);
        return _endpointService.GenerateAsync(
            "OpenAI",
            "https://api.openai.com/v1",
            settings.ApiKey,
            modelId,
            settings.TimeoutSeconds,
            prompt,
            imagePaths,
            promptSettings.EffectiveMaxTokens,
            settings.Organization,
            settings.Project,
            ct: ct);
    }

    public async Task<LlmTestResult> TestConnectionAsync(OpenAiSettings settings, CancellationToken ct = default)
    {
        // Started before validation, so Duration in both success and failure results includes the
        // time spent on the key and model checks.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            EnsureApiKey(settings);
            var modelId = RequireModel(settings);
            var response = await _endpointService.GenerateAsync(
                "OpenAI",
                "https://api.openai.com/v1",
                settings.ApiKey,
                modelId,
                settings.TimeoutSeconds,
                "Respond with READY only.",
                [],
                ConnectionTestMaxTokens,
                settings.Organization,
                settings.Project,
                ct: ct).ConfigureAwait(false);
            // A call that completes but yields only whitespace or nothing still counts as a
            // failure, through the same InvalidOperationException path that the catch below turns
            // into a result.
            if (string.IsNullOrWhiteSpace(response))
            {
                throw new InvalidOperationException("OpenAI returned no text for the selected model. Check that it supports Chat Completions and try again.");
            }

            return new LlmTestResult
            {
                IsSuccess = true,
                Duration = stopwatch.Elapsed,
                Message = "Connection successful. The selected OpenAI model returned text.",
                ResponseText = response
            };
        }
        catch (Exception exception) when (exception is InvalidOperationException or TimeoutException or OpenAiAttributionModelUnsupportedException)
        {
            // Only the three filtered exception types become failure results carrying the
            // exception's message. Anything else, such as ArgumentNullException for null settings,
            // propagates to the caller.
            return new LlmTestResult
            {
                IsSuccess = false,
                Duration = stopwatch.Elapsed,
                Message = exception.Message
            };
        }
    }

    private static void EnsureApiKey(OpenAiSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrWhiteSpace(settings.ApiKey))
        {
            throw new InvalidOperationException("Enter an OpenAI API key first.");
        }
    }

    private static string RequireModel(OpenAiSettings settings)
    {
        // A null ID from ResolveModelId means nothing was selected or entered. A non-null ID must
        // still pass the catalog check, or the unsupported-model exception is thrown with that ID.
        var modelId = settings.ResolveModelId()
            ?? throw new InvalidOperationException("Select an OpenAI model or enter its model ID first.");

        if (!OpenAiAttributionModelCatalog.IsSupported(modelId))
        {
            throw new OpenAiAttributionModelUnsupportedException(modelId);
        }

        return modelId;
    }
}
