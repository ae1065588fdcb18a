namespace SytaRio.Core.Models;

/// <summary>
/// Represents one persisted release-validation snapshot scoped by file identifier.
/// </summary>
public sealed class ImageReleaseValidationRecord
{
    /// <summary>
    /// Gets or sets the validation identifier.
    /// </summary>
    public Guid ValidationId { get; set; }

    /// <summary>
    /// Gets or sets the linked file identifier.
    /// </summary>
    public Guid FileId { get; set; }

    /// <summary>
    /// Gets or sets the current high-level status code.
    /// </summary>
    public string StatusCode { get; set; } = "no_links";

    /// <summary>
    /// Gets or sets the current short status label.
    /// </summary>
    public string StatusText { get; set; } = "No release decision";

    /// <summary>
    /// Gets or sets one short summary sentence.
    /// </summary>
    public string SummaryText { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets one short informational sentence.
    /// </summary>
    public string InfoText { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the validation profile code.
    /// </summary>
    public string ValidationProfileCode { get; set; } = "generic_commercial";

    /// <summary>
    /// Gets or sets the validation profile name.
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
    /// Gets or sets the JSON array containing reviewed validation reasons.
    /// </summary>
    public string ReasonsJson { get; set; } = "[]";

    /// <summary>
    /// Gets or sets when the validation snapshot was computed.
    /// </summary>
    public DateTime ComputedUtc { get; set; }

    /// <summary>
    /// Gets or sets when the row was last updated.
    /// </summary>
    public DateTime UpdatedUtc { get; set; }
}
