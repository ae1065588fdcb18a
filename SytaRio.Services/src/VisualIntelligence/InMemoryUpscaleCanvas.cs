using System.Runtime.InteropServices;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Backed by an unmanaged native allocation so the large assembly canvas never sits on the
/// .NET garbage-collected heap.
/// </summary>
internal sealed unsafe class InMemoryUpscaleCanvas : PointerUpscaleCanvasBase
{
    private bool _disposed;

    public InMemoryUpscaleCanvas(int width, int height) : base(width, height)
    {
        // The length in bytes comes from the size checked by the base constructor, so the
        // allocation is never more than int.MaxValue × 3 bytes; zeroing it leaves rows that are
        // never written black.
        BasePointer = (byte*)NativeMemory.AllocZeroed((nuint)LengthBytes);
    }

    public override void Dispose()
    {
        // The flag and the null reset make a second Dispose a no-op instead of a double free.
        if (_disposed) return;
        _disposed = true;
        if (BasePointer != null)
        {
            NativeMemory.Free(BasePointer);
            BasePointer = null;
        }
    }
}
