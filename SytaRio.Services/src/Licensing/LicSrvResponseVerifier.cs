/*
 * Authenticates licensing server responses with Ed25519: the constructor imports base64 public
 * keys by key id, and Verify checks a detached base64url signature against the response. Verify
 * accepts if the signature matches the canonical JSON of the typed value or, failing that, of the
 * raw wire JSON. Every other outcome, decode errors included, throws the same
 * BAD_RESPONSE_SIGNATURE exception.
 */
using LicSrv.Licensing.Core.Canonical;
using NSec.Cryptography;
using System.Buffers.Text;
using System.Text;
using System.Text.Json;

namespace SytaRio.Services.Licensing;

internal sealed class LicSrvResponseVerifier
{
    private readonly Dictionary<string, PublicKey> _keys = new(StringComparer.Ordinal);

    public LicSrvResponseVerifier(IReadOnlyDictionary<string, string> keys)
    {
        foreach (var (keyId, base64) in keys)
        {
            try
            {
                var raw = Convert.FromBase64String(base64);
                // Entries that are not valid base64 or not 32 raw bytes are dropped silently, so
                // their key id later fails in Verify as unknown.
                if (raw.Length == 32)
                    _keys[keyId] = PublicKey.Import(SignatureAlgorithm.Ed25519, raw, KeyBlobFormat.RawPublicKey);
            }
            catch (FormatException) { }
            catch (ArgumentException) { }
        }
    }

    public void Verify<T>(T data, string? keyId, string? signature, JsonElement wireData)
    {
        if (keyId is null || !_keys.TryGetValue(keyId, out var publicKey) || string.IsNullOrWhiteSpace(signature))
            throw InvalidSignature();

        try
        {
            var signatureBytes = Base64Url.DecodeFromChars(signature.AsSpan());
            if (signatureBytes.Length != 64)
                throw InvalidSignature();

            if (SignatureAlgorithm.Ed25519.Verify(publicKey, CanonicalJson.CanonicalizeValue(data), signatureBytes))
                return;

            // Fallback for when the typed value no longer canonicalizes to the signed bytes, such
            // as fields the model does not carry; the raw text is re-canonicalized first.
            var wireBytes = CanonicalJson.Canonicalize(Encoding.UTF8.GetBytes(wireData.GetRawText()));
            if (SignatureAlgorithm.Ed25519.Verify(publicKey, wireBytes, signatureBytes))
                return;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or NotSupportedException or ArgumentException)
        {
            throw InvalidSignature();
        }

        throw InvalidSignature();
    }

    private static LicSrvApiException InvalidSignature() =>
        new("BAD_RESPONSE_SIGNATURE", "The licensing server response could not be authenticated.");
}
