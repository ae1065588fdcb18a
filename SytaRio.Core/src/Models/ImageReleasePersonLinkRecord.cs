namespace SytaRio.Core.Models;

/// <summary>
/// Represents one reviewed image-person link.
/// </summary>
public sealed class ImageReleasePersonLinkRecord
{
    /// <summary>
    /// Gets or sets the image-person link identifier.
    /// </summary>
    public Guid ImagePersonLinkId { get; set; }

    /// <summary>
    /// Gets or sets the linked image identifier.
    /// </summary>
    public Guid FileId { get; set; }

    /// <summary>
    /// Gets or sets the linked person identifier.
    /// </summary>
    public Guid PersonId { get; set; }

    /// <summary>
    /// Gets or sets the link-role code.
    /// </summary>
    public string LinkRole { get; set; } = "primary_subject";

    /// <summary>
    /// Gets or sets the identifiability-status code.
    /// </summary>
    public string IdentifiabilityStatus { get; set; } = "identifiable";

    /// <summary>
    /// Gets or sets the link-state code.
    /// </summary>
    public string LinkState { get; set; } = "confirmed";

    /// <summary>
    /// Gets or sets the per-image override code.
    /// </summary>
    public string ReleaseNeedOverride { get; set; } = "inherit";

    /// <summary>
    /// Gets or sets one optional note.
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Gets or sets the created timestamp.
    /// </summary>
    public DateTime CreatedUtc { get; set; }

    /// <summary>
    /// Gets or sets the last-updated timestamp.
    /// </summary>
    public DateTime UpdatedUtc { get; set; }

    /// <summary>
    /// Gets or sets whether the link is soft-deleted.
    /// </summary>
    public bool IsDeleted { get; set; }

    /// <summary>
    /// Gets or sets the soft-delete timestamp when one exists.
    /// </summary>
    public DateTime? DeletedUtc { get; set; }
}
