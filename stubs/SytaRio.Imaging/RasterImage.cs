// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.Imaging.Formats.Jpeg;
using SytaRio.Services.Imaging.Formats.Png;
using SytaRio.Services.Imaging.Formats.Webp;
using SytaRio.Services.Imaging.Metadata;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing;
using IS = SixLabors.ImageSharp;

namespace SytaRio.Services.Imaging;

/// <summary>
/// A decoded image of any pixel type (wraps an ImageSharp image; ImageSharp's Image&lt;T&gt; is
/// sealed, so this library's own types sit around it).
/// </summary>
public abstract class RasterImage : IDisposable
{
    private ImageMetadata? metadata;
    private ImageFrameCollection? frames;

    private protected RasterImage(IS.Image sharp, RasterConfiguration configuration)
    {
        Sharp = sharp;
        Configuration = configuration;
    }

    internal IS.Image Sharp { get; }

    internal RasterConfiguration Configuration { get; }

    public int Width => Sharp.Width;

    public int Height => Sharp.Height;

    public Size Size => new(Width, Height);

    public Rectangle Bounds => new(0, 0, Width, Height);

    /// <summary>The pixel type of the decoded image (for a non-generic load: the format's own).</summary>
    public PixelTypeInfo PixelType => new(Sharp.PixelType.BitsPerPixel);

    public ImageMetadata Metadata => metadata ??= new ImageMetadata(Sharp.Metadata);

    public ImageFrameCollection Frames => frames ??= new ImageFrameCollection(Sharp);

    /// <summary>A copy in another pixel type; metadata is copied too.</summary>
    public RasterImage<TPixel> ConvertPixels<TPixel>()
        where TPixel : unmanaged, IPixel<TPixel>
    {
        var converted = PixelBridge<TPixel>.Instance.CloneAs(Sharp, Configuration.Sharp);
        var result = new RasterImage<TPixel>(converted, Configuration);
        CopyExtraMetadataTo(result);
        return result;
    }

    /// <summary>Copies what only this library's metadata holds (cICP, source format).</summary>
    internal void CopyExtraMetadataTo(RasterImage target)
    {
        if (metadata is null) return;
        target.Metadata.CicpProfile = metadata.CicpProfile?.DeepClone();
        target.Metadata.SourceFormat = metadata.SourceFormat;
    }

    /// <summary>Runs one of this library's processors on the image (its pixel type must be known).</summary>
    internal virtual void RunProcessor(Processing.Processors.IImageProcessor processor, Rectangle rectangle)
        => throw new NotSupportedException("A processor needs an image of a known pixel type.");

    public void Save(string path) => IS.ImageExtensions.Save(Sharp, path);

    public void Save(string path, IImageEncoder encoder) => Encode(encoder, e => IS.ImageExtensions.Save(Sharp, path, e));

    public void Save(Stream stream, IImageEncoder encoder) => Encode(encoder, e => Sharp.Save(stream, e));

    public Task SaveAsync(string path, CancellationToken cancellationToken = default) => IS.ImageExtensions.SaveAsync(Sharp, path, cancellationToken);

    public Task SaveAsync(string path, IImageEncoder encoder, CancellationToken cancellationToken = default)
        => EncodeAsync(encoder, e => IS.ImageExtensions.SaveAsync(Sharp, path, e, cancellationToken));

    public Task SaveAsync(Stream stream, IImageEncoder encoder, CancellationToken cancellationToken = default)
        => EncodeAsync(encoder, e => Sharp.SaveAsync(stream, e, cancellationToken));

    public Task SaveAsJpegAsync(string path, JpegEncoder encoder, CancellationToken cancellationToken = default) => SaveAsync(path, encoder, cancellationToken);

    public Task SaveAsJpegAsync(Stream stream, JpegEncoder encoder, CancellationToken cancellationToken = default) => SaveAsync(stream, encoder, cancellationToken);

    public Task SaveAsPngAsync(string path, CancellationToken cancellationToken = default) => SaveAsync(path, new PngEncoder(), cancellationToken);

    public Task SaveAsPngAsync(Stream stream, CancellationToken cancellationToken = default) => SaveAsync(stream, new PngEncoder(), cancellationToken);

    public Task SaveAsPngAsync(string path, PngEncoder encoder, CancellationToken cancellationToken = default) => SaveAsync(path, encoder, cancellationToken);

