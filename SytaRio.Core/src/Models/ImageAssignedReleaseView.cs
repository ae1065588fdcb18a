namespace SytaRio.Core.Models;

/// <summary>
/// Represents one already-assigned release summary shown beside one image.
/// </summary>
public sealed class ImageAssignedReleaseView
{
    /// <summary>
    /// Gets or sets the release-document identifier.
    /// </summary>
    public Guid ReleaseDocumentId { get; set; }

    /// <summary>
    /// Gets or sets the display name.
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the coverage scope type.
    /// </summary>
    public string CoverageScopeType { get; set; } = "image";

    /// <summary>
    /// Gets or sets one short coverage summary.
    /// </summary>
    public string CoverageScopeSummary { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the document status code.
    /// </summary>
    public string DocumentStatus { get; set; } = "active";
}
