// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.Imaging;

/// <summary>A decoded image with pixels of type <typeparamref name="TPixel"/>.</summary>
public sealed class RasterImage<TPixel> : RasterImage
    where TPixel : unmanaged, IPixel<TPixel>
{
    public RasterImage(int width, int height)
        : this(RasterConfiguration.Default, width, height)
    {
    }

    public RasterImage(RasterConfiguration configuration, int width, int height)
        : base(PixelBridge<TPixel>.Instance.Create(configuration.Sharp, width, height), configuration)
    {
    }

    internal RasterImage(SixLabors.ImageSharp.Image sharp, RasterConfiguration configuration)
        : base(sharp, configuration)
    {
    }

    public TPixel this[int x, int y]
    {
        get => Row(y)[CheckX(x)];
        set => Row(y)[CheckX(x)] = value;
    }

    /// <summary>Runs <paramref name="processor"/> over the rows of the image.</summary>
    public void ProcessRows(PixelAccessorAction<TPixel> processor) => processor(new PixelAccessor<TPixel>(this));

    /// <summary>Copies every pixel, row after row, into <paramref name="destination"/>.</summary>
    public void CopyPixelsTo(Span<TPixel> destination)
    {
        if (destination.Length < Width * Height) throw new ArgumentOutOfRangeException(nameof(destination), "The destination is smaller than the image.");
        for (var y = 0; y < Height; y++) Row(y).CopyTo(destination.Slice(y * Width, Width));
    }

    public void CopyPixelsTo(TPixel[] destination) => CopyPixelsTo(destination.AsSpan());

    /// <summary>Copies every pixel, row after row, as packed bytes.</summary>
    public void CopyPixelsTo(Span<byte> destination) => CopyPixelsTo(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, TPixel>(destination));

    public bool DangerousTryGetSinglePixelMemory(out Memory<TPixel> memory)
        => PixelBridge<TPixel>.Instance.TryGetSinglePixelMemory(Sharp, out memory);

    public RasterImage<TPixel> Clone()
    {
        var clone = new RasterImage<TPixel>(PixelBridge<TPixel>.Instance.CloneAs(Sharp, Configuration.Sharp), Configuration);
        CopyExtraMetadataTo(clone);
        return clone;
    }

    internal override void RunProcessor(Processing.Processors.IImageProcessor processor, Rectangle rectangle)
    {
        using var specific = processor.CreatePixelSpecificProcessor(Configuration, this, rectangle);
        specific.Execute();
    }

    internal Span<TPixel> Row(int y)
    {
        if ((uint)y >= (uint)Height) throw new ArgumentOutOfRangeException(nameof(y));
        return PixelBridge<TPixel>.Instance.GetRowSpan(Sharp, y);
    }

    private int CheckX(int x) => (uint)x < (uint)Width ? x : throw new ArgumentOutOfRangeException(nameof(x));
}
