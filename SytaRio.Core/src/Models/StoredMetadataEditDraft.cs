using System.Text.Json.Serialization;

namespace SytaRio.Core.Models;

public sealed class StoredMetadataEditDraft
{
    [JsonPropertyName("version")]
    public int Version { get; init; } = 1;

    /// <summary>
    /// A file without savedAtUtc deserializes with the load time, not the save time.
    /// </summary>
    [JsonPropertyName("savedAtUtc")]
    public DateTime SavedAtUtc { get; init; } = DateTime.UtcNow;

    // CurrentMetadataHash of the file at the time the draft was last
    // saved. Lets the editor detect "this draft was authored against a
    // different on-disk state" (SidecarState.DraftIsStale). Nullable
    // for back-compat with pre-v10 draft files.
    [JsonPropertyName("baseMetadataHash")]
    public string? BaseMetadataHash { get; init; }

    [JsonPropertyName("fields")]
    public List<StoredMetadataEditField> Fields { get; init; } = new();

    /// <summary>
    /// A field counts once its TagKey is non-blank, even with an empty Value.
    /// </summary>
    [JsonIgnore]
    public bool HasAnyValues => Fields.Any(f => !string.IsNullOrWhiteSpace(f.TagKey));
}

public sealed class StoredMetadataEditField
{
    [JsonPropertyName("section")]
    public string Section { get; init; } = string.Empty;

    [JsonPropertyName("tagKey")]
    public string TagKey { get; init; } = string.Empty;

    [JsonPropertyName("value")]
    public string Value { get; init; } = string.Empty;
}
