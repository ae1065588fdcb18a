using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>Shared row/save behavior over a base pointer + pixel length; disposal is backend-specific.</summary>
internal abstract unsafe class PointerUpscaleCanvasBase : IUpscaleCanvas
{
    protected byte* BasePointer;

    /// <summary>
    /// The base constructor only checks the size and stores it; each subclass must set BasePointer
    /// before Row or Save is called.
    /// </summary>
    protected PointerUpscaleCanvasBase(int width, int height)
    {
        // The encodable image must fit in Int32 pixels (RasterImage<Rgb24> limit), which also bounds the allocation.
        if ((long)width * height > int.MaxValue)
            throw new InvalidOperationException("The upscaled image is too large to assemble (pixel count exceeds Int32 range).");
        Width = width;
        Height = height;
    }

    public int Width { get; }
    public int Height { get; }

    public Span<Rgb24> Row(int y)
        => new((void*)((nint)BasePointer + (nint)((long)y * Width * 3)), Width);

    public void Save(string path, IImageEncoder encoder)
    {
        // Wrap the canvas memory and encode it in one call; must NOT free the buffer (Dispose overridden in subclasses).
        using var wrapper = new PointerPixelMemoryManager<Rgb24>(BasePointer, Width * Height);
        using var image = RasterImage.WrapPixels<Rgb24>(RasterConfiguration.Default, wrapper.Memory, Width, Height);
        image.Save(path, encoder);
    }

    public abstract void Dispose();

    protected long LengthBytes => (long)Width * Height * 3;
}
