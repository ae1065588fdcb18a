using System.Threading;
using System.Threading.Tasks;
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>Resolves the first usable text from a live-file metadata snapshot
/// through the installed GeoNames or Marine runtime.</summary>
public interface IGeoPlaceResolverService
{
    /// <summary>
    /// Reads the live file's metadata snapshot itself before resolving.
    /// </summary>
    Task<GeoPlaceResolutionResult> ResolveAsync(
        string filePath,
        CancellationToken ct = default);

    /// <summary>
    /// Uses the caller's already-read metadata document instead of reading the file again.
    /// </summary>
    Task<GeoPlaceResolutionResult> ResolveAsync(
        string filePath,
        FileMetadataDocument metadataDocument,
        CancellationToken ct = default);
}
