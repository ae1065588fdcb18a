using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// ResumeMoveAsync faults with NotSupportedException unless overridden. Only an overriding
/// implementation can complete a journaled move. That move is identified by expectedSourceSha256.
/// </summary>
public interface IFileTransferService
{
    Task<FileRenameResult> RenameAsync(string sourcePath, string newFileName, CancellationToken ct = default);
    Task<FileTransferBatchResult> TransferAsync(
        IReadOnlyList<string> sourcePaths,
        string targetFolder,
        bool move,
        IProgress<FileTransferProgressUpdate>? progress = null,
        CancellationToken ct = default);
    Task<SeparateRawsResult> SeparateRawsAsync(string sourceFolder, IProgress<int>? progress = null, CancellationToken ct = default);
    Task<SeparateRawsAnalysis> AnalyzeSeparateRawsAsync(string sourceFolder, CancellationToken ct = default);

    /// <summary>
    /// Completes a previously started move from <paramref name="sourcePath"/> to <paramref name="targetPath"/>.
    /// The default implementation reports that replaying moves is not supported.
    /// </summary>
    Task<FileTransferBatchResult> ResumeMoveAsync(
        string sourcePath,
        string targetPath,
        string expectedSourceSha256,
        CancellationToken ct = default)
        => Task.FromException<FileTransferBatchResult>(new NotSupportedException(
            "This transfer service cannot replay journaled moves."));
}