    public Task SaveAsPngAsync(Stream stream, PngEncoder encoder, CancellationToken cancellationToken = default) => SaveAsync(stream, encoder, cancellationToken);

    public Task SaveAsWebpAsync(string path, WebpEncoder encoder, CancellationToken cancellationToken = default) => SaveAsync(path, encoder, cancellationToken);

    public Task SaveAsWebpAsync(Stream stream, WebpEncoder encoder, CancellationToken cancellationToken = default) => SaveAsync(stream, encoder, cancellationToken);

    /// <summary>ImageSharp 2.x encoders always write the metadata they know; SkipMetadata strips it for the encode.</summary>
    private void Encode(IImageEncoder encoder, Action<IS.Formats.IImageEncoder> save)
    {
        using var strip = encoder.SkipMetadata ? new MetadataStrip(Sharp) : null;
        save(encoder.ToSharp());
    }

    private async Task EncodeAsync(IImageEncoder encoder, Func<IS.Formats.IImageEncoder, Task> save)
    {
        using var strip = encoder.SkipMetadata ? new MetadataStrip(Sharp) : null;
        await save(encoder.ToSharp()).ConfigureAwait(false);
    }

    public void Dispose()
    {
        Sharp.Dispose();
        GC.SuppressFinalize(this);
    }

    // Loading ------------------------------------------------------------------------------

    public static RasterImage Load(string path) => Load(new ImageDecodeOptions(), path);

    public static RasterImage Load(byte[] bytes) => Load(new ImageDecodeOptions(), bytes);

    public static RasterImage Load(Stream stream) => Load(new ImageDecodeOptions(), stream);

    public static RasterImage Load(ImageDecodeOptions options, string path)
    {
        var image = IS.Image.Load(options.RasterConfiguration.Sharp, path, out var format);
        return Wrap(Decode(options, image), options.RasterConfiguration, format);
    }

    public static RasterImage Load(ImageDecodeOptions options, byte[] bytes)
    {
        var image = IS.Image.Load(options.RasterConfiguration.Sharp, bytes, out var format);
        return Wrap(Decode(options, image), options.RasterConfiguration, format);
    }

    public static RasterImage Load(ImageDecodeOptions options, Stream stream)
    {
        var image = IS.Image.Load(options.RasterConfiguration.Sharp, stream, out var format);
        return Wrap(Decode(options, image), options.RasterConfiguration, format);
    }

    public static RasterImage<TPixel> Load<TPixel>(string path) where TPixel : unmanaged, IPixel<TPixel>
        => Load<TPixel>(new ImageDecodeOptions(), path);

    public static RasterImage<TPixel> Load<TPixel>(byte[] bytes) where TPixel : unmanaged, IPixel<TPixel>
        => Load<TPixel>(new ImageDecodeOptions(), bytes);

    public static RasterImage<TPixel> Load<TPixel>(ImageDecodeOptions options, string path) where TPixel : unmanaged, IPixel<TPixel>
        => As<TPixel>(Load(options, path));

    public static RasterImage<TPixel> Load<TPixel>(ImageDecodeOptions options, byte[] bytes) where TPixel : unmanaged, IPixel<TPixel>
        => As<TPixel>(Load(options, bytes));

    public static Task<RasterImage> LoadAsync(Stream stream, CancellationToken cancellationToken = default)
        => LoadAsync(new ImageDecodeOptions(), stream, cancellationToken);

    public static Task<RasterImage> LoadAsync(string path, CancellationToken cancellationToken = default)
        => LoadAsync(new ImageDecodeOptions(), path, cancellationToken);

    public static async Task<RasterImage> LoadAsync(ImageDecodeOptions options, Stream stream, CancellationToken cancellationToken = default)
    {
        var (image, format) = await IS.Image.LoadWithFormatAsync(options.RasterConfiguration.Sharp, stream, cancellationToken).ConfigureAwait(false);
        return Wrap(Decode(options, image), options.RasterConfiguration, format);
    }

    public static async Task<RasterImage> LoadAsync(ImageDecodeOptions options, string path, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(path);
        return await LoadAsync(options, stream, cancellationToken).ConfigureAwait(false);
    }

    public static Task<RasterImage<TPixel>> LoadAsync<TPixel>(string path, CancellationToken cancellationToken = default)
        where TPixel : unmanaged, IPixel<TPixel>
        => LoadAsync<TPixel>(new ImageDecodeOptions(), path, cancellationToken);

