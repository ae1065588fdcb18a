namespace SytaRio.Core.Models;

/// <summary>
/// Represents the release-management panel state for the selected image.
/// </summary>
public sealed class ImageReleasePanelState
{
    /// <summary>
    /// Gets or sets the selected file path.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the selected file identifier when available.
    /// </summary>
    public Guid? FileId { get; set; }

    /// <summary>
    /// Gets or sets whether the selected path currently has one local catalog row.
    /// </summary>
    public bool HasIndexedCatalogEntry { get; set; }

    /// <summary>
    /// Gets or sets the current release-status code.
    /// </summary>
    public string StatusCode { get; set; } = "no_selection";

    /// <summary>
    /// Gets or sets the compact release-status text.
    /// </summary>
    public string StatusText { get; set; } = "No image selected";

    /// <summary>
    /// Gets or sets one short release summary.
    /// </summary>
    public string SummaryText { get; set; } = "Select a single image to manage releases.";

    /// <summary>
    /// Gets or sets one short informational line.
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
    /// Gets or sets the current commercial-readiness code.
    /// </summary>
    public string CommercialReadinessCode { get; set; } = "not_ready";

    /// <summary>
    /// Gets or sets the current commercial-readiness text.
    /// </summary>
    public string CommercialReadinessText { get; set; } = "Not ready";

    /// <summary>
    /// Gets or sets the current explicit override mode.
    /// </summary>
    public string OverrideMode { get; set; } = "inherit";

    /// <summary>
    /// Gets or sets one optional override note.
    /// </summary>
    public string? OverrideNotes { get; set; }

    /// <summary>
    /// Gets or sets the current validation reasons.
    /// </summary>
    public IReadOnlyList<ImageReleaseValidationReason> ValidationReasons { get; set; } = [];

    /// <summary>
    /// Gets or sets the assigned release documents for the selected image.
    /// </summary>
    public IReadOnlyList<ImageAssignedReleaseView> AssignedReleaseDocuments { get; set; } = [];

    /// <summary>
    /// Gets or sets the linked people for the selected image.
    /// </summary>
    public IReadOnlyList<ImageReleasePersonLinkView> LinkedPeople { get; set; } = [];

    /// <summary>
    /// Gets or sets the linked property subjects for the selected image.
    /// </summary>
    public IReadOnlyList<ImageReleasePropertyLinkView> LinkedPropertySubjects { get; set; } = [];
}
