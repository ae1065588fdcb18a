namespace SytaRio.Core.Models;

/// <summary>
/// Represents one derived release-readiness snapshot for one image.
/// </summary>
public sealed class ImageReleaseStatusSnapshot
{
    /// <summary>
    /// Gets or sets the normalized file path that the snapshot describes.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the stable high-level status code.
    /// </summary>
    public string StatusCode { get; set; } = "no_links";

    /// <summary>
    /// Gets or sets the short readable status label.
    /// </summary>
    public string StatusText { get; set; } = "No release decision";

    /// <summary>
    /// Gets or sets one short human-readable summary sentence.
    /// </summary>
    public string SummaryText { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets one short success or informational sentence when no blocker exists.
    /// </summary>
    public string InfoText { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the active validation-profile code.
    /// </summary>
    public string ValidationProfileCode { get; set; } = "generic_commercial";

    /// <summary>
    /// Gets or sets the active validation-profile name.
    /// </summary>
    public string ValidationProfileName { get; set; } = "Generic Commercial Stock";

    /// <summary>
    /// Gets or sets the profile-specific readiness code.
    /// </summary>
    public string CommercialReadinessCode { get; set; } = "not_ready";

    /// <summary>
    /// Gets or sets the profile-specific readiness label.
    /// </summary>
    public string CommercialReadinessText { get; set; } = "Not ready";

    /// <summary>
    /// Gets or sets the reviewed validation reasons behind the snapshot.
    /// </summary>
    public IReadOnlyList<ImageReleaseValidationReason> Reasons { get; set; } = [];

    /// <summary>
    /// Gets or sets when the snapshot was computed.
    /// </summary>
    public DateTime ComputedUtc { get; set; }
}
