namespace SytaRio.Core.Models;

/// <summary>
/// One row of an attribution batch, persisted in the system database together
/// with the job. It carries the source reference: the path an indexed file
/// was reached at through the catalog's junction, and at a unique hidden path
/// in the worker's isolated folder for a foreign file. A foreign file's
/// destination in its own catalog is fixed only when the result is imported.
/// </summary>
public sealed class AttributionItemRecord
{
    /// <summary>
    /// Identifies this row; the last tie-breaker in QueueOrder when position and relative path are
    /// equal.
    /// </summary>
    public required Guid ItemId { get; init; }

    public required Guid JobId { get; init; }

    public required Guid FileId { get; init; }

    public required Guid CatalogId { get; init; }

    public required string CatalogFolderPath { get; init; }

    public required string CatalogDatabasePath { get; init; }

    /// <summary>
    /// The clean path of an indexed file, reached through the catalog's
    /// junction, or a unique hidden path for a foreign file. The worker never
    /// discovers a file through this path.
    /// </summary>
    public required string FilePath { get; init; }

    /// <summary>
    /// The second key of QueueOrder, used when two items share a request position.
    /// </summary>
    public required string RelativePath { get; init; }

    /// <summary>The batch's deterministic queue order: the position given in
    /// the request, then the relative path, then the item identifier as a last
    /// tie-breaker.</summary>
    public required int QueueOrder { get; init; }

    /// <summary>
    /// Left unset, this is the enum's zero value.
    /// </summary>
    public AttributionItemStatus Status { get; init; }

    public AttributionMetadataDraft? Result { get; init; }

    /// <summary>
    /// Result and ResultJson are set independently; nothing in this type keeps them in step, and
    /// the same holds for AiResult and AiResultJson.
    /// </summary>
    public string? ResultJson { get; init; }

    public AiJobResult? AiResult { get; init; }

    public string? AiResultJson { get; init; }

    public string? Error { get; init; }

    /// <summary>
    /// Not required, so a record built without it holds DateTime.MinValue.
    /// </summary>
    public DateTime CreatedAtUtc { get; init; }

    public DateTime? UpdatedAtUtc { get; init; }

    public DateTime? StartedAtUtc { get; init; }

    public DateTime? CompletedAtUtc { get; init; }

    public ConfidenceLevel? Confidence { get; init; }

    public bool RequiresReview { get; init; }
}
