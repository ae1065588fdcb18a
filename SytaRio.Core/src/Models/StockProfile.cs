/*
 * Describes a stock provider's metadata rules as init-only values: keyword count bounds, maximum
 * title, headline and description lengths, required fields, and editorial and location
 * requirements. Limits default to zero, flags to false, Provider to Generic.
 */
namespace SytaRio.Core.Models;

public sealed class StockProfile
{
    public StockProviderType Provider { get; init; } = StockProviderType.Generic;
    public int MaxKeywords { get; init; }
    public int MinKeywords { get; init; }
    public int TitleMaxLength { get; init; }
    public int HeadlineMaxLength { get; init; }
    public int DescriptionMaxLength { get; init; }
    public bool RequiresTitle { get; init; }
    public bool RequiresDescription { get; init; }
    public bool RequiresKeywords { get; init; }
    public bool RequiresCategories { get; init; }
    public bool SupportsEditorial { get; init; }
    public bool RequiresEditorialCaption { get; init; }
    public bool RequiresLocationForEditorial { get; init; }
    public bool RequiresEventDateForEditorial { get; init; }
    public bool SupportsLocation { get; init; }
}
