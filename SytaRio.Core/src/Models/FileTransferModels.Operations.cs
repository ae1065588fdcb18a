using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SytaRio.Core.Models;

/// <summary>Rename result payload, including sidecar follow-up status.</summary>
public sealed record FileRenameResult
{
    public required string RenamedPath { get; init; }
    public IReadOnlyList<string> SidecarPathsNeedingAttention { get; init; } = [];
}

/// <summary>Separate-raw transfer outcome with explicit sidecar failure details.</summary>
public sealed record SeparateRawsResult
{
    public int MovedCount { get; init; }
    /// <summary>Raw files whose XMP/sidecar did not follow.</summary>
    public IReadOnlyList<string> SidecarFailedSourcePaths { get; init; } = [];
    public bool WasCancelled { get; init; }
}

/// <summary>Builds the shared undo/log shape for image-transfer operations.</summary>
public static class FileTransferOperationPlan
{
    /// <summary>
    /// Plan kinds and item change kinds are separate sets of strings. Rename uses "Rename" in both,
    /// but a move plan is "FileMove" while its items are "Move".
    /// </summary>
    public const string RenameKind = "Rename";
    public const string MoveKind = "FileMove";
    public const string CopyKind = "FileCopy";
    public const string SeparateRawsKind = "SeparateRaws";
    public const string RenameChangeKind = "Rename";
    public const string MoveChangeKind = "Move";
    public const string CopyChangeKind = "Copy";
    /// <summary>
    /// Passes ArrivesAsItself but not IsRelocation. IsRelocation compares ordinally while
    /// ArrivesAsItself ignores case, so "move" passes only the latter.
    /// </summary>
    public const string UpscaleOverwriteChangeKind = "UpscaleOverwrite";

    /// <summary>
    /// ScopeRoot is the source's directory, and Path.GetDirectoryName returns null for a root path.
    /// </summary>
    public static OperationPlan ForRename(string sourcePath, string targetPath) => new()
    {
        Kind = RenameKind,
        Origin = OperationOrigin.User,
        ScopeRoot = Path.GetDirectoryName(sourcePath),
        Items = [new OperationItemPlan
        {
            ChangeKind = RenameChangeKind,
            SourcePath = sourcePath,
            TargetPath = targetPath,
            RelativePath = Path.GetFileName(sourcePath)
        }]
    };

    /// <summary>
    /// Only moves are marked undoable. Items get no TargetPath: ScopeRoot holds the destination
    /// folder and RelativePath keeps just the file name. An empty list yields a plan with no items.
    /// </summary>
    public static OperationPlan ForTransfer(IReadOnlyList<string> sourcePaths, string targetFolder, bool move) => new()
    {
        Kind = move ? MoveKind : CopyKind,
        Origin = OperationOrigin.User,
        ScopeRoot = targetFolder,
        IsUndoable = move,
        Items = sourcePaths.Select(sourcePath => new OperationItemPlan
        {
            ChangeKind = move ? MoveChangeKind : CopyChangeKind,
            SourcePath = sourcePath,
            RelativePath = Path.GetFileName(sourcePath)
        }).ToList()
    };

    /// <summary>
    /// Items use the Move change kind, so IsRelocation and ArrivesAsItself both hold for them.
    /// </summary>
    public static OperationPlan ForSeparateRaws(string sourceFolder, IReadOnlyList<string> rawFilePaths) => new()
    {
        Kind = SeparateRawsKind,
        Origin = OperationOrigin.User,
        ScopeRoot = sourceFolder,
        Items = rawFilePaths.Select(sourcePath => new OperationItemPlan
        {
            ChangeKind = MoveChangeKind,
            SourcePath = sourcePath,
            RelativePath = Path.GetFileName(sourcePath)
        }).ToList()
    };

    /// <summary>A change whose destination is a real filesystem path — the only kind for which the current
    /// selection may be re-anchored. Import-only changes only MINT a target and must never move a user.</summary>
    public static bool IsRelocation(string? changeKind) =>
        string.Equals(changeKind, RenameChangeKind, System.StringComparison.Ordinal) ||
        string.Equals(changeKind, MoveChangeKind, System.StringComparison.Ordinal) ||
        string.Equals(changeKind, CopyChangeKind, System.StringComparison.Ordinal);

    /// <summary>True for changes whose item lands as itself: rename, move, copy and upscale overwrite (case-insensitive).</summary>
    public static bool ArrivesAsItself(string? changeKind) =>
        string.Equals(changeKind, RenameChangeKind, System.StringComparison.OrdinalIgnoreCase) ||
        string.Equals(changeKind, MoveChangeKind, System.StringComparison.OrdinalIgnoreCase) ||
        string.Equals(changeKind, CopyChangeKind, System.StringComparison.OrdinalIgnoreCase) ||
        string.Equals(changeKind, UpscaleOverwriteChangeKind, System.StringComparison.OrdinalIgnoreCase);
}
