using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Resolves persistent application data paths without referencing WPF or Windows-only types.
/// </summary>
public interface IApplicationStoragePathResolver
{
    /// <summary>
    /// Returns the persistent data paths; platform code supplies the concrete locations.
    /// </summary>
    ApplicationStoragePaths ResolvePaths();
}
