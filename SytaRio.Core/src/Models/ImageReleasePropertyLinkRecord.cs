namespace SytaRio.Core.Models;

/// <summary>
/// Represents one reviewed image-property-subject link.
/// </summary>
public sealed class ImageReleasePropertyLinkRecord
{
    /// <summary>
    /// Gets or sets the image-property link identifier.
    /// </summary>
    public Guid ImagePropertyLinkId { get; set; }

    /// <summary>
    /// Gets or sets the linked image identifier.
    /// </summary>
    public Guid FileId { get; set; }

    /// <summary>
    /// Gets or sets the linked property-subject identifier.
    /// </summary>
    public Guid PropertySubjectId { get; set; }

    /// <summary>
    /// Gets or sets the property-role code.
    /// </summary>
    public string PropertyRole { get; set; } = "primary_property";

    /// <summary>
    /// Gets or sets the visibility-status code.
    /// </summary>
    public string VisibilityStatus { get; set; } = "visible";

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
