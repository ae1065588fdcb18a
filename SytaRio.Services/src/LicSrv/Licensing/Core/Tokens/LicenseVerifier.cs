/*
 * Checks a license token in a fixed order: decode, canonical form, deserialization, schema, key id
 * and finally the Ed25519 signature. Each check returns at its first failure with its own error
 * code. Trusted keys are imported once, in the constructor, and reused across calls. From the
 * schema check onward, a failure also carries the parsed payload, whose signature may not yet have
 * been confirmed.
 */
using System.Text.Json;
using LicSrv.Licensing.Core.Canonical;
using LicSrv.Licensing.Core.Model;
using NSec.Cryptography;

namespace LicSrv.Licensing.Core.Tokens;

/// <summary>Verifies tokens against a trusted public-key set.</summary>
public sealed class LicenseVerifier
{
    private readonly IReadOnlyDictionary<string, PublicKey> _trustedKeys;
    private readonly IReadOnlySet<int> _supportedSchemas;

    public LicenseVerifier(
        IReadOnlyDictionary<string, byte[]> trustedPublicKeys,
        IReadOnlySet<int>? supportedSchemas = null)
    {
        ArgumentNullException.ThrowIfNull(trustedPublicKeys);

        var keys = new Dictionary<string, PublicKey>(trustedPublicKeys.Count);
        foreach ((string keyId, byte[] rawKey) in trustedPublicKeys)
        {
            // Importing here means a raw key that cannot be read as an Ed25519 public key makes
            // construction fail, not a later Verify call.
            keys[keyId] = PublicKey.Import(SignatureAlgorithm.Ed25519, rawKey, KeyBlobFormat.RawPublicKey);
        }

        _trustedKeys = keys;
        // Without an explicit set, only schema 1 is accepted, the same as LicensePayload's
        // default.
        _supportedSchemas = supportedSchemas ?? new HashSet<int> { 1 };
    }

    /// <summary>Verifies <paramref name="token"/> end to end:
    /// format → canonical bytes → schema → key id → signature.</summary>
    public LicenseVerificationResult Verify(string token)
    {
        if (!LicenseTokenCodec.TryDecode(token, out byte[] payload, out byte[] signature))
        {
            return LicenseVerificationResult.Fail(LicenseVerificationError.MalformedToken);
        }

        bool canonical;
        try
        {
            // The canonical check runs on the raw decoded bytes. A JsonException at this step
            // counts as a malformed token, not as a non-canonical one.
            canonical = CanonicalJson.IsCanonical(payload);
        }
        catch (JsonException)
        {
            return LicenseVerificationResult.Fail(LicenseVerificationError.MalformedToken);
        }

        if (!canonical)
        {
            return LicenseVerificationResult.Fail(LicenseVerificationError.NonCanonicalPayload);
        }

        LicensePayload? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<LicensePayload>(payload, LicensingJson.Options);
        }
        catch (JsonException)
        {
            return LicenseVerificationResult.Fail(LicenseVerificationError.MalformedToken);
        }

        if (parsed is null)
        {
            return LicenseVerificationResult.Fail(LicenseVerificationError.MalformedToken);
        }

        // From here on, failures attach the parsed payload, so a caller can read its fields even
        // when the token is rejected.
        if (!_supportedSchemas.Contains(parsed.Schema))
        {
            return LicenseVerificationResult.Fail(LicenseVerificationError.UnsupportedSchema, parsed);
        }

        // The key is chosen by the KeyId inside the payload itself, before any signature check; an
        // id not among the trusted keys yields UnknownKeyId.
        if (!_trustedKeys.TryGetValue(parsed.KeyId, out PublicKey? publicKey))
        {
            return LicenseVerificationResult.Fail(LicenseVerificationError.UnknownKeyId, parsed);
        }

        // The signature is checked over the exact decoded payload bytes rather than a
        // re-serialized object, so the bytes that were signed must also be the bytes that passed
        // the canonical check.
        if (!SignatureAlgorithm.Ed25519.Verify(publicKey, payload, signature))
        {
            return LicenseVerificationResult.Fail(LicenseVerificationError.BadSignature, parsed);
        }

        return LicenseVerificationResult.Success(parsed);
    }
}
