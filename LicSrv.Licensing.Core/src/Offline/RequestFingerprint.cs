/*
 * Records for a request's fingerprint: an aggregate string plus a list of components, each pairing
 * a source with its value, under lowercase JSON names.
 */
using System.Text.Json.Serialization;

namespace LicSrv.Licensing.Core.Offline;

public sealed record RequestFingerprint
{
    [JsonPropertyName("aggregate")] public required string Aggregate { get; init; }

    [JsonPropertyName("components")] public required IReadOnlyList<FingerprintComponent> Components { get; init; }
}

public sealed record FingerprintComponent
{
    [JsonPropertyName("source")] public required string Source { get; init; }

    [JsonPropertyName("value")] public required string Value { get; init; }
}
