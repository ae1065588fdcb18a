/*
 * Models the metadata view of one file: a document with write permission, an optional status
 * message and file, EXIF and IPTC field lists. Each field carries its section, group, key, display
 * and stored values and edit flags. An update pairs a field with its new value, and a snapshot
 * keeps stored metadata as JSON strings.
 */
namespace SytaRio.Core.Models;

public sealed class FileMetadataDocument
{
    public required string FilePath { get; init; }
    public required bool CanWrite { get; init; }
    public string? StatusMessage { get; init; }
    public IReadOnlyList<FileMetadataField> FileFields { get; init; } = [];
    public IReadOnlyList<FileMetadataField> ExifFields { get; init; } = [];
    public IReadOnlyList<FileMetadataField> IptcFields { get; init; } = [];
}

public sealed class FileMetadataField
{
    public const string ColorProfileTagKey = "ColorProfile";
    public const string UnnamedColorProfile = "ICC profile";

    public required string Section { get; init; }
    public required string GroupName { get; init; }
    public required string TagKey { get; init; }
    public required string DisplayName { get; init; }
    /// <summary>
    /// Value is the only settable member here, so an edit changes it in place while the other
    /// descriptors stay as built.
    /// </summary>
    public required string Value { get; set; }
    public string? StoredValue { get; init; }
    public bool StoredValuesDiffer { get; init; }
    public string? PlaceholderText { get; init; }
    public required string ValueTypeName { get; init; }
    public bool IsEditable { get; init; }
    public bool HasMultipleValues { get; init; }
}

public sealed record FileMetadataFieldUpdate
{
    /// <summary>
    /// Field is the field being edited, and NewValue carries the replacement apart from
    /// Field.Value.
    /// </summary>
    public required FileMetadataField Field { get; init; }
    public required string NewValue { get; init; }
}

public sealed class FileMetadataStorageSnapshot
{
    public string? ExifJson { get; init; }
    public string? IptcJson { get; init; }
    public string? AppMetadataJson { get; init; }
}
