/*
 * Checks LicenseVerifier on tokens built here. A payload is serialised with CanonicalJson, signed
 * with Ed25519 through NSec, and joined with its signature by LicenseTokenCodec. VerifierFor
 * trusts a single public key under the id test-key, so the valid token verifies and each defect in
 * the theory must map to its own LicenseVerificationError. The broken tokens cover an altered
 * payload, a signature from another key, an unlisted key id, schema 2, extra whitespace in the
 * JSON, and a token with no separator.
 */
using LicSrv.Licensing.Core.Canonical;
using LicSrv.Licensing.Core.Model;
using LicSrv.Licensing.Core.Tokens;
using NSec.Cryptography;
using Xunit;

namespace SytaRio.Tests.Licensing;

/// <summary>
/// Tokens here are signed with a key pair each test generates itself; no product key is involved.
/// </summary>
public class LicenseVerifierTests
{
    private const string KeyId = "test-key";

    [Fact]
    public void TokenSignedByTrustedKeyIsAccepted()
    {
        using var key = NewKey();
        var payload = NewPayload();

        var result = VerifierFor(key).Verify(Sign(key, payload));

        Assert.True(result.IsValid);
        Assert.Equal(LicenseVerificationError.None, result.Error);
        Assert.Equal(payload.LicId, result.Payload!.LicId);
        // The accepted token gives the payload back intact, including the hardware binding, whose
        // HwBindingMode.Fuzzy reads as the string fuzzy.
        Assert.Equal("fuzzy", result.Payload.HwBinding.Mode);
    }

    [Theory]
    [InlineData("tampered", LicenseVerificationError.BadSignature)]
    [InlineData("other-key", LicenseVerificationError.BadSignature)]
    [InlineData("unknown-key-id", LicenseVerificationError.UnknownKeyId)]
    [InlineData("unsupported-schema", LicenseVerificationError.UnsupportedSchema)]
    [InlineData("non-canonical", LicenseVerificationError.NonCanonicalPayload)]
    [InlineData("no-separator", LicenseVerificationError.MalformedToken)]
    public void ForgedOrBrokenTokenIsRefused(string defect, LicenseVerificationError expected)
    {
        using var key = NewKey();
        using var otherKey = NewKey();
        var payload = NewPayload();
        // The canonical bytes and their signature are computed once, so the tampered case can pair
        // this signature with a different payload.
        byte[] canonical = CanonicalJson.CanonicalizeValue(payload);
        byte[] signature = SignatureAlgorithm.Ed25519.Sign(key, canonical);

        // other-key signs with a key the verifier doesn't hold, so the result is BadSignature.
        // unknown-key-id and unsupported-schema are properly signed, so only the key id and schema
        // checks can refuse them. non-canonical adds a space after the opening brace, which the
        // Replace expects to precede activations_max, and signs those exact bytes. no-separator
        // strips every dot from a valid token.
        string token = defect switch
        {
            // The payload is changed after signing: the signature no longer covers it.
            "tampered" => LicenseTokenCodec.Encode(
                CanonicalJson.CanonicalizeValue(payload with { Type = LicenseType.Perpetual, ValidUntil = null }), signature),
            "other-key" => Sign(otherKey, payload),
            "unknown-key-id" => Sign(key, payload with { KeyId = "someone-else" }),
            "unsupported-schema" => Sign(key, payload with { Schema = 2 }),
            "non-canonical" => SignRaw(key, System.Text.Encoding.UTF8.GetBytes(
                System.Text.Encoding.UTF8.GetString(canonical).Replace("{\"activations_max\"", "{ \"activations_max\""))),
            "no-separator" => Sign(key, payload).Replace(".", ""),
            _ => throw new ArgumentOutOfRangeException(nameof(defect)),
        };

        var result = VerifierFor(key).Verify(token);

        Assert.False(result.IsValid);
        Assert.Equal(expected, result.Error);
    }

    private static Key NewKey() => Key.Create(SignatureAlgorithm.Ed25519);

    /// <summary>
    /// The verifier is built from a map of key id to raw Ed25519 public key. Only KeyId is in it,
    /// so any other id in a payload is unknown.
    /// </summary>
    private static LicenseVerifier VerifierFor(Key key) => new(new Dictionary<string, byte[]>
    {
        [KeyId] = key.PublicKey.Export(KeyBlobFormat.RawPublicKey),
    });

    private static string Sign(Key key, LicensePayload payload) => SignRaw(key, CanonicalJson.CanonicalizeValue(payload));

    /// <summary>
    /// Signs exactly the given bytes, which lets a test sign bytes that are not the canonical form
    /// of any payload.
    /// </summary>
    private static string SignRaw(Key key, byte[] payloadBytes) =>
        LicenseTokenCodec.Encode(payloadBytes, SignatureAlgorithm.Ed25519.Sign(key, payloadBytes));

    /// <summary>
    /// A Term licence with a ValidUntil, which the tampered case swaps for Perpetual with no
    /// ValidUntil. KeyId matches the id the verifier trusts.
    /// </summary>
    private static LicensePayload NewPayload() => new()
    {
        LicId = Guid.NewGuid(),
        Product = Guid.NewGuid().ToString(),
        Type = LicenseType.Term,
        IssuedAt = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero),
        ValidUntil = new DateTimeOffset(2026, 2, 1, 0, 0, 0, TimeSpan.Zero),
        MaintenanceUntil = new DateTimeOffset(2026, 2, 1, 0, 0, 0, TimeSpan.Zero),
        GraceDays = 7,
        ActivationsMax = 1,
        Customer = new LicenseCustomer { Id = "test-customer", EmailHash = "00" },
        Entitlements = [new Entitlement { Module = "test-module" }],
        HwBinding = new HwBinding { Mode = HwBindingMode.Fuzzy, Fingerprint = "fp", ActivationId = Guid.NewGuid().ToString() },
        KeyId = KeyId,
    };
}
