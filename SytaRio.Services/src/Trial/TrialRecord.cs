using System.Text.Json;
using System.Text.Json.Serialization;

namespace SytaRio.Services.Trial;

/// <summary>
/// What every trial slot stores: when the trial started, the newest build that saw it and the
/// latest time it was evaluated.
/// </summary>
public sealed record TrialRecord
{
    [JsonPropertyName("install")] public DateTime InstallUtc { get; init; }
    [JsonPropertyName("version")] public long VersionOrdinal { get; init; }
    [JsonPropertyName("seen")] public DateTime LastSeenUtc { get; init; }

    public byte[] Serialize() => JsonSerializer.SerializeToUtf8Bytes(this);

    /// <summary>Null for a missing, unreadable or impossible record.</summary>
    public static TrialRecord? Deserialize(byte[]? payload)
    {
        if (payload is null || payload.Length == 0)
            return null;
        try
        {
            var record = JsonSerializer.Deserialize<TrialRecord>(payload);
            if (record is null || record.InstallUtc == default || record.LastSeenUtc < record.InstallUtc)
                return null;
            return record with
            {
                InstallUtc = DateTime.SpecifyKind(record.InstallUtc.ToUniversalTime(), DateTimeKind.Utc),
                LastSeenUtc = DateTime.SpecifyKind(record.LastSeenUtc.ToUniversalTime(), DateTimeKind.Utc),
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