    public static async Task<RasterImage<TPixel>> LoadAsync<TPixel>(ImageDecodeOptions options, string path, CancellationToken cancellationToken = default)
        where TPixel : unmanaged, IPixel<TPixel>
        => As<TPixel>(await LoadAsync(options, path, cancellationToken).ConfigureAwait(false));

    public static async Task<RasterImage<TPixel>> LoadAsync<TPixel>(ImageDecodeOptions options, Stream stream, CancellationToken cancellationToken = default)
        where TPixel : unmanaged, IPixel<TPixel>
        => As<TPixel>(await LoadAsync(options, stream, cancellationToken).ConfigureAwait(false));

    // Identifying ---------------------------------------------------------------------------

    public static RasterImageInfo Identify(string path) => Identify(new ImageDecodeOptions(), path);

    public static RasterImageInfo Identify(Stream stream) => Identify(new ImageDecodeOptions(), stream);

    public static RasterImageInfo Identify(ImageDecodeOptions options, string path)
    {
        using var stream = File.OpenRead(path);
        return Identify(options, stream);
    }

    public static RasterImageInfo Identify(ImageDecodeOptions options, byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        return Identify(options, stream);
    }

    public static RasterImageInfo Identify(ImageDecodeOptions options, Stream stream)
    {
        var start = stream.CanSeek ? stream.Position : 0;
        var info = IS.Image.Identify(options.RasterConfiguration.Sharp, stream, out var format);
        return RasterImageInfo.From(info, options, CountFrames(options, stream, start, format), format)
               ?? throw new IS.UnknownImageFormatException("The image format is not recognised.");
    }

    public static Task<RasterImageInfo> IdentifyAsync(string path, CancellationToken cancellationToken = default)
        => IdentifyAsync(new ImageDecodeOptions(), path, cancellationToken);

    public static async Task<RasterImageInfo> IdentifyAsync(ImageDecodeOptions options, string path, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(path);
        return await IdentifyAsync(options, stream, cancellationToken).ConfigureAwait(false);
    }

    public static Task<RasterImageInfo> IdentifyAsync(ImageDecodeOptions options, byte[] bytes, CancellationToken cancellationToken = default)
        => IdentifyAsync(options, new MemoryStream(bytes, writable: false), cancellationToken);

    public static async Task<RasterImageInfo> IdentifyAsync(ImageDecodeOptions options, Stream stream, CancellationToken cancellationToken = default)
    {
        var start = stream.CanSeek ? stream.Position : 0;
        var (info, format) = await IS.Image.IdentifyWithFormatAsync(options.RasterConfiguration.Sharp, stream, cancellationToken).ConfigureAwait(false);
        return RasterImageInfo.From(info, options, CountFrames(options, stream, start, format), format)
               ?? throw new IS.UnknownImageFormatException("The image format is not recognised.");
    }

    /// <summary>
    /// ImageSharp 2.x identification does not count frames: for the formats that can hold several
    /// (GIF, TIFF, WebP) the image is decoded to count them, up to the options' FrameLimit.
    /// </summary>
    private static int CountFrames(ImageDecodeOptions options, Stream stream, long start, IS.Formats.IImageFormat? format)
    {
        // In this stub the count goes above 1 only with a seekable stream, a FrameLimit above 1
        // and a GIF, TIFF or WebP format. For example, a 10-frame GIF read from a seekable stream
        // with FrameLimit 4 counts 4, and the same GIF from a non-seekable stream counts 1.
        if (options.FrameLimit <= 1 || !stream.CanSeek || format?.Name is not ("GIF" or "TIFF" or "Webp")) return 1;
        stream.Position = start;
        using var image = IS.Image.Load(options.RasterConfiguration.Sharp, stream);
        return (int)Math.Min(image.Frames.Count, options.FrameLimit);
    }

    // From pixels ---------------------------------------------------------------------------

    public static RasterImage<TPixel> FromPixels<TPixel>(ReadOnlySpan<TPixel> pixels, int width, int height)
        where TPixel : unmanaged, IPixel<TPixel>
        => new(PixelBridge<TPixel>.Instance.LoadPixelData(RasterConfiguration.Default.Sharp, pixels, width, height), RasterConfiguration.Default);

