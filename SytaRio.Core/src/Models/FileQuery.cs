/*
 * Defines a mutable query over catalog files, with filters for folder, pattern, type, size, date,
 * rating, favorites and tags plus paging and sorting. Two copy helpers return a new query that
 * changes only paging or only folder scope. Scan results split scanned files into new, modified,
 * renamed and deleted sets, with a completion flag and stop reason.
 */
using System.Diagnostics.CodeAnalysis;

namespace SytaRio.Core.Models;

public sealed class FileQuery
{
    public Guid? CatalogId { get; set; }
    public string? SearchPattern { get; set; }
    public string? FolderPath { get; set; }
    public int Offset { get; set; }
    /// <summary>
    /// A page holds 100 items by default, and subfolders are included unless turned off.
    /// </summary>
    public int Limit { get; set; } = 100;
    public FileQuerySortBy SortBy { get; set; }
    public bool SortDescending { get; set; }
    public IReadOnlyList<string>? FileTypes { get; set; }
    public bool IncludeSubfolders { get; set; } = true;
    public long? MinFileSize { get; set; }
    public long? MaxFileSize { get; set; }
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    public IReadOnlyList<int>? Ratings { get; set; }
    public bool? FavoritesOnly { get; set; }
    public IReadOnlyList<string>? Tags { get; set; }

    /// <summary>
    /// Returns a new instance, but the FileTypes, Ratings and Tags lists are shared by reference
    /// with the source. For example, WithPaging(200, 100) keeps every filter and reads the third
    /// page of 100. A new property must be added here and in InFolder, or copies drop it.
    /// </summary>
    public FileQuery WithPaging(int offset, int limit) => new()
    {
        CatalogId = CatalogId,
        SearchPattern = SearchPattern,
        FolderPath = FolderPath,
        IncludeSubfolders = IncludeSubfolders,
        Offset = offset,
        Limit = limit,
        SortBy = SortBy,
        SortDescending = SortDescending,
        FileTypes = FileTypes,
        MinFileSize = MinFileSize,
        MaxFileSize = MaxFileSize,
        DateFrom = DateFrom,
        DateTo = DateTo,
        Ratings = Ratings,
        FavoritesOnly = FavoritesOnly,
        Tags = Tags
    };

    /// <summary>
    /// Keeps the current Offset and Limit rather than resetting them, and changes only FolderPath
    /// and IncludeSubfolders.
    /// </summary>
    public FileQuery InFolder(string path, bool includeSubfolders = true) => new()
    {
        CatalogId = CatalogId,
        SearchPattern = SearchPattern,
        FolderPath = path,
        IncludeSubfolders = includeSubfolders,
        Offset = Offset,
        Limit = Limit,
        SortBy = SortBy,
        SortDescending = SortDescending,
        FileTypes = FileTypes,
        MinFileSize = MinFileSize,
        MaxFileSize = MaxFileSize,
        DateFrom = DateFrom,
        DateTo = DateTo,
        Ratings = Ratings,
        FavoritesOnly = FavoritesOnly,
        Tags = Tags
    };
}

public sealed class FileScanResult
{
    public required IReadOnlyList<ScannedFile> New { get; init; }
    public required IReadOnlyList<ScannedFile> Modified { get; init; }
    public IReadOnlyList<RenamedFile> Renamed { get; init; } = [];
    public required IReadOnlyList<ScannedFile> Deleted { get; init; }
    /// <summary>
    /// Completed defaults to true, so a result that never sets it reads as a finished scan.
    /// </summary>
    public bool Completed { get; init; } = true;
    public FileScanStopReason StopReason { get; init; }
    public string? StopMessage { get; init; }
}

public sealed class RenamedFile
{
    public required string OldRelativePath { get; init; }
    public required string NewRelativePath { get; init; }
    /// <summary>The file's full path at its new place.</summary>
    public string? FilePath { get; init; }
}
