using System.Text.Json;
using System.Text.Json.Serialization;

namespace SytaRio.Core.Models;

/// <summary>
/// One candidate in a duplicate search, carrying the indexed values read from the catalog database
/// next to the current filesystem values so the two can be compared.
/// </summary>
public sealed record DuplicateImageFile
{
    public required Guid CatalogId { get; init; }

    /// <summary>
    /// Verified active catalog folder. The database path is retained separately
    /// for diagnostics and compatibility with older metadata rows.
    /// </summary>
    public required string CatalogFolderPath { get; init; }

    public required string CatalogDatabasePath { get; init; }

    public required Guid FileId { get; init; }

    public required string RelativePath { get; init; }

    public required string FullPath { get; init; }

    public string? CatalogRevision { get; init; }

    /// <summary>
    /// Native signatures cached specifically for this catalog/catalog revision.
    /// These signatures may be <see cref="DuplicateImageSignatures.IsPartial" />;
    /// callers must use <see cref="DuplicateImageSignatures.IsFor(StockImageFile)" />
    /// before treating them as reusable. They are diagnostic metadata and are
    /// intentionally not required by any public duplicate playback overload.
    /// </summary>
    public DuplicateImageSignatures? CachedSignatures { get; init; }

    /// <summary>
    /// Signatures from a previous file version observed in this catalog. These are
    /// advisory only and are never acceptable as current readiness for the current file.
    /// </summary>
    public DuplicateImageSignatures? PreviousSignatures { get; init; }

    public long IndexedSize { get; init; }

    public DateTime IndexedModifiedUtc { get; init; }

    /// <summary>
    /// Size and ModifiedUtc are the current filesystem values; IndexedSize and IndexedModifiedUtc
    /// are what the catalog recorded.
    /// </summary>
    public long Size { get; init; }

    public DateTime ModifiedUtc { get; init; }

    public DateTime? CreatedUtc { get; init; }

    public string? ContentSha256 { get; init; }

    public DateTime? VerifiedAtUtc { get; init; }

    public string? ThumbnailPath { get; init; }

    public int? Width { get; init; }

    public int? Height { get; init; }

    public int? BitDepth { get; init; }

    public string? DateTaken { get; init; }

    public string? Camera { get; init; }

    public string? Lens { get; init; }

    public string? Title { get; init; }

    public string? Description { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> Keywords { get; init; } = [];

    public string? Rating { get; init; }

    public string? ColorLabel { get; init; }

    public bool? HasAiDraft { get; init; }

    public int? ReleaseLinkCount { get; init; }

    public int? VersionCount { get; init; }

    public string? StockStatus { get; init; }

    /// <summary>
    /// Also empty rather than null when no sidecar files are known.
    /// </summary>
    public IReadOnlyList<string> SidecarPaths { get; init; } = [];

    /// <summary>
    /// Query convenience only. Production UI and playback must compare with filesystem metadata.
    /// </summary>
    public bool MetadataMayBeStale => Size != IndexedSize || ModifiedUtc != IndexedModifiedUtc;
}
