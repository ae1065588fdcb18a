using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Provides read access to the cached global metadata context — the blurb every
/// generation call merges into its prompt.
/// </summary>
public interface IGlobalContextService
{
    /// <summary>Gets the cached global context blob, or the empty string when none has been saved.</summary>
    string GetContext();
    /// <summary>
    /// Async form of GetContext; like it, it yields the empty string when nothing has been saved.
    /// </summary>
    Task<string> GetContextAsync(CancellationToken ct = default);

    /// <summary>
    /// Re-reads the saved global context from the user's library, refreshing the in-memory
    /// cache. Call this after the setting has been written.
    /// </summary>
    Task ReloadAsync(CancellationToken ct = default);
}
