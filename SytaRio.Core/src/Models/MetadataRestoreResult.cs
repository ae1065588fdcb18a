/*
 * Result records for metadata restores, one for a single block and one for a whole file named by
 * its path.
 */
namespace SytaRio.Core.Models;

public sealed record MetadataBlockRestoreResult(MetadataBlockRestoreOutcome Outcome, string? Message = null);

public sealed record MetadataRestoreResult
{
    public required string FilePath
    {
        get;
        init;
    }

    public required MetadataRestoreOutcome Outcome
    {
        get;
        init;
    }

    /// <summary>
    /// Stays null unless it is set at creation.
    /// </summary>
    public string? Message
    {
        get;
        init;
    }
}
