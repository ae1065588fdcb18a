
/*
 * Declares the request and result shapes for metadata validation, EXIF writing, CSV export,
 * combined multi-format export and banned-word scanning. Request properties default to a new empty
 * payload, empty arrays, an empty path or the Generic provider, so an unset property reads as
 * empty rather than null. MetadataExportResult nests the validation, EXIF and CSV results of one
 * export.
 */
namespace SytaRio.Core.Models;

public sealed class MetadataValidationRequest
{
    public StockMetadataPayload Payload { get; init; } = new();

    public StockProfile? Profile { get; init; }

    public StockProviderType Provider { get; init; } = StockProviderType.Generic;
}

public sealed class ExifWriteRequest
{
    public StockMetadataPayload Payload { get; init; } = new();

    public StockProfile? Profile { get; init; }

    /// <summary>
    /// Defaults to true; a caller must set false explicitly to turn the preference off.
    /// </summary>
    public bool PreferAtomicWrite { get; init; } = true;
}

public sealed class ExifWriteResult
{
    public bool Success { get; init; }

    public string? Message { get; init; }
}

public sealed class CsvExportRequest
{
    public IReadOnlyList<StockMetadataPayload> Items { get; init; } = Array.Empty<StockMetadataPayload>();

    public string DestinationPath { get; init; } = string.Empty;

    public StockProviderType Provider { get; init; } = StockProviderType.Generic;
}

public sealed class CsvExportResult
{
    public bool Success { get; init; }

    public string? OutputPath { get; init; }

    public int ExportedItemCount { get; init; }
}

public sealed class MetadataExportRequest
{
    public IReadOnlyList<StockMetadataPayload> Items { get; init; } = Array.Empty<StockMetadataPayload>();

    public string DestinationPath { get; init; } = string.Empty;

    public StockProviderType Provider { get; init; } = StockProviderType.Generic;

    /// <summary>
    /// Starts as an empty array, so a request built without formats names no export format at all.
    /// </summary>
    public IReadOnlyList<ExportFormat> Formats { get; init; } = Array.Empty<ExportFormat>();

    /// <summary>
    /// Defaults to true, so unless a caller clears it the request asks for validation errors to
    /// block the export.
    /// </summary>
    public bool BlockOnErrors { get; init; } = true;
}

public sealed class MetadataExportResult
{
    public bool Success { get; init; }

    /// <summary>
    /// Initialized to a new ValidationResult so Validation is non-null even when no initializer
    /// sets it, whereas ExifWrite and CsvExport stay null when unset.
    /// </summary>
    public ValidationResult Validation { get; init; } = new();

    public ExifWriteResult? ExifWrite { get; init; }

    public CsvExportResult? CsvExport { get; init; }

    public string? Message { get; init; }
}

public sealed class BannedWordScanRequest
{
    public StockMetadataPayload Payload { get; init; } = new();

    public StockProviderType Provider { get; init; } = StockProviderType.Generic;
}

public sealed class BannedWordMatch
{
    public string Term { get; init; } = string.Empty;

    public string Field { get; init; } = string.Empty;

    public string MatchedText { get; init; } = string.Empty;

    public string RuleId { get; init; } = string.Empty;
}

public sealed class BannedWordScanResult
{
    public IReadOnlyList<BannedWordMatch> Matches { get; init; } = Array.Empty<BannedWordMatch>();

    public IReadOnlyList<ValidationIssue> Issues { get; init; } = Array.Empty<ValidationIssue>();
}
