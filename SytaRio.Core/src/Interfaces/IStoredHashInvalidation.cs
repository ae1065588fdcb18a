namespace SytaRio.Core.Interfaces;

/// <summary>
/// Clears persisted content hashes after a sidecar's embedded payload changes.
/// The master image is deliberately out of scope for every implementation.
/// </summary>
public interface IStoredHashInvalidation
{
    /// <summary>
    /// Clears stored hashes for the file so they get recomputed; the master image hash is left
    /// alone.
    /// </summary>
    Task InvalidateFileHashesAsync(string filePath, CancellationToken ct = default);
}
