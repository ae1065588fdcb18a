/*
 * Customer identity carried inside a license payload, mapped to snake_case JSON names; only the
 * display name may be absent.
 */
using System.Text.Json.Serialization;

namespace LicSrv.Licensing.Core.Model;

public sealed record LicenseCustomer
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("email_hash")]
    public required string EmailHash { get; init; }

    [JsonPropertyName("display_name")]
    public string? DisplayName { get; init; }
}