    public static RasterImage<TPixel> FromPixels<TPixel>(TPixel[] pixels, int width, int height)
        where TPixel : unmanaged, IPixel<TPixel>
        => FromPixels<TPixel>(new ReadOnlySpan<TPixel>(pixels), width, height);

    /// <summary>An image over packed pixel bytes (width * height * pixel size).</summary>
    public static RasterImage<TPixel> FromPixels<TPixel>(byte[] pixelBytes, int width, int height)
        where TPixel : unmanaged, IPixel<TPixel>
        => FromPixels(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, TPixel>(pixelBytes), width, height);

    /// <summary>An image that works on the caller's memory, which must outlive it.</summary>
    public static RasterImage<TPixel> WrapPixels<TPixel>(RasterConfiguration configuration, Memory<TPixel> pixels, int width, int height)
        where TPixel : unmanaged, IPixel<TPixel>
        => new(PixelBridge<TPixel>.Instance.WrapMemory(configuration.Sharp, pixels, width, height), configuration);

    public static RasterImage<TPixel> WrapPixels<TPixel>(Memory<TPixel> pixels, int width, int height)
        where TPixel : unmanaged, IPixel<TPixel>
        => WrapPixels(RasterConfiguration.Default, pixels, width, height);

    // Helpers -------------------------------------------------------------------------------

    /// <summary>Applies the options ImageSharp 2.x decoders lack to a freshly decoded image.</summary>
    private static IS.Image Decode(ImageDecodeOptions options, IS.Image image)
    {
        try
        {
            // Every frame is decoded before the extra frames are removed from the end. So with
            // FrameLimit 1, a 10-frame GIF is fully decoded and then 9 frames are dropped. A limit
            // below 1 is raised to 1.
            var limit = (int)Math.Max(1, Math.Min(options.FrameLimit, int.MaxValue));
            while (image.Frames.Count > limit) image.Frames.RemoveFrame(image.Frames.Count - 1);
            if (options.SkipMetadata) MetadataStrip.Clear(image);
            if (options.DecodeSize is { } size && (image.Width > size.Width || image.Height > size.Height))
            {
                IS.Processing.ProcessingExtensions.Mutate(image, options.RasterConfiguration.Sharp, c => IS.Processing.ResizeExtensions.Resize(c, new IS.Processing.ResizeOptions
                {
                    Mode = IS.Processing.ResizeMode.Max,
                    Size = size.ToSharp(),
                    Sampler = Resampler.ToSharp(options.Sampler)
                }));
            }

            return image;
        }
        catch
        {
            image.Dispose();
            throw;
        }
    }

    /// <summary>Wraps a decoded image in the generic type of its pixels, or keeps it opaque.</summary>
    private static RasterImage Wrap(IS.Image image, RasterConfiguration configuration, IS.Formats.IImageFormat? format)
    {
        var wrapped = Wrap(image, configuration);
        wrapped.Metadata.SourceFormat = ImageFormat.From(format);
        return wrapped;
    }

    /// <summary>
    /// Only these five pixel types get a RasterImage&lt;TPixel&gt;. Any other decoded pixel type,
    /// such as 16-bit grey, is kept as an OpaqueRasterImage here, whereas ImageSharp always decodes
    /// to some Image&lt;TPixel&gt;.
    /// </summary>
    internal static RasterImage Wrap(IS.Image image, RasterConfiguration configuration) => image switch
    {
        IS.Image<IS.PixelFormats.Rgb24> => new RasterImage<Rgb24>(image, configuration),
        IS.Image<IS.PixelFormats.Rgba32> => new RasterImage<Rgba32>(image, configuration),
        IS.Image<IS.PixelFormats.Bgra32> => new RasterImage<Bgra32>(image, configuration),
        IS.Image<IS.PixelFormats.L8> => new RasterImage<L8>(image, configuration),
        IS.Image<IS.PixelFormats.Rgb48> => new RasterImage<Rgb48>(image, configuration),
        _ => new OpaqueRasterImage(image, configuration)
    };

    private static RasterImage<TPixel> As<TPixel>(RasterImage image)
        where TPixel : unmanaged, IPixel<TPixel>
    {
        if (image is RasterImage<TPixel> typed) return typed;
        // A typed load first decodes in the format's own pixel type and then converts, so both
        // images are held until the first is disposed; ImageSharp's Load<TPixel> decodes straight
        // into TPixel.
        using (image) return image.ConvertPixels<TPixel>();
    }
}
