using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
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
    }

    public byte[]? Get(string key)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var node))
                return null;
            _recency.Remove(node);
            _recency.AddFirst(node);
            return node.Value.Value;
        }
    }

    public void Set(string key, byte[] value)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(value);
        lock (_gate)
        {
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
            }
        }
    }

    public bool Contains(string key)
    {
        lock (_gate) return _entries.ContainsKey(key);
    }

    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
            _recency.Clear();
            _bytes = 0;
        }
    }

    public IReadOnlyList<MemoryComponentSnapshot> GetMemorySnapshots()
    {
        lock (_gate)
        {
            return
            [
                new MemoryComponentSnapshot("cache.thumbnail_bytes", MemoryMeasurementKind.Managed, _bytes, _entries.Count,
                    new Dictionary<string, long> { ["budget_bytes"] = _budgetBytes }),
            ];
        }
    }
}
