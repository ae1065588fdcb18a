/*
 * Tracks the total byte size of arrays by object identity. Each distinct array counts toward Bytes
 * once, however often it is added, and its bytes come off the total only when every add has been
 * matched by a remove.
 */
using System.Runtime.CompilerServices;

namespace SytaRio.Services.Diagnostics;

/// <summary>
///  Reference-counted array accounting to avoid double-counting split halves that
///  share one retained backing array.
/// </summary>
internal sealed class ArrayPayloadAccounting<TElement> where TElement : unmanaged
{
    public ArrayPayloadAccounting(int elementSize)
    {
        this.elementSize = elementSize;
        // Reference equality keeps two separate arrays with equal contents as separate entries and
        // avoids hashing element data.
        references = new Dictionary<TElement[], int>(ReferenceEqualityComparer.Instance);
    }

    internal long Bytes { get; private set; }

    internal int ArrayCount => references.Count;

    internal void Add(TElement[] array)
    {
        if (references.TryGetValue(array, out int existing))
        {
            references[array] = existing + 1;
            return;
        }
        references[array] = 1;
        // Casting to long before multiplying avoids int overflow: 600,000,000 elements of size 4
        // give 2,400,000,000 bytes.
        Bytes += array.Length * (long)elementSize;
    }

    internal void Remove(TElement[] array)
    {
        // An array that was never added, or was already fully removed, leaves the counts and Bytes
        // unchanged.
        if (!references.TryGetValue(array, out int existing))
            return;
        if (existing > 1)
        {
            references[array] = existing - 1;
            return;
        }
        references.Remove(array);
        Bytes -= array.Length * (long)elementSize;
    }

    internal void Clear()
    {
        references.Clear();
        Bytes = 0;
    }

    private readonly int elementSize;
    private readonly Dictionary<TElement[], int> references;
}
