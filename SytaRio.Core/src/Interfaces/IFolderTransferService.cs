using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>Copies, moves, deletes and renames whole folders, keeping their catalogs in step.</summary>
public interface IFolderTransferService
{
    Task<FolderTransferBatchResult> TransferWithResultAsync(IReadOnlyList<string> sourceFolders, string targetFolder, bool move, CancellationToken ct = default);

    Task DeleteAsync(IReadOnlyList<string> sourceFolders, bool permanentDelete, IProgress<FolderDeleteProgressInfo>? progress = null, CancellationToken ct = default);

    /// <summary>Returns the renamed folder's path.</summary>
    Task<string?> RenameAsync(string sourceFolder, string newFolderName, CancellationToken ct = default);
}
