namespace SytaRio.Core.Models;

/// <summary>
/// Represents one linked-person summary for the image release panel.
/// </summary>
public sealed class ImageReleasePersonLinkView
{
    /// <summary>
    /// Gets or sets the image-person link identifier.
    /// </summary>
    public Guid ImagePersonLinkId { get; set; }

    /// <summary>
    /// Gets or sets the person identifier.
    /// </summary>
    public Guid PersonId { get; set; }

    /// <summary>
    /// Gets or sets the display name.
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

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
}
