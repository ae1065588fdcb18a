/*
 * Sends chat-completion and model-list requests to an OpenAI-style HTTP API and turns the JSON
 * replies into plain text or model catalog entries. GenerateAsync checks the base URL and model,
 * encodes any images as data URLs, and builds a single user message. It then picks the token field
 * by whether the host is the official OpenAI API. TestConnectionAsync wraps GenerateAsync with a
 * fixed prompt and reports a timed success or failure. FetchModelsAsync parses the "data" array
 * into entries. Both request paths share the instance's HttpClient and the same URL-joining,
 * header, timeout and error-mapping helpers.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed class OpenAiCompatibleEndpointService
{
    private readonly ILogger<OpenAiCompatibleEndpointService> _logger;
    /// <summary>
    /// Shared by every request this instance sends. Per-call deadlines come from
    /// CreateTimeoutToken, not from this client.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Builds its own client with an infinite Timeout, so the 5 to 300 second window from
    /// CreateTimeoutToken is the only deadline on requests.
    /// </summary>
    public OpenAiCompatibleEndpointService(ILogger<OpenAiCompatibleEndpointService> logger)
        : this(logger, new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
    {
    }

    /// <summary>
    /// Lets a caller supply the client. A null client is rejected here; the logger is not checked.
    /// </summary>
    internal OpenAiCompatibleEndpointService(ILogger<OpenAiCompatibleEndpointService> logger, HttpClient httpClient)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        _logger = logger;
        _httpClient = httpClient;
    }

    public async Task<string> GenerateAsync(
        string providerDisplayName,
        string baseUrl,
        string apiKey,
        string modelId,
        int timeoutSeconds,
        string prompt,
        IReadOnlyList<string> imagePaths,
        int maxTokens,
        string organization = "",
        string project = "",
        IReadOnlyDictionary<string, string>? additionalHeaders = null,
        CancellationToken ct = default)
    {
        // Relative or malformed URLs fail here, before any image is read or any request is sent.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? baseUri))
        {
            throw new InvalidOperationException($"The {providerDisplayName} base URL is invalid.");
        }

        if (string.IsNullOrWhiteSpace(modelId))
        {
            throw new InvalidOperationException($"No {providerDisplayName} model is selected.");
        }

        // Images are encoded before the payload is built. With an empty list the message carries
        // only the text block.
        IReadOnlyList<string> imageUrls = await AiImagePayloadEncoder.EncodeAsDataUrlsAsync(imagePaths, ct).ConfigureAwait(false);
        // The prompt text comes first, then one image_url block per encoded image, in the order
        // the encoder returned them.
        List<object> contentBlocks = new()
        {
            new
            {
                type = "text",
                text = prompt
            }
        };

        foreach (string imageUrl in imageUrls)
        {
            contentBlocks.Add(new
            {
                type = "image_url",
                image_url = new
                {
                    url = imageUrl
                }
            });
        }

        // A dictionary rather than an anonymous object, so the token-limit key and temperature can
        // be added or left out at runtime.
        Dictionary<string, object?> payload = new()
        {
            ["model"] = modelId.Trim(),
            ["stream"] = false,
            ["messages"] = new object[]
            {
                new
                {
                    role = "user",
                    content = contentBlocks
                }
            }
        };

        // The official OpenAI host gets max_completion_tokens and no temperature. Other hosts get
        // max_tokens and temperature 0.2. In both cases maxTokens 0 is sent as 4800.
        bool isOfficialOpenAi = IsOfficialOpenAi(baseUri);
        if (isOfficialOpenAi)
        {
            payload["max_completion_tokens"] = NormalizeMaxTokens(maxTokens);
        }
        else
        {
            payload["max_tokens"] = NormalizeMaxTokens(maxTokens);
            payload["temperature"] = 0.2;
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, BuildEndpointUri(baseUri, "chat/completions"))
        {
            Content = JsonContent.Create(payload)
        };
        ApplyHeaders(request, apiKey, organization, project, additionalHeaders);

        // The linked source cancels when either the caller's token fires or the bounded timeout
        // elapses; the catch below tells these two apart.
        using var timeoutCts = CreateTimeoutToken(timeoutSeconds, ct);
        try
        {
            _logger.LogInformation(
                "Sending {Provider} AI request. BaseUrl={BaseUrl} Model={Model} ImageCount={ImageCount} PromptLength={PromptLength}",
                providerDisplayName,
                baseUrl,
                modelId,
                imageUrls.Count,
                prompt.Length);

            // The body is read before the status check, so CreateRequestFailure can pull an error
            // message out of a failed response.
            using var response = await _httpClient.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
            string responseBody = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw CreateRequestFailure(providerDisplayName, baseUri, responseBody, response.StatusCode);
            }

            // A non-JSON body throws JsonException here, which the catch below turns into an
            // "invalid JSON" error.
            using var document = JsonDocument.Parse(responseBody);
            if (!document.RootElement.TryGetProperty("choices", out JsonElement choices) || choices.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidOperationException($"The {providerDisplayName} endpoint returned an unexpected response.");
            }

            // Choices are scanned in order, and the first one that yields text is returned; any
            // later choices are ignored.
            foreach (JsonElement choice in choices.EnumerateArray())
            {
                // For the official host, a "length" finish reason throws before the content is
                // looked at. A truncated choice fails even if it holds partial text.
                if (isOfficialOpenAi && TryGetString(choice, "finish_reason", out string? finishReason) && finishReason == "length")
                {
                    throw new InvalidOperationException(
                        "OpenAI reached the output token limit before completing its response. " +
                        "Increase the token limit or select a model that needs fewer reasoning tokens.");
                }

                if (!choice.TryGetProperty("message", out JsonElement message) || message.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                if (!message.TryGetProperty("content", out JsonElement content))
                {
                    continue;
                }

                // String content is returned at once, even when it is empty. That case does not
                // fall through to the empty-response error.
                if (content.ValueKind == JsonValueKind.String)
                {
                    return content.GetString() ?? string.Empty;
                }

                // For array content, only parts typed "text" (case-insensitive) with non-blank
                // string text are kept, joined by newlines. If none qualify, the scan moves to the
                // next choice.
                if (content.ValueKind == JsonValueKind.Array)
                {
                    List<string> textParts = content
                        .EnumerateArray()
                        .Where(item => item.ValueKind == JsonValueKind.Object &&
                            item.TryGetProperty("type", out JsonElement typeElement) &&
                            typeElement.ValueKind == JsonValueKind.String &&
                            string.Equals(typeElement.GetString(), "text", StringComparison.OrdinalIgnoreCase) &&
                            item.TryGetProperty("text", out JsonElement textElement) &&
                            textElement.ValueKind == JsonValueKind.String)
                        .Select(item => item.GetProperty("text").GetString())
                        .Where(text => !string.IsNullOrWhiteSpace(text))
                        .Cast<string>()
                        .ToList();

                    if (textParts.Count > 0)
                    {
                        return string.Join(Environment.NewLine, textParts);
                    }
                }
            }

            // Reached when no choice produced text, including when the choices array is empty.
            throw new InvalidOperationException($"The {providerDisplayName} endpoint returned an empty response.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The caller's token is not cancelled, so the linked timeout must have fired. A
            // cancellation by the caller skips this filter and propagates unchanged.
            throw new TimeoutException($"The {providerDisplayName} request timed out.");
        }
        catch (HttpRequestException ex)
        {
            // Transport-level failures from SendAsync or from reading the body are reported as a
            // connection failure, with the original exception kept as the inner exception.
            throw new InvalidOperationException($"Could not connect to the {providerDisplayName} endpoint.", ex);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"The {providerDisplayName} endpoint returned invalid JSON.", ex);
        }
    }

    /// <summary>
    /// Sends a fixed prompt with no images and wraps the outcome in an LlmTestResult.
    /// InvalidOperationException and TimeoutException become failure results carrying the exception
    /// message. Any other exception type, including caller cancellation, propagates.
    /// </summary>
    public async Task<LlmTestResult> TestConnectionAsync(
        string providerDisplayName,
        string baseUrl,
        string apiKey,
        string modelId,
        int timeoutSeconds,
        int maxTokens = 0,
        string organization = "",
        string project = "",
        IReadOnlyDictionary<string, string>? additionalHeaders = null,
        CancellationToken ct = default)
    {
        // The timing covers URL checks, the HTTP round trip and response parsing, so Duration
        // reflects the whole GenerateAsync call.
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            // A null modelId becomes empty, which GenerateAsync reports as "no model selected"
            // instead of failing on Trim.
            string response = await GenerateAsync(
                providerDisplayName,
                baseUrl,
                apiKey,
                modelId ?? string.Empty,
                timeoutSeconds,
                "Respond with READY only.",
                Array.Empty<string>(),
                maxTokens,
                organization,
                project,
                additionalHeaders,
                ct).ConfigureAwait(false);
            // Stopped before the result is built, so the time spent building it is excluded.
            sw.Stop();
            return new LlmTestResult
            {
                IsSuccess = true,
                Duration = sw.Elapsed,
                Message = "Connection successful.",
                ResponseText = response
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            sw.Stop();
            // Failures are logged here as warnings, and the message is also returned to the caller
            // instead of being thrown.
            _logger.LogWarning(ex, "{Provider} connection test failed for {BaseUrl}", providerDisplayName, baseUrl);
            return new LlmTestResult
            {
                IsSuccess = false,
                Duration = sw.Elapsed,
                Message = ex.Message
            };
        }
    }

    /// <summary>
    /// Lists models from the base URL's "models" resource, using the same headers, timeout bounds
    /// and error mapping as GenerateAsync.
    /// </summary>
    public async Task<IReadOnlyList<AiModelCatalogEntry>> FetchModelsAsync(
        string providerDisplayName,
        string baseUrl,
        string apiKey,
        int timeoutSeconds,
        string organization = "",
        string project = "",
        IReadOnlyDictionary<string, string>? additionalHeaders = null,
        CancellationToken ct = default)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? baseUri))
        {
            throw new InvalidOperationException($"The {providerDisplayName} base URL is invalid.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, BuildEndpointUri(baseUri, "models"));
        ApplyHeaders(request, apiKey, organization, project, additionalHeaders);

        using var timeoutCts = CreateTimeoutToken(timeoutSeconds, ct);
        try
        {
            using var response = await _httpClient.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
            string responseBody = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw CreateRequestFailure(providerDisplayName, baseUri, responseBody, response.StatusCode);
            }

            using var document = JsonDocument.Parse(responseBody);
            // A missing or non-array "data" property gives an empty list rather than an error.
            if (!document.RootElement.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<AiModelCatalogEntry>();
            }

            // Entries without a usable id are dropped. Duplicate ids, compared case-insensitively,
            // keep their first occurrence. Vision-capable models sort first, since descending puts
            // true before false, then by display name ignoring case.
            return data.EnumerateArray()
                .Select(ParseModelCatalogEntry)
                .Where(model => model is not null)
                .Cast<AiModelCatalogEntry>()
                .DistinctBy(model => model.ModelId, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(model => model.IsVisionCapable)
                .ThenBy(model => model.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Same timeout test as in GenerateAsync: only a timeout becomes TimeoutException,
            // while caller cancellation propagates.
            throw new TimeoutException($"The {providerDisplayName} models request timed out.");
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException($"Could not connect to the {providerDisplayName} endpoint.", ex);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"The {providerDisplayName} endpoint returned invalid JSON.", ex);
        }
    }

    /// <summary>
    /// Returns null when "id" is missing, blank or not a JSON string. Every other field is optional
    /// and taken only when its JSON type matches. For example, an entry with no "name" uses its id
    /// as the display name.
    /// </summary>
    private static AiModelCatalogEntry? ParseModelCatalogEntry(JsonElement element)
    {
        if (!TryGetString(element, "id", out string? modelId) || string.IsNullOrWhiteSpace(modelId))
        {
            return null;
        }

        string displayName = TryGetString(element, "name", out string? name) && !string.IsNullOrWhiteSpace(name)
            ? name!
            : modelId;
        string? description = TryGetString(element, "description", out string? rawDescription)
            ? rawDescription
            : null;
        int? contextLength = TryGetInt32(element, "context_length", out int parsedContextLength)
            ? parsedContextLength
            : null;
        // "created" is read as Unix seconds and converted to a UTC DateTime; a missing or
        // non-integer value leaves the date null.
        DateTime? createdAtUtc = TryGetInt64(element, "created", out long createdUnixSeconds)
            ? DateTimeOffset.FromUnixTimeSeconds(createdUnixSeconds).UtcDateTime
            : null;

        string[] inputModalities = Array.Empty<string>();
        string[] outputModalities = Array.Empty<string>();
        // Modalities are read only from an "architecture" object; otherwise both lists stay empty.
        if (element.TryGetProperty("architecture", out JsonElement architecture) &&
            architecture.ValueKind == JsonValueKind.Object)
        {
            inputModalities = ParseStringArray(architecture, "input_modalities");
            outputModalities = ParseStringArray(architecture, "output_modalities");
        }

        string? promptPricing = null;
        string? completionPricing = null;
        string? requestPricing = null;
        string? imagePricing = null;
        int? requestsPerMinuteLimit = null;
        string? perRequestLimitsJson = null;

        // Prices are kept only as JSON strings. A numeric price such as 0.5 leaves its field null.
        if (element.TryGetProperty("pricing", out JsonElement pricing) &&
            pricing.ValueKind == JsonValueKind.Object)
        {
            promptPricing = TryGetString(pricing, "prompt", out string? prompt) ? prompt : null;
            completionPricing = TryGetString(pricing, "completion", out string? completion) ? completion : null;
            requestPricing = TryGetString(pricing, "request", out string? request) ? request : null;
            imagePricing = TryGetString(pricing, "image", out string? image) ? image : null;
        }

        // Any non-null per_request_limits value is kept as raw JSON, and a requests-per-minute
        // limit is searched for inside it.
        if (element.TryGetProperty("per_request_limits", out JsonElement perRequestLimits) &&
            perRequestLimits.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
        {
            perRequestLimitsJson = perRequestLimits.GetRawText();
            requestsPerMinuteLimit = TryExtractRequestsPerMinuteLimit(perRequestLimits);
        }

        // Read from the top level of the entry, not from architecture.
        string[] supportedParameters = ParseStringArray(element, "supported_parameters");
        return new AiModelCatalogEntry
        {
            ModelId = modelId,
            DisplayName = displayName,
            Description = description,
            ContextLength = contextLength,
            InputModalities = inputModalities,
            OutputModalities = outputModalities,
            SupportedParameters = supportedParameters,
            PromptPricing = promptPricing,
            CompletionPricing = completionPricing,
            RequestPricing = requestPricing,
            ImagePricing = imagePricing,
            RequestsPerMinuteLimit = requestsPerMinuteLimit,
            PerRequestLimitsJson = perRequestLimitsJson,
            CreatedAtUtc = createdAtUtc
        };
    }

    private static int? TryExtractRequestsPerMinuteLimit(JsonElement element)
        => TryExtractRequestsPerMinuteLimit(element, depth: 0);

    /// <summary>
    /// Depth starts at 0 for the per_request_limits value. Containers at depth 4 and deeper are not
    /// searched, which also bounds recursion on deeply nested input.
    /// </summary>
    private static int? TryExtractRequestsPerMinuteLimit(JsonElement element, int depth)
    {
        if (depth > 3)
        {
            return null;
        }

        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                return TryExtractRequestsPerMinuteLimitFromObject(element, depth);
            case JsonValueKind.Array:
                return TryExtractRequestsPerMinuteLimitFromArray(element, depth);
            default:
                return null;
        }
    }

    /// <summary>
    /// Two passes: matching keys on this object win over anything nested. For
    /// {"a":{"rpm":5},"rpm":10} the result is 10, not 5.
    /// </summary>
    private static int? TryExtractRequestsPerMinuteLimitFromObject(JsonElement element, int depth)
    {
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (LooksLikeRequestsPerMinuteProperty(property.Name) &&
                TryParsePositiveInt(property.Value, out int value))
            {
                return value;
            }
        }

        // Only reached when no direct key matched. Nested values are searched in property order,
        // and the first hit is returned.
        foreach (JsonProperty property in element.EnumerateObject())
        {
            int? nestedValue = TryExtractRequestsPerMinuteLimit(property.Value, depth + 1);
            if (nestedValue.HasValue)
            {
                return nestedValue.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Items are searched in order, and the first one that yields a limit wins.
    /// </summary>
    private static int? TryExtractRequestsPerMinuteLimitFromArray(JsonElement element, int depth)
    {
        foreach (JsonElement item in element.EnumerateArray())
        {
            int? value = TryExtractRequestsPerMinuteLimit(item, depth + 1);
            if (value.HasValue)
            {
                return value.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Decides whether a key names a requests-per-minute limit, ignoring case and punctuation.
    /// </summary>
    private static bool LooksLikeRequestsPerMinuteProperty(string propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
        {
            return false;
        }

        // Drops non-alphanumerics and lowercases, so "Requests_Per-Minute" becomes
        // "requestsperminute".
        string normalized = new string(propertyName.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        // Besides the exact names, any key containing both "request" and "minute" matches, such as
        // "requestLimitMinute".
        return normalized is "rpm" or "requestsperminute" or "requestsminute" or "maxrequestsperminute" or "freerequestsperminute" ||
            (normalized.Contains("request", StringComparison.Ordinal) &&
             normalized.Contains("minute", StringComparison.Ordinal));
    }

    /// <summary>
    /// Accepts a positive integer given either as a JSON number or as a numeric string. Zero,
    /// negatives, fractions such as 10.5, and values beyond Int32 all fail, leaving value at 0.
    /// </summary>
    private static bool TryParsePositiveInt(JsonElement element, out int value)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                if (int.TryParse(element.GetString(), out value) && value > 0)
                {
                    return true;
                }
                break;
            case JsonValueKind.Number:
                if (element.TryGetInt32(out value) && value > 0)
                {
                    return true;
                }
                break;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Returns the property's non-blank string items. Non-string items are skipped, and
    /// case-insensitive duplicates keep their first spelling. A missing or non-array property gives
    /// an empty array.
    /// </summary>
    private static string[] ParseStringArray(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out JsonElement arrayElement) ||
            arrayElement.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        return arrayElement.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Only JSON strings count. A null, number or object under the name reports false, with value
    /// set to null.
    /// </summary>
    private static bool TryGetString(JsonElement element, string propertyName, out string? value)
    {
        if (element.TryGetProperty(propertyName, out JsonElement property) &&
            property.ValueKind == JsonValueKind.String)
        {
            value = property.GetString();
            return true;
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Succeeds for a JSON number that is a whole value within Int32 range; otherwise value is 0.
    /// </summary>
    private static bool TryGetInt32(JsonElement element, string propertyName, out int value)
    {
        if (element.TryGetProperty(propertyName, out JsonElement property) &&
            property.TryGetInt32(out value))
        {
            return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Same as TryGetInt32 but for Int64, used for Unix timestamps.
    /// </summary>
    private static bool TryGetInt64(JsonElement element, string propertyName, out long value)
    {
        if (element.TryGetProperty(propertyName, out JsonElement property) &&
            property.TryGetInt64(out value))
        {
            return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Picks the most specific error in this order: a billing code (official host only), a string
    /// "error", an object's "message", and finally a generic status message. A 401 with a non-JSON
    /// body gives "&lt;provider&gt; returned HTTP 401."
    /// </summary>
    private static Exception CreateRequestFailure(string providerDisplayName, Uri baseUri, string responseJson, System.Net.HttpStatusCode statusCode)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(responseJson);
            if (document.RootElement.TryGetProperty("error", out JsonElement error))
            {
                if (IsOfficialOpenAi(baseUri) &&
                    error.ValueKind == JsonValueKind.Object &&
                    TryGetBillingErrorCode(error, out string errorCode))
                {
                    return new AiProviderBillingException(errorCode);
                }

                if (error.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(error.GetString()))
                {
                    return new AiEndpointRequestException(error.GetString()!, statusCode);
                }

                if (error.ValueKind == JsonValueKind.Object &&
                    error.TryGetProperty("message", out JsonElement message) &&
                    message.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(message.GetString()))
                {
                    return new AiEndpointRequestException(message.GetString()!, statusCode);
                }
            }
        }
        catch
        {
        }

        // Also reached when parsing fails, since the catch above swallows the parse error so that
        // a non-JSON error body still produces this status-only message.
        return new AiEndpointRequestException($"{providerDisplayName} returned HTTP {(int)statusCode}.", statusCode);
    }

    /// <summary>
    /// True only for HTTPS on the default port with host api.openai.com, compared ignoring case. A
    /// proxy, another port or plain HTTP is treated as a generic endpoint.
    /// </summary>
    private static bool IsOfficialOpenAi(Uri baseUri)
    {
        return baseUri.Scheme == Uri.UriSchemeHttps &&
            baseUri.IsDefaultPort &&
            string.Equals(baseUri.IdnHost, "api.openai.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "code" is matched exactly and case-sensitively against the listed billing codes first.
    /// Failing that, a "type" of insufficient_quota also counts.
    /// </summary>
    private static bool TryGetBillingErrorCode(JsonElement error, out string errorCode)
    {
        if (TryGetString(error, "code", out string? code) &&
            code is "credit_balance_exhausted" or "insufficient_quota" or "project_spend_limit_exceeded" or "organization_spend_limit_exceeded" or "organization_usage_limit_exceeded" or "usage_limit_exceeded")
        {
            errorCode = code;
            return true;
        }

        if (TryGetString(error, "type", out string? type) && type == "insufficient_quota")
        {
            errorCode = type;
            return true;
        }

        errorCode = string.Empty;
        return false;
    }

    private static Uri BuildEndpointUri(Uri baseUri, string resourcePath)
    {
        string normalizedBase = baseUri.AbsoluteUri.TrimEnd('/');
        string normalizedResource = resourcePath.TrimStart('/');
        return new Uri(normalizedBase + "/" + normalizedResource, UriKind.Absolute);
    }

    /// <summary>
    /// Values are trimmed, and blank keys or values are skipped. Headers are added without format
    /// validation, and the extra headers are applied after the Authorization and OpenAI headers.
    /// </summary>
    private static void ApplyHeaders(
        HttpRequestMessage request,
        string apiKey,
        string organization,
        string project,
        IReadOnlyDictionary<string, string>? additionalHeaders)
    {
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
        }

        if (!string.IsNullOrWhiteSpace(organization))
        {
            request.Headers.TryAddWithoutValidation("OpenAI-Organization", organization.Trim());
        }

        if (!string.IsNullOrWhiteSpace(project))
        {
            request.Headers.TryAddWithoutValidation("OpenAI-Project", project.Trim());
        }

        if (additionalHeaders is null)
        {
            return;
        }

        foreach (KeyValuePair<string, string> header in additionalHeaders)
        {
            if (string.IsNullOrWhiteSpace(header.Key) || string.IsNullOrWhiteSpace(header.Value))
            {
                continue;
            }

            request.Headers.TryAddWithoutValidation(header.Key.Trim(), header.Value.Trim());
        }
    }

    /// <summary>
    /// Zero or negative means 45 seconds; other values are clamped to 5 to 300, so 2 becomes 5 and
    /// 600 becomes 300. The caller owns and disposes the returned source.
    /// </summary>
    private static CancellationTokenSource CreateTimeoutToken(int timeoutSeconds, CancellationToken ct)
    {
        int boundedTimeoutSeconds = timeoutSeconds <= 0 ? 45 : Math.Clamp(timeoutSeconds, 5, 300);
        var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(boundedTimeoutSeconds));
        return timeoutCts;
    }

    /// <summary>
    /// Zero or negative means 4800; other values are clamped to 128 to 8192, so 50 becomes 128 and
    /// 10000 becomes 8192.
    /// </summary>
    private static int NormalizeMaxTokens(int maxTokens)
    {
        if (maxTokens <= 0)
        {
            maxTokens = 4800;
        }

        return Math.Clamp(maxTokens, 128, 8192);
    }
}
