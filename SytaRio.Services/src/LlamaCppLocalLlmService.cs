/*
 * Every public operation first resolves the managed server through ResolveServerAsync, which reads
 * the local LLM settings, may auto-start the server, and checks the environment snapshot before
 * picking the base URL and model. The call is then forwarded to the shared OpenAI-compatible
 * endpoint service. Generation and connection tests also read the attribution prompt settings to
 * get the effective token limit. A connection test turns resolution failures into a failed result
 * rather than an exception.
 */
using Microsoft.Extensions.Logging;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// The managed local backend: the llama.cpp server that <see cref="ILocalAiManagementService"/>
/// runs on loopback with the active model pack. It speaks the OpenAI chat-completions API, so
/// requests go through <see cref="OpenAiCompatibleEndpointService"/>.
/// </summary>
public sealed class LlamaCppLocalLlmService : ILocalLlmService
{
    /// <summary>
    /// Passed as the provider name on every endpoint call.
    /// </summary>
    private const string ProviderDisplayName = "Local AI";

    private readonly INavigationStateService _navigationStateService;
    private readonly ILocalAiManagementService _localAiManagementService;
    private readonly OpenAiCompatibleEndpointService _endpointService;
    private readonly ILogger<LlamaCppLocalLlmService> _logger;

    public LlamaCppLocalLlmService(
        INavigationStateService navigationStateService,
        ILocalAiManagementService localAiManagementService,
        OpenAiCompatibleEndpointService endpointService,
        ILogger<LlamaCppLocalLlmService> logger)
    {
        _navigationStateService = navigationStateService;
        _localAiManagementService = localAiManagementService;
        _endpointService = endpointService;
        _logger = logger;
    }

    /// <summary>
    /// This overload sends no images and still reads the stored prompt settings.
    /// </summary>
    public Task<string> GenerateAsync(string prompt, CancellationToken ct)
        => GenerateAsync(prompt, Array.Empty<string>(), ct);

    public async Task<string> GenerateAsync(string prompt, IReadOnlyList<string> imagePaths, CancellationToken ct)
    {
        // The prompt settings are read on each call, so a changed token limit applies to the next
        // request.
        var promptSettings = await _navigationStateService.GetAttributionPromptSettingsAsync(ct).ConfigureAwait(false);
        return await GenerateAsync(prompt, imagePaths, promptSettings, ct).ConfigureAwait(false);
    }

    public async Task<string> GenerateAsync(
        string prompt,
        IReadOnlyList<string> imagePaths,
        AttributionPromptSettings promptSettings,
        CancellationToken ct)
    {
        var server = await ResolveServerAsync(ct).ConfigureAwait(false);
        // Only the base URL, model, timeout, prompt, images and token limit come from this
        // service; the other arguments are passed as empty strings or null.
        return await _endpointService.GenerateAsync(
            ProviderDisplayName,
            server.BaseUrl,
            string.Empty,
            server.ModelName,
            server.TimeoutSeconds,
            prompt,
            imagePaths,
            promptSettings.EffectiveMaxTokens,
            string.Empty,
            string.Empty,
            null,
            ct).ConfigureAwait(false);
    }

    public async Task<List<string>> GetModelsAsync(CancellationToken ct)
    {
        var server = await ResolveServerAsync(ct).ConfigureAwait(false);
        var models = await _endpointService.FetchModelsAsync(
            ProviderDisplayName,
            server.BaseUrl,
            string.Empty,
            server.TimeoutSeconds,
            string.Empty,
            string.Empty,
            null,
            ct).ConfigureAwait(false);
        // Only the model ids are kept, in the order the endpoint returned them.
        return models.Select(static model => model.ModelId).ToList();
    }

    /// <summary>
    /// A server that can't be started or reached comes back as a failed result; caller
    /// cancellation still throws.
    /// </summary>
    public async Task<LlmTestResult> TestConnectionAsync(CancellationToken ct)
    {
        ManagedServer server;
        try
        {
            // ResolveServerAsync throws InvalidOperationException when the platform is unsupported
            // or the server is not running. Only that exception type becomes a failed result, so
            // cancellation and other exceptions propagate.
            server = await ResolveServerAsync(ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning(ex, "Managed local AI server is not available for a connection test");
            return new LlmTestResult { IsSuccess = false, Message = ex.Message };
        }

        // The prompt settings are read only after the server resolves, and they supply the token
        // limit for the test request.
        var promptSettings = await _navigationStateService.GetAttributionPromptSettingsAsync(ct).ConfigureAwait(false);
        return await _endpointService.TestConnectionAsync(
            ProviderDisplayName,
            server.BaseUrl,
            string.Empty,
            server.ModelName,
            server.TimeoutSeconds,
            promptSettings.EffectiveMaxTokens,
            string.Empty,
            string.Empty,
            null,
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts the server first when the settings allow auto-start; otherwise only a server that
    /// already runs is used. The endpoint and model come from the environment snapshot, with the
    /// configured loopback port when the snapshot publishes no address.
    /// </summary>
    private async Task<ManagedServer> ResolveServerAsync(CancellationToken ct)
    {
        var settings = await _navigationStateService.GetLocalLlmSettingsAsync(ct).ConfigureAwait(false);
        var snapshot = settings.ManagedAutoStart
            ? await _localAiManagementService.EnsureManagedServerRunningAsync(ct).ConfigureAwait(false)
            : await _localAiManagementService.GetEnvironmentSnapshotAsync(ct).ConfigureAwait(false);

        // Platform support is checked before running state, so an unsupported system reports its
        // own reason. A blank reason or status falls back to the fixed message.
        if (!snapshot.PlatformSupported)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(snapshot.UnsupportedReason)
                ? "The managed local AI server is not supported on this system."
                : snapshot.UnsupportedReason);

        if (!snapshot.ServerRunning)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(snapshot.ServerStatus)
                ? "The managed local AI server is not running."
                : snapshot.ServerStatus);

        var baseUrl = string.IsNullOrWhiteSpace(snapshot.ManagedBaseUrl)
            ? $"http://127.0.0.1:{settings.ManagedPort}/v1"
            : snapshot.ManagedBaseUrl;
        // The model is chosen in this order: the snapshot's ManagedModelName, then ActivePackId,
        // then the configured SelectedModel, else "". For example, a blank model name with pack
        // "p1" gives "p1".
        var modelName = !string.IsNullOrWhiteSpace(snapshot.ManagedModelName)
            ? snapshot.ManagedModelName
            : !string.IsNullOrWhiteSpace(snapshot.ActivePackId) ? snapshot.ActivePackId : settings.SelectedModel ?? string.Empty;

        return new ManagedServer(baseUrl, modelName, settings.TimeoutSeconds);
    }

    /// <summary>
    /// Holds the resolved endpoint, the model name and the configured timeout for a single call.
    /// </summary>
    private readonly record struct ManagedServer(string BaseUrl, string ModelName, int TimeoutSeconds);
}
