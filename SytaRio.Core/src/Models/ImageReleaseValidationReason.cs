namespace SytaRio.Core.Models;

/// <summary>
/// Represents one reviewed release-validation reason for one image.
/// </summary>
public sealed class ImageReleaseValidationReason
{
    /// <summary>
    /// Gets or sets the stable reason code.
    /// </summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the severity code.
    /// </summary>
    public string Severity { get; set; } = "info";

    /// <summary>
    /// Gets or sets the human-readable reason sentence.
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets one short reviewed remediation hint shown to the user.
    /// </summary>
    public string? Hint { get; set; }

    /// <summary>
    /// Gets or sets the optional subject kind such as image, person, or property_subject.
    /// </summary>
    public string? SubjectKind { get; set; }

    /// <summary>
    /// Gets or sets the optional user-facing subject display name.
    /// </summary>
    public string? SubjectDisplayName { get; set; }

    /// <summary>
    /// Gets or sets the optional reviewed release-document identifier behind the reason.
    /// </summary>
    public Guid? ReleaseDocumentId { get; set; }
}
