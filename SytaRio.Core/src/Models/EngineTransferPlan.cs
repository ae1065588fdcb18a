
/*
 * Builds an OperationPlan for deleting files, either permanently or to the recycle bin, with one
 * Delete item per path. It also defines the result record listing the deleted paths, the failed
 * paths and the first error.
 */
namespace SytaRio.Core.Models;

public sealed record FileDeletionResult
{
    public required IReadOnlyList<string> DeletedPaths { get; init; }
    public required IReadOnlyList<string> FailedPaths { get; init; }
    public string? FirstError { get; init; }
}

public static class FileDeletionOperationPlan
{
    public const string PermanentKind = "FileDeletePermanent";
    public const string RecycleKind = "FileDeleteToRecycleBin";
    public const string ItemChangeKind = "Delete";

    public static OperationPlan ForFiles(
        IReadOnlyList<string> filePaths,
        bool permanent,
        string? scopeRoot = null)
        => new()
        {
            Kind = permanent ? PermanentKind : RecycleKind,
            Origin = OperationOrigin.User,
            ScopeRoot = scopeRoot ?? (filePaths.Count > 0 ? Path.GetDirectoryName(filePaths[0]) : null),
            IsUndoable = false,
            Items = filePaths.Select(filePath => new OperationItemPlan
            {
                ChangeKind = ItemChangeKind,
                SourcePath = filePath,
                RelativePath = Path.GetFileName(filePath)
            }).ToList()
        };
}
