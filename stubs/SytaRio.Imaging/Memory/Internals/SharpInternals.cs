// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using System.Reflection;

namespace SytaRio.Services.Imaging.Memory.Internals;

/// <summary>
/// Reads ImageSharp 2.x's internal unmanaged-memory counters, which it keeps but does not make
/// public. A member missing from the loaded ImageSharp reads as zero.
/// </summary>
internal static class SharpInternals
{
    private const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly Assembly SharpAssembly = typeof(SixLabors.ImageSharp.Image).Assembly;

    internal static readonly Type? HandleType = SharpAssembly.GetType("SixLabors.ImageSharp.Memory.Internals.UnmanagedMemoryHandle");
    internal static readonly Type? PoolType = SharpAssembly.GetType("SixLabors.ImageSharp.Memory.Internals.UniformUnmanagedMemoryPool");

    internal static long ReadStatic(Type? type, string property)
        => type?.GetProperty(property, Any)?.GetValue(null) is { } value ? Convert.ToInt64(value) : 0;

    internal static object? ReadField(object target, string field) => target.GetType().GetField(field, Any)?.GetValue(target);

    internal static long ReadProperty(object target, string property)
        => target.GetType().GetProperty(property, Any)?.GetValue(target) is { } value ? Convert.ToInt64(value) : 0;

    /// <summary>The live pools ImageSharp tracks in its static AllPools list.</summary>
    internal static List<object> LivePools()
    {
        List<object> pools = [];
        if (PoolType?.GetField("AllPools", Any)?.GetValue(null) is not System.Collections.IEnumerable all)
        {
            return pools;
        }

        lock (all)
        {
            foreach (object? reference in all)
            {
                object?[] args = [null];
                if (reference?.GetType().GetMethod("TryGetTarget")?.Invoke(reference, args) is true && args[0] is { } pool)
                {
                    pools.Add(pool);
                }
            }
        }

        return pools;
    }
}
