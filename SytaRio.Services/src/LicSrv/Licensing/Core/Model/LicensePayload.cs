/*
 * Holds the license statement that LicenseVerifier deserializes from a token's payload bytes after
 * confirming they are canonical JSON; the Ed25519 signature covers those same bytes. Each property
 * maps to a snake_case JSON name. Members marked required must appear in the JSON, and the rest
 * fall back to the initializers shown when absent. KeyId picks the trusted public key that checks
 * the signature, and Schema must be one of the verifier's supported versions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LicSrv.Licensing.Core.Model;

/// <summary>Signed license statement. Carried in the token as canonical JSON.</summary>
public sealed record LicensePayload
{
    [JsonPropertyName("lic_id")]
    public required Guid LicId { get; init; }

    /// <summary>
    /// Defaults to 1 when absent, which matches the only schema LicenseVerifier accepts unless it
    /// is given another set.
    /// </summary>
    [JsonPropertyName("schema")]
    public int Schema { get; init; } = 1;

    [JsonPropertyName("product")]
    public required string Product { get; init; }

    [JsonPropertyName("type")]
    public required string Type { get; init; }

    [JsonPropertyName("issued_at")]
    public required DateTimeOffset IssuedAt { get; init; }

    /// <summary>
    /// Nullable, unlike MaintenanceUntil, so a payload may omit this end date.
    /// </summary>
    [JsonPropertyName("valid_until")]
    public DateTimeOffset? ValidUntil { get; init; }

    [JsonPropertyName("maintenance_until")]
    public required DateTimeOffset MaintenanceUntil { get; init; }

    [JsonPropertyName("grace_days")]
    public int GraceDays { get; init; }

    [JsonPropertyName("activations_max")]
    public int ActivationsMax { get; init; }

    [JsonPropertyName("customer")]
    public required LicenseCustomer Customer { get; init; }

    /// <summary>The modules this license unlocks — the product decides what each name gates.</summary>
    [JsonPropertyName("entitlements")]
    public required IReadOnlyList<Entitlement> Entitlements { get; init; }

    [JsonPropertyName("hw_binding")]
    public required HwBinding HwBinding { get; init; }

    [JsonPropertyName("key_id")]
    public required string KeyId { get; init; }

    /// <summary>
    /// Absent JSON leaves the string "optional" in place.
    /// </summary>
    [JsonPropertyName("revocation_check")]
    public string RevocationCheck { get; init; } = "optional";

    /// <summary>
    /// Unlike the other nullable members, a null serial is left out of the written JSON entirely
    /// rather than written as null.
    /// </summary>
    [JsonPropertyName("serial")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Serial { get; init; }

    [JsonPropertyName("trial_expiry")]
    public string? TrialExpiry { get; init; }

    /// <summary>Empty object when unused.</summary>
    [JsonPropertyName("ext")]
    public IReadOnlyDictionary<string, JsonElement> Ext { get; init; } =
        new Dictionary<string, JsonElement>();
}
