/*
 * Presents an unmanaged pointer and element count as Memory<T> without copying; freeing that
 * memory is left to whoever allocated it.
 */
using System.Buffers;

namespace SytaRio.Services.VisualIntelligence;

internal sealed unsafe class PointerPixelMemoryManager<T> : MemoryManager<T> where T : unmanaged
{
    private readonly T* _pointer;
    private readonly int _length;

    public PointerPixelMemoryManager(void* pointer, int length)
    {
        _pointer = (T*)pointer;
        _length = length;
    }

    public override Span<T> GetSpan() => new(_pointer, _length);

    /// <summary>
    /// Unmanaged memory is never moved by the garbage collector, so pinning just returns the offset
    /// address and Unpin has nothing to undo.
    /// </summary>
    public override MemoryHandle Pin(int elementIndex = 0)
        => new(_pointer + elementIndex);

    public override void Unpin()
    {
    }

    protected override void Dispose(bool disposing)
    {
        // Owner owns the allocation.
    }
}
