namespace SytaRio.Core.Interfaces;

/// <summary>
/// In-memory cache for rendered thumbnail bytes, backed by a durable
/// persistent cache in Infrastructure.
/// <c>MemoryBytes</c> counts owned bytes enterable after a non-null lookup; gates
/// never touch descriptor-backed protected views. A stable descriptor's first
/// successful entry can overwrite same-origin bytes in place. Stable and restart
/// opaque bytes consume memory until explicitly evicted; no token conversion occurs.
/// Eviction is least-recently-used, driven by
/// <see cref="WorkingCache.EvictorId"/>.
/// </summary>
public interface IMemoryCacheService
{
    /// <summary>
    /// Returns null on a miss.
    /// </summary>
    byte[]? Get(string key);
    /// <summary>
    /// Stored entries stay in memory until explicitly evicted, with least-recently-used eviction.
    /// </summary>
    void Set(string key, byte[] value);
    /// <summary>
    /// Membership check that does not return the bytes.
    /// </summary>
    bool Contains(string key);
    /// <summary>
    /// Drops every in-memory entry.
    /// </summary>
    void Clear();
}
