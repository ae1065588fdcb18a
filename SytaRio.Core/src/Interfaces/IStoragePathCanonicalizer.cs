namespace SytaRio.Core.Interfaces;

/// <summary>
/// Root-aware path/identity shim. Returns null when the path cannot be
/// canonicalized.
/// </summary>
public interface IStoragePathCanonicalizer
{
    /// <summary>
    /// Callers must handle null rather than falling back to the raw path.
    /// </summary>
    string? TryCanonicalize(string path);
}
