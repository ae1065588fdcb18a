/*
 * Models an offline license request and converts it to and from UTF-8 JSON and a Base64Url string,
 * both using the shared LicensingJson.Options. ToBase64 encodes the ToJsonBytes output, and
 * TryFromBase64 reverses this by decoding the text and passing the bytes to FromJson.
 */
using System.Buffers.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LicSrv.Licensing.Core.Offline;

public sealed record LicenseRequest
{
    public const int CurrentSchema = 1;

    public const string FileExtension = ".licreq";

    [JsonPropertyName("schema")] public int Schema { get; init; } = CurrentSchema;

    [JsonPropertyName("product_id")] public required Guid ProductId { get; init; }

    [JsonPropertyName("purchase_key")] public required string PurchaseKey { get; init; }

    [JsonPropertyName("fingerprint")] public required RequestFingerprint Fingerprint { get; init; }

    [JsonPropertyName("device")] public required DeviceInfo Device { get; init; }

    [JsonPropertyName("created_at")] public required DateTimeOffset CreatedAt { get; init; }

    public byte[] ToJsonBytes() => JsonSerializer.SerializeToUtf8Bytes(this, LicensingJson.Options);

    public string ToBase64() => Base64Url.EncodeToString(ToJsonBytes());

    /// <summary>
    /// Deserializing the JSON literal null yields null, which becomes a JsonException, so callers
    /// never receive a null request.
    /// </summary>
    public static LicenseRequest FromJson(ReadOnlySpan<byte> utf8Json) =>
        JsonSerializer.Deserialize<LicenseRequest>(utf8Json, LicensingJson.Options)
        ?? throw new JsonException("Empty license request.");

    public static bool TryFromBase64(string? value, out LicenseRequest? request)
    {
        request = null;
        // Null, empty or whitespace-only input is rejected before any buffer is allocated.
        if (string.IsNullOrWhiteSpace(value)) return false;
        try
        {
            // GetMaxDecodedLength is only an upper bound, so just the first written bytes hold the
            // decoded payload.
            var buffer = new byte[Base64Url.GetMaxDecodedLength(value.Length)];
            if (!Base64Url.TryDecodeFromChars(value.AsSpan(), buffer, out var written)) return false;
            request = FromJson(buffer.AsSpan(0, written));
            return true;
        }
        catch (FormatException) { return false; }
        catch (JsonException) { return false; }
    }
}
