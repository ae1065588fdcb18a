// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Memory.Internals;

/// <summary>Process-wide counters of the unmanaged buffers the image library holds.</summary>
public static class UnmanagedMemoryHandle
{
    /// <summary>Unmanaged handles allocated and not yet freed.</summary>
    public static int TotalOutstandingHandles => (int)SharpInternals.ReadStatic(SharpInternals.HandleType, "TotalOutstandingHandles");

    /// <summary>Allocations retried after an out-of-memory failure.</summary>
    public static long TotalOomRetries => SharpInternals.ReadStatic(SharpInternals.HandleType, "TotalOomRetries");

    /// <summary>
    /// Bytes of the buffers currently rented from the pools. ImageSharp 2.x keeps no byte count
    /// for handles allocated outside a pool, so those count in TotalOutstandingHandles only.
    /// </summary>
    public static long TotalOutstandingBytes
    {
        get
        {
            long bytes = 0;
            foreach (object pool in SharpInternals.LivePools())
            {
                if (SharpInternals.ReadField(pool, "index") is int rented)
                {
                    bytes += rented * SharpInternals.ReadProperty(pool, "BufferLength");
                }
            }

            return bytes;
        }
    }
}
