/*
 * Disposable cache mapping Rgba32 colors to short indices; the generic form lets a struct
 * implementation be built statically from a memory allocator.
 */
using SytaRio.Services.Imaging.Memory;
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.Imaging.Processing.Processors.Quantization;

internal interface IColorIndexCache : IDisposable
{
   bool TryAdd(Rgba32 color, short value);

   bool TryGetValue(Rgba32 color, out short value);

   void Clear();
}

internal interface IColorIndexCache<T> : IColorIndexCache where T : struct, IColorIndexCache
{
   static abstract T Create(MemoryAllocator allocator);
}
