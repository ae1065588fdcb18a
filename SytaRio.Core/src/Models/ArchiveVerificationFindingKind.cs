/*
 * Archive verification finding kinds; Changed is an alias of ChangedOutsideArchive.
 */
namespace SytaRio.Core.Models;

public enum ArchiveVerificationFindingKind
{
    ChangedOutsideArchive,
    MetadataOnly,
    PixelsChanged,
    Missing,
    Unreadable,
    Changed = ChangedOutsideArchive,
}
