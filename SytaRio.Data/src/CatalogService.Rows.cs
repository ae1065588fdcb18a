/*
 * Declares private row and record types that hold visual fingerprint, analysis, file and metadata
 * values for the partial CatalogService class. Write rows use required members, so each
 * construction must supply its identifiers and creation text. Read rows instead default their
 * strings to empty, so an instance built without them holds an empty string there rather than
 * null. The positional records carry file and metadata columns as immutable values.
 */
using Dapper;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Data.Sqlite;

namespace SytaRio.Data;

public sealed partial class CatalogService : ICatalogService, IStoredHashInvalidation, IDisposable
{
    private sealed partial record StoredMetadataField
    {
    }

    /// <summary>
    /// Required members make the compiler reject any object initializer that omits the fingerprint
    /// or file id, type, profile or creation text. The hash byte arrays, timestamp and source size
    /// may stay null.
    /// </summary>
    private sealed class VisualFingerprintWriteRow
    {
        public required string FingerprintId { get; init; }
        public required string FileId { get; init; }
        public required string FingerprintType { get; init; }
        public required string FingerprintProfile { get; init; }
        public long? TimestampMs { get; init; }
        public byte[]? DHash64Bytes { get; init; }
        public byte[]? PHash64Bytes { get; init; }
        public int? SourceWidth { get; init; }
        public int? SourceHeight { get; init; }
        public required string CreatedAtUtcRaw { get; init; }
    }

    /// <summary>
    /// Same members as the write row, but its strings start empty instead of being required.
    /// </summary>
    private sealed class VisualFingerprintRow
    {
        public string FingerprintId { get; init; } = string.Empty;
        public string FileId { get; init; } = string.Empty;
        public string FingerprintType { get; init; } = string.Empty;
        public string FingerprintProfile { get; init; } = string.Empty;
        public long? TimestampMs { get; init; }
        public byte[]? DHash64Bytes { get; init; }
        public byte[]? PHash64Bytes { get; init; }
        public int? SourceWidth { get; init; }
        public int? SourceHeight { get; init; }
        public string CreatedAtUtcRaw { get; init; } = string.Empty;
    }

    private sealed class VisualAnalysisRow
    {
        public string AnalysisVersion { get; init; } = string.Empty;
        public string AnalysisJson { get; init; } = string.Empty;
        public string CreatedUtcRaw { get; init; } = string.Empty;
    }

    private sealed class PortraitRetouchAnalysisRow
    {
        /// <summary>
        /// Held as an int rather than a bool, so callers decide how a given value reads.
        /// </summary>
        public int RetouchSuggested { get; init; }
        public int RetouchCandidateCount { get; init; }
        public float RetouchConfidence { get; init; }
        public string AnalysisVersion { get; init; } = string.Empty;
        public string AnalysisJson { get; init; } = string.Empty;
        public string CreatedUtcRaw { get; init; } = string.Empty;
    }

    private sealed record CatalogFileDto(
        string FileId,
        string RelativePath,
        long Size,
        string Modified,
        string ThumbnailGuid,
        string ThumbnailHash,
        string ThumbnailModified,
        string ExifJson,
        string IptcJson,
        string AppMetadataJson,
        string AiMetadataJson,
        string? MetadataHash,
        long? MetadataDraft,
        string CustomOrder
    );

    /// <summary>
    /// Narrower file projection: the same fields as CatalogFileDto minus ExifJson, IptcJson and
    /// MetadataHash.
    /// </summary>
    private sealed record CatalogGridFileDto(
        string FileId,
        string RelativePath,
        long Size,
        string Modified,
        string ThumbnailGuid,
        string ThumbnailHash,
        string ThumbnailModified,
        string AppMetadataJson,
        string AiMetadataJson,
        long? MetadataDraft,
        string CustomOrder
    );

    /// <summary>
    /// Carries IndexedAt alongside the metadata JSON and hash, but no size, thumbnail, draft or
    /// order fields.
    /// </summary>
    private sealed record CatalogMetadataRow(
        string RelativePath,
        string Modified,
        string IndexedAt,
        string ExifJson,
        string IptcJson,
        string AppMetadataJson,
        string? MetadataHash
    );

    private sealed partial class AppMetadataJsonField
    {
        /// <summary>
        /// Nullable, so an instance built without a section keeps null here.
        /// </summary>
        public string? Section { get; init; }
    }
}
