/*
 * Wraps LicenseVerifier with key filtering and payload checks, and maps its outcome to the
 * application's LicenseVerifyResult. The constructor keeps only key ids whose 32-byte keys a
 * single-key LicenseVerifier accepts; if none remain, Verify always fails with NoTrustedKeys. A
 * token that passes the signature check must also pass HasUsableClaims before MapPayload turns it
 * into a LicenseInfo. Any of the listed exceptions from these steps becomes MalformedToken.
 */
using SytaRio.Core.Models;
using LicSrv.Licensing.Core.Tokens;
using System.Text.Json;

namespace SytaRio.Services.Licensing;

/// <summary>
/// Local authentication boundary over the LicSrv verifier. Network and
/// fingerprints supply context, but only this class determines whether a signed token is trusted.
/// </summary>
public sealed class LicSrvTokenVerifier : ILicenseTokenVerifier
{
    private readonly LicenseVerifier? _verifier;

    public LicSrvTokenVerifier(IReadOnlyDictionary<string, byte[]> trustedPublicKeys)
    {
        var keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (keyId, publicKey) in trustedPublicKeys)
        {
            if (string.IsNullOrWhiteSpace(keyId) || publicKey is not { Length: 32 })
                continue;
            try
            {
                // Probing each key in its own verifier isolates a bad key, so it is skipped
                // instead of making the combined verifier constructor throw.
                _ = new LicenseVerifier(new Dictionary<string, byte[]> { [keyId] = publicKey });
                keys[keyId] = publicKey;
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException or
                System.Security.Cryptography.CryptographicException)
            {
                // A malformed bundled key is ignored: one good trust root is sufficient to verify a valid token.
            }
        }

