using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>Supplies the folder tree's nodes, including network resources the user added by hand.</summary>
public interface IFolderTreeService
{
    /// <summary>Raised when network discovery has found or lost servers.</summary>
    event EventHandler? NetworkDiscoveryUpdated;

    Task<IReadOnlyList<FolderNode>> GetChildrenAsync(string folderPath, CancellationToken ct = default);

    Task EnsureManualNetworkResourceAsync(string path, CancellationToken ct = default);

    Task RemoveManualNetworkResourceAsync(string path, CancellationToken ct = default);
}
