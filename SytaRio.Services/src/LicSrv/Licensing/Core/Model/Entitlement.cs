using System.Text.Json.Serialization;

namespace LicSrv.Licensing.Core.Model;

/// <summary>
/// A module unlocked by the license. The <see cref="Module"/> id is opaque to the
/// licensing core — what it gates is a product decision.
/// </summary>
public sealed record Entitlement
{
    [JsonPropertyName("module")]
    public required string Module { get; init; }

    /// <summary>
    /// Null when the JSON has no "until".
    /// </summary>
    [JsonPropertyName("until")]
    public DateTimeOffset? Until { get; init; }

    /// <summary>
    /// Null when absent, which is distinct from an empty list.
    /// </summary>
    [JsonPropertyName("flags")]
    public IReadOnlyList<string>? Flags { get; init; }
}