        HasTrustedKeys = keys.Count > 0;
        // _verifier is null exactly when no key survived, and Verify checks that before anything
        // else.
        _verifier = HasTrustedKeys ? new LicenseVerifier(keys) : null;
    }

    public bool HasTrustedKeys { get; }

    public LicenseVerifyResult Verify(string token)
    {
        if (_verifier is null)
            return LicenseVerifyResult.Fail(LicenseVerifyError.NoTrustedKeys);

        try
        {
            var result = _verifier.Verify(token);
            // Library errors are translated by Map; the payload is only inspected after the
            // signature is valid.
            if (!result.IsValid)
                return LicenseVerifyResult.Fail(Map(result.Error));

            var payload = result.Payload;
            // A valid signature with a null payload is treated as malformed rather than as
            // success.
            if (payload is null || !HasUsableClaims(payload))
                return LicenseVerifyResult.Fail(LicenseVerifyError.MalformedToken);
            return LicenseVerifyResult.Success(MapPayload(payload));
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or ArgumentException or
            FormatException or NotSupportedException or InvalidOperationException or
            System.Security.Cryptography.CryptographicException)
        {
            return LicenseVerifyResult.Fail(LicenseVerifyError.MalformedToken);
        }
    }

    private static bool HasUsableClaims(LicSrv.Licensing.Core.Model.LicensePayload p)
    {
        // Rejects missing or out-of-set claims. For example, Type "trial" with ValidUntil null
        // fails, and Mode "none" accepts an empty Fingerprint, but a non-empty ActivationId must
        // still parse as a Guid. Modes "strict" and "fuzzy" need a non-blank fingerprint and a
        // non-empty Guid.
        if (p.LicId == Guid.Empty || !Guid.TryParse(p.Product, out var productId) || productId == Guid.Empty ||
            string.IsNullOrWhiteSpace(p.KeyId) ||
            p.IssuedAt == default || p.MaintenanceUntil == default || p.GraceDays < 0 ||
            p.ActivationsMax < 0 || p.Customer is null || string.IsNullOrWhiteSpace(p.Customer.Id) ||
            string.IsNullOrWhiteSpace(p.Customer.EmailHash) || p.Entitlements is null ||
            p.HwBinding is null || p.Ext is null ||
            p.Type is not ("term" or "perpetual" or "trial" or "nfr" or "beta" or "volume") ||
            p.RevocationCheck is not ("optional" or "required") ||
            (p.TrialExpiry is not null and not ("core" or "lock")) ||
            ((p.Type is "term" or "trial") && p.ValidUntil is null) ||
            p.HwBinding.Mode is not ("none" or "strict" or "fuzzy") ||
            p.HwBinding.Fingerprint is null || p.HwBinding.ActivationId is null ||
            (p.HwBinding.Mode != "none" && (string.IsNullOrWhiteSpace(p.HwBinding.Fingerprint) ||
                !Guid.TryParse(p.HwBinding.ActivationId, out var activationId) || activationId == Guid.Empty)) ||
            (!string.IsNullOrEmpty(p.HwBinding.ActivationId) && !Guid.TryParse(p.HwBinding.ActivationId, out _)))
            return false;

        // Module names must be unique under ordinal comparison, so "Export" and "export" count as
        // two modules, while a repeated "Export" rejects the token.
        var modules = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entitlement in p.Entitlements)
        {
            if (entitlement is null || string.IsNullOrWhiteSpace(entitlement.Module) || !modules.Add(entitlement.Module))
                return false;
        }

        // The eval extension is optional, but when present it must be an object with a parseable
        // window_until date and a non-blank version string.
        if (p.Ext.TryGetValue("eval", out var eval))
        {
            if (eval.ValueKind != JsonValueKind.Object ||
                !eval.TryGetProperty("window_until", out var window) ||
                !window.TryGetDateTimeOffset(out var wireWindow) ||
                !eval.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(version.GetString()))
                return false;
            // Throws when the grace period pushes the date out of range; the caller treats that as malformed.
            _ = wireWindow.AddDays(p.GraceDays);
        }

        // Same range probe for ValidUntil: AddDays throws ArgumentOutOfRangeException, an
        // ArgumentException, which Verify maps to MalformedToken.
        if (p.ValidUntil is { } validUntil)
            _ = validUntil.AddDays(p.GraceDays);
        return true;
    }

    private static LicenseInfo MapPayload(LicSrv.Licensing.Core.Model.LicensePayload p)
    {
        DateTimeOffset? evalWindow = null;
        string? evalVersion = null;
        // MapPayload runs only after HasUsableClaims, so when eval exists both fields are already
        // known to be valid; the Try checks simply leave them null otherwise.
        if (p.Ext.TryGetValue("eval", out var eval) && eval.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            if (eval.TryGetProperty("window_until", out var w) &&
                w.TryGetDateTimeOffset(out var parsed))
                evalWindow = parsed;
            if (eval.TryGetProperty("version", out var v) &&
                v.ValueKind == System.Text.Json.JsonValueKind.String)
                evalVersion = v.GetString();
        }
        // ActivationId becomes null for an empty string, which HasUsableClaims allows only when
        // the binding mode is "none".
        return new LicenseInfo
        {
            LicId = p.LicId,
            Product = p.Product,
            Type = p.Type,
            IssuedAt = p.IssuedAt,
            ValidUntil = p.ValidUntil,
            MaintenanceUntil = p.MaintenanceUntil,
            GraceDays = p.GraceDays,
            KeyId = p.KeyId,
            RevocationCheck = p.RevocationCheck,
            ActivationId = Guid.TryParse(p.HwBinding.ActivationId, out var activationId) ? activationId : null,
            HwBindingMode = p.HwBinding.Mode,
            HwBindingFingerprint = p.HwBinding.Fingerprint,
            Entitlements = p.Entitlements.Select(e => new LicenseEntitlementInfo(e.Module, e.Until)).ToList(),
            EvalWindowUntil = evalWindow,
            EvalVersion = evalVersion
        };
    }

    /// <summary>
    /// Any other library error value falls back to MalformedToken.
    /// </summary>
    private static LicenseVerifyError Map(LicenseVerificationError e) => e switch
    {
        LicenseVerificationError.MalformedToken => LicenseVerifyError.MalformedToken,
        LicenseVerificationError.NonCanonicalPayload => LicenseVerifyError.NonCanonicalPayload,
        LicenseVerificationError.UnsupportedSchema => LicenseVerifyError.UnsupportedSchema,
        LicenseVerificationError.UnknownKeyId => LicenseVerifyError.UnknownKeyId,
        LicenseVerificationError.BadSignature => LicenseVerifyError.BadSignature,
        _ => LicenseVerifyError.MalformedToken
    };
}
