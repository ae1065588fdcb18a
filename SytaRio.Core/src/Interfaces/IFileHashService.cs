/*
 * Computes a content hash and a pixel hash for a file, and either result may be null.
 */
namespace SytaRio.Core.Interfaces;

public interface IFileHashService
{
    Task<string?> ComputeContentHashAsync(string filePath, CancellationToken ct = default);
    Task<string?> ComputePixelHashAsync(string filePath, CancellationToken ct = default);
}
