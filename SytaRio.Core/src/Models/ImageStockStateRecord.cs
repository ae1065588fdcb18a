namespace SytaRio.Core.Models;

/// <summary>
/// Represents one persisted stock-platform status override for one image.
/// </summary>
public sealed class ImageStockStateRecord
{
    /// <summary>
    /// Gets or sets the persisted stock-state identifier.
    /// </summary>
    public Guid ImageStockStateId { get; set; }

    /// <summary>
    /// Gets or sets the linked file identifier.
    /// </summary>
    public Guid FileId { get; set; }

    /// <summary>
    /// Gets or sets the linked stock-platform identifier.
    /// </summary>
    public Guid StockPlatformId { get; set; }

    /// <summary>
    /// Gets or sets the stored status code.
    /// </summary>
    public string StatusCode { get; set; } = "not_uploaded";

    /// <summary>
    /// Gets or sets when the row was created.
    /// </summary>
    public DateTime CreatedUtc { get; set; }

    /// <summary>
    /// Gets or sets when the row was last updated.
    /// </summary>
    public DateTime UpdatedUtc { get; set; }
}
