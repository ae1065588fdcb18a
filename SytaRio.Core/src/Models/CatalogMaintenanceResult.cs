/*
 * Reports the counts of deleted and relocated items from a catalog maintenance pass, along with
 * the database size in bytes before and after it.
 */
namespace SytaRio.Core.Models;

public sealed class CatalogMaintenanceResult
{
    public int DeletedMissingFileRecords { get; init; }

    public int DeletedOrphanedThumbnails { get; init; }

    public int DeletedUnexpectedThumbnailFiles { get; init; }

    public int RelocatedThumbnails { get; init; }

    public long DatabaseBytesBefore { get; init; }

    public long DatabaseBytesAfter { get; init; }
}
