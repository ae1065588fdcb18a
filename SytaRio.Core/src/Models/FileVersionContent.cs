/*
 * What a version holds; MetadataBlock and MetadataBlocks are distinct values.
 */
namespace SytaRio.Core.Models;

public enum FileVersionContent
{
    WholeFile,
    MetadataBlock,
    MetadataBlocks,
    Image,
}
