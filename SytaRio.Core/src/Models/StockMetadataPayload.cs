/*
 * Groups one file's path and FinalMetadata with its editorial flag, caption, location, UTC event
 * date and release state code as init-only values.
 */
namespace SytaRio.Core.Models;

public sealed class StockMetadataPayload
{
    public string FilePath { get; init; } = string.Empty;
    public FinalMetadata Metadata { get; init; } = new();
    public bool IsEditorial { get; init; }
    public string? EditorialCaption { get; init; }
    public string? Location { get; init; }
    public DateTime? EventDateUtc { get; init; }
    public string? ReleaseStateCode { get; init; }
}
