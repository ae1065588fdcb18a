/*
 * Two data sources; Original aliases FileSystem and Preview aliases Database.
 */
namespace SytaRio.Core.Models;

public enum DuplicateImageDataSource
{
    Database,
    FileSystem,
    Original = FileSystem,
    Preview = Database,
}
