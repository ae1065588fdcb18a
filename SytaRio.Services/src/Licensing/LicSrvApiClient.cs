/*
 * Talks to a licensing HTTP service. Each public method builds a request path or JSON body, sends
 * it through one shared HttpClient and checks the decoded reply before returning it. Error
 * statuses become LicSrvApiException in ThrowIfError before any body is read as data. Time,
 * revalidation and revocation-list replies arrive in an envelope of data, key id and signature.
 * ReadEnvelopeAsync rejects duplicate fields and hands the raw data element to
 * LicSrvResponseVerifier, while evaluation and activation replies are deserialized directly.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SytaRio.Services.Licensing;

public sealed class LicSrvApiClient : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, for both request
    /// bodies and replies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly Guid _productId;
    private readonly LicSrvResponseVerifier _responseVerifier;

    public LicSrvApiClient(LicensingConfig config)
        : this(config, null) { }

    internal LicSrvApiClient(LicensingConfig config, HttpMessageHandler? handler)
    {
        // An unparseable or all-zero id is rejected, so every request can use _productId without
        // checking it again.
        if (!Guid.TryParse(config.ProductId, out _productId) || _productId == Guid.Empty)
            throw new ArgumentException("A licensing product GUID is required.", nameof(config));

        if (!Uri.TryCreate(config.BaseUrl.TrimEnd('/') + "/", UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && !(uri.IsLoopback && config.AllowInsecureTls)))
            throw new ArgumentException("The licensing endpoint must use HTTPS.", nameof(config));
        // The override is refused for any non-loopback host, even one already using https.
        if (config.AllowInsecureTls && !uri.IsLoopback)
            throw new ArgumentException("Development TLS overrides are limited to loopback endpoints.", nameof(config));

        _responseVerifier = new LicSrvResponseVerifier(config.PublicKeys);
        handler ??= new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15) };
        // The certificate callback is set only on a SocketsHttpHandler; an injected handler of
        // another type keeps its own behaviour.
        if (config.AllowInsecureTls && handler is SocketsHttpHandler socketsHandler)
            socketsHandler.SslOptions.RemoteCertificateValidationCallback = static (_, _, _, _) => true;
        // This 30-second limit covers the whole request, on top of the default handler's 15-second
        // connect limit.
        _http = new HttpClient(handler)
        {
            BaseAddress = uri,
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    public async Task<DateTimeOffset> GetServerTimeAsync(CancellationToken ct)
    {
        var data = await GetEnvelopeAsync<ServerTimeData>("capi/v1/time", ct).ConfigureAwait(false);
        // A missing ServerTime deserializes to default and throws here instead of being returned
        // as the minimum date.
        var unixSeconds = (data.ServerTime == default ? throw new LicSrvApiException("INVALID_RESPONSE", "The licensing server returned no server time.") : data.ServerTime).ToUnixTimeSeconds();
        // Truncate to whole seconds so sub-second request skew does not
        // register as a clock move.
        return DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
    }

    public async Task<EvalOutcome> RequestEvalAsync(
        string email,
        string appVersion,
        DeviceFingerprint fp,
        DeviceDescriptor device,
        CancellationToken ct)
    {
        // The eval reply is read by PostAsync, so it goes through no envelope or signature check;
        // the fields below are the only validation.
        var outcome = await PostAsync<EvalOutcome>("capi/v1/eval", new
        {
            productId = _productId,
            email,
            productVersion = appVersion,
            fingerprint = MapFingerprint(fp),
            device = MapDevice(device, appVersion),
        }, ct).ConfigureAwait(false);
        // Only these four statuses are accepted, and each of them, "expired" included, must still
        // carry a license and both ids.
        if (outcome.Status is not ("issued" or "renewed" or "unchanged" or "expired")
            || string.IsNullOrWhiteSpace(outcome.License)
            || outcome.LicId == Guid.Empty
            || outcome.ActivationId == Guid.Empty)
            throw new LicSrvApiException("INVALID_RESPONSE", "The licensing server returned an invalid evaluation license.");
        return outcome;
    }

    public async Task<ActivateOutcome> ActivateAsync(
        string purchaseKey,
        DeviceFingerprint fp,
        DeviceDescriptor device,
        CancellationToken ct)
    {
        var outcome = await PostAsync<ActivateOutcome>("capi/v1/activations", new
        {
            purchaseKey,
            productId = _productId,
            fingerprint = MapFingerprint(fp),
            device = MapDevice(device, device.AppVersion),
        }, ct).ConfigureAwait(false);
        // Only the license and activation id are required; other reply fields are returned
        // unchecked.
        if (string.IsNullOrWhiteSpace(outcome.License) || outcome.ActivationId == Guid.Empty)
            throw new LicSrvApiException("INVALID_RESPONSE", "The licensing server returned an invalid activation license.");
        return outcome;
    }

    public async Task<RevalidateOutcome> RevalidateAsync(
        Guid licId,
        Guid activationId,
        DeviceFingerprint fp,
        CancellationToken ct)
    {
        var data = await PostEnvelopeAsync<RevalidateData>("capi/v1/revalidate", new
        {
            licId,
            activationId,
            fingerprint = MapFingerprint(fp),
        }, ct).ConfigureAwait(false);
        // A license is required only with "updated"; for the other statuses it may be null and is
        // passed through as is.
        if (data.Status is not ("updated" or "ok" or "unchanged" or "revoked")
            || (data.Status == "updated" && string.IsNullOrWhiteSpace(data.License)))
            throw new LicSrvApiException("INVALID_RESPONSE", "The licensing server returned an invalid revalidation status.");
        return new RevalidateOutcome(data.Status, data.License);
    }

    public async Task<CrlOutcome> GetCrlAsync(DateTimeOffset? since, CancellationToken ct)
    {
        // The Guid's default formatting uses only hex digits and hyphens, so it needs no escaping.
        var path = $"capi/v1/crl?productId={_productId}";
        if (since is { } sinceValue)
            path += "&since=" + Uri.EscapeDataString(sinceValue.UtcDateTime.ToString("O"));
        var data = await GetEnvelopeAsync<CrlData>(path, ct).ConfigureAwait(false);
        // The list may be empty but not null; LatestRevocationAt is read but neither checked nor
        // returned.
        if (data.ProductId != _productId || data.RevokedLicenseIds is null
            || data.GeneratedAt == default)
            throw new LicSrvApiException("INVALID_RESPONSE", "The revocation list does not match the requested product.");
        return new CrlOutcome(data.RevokedLicenseIds, data.GeneratedAt);
    }

    private static object MapFingerprint(DeviceFingerprint fp) => new
    {
        aggregate = fp.Aggregate,
        components = fp.Components
            .Select(c => new { source = c.Source, value = c.Value })
            .ToArray(),
    };

    /// <summary>
    /// productVersion is supplied separately: evaluation passes the caller's appVersion, activation
    /// passes device.AppVersion.
    /// </summary>
    private static object MapDevice(DeviceDescriptor d, string appVersion) => new
    {
        deviceName = d.DeviceName,
        osInfo = d.OsInfo,
        productVersion = appVersion,
        isVm = d.IsVm,
    };

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken ct)
    {
        using var resp = await _http.PostAsJsonAsync(path, body, Json, ct).ConfigureAwait(false);
        await ThrowIfError(resp, ct).ConfigureAwait(false);
        // A body of JSON null deserializes to null and is turned into an exception rather than
        // returned.
        return await resp.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false)
               ?? throw new LicSrvApiException("INVALID_RESPONSE", "The licensing server returned an empty response.");
    }

    private async Task<T> PostEnvelopeAsync<T>(string path, object body, CancellationToken ct)
        where T : class
    {
        using var resp = await _http.PostAsJsonAsync(path, body, Json, ct).ConfigureAwait(false);
        await ThrowIfError(resp, ct).ConfigureAwait(false);
        return await ReadEnvelopeAsync<T>(resp, ct).ConfigureAwait(false);
    }

    private async Task<T> GetEnvelopeAsync<T>(string path, CancellationToken ct)
        where T : class
    {
        using var resp = await _http.GetAsync(path, ct).ConfigureAwait(false);
        await ThrowIfError(resp, ct).ConfigureAwait(false);
        return await ReadEnvelopeAsync<T>(resp, ct).ConfigureAwait(false);
    }

    private async Task<T> ReadEnvelopeAsync<T>(
        HttpResponseMessage response,
        CancellationToken ct)
        where T : class
    {
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // The stream is parsed once, and the same document serves the shape checks,
        // deserialization and signature verification.
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("data", out var dataElement)
            || dataElement.ValueKind != JsonValueKind.Object)
        {
            throw new LicSrvApiException("INVALID_RESPONSE", "The licensing server returned an invalid envelope.");
        }

        // Because names match case-insensitively, a reply with both "data" and "Data" could
        // deserialize one field while the verifier receives the other; rejecting duplicates
        // anywhere in the tree rules that out.
        RequireUniqueProperties(root);

        // KeyId and Signature go to the verifier together with the raw data element.
        var envelope = JsonSerializer.Deserialize<SignedEnvelope<T>>(root, Json);
        if (envelope?.Data is null)
            throw new LicSrvApiException("INVALID_RESPONSE", "The licensing server returned an empty envelope.");

        // Pass the exact data element so the verifier checks it without
        // reserializing it.
        _responseVerifier.Verify(envelope.Data, envelope.KeyId, envelope.Signature, dataElement);
        return envelope.Data;
    }

    private static void RequireUniqueProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Each object gets its own set, so the same name in sibling or nested objects is
            // allowed; only repeats within one object fail.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new LicSrvApiException("INVALID_RESPONSE", "The licensing response contains duplicate fields.");
                RequireUniqueProperties(property.Value);
            }
            return;
        }

        // Arrays are walked for the objects inside them, and scalars end the recursion.
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray())
                RequireUniqueProperties(item);
        }
    }

    private static async Task ThrowIfError(HttpResponseMessage resp, CancellationToken ct)
    {
        // Successful responses return without touching the body, which the caller then reads.
        if (resp.IsSuccessStatusCode) return;

        // For a 404 with no readable problem body, the exception carries code "HTTP_404" and
        // message "Not Found" from the reason phrase.
        var code = $"HTTP_{(int)resp.StatusCode}";
        var message = resp.ReasonPhrase ?? code;
        // Any exception while reading the problem body, cancellation included, is swallowed, so
        // the caller always receives LicSrvApiException.
        try
        {
            var problem = await resp.Content.ReadFromJsonAsync<CapiProblem>(Json, ct)
                              .ConfigureAwait(false);
            if (problem is not null)
            {
                // The problem's code replaces the status code, and the message prefers detail,
                // then title, then the reason phrase.
                code = problem.Code ?? code;
                message = problem.Detail ?? problem.Title ?? message;
            }
        }
        catch
        {
            // Fall back to the status-based code above.
        }
        throw new LicSrvApiException(code, message);
    }

    /// <summary>
    /// HttpClient was built with the one-argument handler constructor, so disposing it also
    /// disposes the handler, an injected one included.
    /// </summary>
    public void Dispose() => _http.Dispose();

    private sealed record SignedEnvelope<T>(
        T Data,
        string KeyId,
        string Signature);

    private sealed record ServerTimeData(DateTimeOffset ServerTime);
    private sealed record RevalidateData(string Status, string? License);

    private sealed record CrlData(
        Guid ProductId,
        DateTimeOffset GeneratedAt,
        DateTimeOffset? LatestRevocationAt,
        IReadOnlyList<Guid> RevokedLicenseIds);

    /// <summary>
    /// The names are given explicitly to match problem-details fields, and any other members of the
    /// body are ignored.
    /// </summary>
    private sealed record CapiProblem
    {
        [JsonPropertyName("code")] public string? Code { get; init; }
        [JsonPropertyName("title")] public string? Title { get; init; }
        [JsonPropertyName("detail")] public string? Detail { get; init; }
    }
}
