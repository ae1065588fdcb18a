namespace SytaRio.Core.Models;

/// <summary>
/// Represents one stock-platform row shown for one selected image.
/// </summary>
public sealed class ImageStockEntryView
{
    /// <summary>
    /// Gets or sets the configured stock-platform identifier.
    /// </summary>
    public Guid StockPlatformId { get; set; }

    /// <summary>
    /// Gets or sets the configured stock-platform name.
    /// </summary>
    public string StockName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the current status code.
    /// </summary>
    public string StatusCode { get; set; } = "not_uploaded";

    /// <summary>
    /// Gets or sets the current status text.
    /// </summary>
    public string StatusText { get; set; } = "Not uploaded";
}
