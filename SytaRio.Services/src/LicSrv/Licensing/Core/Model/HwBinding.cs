/*
 * Three required strings, mode, fingerprint and activation ID, serialized under the lowercase JSON
 * names set by the attributes.
 */
using System.Text.Json.Serialization;

namespace LicSrv.Licensing.Core.Model;

public sealed record HwBinding
{
    [JsonPropertyName("mode")]
    public required string Mode { get; init; }

    [JsonPropertyName("fingerprint")]
    public required string Fingerprint { get; init; }

    [JsonPropertyName("activation_id")]
    public required string ActivationId { get; init; }
}
