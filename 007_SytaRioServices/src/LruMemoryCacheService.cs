using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
<<<<<<< HEAD
/// In-memory cache of rendered thumbnail bytes with least-recently-used eviction once the byte
/// budget is exceeded. Thread-safe.
/// </summary>
public sealed class LruMemoryCacheService : IMemoryCacheService, IMemoryDiagnosticsSource
{
    /// <summary>
    /// Default budget for the cached bytes.
    /// </summary>
    public const long DefaultCapacityBytes = 256L * 1024 * 1024;

    private readonly Lock _gate = new();
    private readonly Dictionary<string, LinkedListNode<(string Key, byte[] Value)>> _entries = new(StringComparer.Ordinal);
    private readonly LinkedList<(string Key, byte[] Value)> _order = new();
    private readonly long _capacityBytes;
    private long _bytes;

    public LruMemoryCacheService(long capacityBytes = DefaultCapacityBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacityBytes);
        _capacityBytes = capacityBytes;
    }

    public long MemoryBytes
    {
        get { lock (_gate) { return _bytes; } }
=======
/// Rendered thumbnail bytes kept in memory up to a byte budget; once the budget is passed the
/// least recently used entries go first. Reports its size to the memory diagnostics.
/// </summary>
public sealed class LruMemoryCacheService : IMemoryCacheService, IMemoryDiagnosticsSource
{
    private const long DefaultBudgetBytes = 64L * 1024 * 1024;

    private readonly Lock _gate = new();
    private readonly long _budgetBytes;
    private readonly Dictionary<string, LinkedListNode<(string Key, byte[] Value)>> _entries = new(StringComparer.Ordinal);
    private readonly LinkedList<(string Key, byte[] Value)> _recency = new();
    private long _bytes;

    public LruMemoryCacheService(long budgetBytes = DefaultBudgetBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(budgetBytes);
        _budgetBytes = budgetBytes;
>>>>>>> svc-engine
    }

    public byte[]? Get(string key)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var node))
<<<<<<< HEAD
            {
                return null;
            }

            _order.Remove(node);
            _order.AddFirst(node);
=======
                return null;
            _recency.Remove(node);
            _recency.AddFirst(node);
>>>>>>> svc-engine
            return node.Value.Value;
        }
    }

    public void Set(string key, byte[] value)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(value);
        lock (_gate)
        {
<<<<<<< HEAD
            if (_entries.TryGetValue(key, out var existing))
            {
                _bytes -= existing.Value.Value.Length;
                _order.Remove(existing);
                _entries.Remove(key);
            }

            // An entry larger than the whole budget is not kept.
            if (value.LongLength > _capacityBytes)
            {
                return;
            }

            var node = _order.AddFirst((key, value));
            _entries[key] = node;
            _bytes += value.LongLength;
            while (_bytes > _capacityBytes && _order.Last is { } last)
            {
                _order.RemoveLast();
                _entries.Remove(last.Value.Key);
                _bytes -= last.Value.Value.LongLength;
=======
            if (_entries.Remove(key, out var existing))
            {
                _recency.Remove(existing);
                _bytes -= existing.Value.Value.Length;
            }
            // An entry larger than the whole budget is not kept at all.
            if (value.Length > _budgetBytes)
                return;
            _entries[key] = _recency.AddFirst((key, value));
            _bytes += value.Length;
            while (_bytes > _budgetBytes && _recency.Last is { } oldest)
            {
                _recency.RemoveLast();
                _entries.Remove(oldest.Value.Key);
                _bytes -= oldest.Value.Value.Length;
>>>>>>> svc-engine
            }
        }
    }

    public bool Contains(string key)
    {
<<<<<<< HEAD
        lock (_gate)
        {
            return _entries.ContainsKey(key);
        }
=======
        lock (_gate) return _entries.ContainsKey(key);
>>>>>>> svc-engine
    }

    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
<<<<<<< HEAD
            _order.Clear();
=======
            _recency.Clear();
>>>>>>> svc-engine
            _bytes = 0;
        }
    }

    public IReadOnlyList<MemoryComponentSnapshot> GetMemorySnapshots()
    {
        lock (_gate)
        {
            return
            [
<<<<<<< HEAD
                new MemoryComponentSnapshot(
                    "cache.thumbnail.memory",
                    MemoryMeasurementKind.Managed,
                    _bytes,
                    _entries.Count,
                    new Dictionary<string, long> { ["capacity_bytes"] = _capacityBytes }),
=======
                new MemoryComponentSnapshot("cache.thumbnail_bytes", MemoryMeasurementKind.Managed, _bytes, _entries.Count,
                    new Dictionary<string, long> { ["budget_bytes"] = _budgetBytes }),
>>>>>>> svc-engine
            ];
        }
    }
}
