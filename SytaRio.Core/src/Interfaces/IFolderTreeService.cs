using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>Supplies the folder tree's nodes, including network resources the user added by hand.</summary>
public interface IFolderTreeService
{
    /// <summary>Raised when network discovery has found or lost servers.</summary>
    event EventHandler? NetworkDiscoveryUpdated;

    /// <summary>The tree's top level: the volumes and the network group.</summary>
    Task<IReadOnlyList<FolderNode>> LoadRootsAsync(CancellationToken ct = default);

    Task<IReadOnlyList<FolderNode>> GetTreeChildrenAsync(string folderPath, CancellationToken ct = default);

    Task<IReadOnlyList<FolderNode>> GetChildrenAsync(string folderPath, CancellationToken ct = default);

    Task EnsureManualNetworkResourceAsync(string path, CancellationToken ct = default);

    Task RemoveManualNetworkResourceAsync(string path, CancellationToken ct = default);
}
