namespace SytaRio.Core.Models;

/// <summary>
/// Represents one reviewed per-image release override.
/// </summary>
public sealed class ImageReleaseOverrideRecord
{
    /// <summary>
    /// Gets or sets the override identifier.
    /// </summary>
    public Guid ImageReleaseOverrideId { get; set; }

    /// <summary>
    /// Gets or sets the linked image identifier.
    /// </summary>
    public Guid FileId { get; set; }

    /// <summary>
    /// Gets or sets the export-mode override.
    /// </summary>
    public string ExportModeOverride { get; set; } = "inherit";

    /// <summary>
    /// Gets or sets the manual reason code.
    /// </summary>
    public string? ManualReasonCode { get; set; }

    /// <summary>
    /// Gets or sets one short note.
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Gets or sets who resolved the override.
    /// </summary>
    public string? ResolvedBy { get; set; }

    /// <summary>
    /// Gets or sets when the override was resolved.
    /// </summary>
    public DateTime? ResolvedUtc { get; set; }

    /// <summary>
    /// Gets or sets when the row was created.
    /// </summary>
    public DateTime CreatedUtc { get; set; }

    /// <summary>
    /// Gets or sets when the row was last updated.
    /// </summary>
    public DateTime UpdatedUtc { get; set; }

    /// <summary>
    /// Gets or sets whether the row is soft-deleted.
    /// </summary>
    public bool IsDeleted { get; set; }

    /// <summary>
    /// Gets or sets the soft-delete timestamp when present.
    /// </summary>
    public DateTime? DeletedUtc { get; set; }
}
