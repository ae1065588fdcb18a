// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Memory.Internals;

/// <summary>Process-wide figures of the image library's unmanaged buffer pools.</summary>
public static class UniformUnmanagedMemoryPool
{
    /// <summary>Bytes of the free buffers the pools keep for reuse.</summary>
    public static long TotalRetainedBytes
    {
        get
        {
            long bytes = 0;
            foreach (object pool in SharpInternals.LivePools())
            {
                long bufferLength = SharpInternals.ReadProperty(pool, "BufferLength");
                if (SharpInternals.ReadField(pool, "buffers") is not Array buffers || SharpInternals.ReadField(pool, "index") is not int rented)
                {
                    continue;
                }

                lock (buffers)
                {
                    for (int i = rented; i < buffers.Length; i++)
                    {
                        object? handle = buffers.GetValue(i);
                        if (handle is not null && handle.GetType().GetProperty("IsValid")?.GetValue(handle) is true)
                        {
                            bytes += bufferLength;
                        }
                    }
                }
            }

            return bytes;
        }
    }

    /// <summary>Most bytes the pools may hold.</summary>
    public static long TotalCapacityBytes
        => SharpInternals.LivePools().Sum(pool => SharpInternals.ReadProperty(pool, "Capacity") * SharpInternals.ReadProperty(pool, "BufferLength"));
}
