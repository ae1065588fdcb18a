using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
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
    }

    public byte[]? Get(string key)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var node))
            {
                return null;
            }

            _order.Remove(node);
            _order.AddFirst(node);
            return node.Value.Value;
        }
    }

    public void Set(string key, byte[] value)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(value);
        lock (_gate)
        {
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
            }
        }
    }

    public bool Contains(string key)
    {
        lock (_gate)
        {
            return _entries.ContainsKey(key);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
            _order.Clear();
            _bytes = 0;
        }
    }

    public IReadOnlyList<MemoryComponentSnapshot> GetMemorySnapshots()
    {
        lock (_gate)
        {
            return
            [
                new MemoryComponentSnapshot(
                    "cache.thumbnail.memory",
                    MemoryMeasurementKind.Managed,
                    _bytes,
                    _entries.Count,
                    new Dictionary<string, long> { ["capacity_bytes"] = _capacityBytes }),
            ];
        }
    }
}
