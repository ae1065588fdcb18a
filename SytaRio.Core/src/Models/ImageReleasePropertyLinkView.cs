namespace SytaRio.Core.Models;

/// <summary>
/// Represents one linked-property-subject summary for the image release panel.
/// </summary>
public sealed class ImageReleasePropertyLinkView
{
    /// <summary>
    /// Gets or sets the image-property link identifier.
    /// </summary>
    public Guid ImagePropertyLinkId { get; set; }

    /// <summary>
    /// Gets or sets the property-subject identifier.
    /// </summary>
    public Guid PropertySubjectId { get; set; }

    /// <summary>
    /// Gets or sets the display name.
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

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
}
