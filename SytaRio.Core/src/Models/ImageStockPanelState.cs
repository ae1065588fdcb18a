namespace SytaRio.Core.Models;

/// <summary>
/// Represents the full stock-status panel state for the selected image.
/// </summary>
public sealed class ImageStockPanelState
{
    /// <summary>
    /// Gets or sets the selected file path.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets whether the selected path currently has one local catalog row.
    /// </summary>
    public bool HasIndexedCatalogEntry { get; set; }

    /// <summary>
    /// Gets or sets one short status line.
    /// </summary>
    public string StatusText { get; set; } = "No image selected";

    /// <summary>
    /// Gets or sets one short summary line.
    /// </summary>
    public string SummaryText { get; set; } = "Select a single image to manage stock statuses.";

    /// <summary>
    /// Gets or sets the configured stock entries for the selected image.
    /// </summary>
    public IReadOnlyList<ImageStockEntryView> Entries { get; set; } = [];
}
