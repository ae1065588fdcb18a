#nullable enable
using System.Numerics;

namespace SytaRio.Services;

/// <summary>Indexes 64-bit perceptual hashes by their four 16-bit blocks for bounded Hamming-radius lookups.</summary>
internal sealed class DuplicateImageHammingIndex
{
    private readonly Dictionary<ushort, List<int>>[] _blocks = [new(), new(), new(), new()];
    private readonly List<ulong> _hashes = [];

    /// <summary>Adds one hash and registers its position under each 16-bit block.</summary>
    public void Add(ulong hash)
    {
        // Positions are insertion order and match the index into _hashes, so callers can map
        // results back to their own list.
        var index = _hashes.Count;
        _hashes.Add(hash);
        for (var block = 0; block < 4; block++)
        {
            // Block 0 holds bits 0–15 and block 3 bits 48–63; the cast keeps only the low 16 bits
            // after the shift.
            var key = (ushort)(hash >> block * 16);
            if (!_blocks[block].TryGetValue(key, out var positions))
            {
                _blocks[block][key] = positions = [];
            }
            positions.Add(index);
        }
    }

    /// <summary>Returns the positions of hashes within the given Hamming radius.</summary>
    public IEnumerable<int> Find(ulong hash, int radius, CancellationToken ct = default)
    {
        // Radius is capped at 6 because candidates come only from blocks matching exactly or
        // within one bit; two bits per block across four blocks allows 8, so a hash 7 bits away
        // could be missed.
        if (radius is < 0 or > 6) throw new ArgumentOutOfRangeException(nameof(radius));
        foreach (var candidate in FindCandidates(hash, ct))
        {
            if (BitOperations.PopCount(hash ^ _hashes[candidate]) <= radius)
            {
                yield return candidate;
            }
        }
    }

    /// <summary>Returns each position whose block matches exactly or differs by one bit.</summary>
    internal IEnumerable<int> FindCandidates(ulong hash, CancellationToken ct = default)
    {
        // A hash can match in several blocks; the set makes each position appear once even though
        // the Hamming check runs per candidate.
        var visited = new HashSet<int>();
        for (var block = 0; block < 4; block++)
        {
            var key = (ushort)(hash >> block * 16);
            // Variant -1 probes the exact block, then 0–15 flip one bit each: 17 lookups per
            // block, 68 per query.
            for (var variant = -1; variant < 16; variant++)
            {
                ct.ThrowIfCancellationRequested();
                // The shift binds tighter than XOR, so this is key ^ (1 << variant).
                var probe = variant < 0 ? key : (ushort)(key ^ 1 << variant);
                if (_blocks[block].TryGetValue(probe, out var positions))
                {
                    foreach (var position in positions)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (visited.Add(position))
                        {
                            yield return position;
                        }
                    }
                }
            }
        }
    }
}
