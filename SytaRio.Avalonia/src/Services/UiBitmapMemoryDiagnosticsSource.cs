/*
 * Reports memory snapshots for UI bitmaps from a registry, which by default is one process-wide
 * instance. The static Track, ReleaseOwner and DisposeBitmap methods always write to that shared
 * registry, so an instance built with another registry reports nothing they record.
 */
using Avalonia.Media.Imaging;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Services;

public sealed class UiBitmapMemoryDiagnosticsSource : IMemoryDiagnosticsSource
{
    private static readonly UiBitmapMemoryRegistry Shared = new();
    private readonly UiBitmapMemoryRegistry registry;

    public UiBitmapMemoryDiagnosticsSource()
        : this(Shared)
    {
    }

    internal UiBitmapMemoryDiagnosticsSource(UiBitmapMemoryRegistry registry)
    {
        this.registry = registry;
    }

    public IReadOnlyList<MemoryComponentSnapshot> GetMemorySnapshots()
    {
        return registry.GetMemorySnapshots();
    }

    internal static void Track(object owner, UiBitmapComponent component, UiBitmapSlot slot, Bitmap bitmap)
    {
        Shared.SetSlot(owner, component, slot, bitmap);
    }

    internal static void ReleaseOwner(object owner)
    {
        Shared.ReleaseOwner(owner);
    }

    internal static void DisposeBitmap(Bitmap bitmap)
    {
        if (bitmap is null)
        {
            return;
        }
        // The disposal is recorded before Dispose is called; a null bitmap is ignored without
        // touching the registry.
        Shared.RecordDisposal(bitmap);
        bitmap.Dispose();
    }
}
