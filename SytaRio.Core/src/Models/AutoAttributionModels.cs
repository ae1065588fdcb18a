/*
 * Holds everything gathered for building an attribution prompt: facts about the image file,
 * automatically collected file, folder and EXIF context, an optional structured context result, a
 * user hint, a style id, and the AI mode, style and tone choices. PromptContext starts both
 * context parts as empty instances, so readers can use them without null checks. Each part exposes
 * a HasUsefulContent check that is left out of JSON serialization and tells whether the section
 * has anything worth including.
 */
using System.Text.Json.Serialization;

namespace SytaRio.Core.Models;

public sealed class PromptContext
{
    public PromptImageInfo ImageInfo { get; init; } = new();

    public PromptAutoContext AutoContext { get; init; } = new();

    public AutoContextResult? StructuredAutoContext { get; init; }

    public string? UserHint { get; init; }

    public string? StyleId { get; init; }

    public AiMode AiMode { get; init; }

    public AttributionPromptStyle Style { get; init; }

    public AttributionPromptTone Mode { get; init; }
}

public sealed class PromptImageInfo
{
    public string FilePath { get; init; } = string.Empty;

    public string FileName { get; init; } = string.Empty;

    public string? Extension { get; init; }

    public string? MediaKind { get; init; }

    public long? FileSizeBytes { get; init; }

    public int? Width { get; init; }

    public int? Height { get; init; }

    /// <summary>
    /// True as soon as any one field is set. Whitespace-only strings count as empty, so a FileName
    /// of "  " with every other field null gives false.
    /// </summary>
    [JsonIgnore]
    public bool HasUsefulContent =>
        !string.IsNullOrWhiteSpace(FilePath)
        || !string.IsNullOrWhiteSpace(FileName)
        || !string.IsNullOrWhiteSpace(Extension)
        || !string.IsNullOrWhiteSpace(MediaKind)
        || FileSizeBytes.HasValue
        || Width.HasValue
        || Height.HasValue;
}

public sealed class PromptAutoContext
{
    public string? Summary { get; init; }

    public string? FileSummary { get; init; }

    public string? FolderSummary { get; init; }

    /// <summary>
    /// The default dictionaries match keys ordinally and ignore case, so "Camera" and "camera" are
    /// one entry. An init assignment replaces a dictionary with the caller's instance and whatever
    /// comparer it uses.
    /// </summary>
    public IReadOnlyDictionary<string, string> FileMetadata { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, string> FolderMetadata { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, string> ExifMetadata { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only entry counts are checked, so a metadata entry whose value is empty still counts as
    /// content.
    /// </summary>
    [JsonIgnore]
    public bool HasUsefulContent =>
        !string.IsNullOrWhiteSpace(Summary)
        || !string.IsNullOrWhiteSpace(FileSummary)
        || !string.IsNullOrWhiteSpace(FolderSummary)
        || FileMetadata.Count > 0
        || FolderMetadata.Count > 0
        || ExifMetadata.Count > 0;
}
