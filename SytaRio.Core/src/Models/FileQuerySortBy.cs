/*
 * File query sort keys; FileName is zero, so it is the default key.
 */
namespace SytaRio.Core.Models;

public enum FileQuerySortBy
{
    FileName,
    RelativePath,
    FileSize,
    CreateDate,
    ModifyDate,
    DateTaken,
    Rating,
    FileType,
}
