namespace SytaRio.Services.Licensing;

/// <summary>
/// One app's licensing bootstrap: identity, backend URL and the public keys it
/// embeds.
/// </summary>
public sealed record LicensingConfig
{
    public required string ProductCode { get; init; }
    public required string ProductId { get; init; }
    public required string BaseUrl { get; init; }

    /// <summary>
    /// The <c>kid</c> of the signing key currently used for new issuance.
    /// </summary>
    public string? KeyId { get; init; }

    /// <summary>
    /// <b>Debug only</b>: trust a non-HTTPS <c>BaseUrl</c> on loopback. Never set
    /// true for a shipped app.
    /// </summary>
    public bool AllowInsecureTls { get; init; }

    /// <summary>
    /// Absolute http(s) URL for the "buy / renew license" affordance, distinct from
    /// the API-only <see cref="BaseUrl"/>.
    /// </summary>
    public string? PurchaseUrl { get; init; }

    /// <summary>kid → base64 raw 32-byte public key. The device carries no secret.</summary>
    public IReadOnlyDictionary<string, string> PublicKeys { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// True when this build actually has a server and verifiable key material.
    /// <see cref="AllowInsecureTls"/> counts only on a loopback <see cref="BaseUrl"/>,
    /// so a stray flag on a real backend cannot by itself disable licensing.
    /// </summary>
    public bool IsUsable
    {
        get
        {
            // ProductId must parse as a GUID other than Guid.Empty.
            if (!Guid.TryParse(ProductId, out var id) || id == Guid.Empty)
            {
                return false;
            }

            if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var uri))
            {
                return false;
            }

            // Plain HTTP passes only when the insecure flag is set and the host is loopback; any
            // other non-HTTPS scheme fails.
            if (uri.Scheme != Uri.UriSchemeHttps && !(AllowInsecureTls && uri.IsLoopback))
            {
                return false;
            }

            // Checked separately so the flag on a non-loopback host fails even over HTTPS.
            if (AllowInsecureTls && !uri.IsLoopback)
            {
                return false;
            }

            // One well-formed entry is enough; an empty map makes the config unusable.
            return PublicKeys.Any(pair => !string.IsNullOrWhiteSpace(pair.Key) && IsPublicKey(pair.Value));
        }
    }

    private static bool IsPublicKey(string encoded)
    {
        try
        {
            // Only a raw 32-byte key counts; bad base64 counts as absent rather than throwing.
            return Convert.FromBase64String(encoded).Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
