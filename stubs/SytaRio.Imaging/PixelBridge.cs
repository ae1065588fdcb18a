// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SytaRio.Services.Imaging.PixelFormats;
using IS = SixLabors.ImageSharp;

namespace SytaRio.Services.Imaging;

/// <summary>
/// Ties each pixel type of this library to its ImageSharp counterpart of the same memory layout,
/// so pixel memory is shared between the two by reinterpreting it.
/// </summary>
internal abstract class PixelBridge<TPixel>
    where TPixel : unmanaged, IPixel<TPixel>
{
    public static readonly PixelBridge<TPixel> Instance = Create();

    public abstract IS.Image Create(IS.Configuration configuration, int width, int height);

    public abstract IS.Image LoadPixelData(IS.Configuration configuration, ReadOnlySpan<TPixel> pixels, int width, int height);

    public abstract IS.Image WrapMemory(IS.Configuration configuration, Memory<TPixel> pixels, int width, int height);

    public abstract IS.Image CloneAs(IS.Image image, IS.Configuration configuration);

    public abstract Span<TPixel> GetRowSpan(IS.Image image, int y);

    public abstract bool TryGetSinglePixelMemory(IS.Image image, out Memory<TPixel> memory);

    private static PixelBridge<TPixel> Create()
    {
        Type sharpType = typeof(TPixel).Name switch
        {
            nameof(Rgb24) => typeof(IS.PixelFormats.Rgb24),
            nameof(Rgba32) => typeof(IS.PixelFormats.Rgba32),
            nameof(Bgra32) => typeof(IS.PixelFormats.Bgra32),
            nameof(L8) => typeof(IS.PixelFormats.L8),
            nameof(Rgb48) => typeof(IS.PixelFormats.Rgb48),
            _ => throw new NotSupportedException($"Pixel type {typeof(TPixel).Name} has no ImageSharp counterpart.")
        };
        return (PixelBridge<TPixel>)Activator.CreateInstance(typeof(PixelBridge<,>).MakeGenericType(typeof(TPixel), sharpType))!;
    }
}

/// <summary>The bridge for one pair of same-layout pixel types.</summary>
internal sealed class PixelBridge<TPixel, TSharp> : PixelBridge<TPixel>
    where TPixel : unmanaged, IPixel<TPixel>
    where TSharp : unmanaged, IS.PixelFormats.IPixel<TSharp>
{
    public PixelBridge()
    {
        if (Unsafe.SizeOf<TPixel>() != Unsafe.SizeOf<TSharp>())
            throw new InvalidOperationException($"{typeof(TPixel).Name} and {typeof(TSharp).Name} differ in size.");
    }

    public override IS.Image Create(IS.Configuration configuration, int width, int height)
        => new IS.Image<TSharp>(configuration, width, height);

    public override IS.Image LoadPixelData(IS.Configuration configuration, ReadOnlySpan<TPixel> pixels, int width, int height)
        => IS.Image.LoadPixelData(configuration, MemoryMarshal.Cast<TPixel, TSharp>(pixels), width, height);

    public override IS.Image WrapMemory(IS.Configuration configuration, Memory<TPixel> pixels, int width, int height)
        => IS.Image.WrapMemory(configuration, new CastMemoryManager<TPixel, TSharp>(pixels).Memory, width, height);

    public override IS.Image CloneAs(IS.Image image, IS.Configuration configuration)
        => image.CloneAs<TSharp>(configuration);

    public override Span<TPixel> GetRowSpan(IS.Image image, int y)
        => MemoryMarshal.Cast<TSharp, TPixel>(IS.Advanced.AdvancedImageExtensions.DangerousGetPixelRowMemory((IS.Image<TSharp>)image, y).Span);

    public override bool TryGetSinglePixelMemory(IS.Image image, out Memory<TPixel> memory)
    {
        if (((IS.Image<TSharp>)image).DangerousTryGetSinglePixelMemory(out Memory<TSharp> sharpMemory))
        {
            memory = new CastMemoryManager<TSharp, TPixel>(sharpMemory).Memory;
            return true;
        }

        memory = default;
        return false;
    }
}

/// <summary>Views a block of one unmanaged type as another of the same size.</summary>
internal sealed class CastMemoryManager<TFrom, TTo> : MemoryManager<TTo>
    where TFrom : unmanaged
    where TTo : unmanaged
{
    private readonly Memory<TFrom> source;

    public CastMemoryManager(Memory<TFrom> source) => this.source = source;

    public override Span<TTo> GetSpan() => MemoryMarshal.Cast<TFrom, TTo>(source.Span);

    public override MemoryHandle Pin(int elementIndex = 0)
        => source.Slice(elementIndex * Unsafe.SizeOf<TTo>() / Unsafe.SizeOf<TFrom>()).Pin();

    public override void Unpin()
    {
    }

    protected override void Dispose(bool disposing)
    {
    }
}
