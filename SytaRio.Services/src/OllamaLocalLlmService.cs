/*
 * Talks to an Ollama server over HTTP to list vision-capable models, run single non-streamed
 * generations with optional images, and test the connection. The overloads that take no settings
 * read the current LocalLlmSettings from the navigation state service and forward to the overloads
 * that take settings. Each request gets its own linked cancellation source that adds the
 * configured timeout. A fired timeout becomes TimeoutException, and connection or JSON errors
 * become InvalidOperationException. Images are downscaled JPEGs, either a RAW file's embedded
 * preview or a re-encoded decode, and are sent base64-encoded.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats.Jpeg;
using SytaRio.Services.Imaging.Processing;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class OllamaLocalLlmService : ILocalLlmService
{
    /// <summary>
    /// Pixel bound for either image side; only images wider or taller than this are resized.
    /// </summary>
    private const int MaxImageLongSide = 1024;
    /// <summary>
    /// JPEG quality used both when extracting RAW previews and when re-encoding decoded images.
    /// </summary>
    private const int ResizedImageQuality = 90;

    private readonly INavigationStateService _navigationStateService;
    private readonly ILogger<OllamaLocalLlmService> _logger;
    private readonly HttpClient _httpClient;

    public OllamaLocalLlmService(
        INavigationStateService navigationStateService,
        ILogger<OllamaLocalLlmService> logger)
    {
        _navigationStateService = navigationStateService;
        _logger = logger;
        // The client's own timeout is turned off, so the only time limit on a request is the
        // linked token from CreateTimeoutToken.
        _httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// Settings are read afresh on every call, so changes saved through the navigation state
    /// service apply to the next request without rebuilding this service.
    /// </summary>
    public async Task<string> GenerateAsync(string prompt, CancellationToken ct)
    {
        var settings = await _navigationStateService.GetLocalLlmSettingsAsync(ct).ConfigureAwait(false);
        return await GenerateAsync(settings, prompt, Array.Empty<string>(), ct).ConfigureAwait(false);
    }

    public async Task<string> GenerateAsync(string prompt, IReadOnlyList<string> imagePaths, CancellationToken ct)
    {
        var settings = await _navigationStateService.GetLocalLlmSettingsAsync(ct).ConfigureAwait(false);
        return await GenerateAsync(settings, prompt, imagePaths, ct).ConfigureAwait(false);
    }

    public async Task<List<string>> GetModelsAsync(CancellationToken ct)
    {
        var settings = await _navigationStateService.GetLocalLlmSettingsAsync(ct).ConfigureAwait(false);
        return await GetModelsAsync(settings, ct).ConfigureAwait(false);
    }

    public async Task<LlmTestResult> TestConnectionAsync(CancellationToken ct)
    {
        var settings = await _navigationStateService.GetLocalLlmSettingsAsync(ct).ConfigureAwait(false);
        return await TestConnectionAsync(settings, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the server's models through /api/tags and keeps only those whose details report the
    /// vision capability.
    /// </summary>
    public async Task<List<string>> GetModelsAsync(LocalLlmSettings settings, CancellationToken ct)
    {
        var uri = BuildUri(settings.BaseUrl, "/api/tags");

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // This timeout covers only the tag listing; each capability check below creates its own
        // timeout window from the same settings.
        using var timeoutCts = CreateTimeoutToken(settings.TimeoutSeconds, ct);

        try
        {
            using var response = await _httpClient.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            await using var stream = await response.Content.ReadAsStreamAsync(timeoutCts.Token).ConfigureAwait(false);
            using var json = await JsonDocument.ParseAsync(stream, cancellationToken: timeoutCts.Token)
                .ConfigureAwait(false);

            // A reply without a models array yields an empty list rather than an error.
            if (!json.RootElement.TryGetProperty("models", out var modelsElement) ||
                modelsElement.ValueKind != JsonValueKind.Array)
            {
                return [];
            }

            // Entries without a usable name are dropped, case-insensitive duplicates keep their
            // first spelling, and the rest are sorted ignoring case. For example, Llava, llava, an
            // empty name and bakllava become bakllava, Llava.
            var allModelNames = modelsElement.EnumerateArray()
                .Select(model => model.TryGetProperty("name", out var nameElement) ? nameElement.GetString() : null)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var visionModels = new List<string>(allModelNames.Count);
            // Checks run one after another, with one /api/show request per model. A timeout or
            // error on any model propagates out and aborts the whole listing.
            foreach (var modelName in allModelNames)
            {
                if (await SupportsVisionAsync(settings, modelName, ct).ConfigureAwait(false))
                {
                    visionModels.Add(modelName);
                }
            }

            return visionModels;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("The Ollama server did not respond in time.");
        }
        catch (HttpRequestException exception)
        {
            throw new InvalidOperationException("Could not connect to the Ollama server.", exception);
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException("The Ollama server returned invalid JSON.", exception);
        }
    }

    /// <summary>
    /// Returns true only when the model's capabilities array holds the string vision, compared
    /// ignoring case. A missing or non-array capabilities field means false.
    /// </summary>
    private async Task<bool> SupportsVisionAsync(LocalLlmSettings settings, string modelName, CancellationToken ct)
    {
        var uri = BuildUri(settings.BaseUrl, "/api/show");
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = JsonContent.Create(new { name = modelName })
        };
        using var timeoutCts = CreateTimeoutToken(settings.TimeoutSeconds, ct);

        try
        {
            using var response = await _httpClient.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            await using var stream = await response.Content.ReadAsStreamAsync(timeoutCts.Token).ConfigureAwait(false);
            using var json = await JsonDocument.ParseAsync(stream, cancellationToken: timeoutCts.Token)
                .ConfigureAwait(false);

            if (!json.RootElement.TryGetProperty("capabilities", out var capabilitiesElement) ||
                capabilitiesElement.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            foreach (var capability in capabilitiesElement.EnumerateArray())
            {
                if (capability.ValueKind == JsonValueKind.String &&
                    string.Equals(capability.GetString(), "vision", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("The Ollama server did not respond in time while checking model capabilities.");
        }
        catch (HttpRequestException exception)
        {
            throw new InvalidOperationException("Could not inspect Ollama model capabilities.", exception);
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException("The Ollama server returned invalid model details JSON.", exception);
        }
    }

    /// <summary>
    /// Runs a full generation with the prompt ping and no images. An invalid base URL or an
    /// unselected model therefore also ends up as a failed result carrying that message.
    /// </summary>
    public async Task<LlmTestResult> TestConnectionAsync(LocalLlmSettings settings, CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var response = await GenerateAsync(settings, "ping", Array.Empty<string>(), ct).ConfigureAwait(false);
            stopwatch.Stop();

            return new LlmTestResult
            {
                IsSuccess = true,
                Duration = stopwatch.Elapsed,
                Message = "Connection successful.",
                ResponseText = response
            };
        }
        catch (Exception exception) when (exception is InvalidOperationException or TimeoutException)
        {
            stopwatch.Stop();
            _logger.LogWarning(
                exception,
                "Ollama connection test failed for {BaseUrl}",
                settings.BaseUrl);

            return new LlmTestResult
            {
                IsSuccess = false,
                Duration = stopwatch.Elapsed,
                Message = exception.Message
            };
        }
    }

    public Task<string> GenerateAsync(LocalLlmSettings settings, string prompt, CancellationToken ct)
    {
        return GenerateAsync(settings, prompt, Array.Empty<string>(), ct);
    }

    public async Task<string> GenerateAsync(
        LocalLlmSettings settings,
        string prompt,
        IReadOnlyList<string> imagePaths,
        CancellationToken ct)
    {
        // Both checks run before the debug flag is read or any image is touched, so bad settings
        // fail without encoding images.
        if (!Uri.TryCreate(settings.BaseUrl, UriKind.Absolute, out _))
        {
            throw new InvalidOperationException("The Ollama base URL is invalid.");
        }

        if (string.IsNullOrWhiteSpace(settings.SelectedModel))
        {
            throw new InvalidOperationException("No Ollama model is selected.");
        }

        // A missing stored value counts as debug logging being off.
        var debugLoggingEnabled = await _navigationStateService.GetDebugLoggingEnabledAsync(ct).ConfigureAwait(false) ?? false;
        // Images are prepared before the timeout source is created, so decoding and resizing do
        // not count against the server timeout. A missing file throws here, outside the error
        // mapping below.
        var encodedImages = await EncodeImagesAsync(imagePaths, ct).ConfigureAwait(false);

        var uri = BuildUri(settings.BaseUrl, "/api/generate");
        // With stream set to false, the server answers with one JSON object whose response field
        // holds the whole text, which is what the parsing below expects.
        var payload = new
        {
            model = settings.SelectedModel,
            prompt,
            stream = false,
            images = encodedImages
        };

        if (debugLoggingEnabled)
        {
            // The debug entry includes the prompt but only the number of images, not their base64
            // data.
            _logger.LogInformation("[AI DEBUG] Ollama request {@Request}", new
            {
                baseUrl = settings.BaseUrl,
                model = settings.SelectedModel,
                timeoutSeconds = settings.TimeoutSeconds,
                prompt,
                stream = false,
                imageCount = encodedImages.Count
            });
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = JsonContent.Create(payload)
        };
        using var timeoutCts = CreateTimeoutToken(settings.TimeoutSeconds, ct);

        try
        {
            using var response = await _httpClient.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            // The body is read as a string rather than parsed from the stream, so it can be logged
            // verbatim when debug logging is on.
            var rawJson = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
            if (debugLoggingEnabled)
            {
                _logger.LogInformation("[AI DEBUG] Ollama raw response {Response}", rawJson);
            }

            using var json = JsonDocument.Parse(rawJson);
            // A non-empty error string from the server becomes the exception message. None of the
            // catches below match this exception, so it reaches the caller unchanged.
            if (json.RootElement.TryGetProperty("error", out var errorElement) &&
                errorElement.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(errorElement.GetString()))
            {
                throw new InvalidOperationException(errorElement.GetString());
            }

            if (!json.RootElement.TryGetProperty("response", out var responseElement) ||
                responseElement.ValueKind != JsonValueKind.String)
            {
                throw new InvalidOperationException("The Ollama server returned an unexpected response.");
            }

            return responseElement.GetString() ?? string.Empty;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("The Ollama request timed out.");
        }
        catch (HttpRequestException exception)
        {
            throw new InvalidOperationException("Could not connect to the Ollama server.", exception);
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException("The Ollama server returned invalid JSON.", exception);
        }
    }

    /// <summary>
    /// A leading slash in relativePath replaces any path on the base URI, so a base URL ending in a
    /// path segment still resolves to /api/... at the server root.
    /// </summary>
    private static Uri BuildUri(string baseUrl, string relativePath)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri))
        {
            throw new InvalidOperationException("The Ollama base URL is invalid.");
        }

        return new Uri(baseUri, relativePath);
    }

    /// <summary>
    /// Links the caller's token with a timer, and a zero or negative setting falls back to 45
    /// seconds: 0 gives 45, 120 gives 120. Callers dispose the returned source with using.
    /// </summary>
    private static CancellationTokenSource CreateTimeoutToken(int timeoutSeconds, CancellationToken ct)
    {
        var effectiveTimeoutSeconds = timeoutSeconds <= 0 ? 45 : timeoutSeconds;
        var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(effectiveTimeoutSeconds));
        return timeoutCts;
    }

    private static async Task<IReadOnlyList<string>> EncodeImagesAsync(IReadOnlyList<string> imagePaths, CancellationToken ct)
    {
        // An empty list returns a shared empty array at once, so text-only prompts touch no files.
        if (imagePaths.Count == 0)
        {
            return Array.Empty<string>();
        }

        var encoded = new List<string>(imagePaths.Count);
        foreach (var path in imagePaths)
        {
            // Blank entries are skipped silently, so fewer images can be encoded than paths were
            // given.
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            if (!File.Exists(path))
            {
                throw new InvalidOperationException($"The image file '{path}' no longer exists.");
            }

            // Vision models don't need full-resolution photos, so every photo is downscaled
            // before it is sent to keep the request small.
            var imageBytes = await PrepareImageForGenerationAsync(path, ct).ConfigureAwait(false);
            encoded.Add(Convert.ToBase64String(imageBytes));
        }

        return encoded;
    }

    // RAW photos are sent as the camera's embedded preview JPEG, downscaled; if there is
    // none, or for any other format, the image is decoded, downscaled and re-encoded as JPEG.
    private static async Task<byte[]> PrepareImageForGenerationAsync(string path, CancellationToken ct)
    {
        // The preview is used only when the decoder returns a non-empty array. A null or empty
        // result falls through to the general decode path below.
        if (RawImageDecoder.IsRawFile(path) &&
            RawImageDecoder.DecodePreviewJpeg(path, MaxImageLongSide, ResizedImageQuality) is { Length: > 0 } previewJpeg)
        {
            return previewJpeg;
        }

        await using var input = File.OpenRead(path);
        using var image = await RasterImage.LoadAsync(input, ct).ConfigureAwait(false);

        // Images within 1024 on both sides keep their size but are still re-encoded as JPEG at
        // quality 90. For example, an 800×600 PNG is sent as an 800×600 JPEG.
        if (image.Width > MaxImageLongSide || image.Height > MaxImageLongSide)
        {
            image.Mutate(context => context.Resize(new ResizeOptions
            {
                Mode = ResizeMode.Max,
                Size = new Size(MaxImageLongSide, MaxImageLongSide)
            }));
        }

        await using var output = new MemoryStream();
        await image.SaveAsJpegAsync(output, new JpegEncoder { Quality = ResizedImageQuality }, ct).ConfigureAwait(false);
        // ToArray copies the written bytes into a new array, which outlives the stream disposed at
        // the end of this method.
        return output.ToArray();
    }
}
