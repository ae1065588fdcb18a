/*
 * Runs one catalog model on a single source patch and scores its output against a bicubic upscale
 * of the same input. The patch is cropped, resized to a square tile and packed into a 1×3×H×W
 * float tensor with values in [0,1]. Only the session run is timed. The first output is converted
 * back to RGB, and the model image, the bicubic reference and the tile go to
 * AuditionMetricsCalculator. Any exception is logged at debug level and yields null.
 */
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Real per-patch audition upscaler: runs a catalog model over one source patch and
/// scores the output against a classical bicubic upscale of the same patch.
/// </summary>
public sealed class OnnxModelAuditionRunner : IModelAuditionRunner
{
    private readonly IModelLoaderService _modelLoader;
    private readonly ILogger<OnnxModelAuditionRunner> _logger;

    public OnnxModelAuditionRunner(IModelLoaderService modelLoader, ILogger<OnnxModelAuditionRunner> logger)
    {
        _modelLoader = modelLoader;
        _logger = logger;
    }

    public PatchMetrics? RunPatch(UpscaleModelProfile profile, RasterImage<Rgb24> source, PatchRegion patch)
    {
        try
        {
            // This blocks on the async loader, so load failures surface here and are handled by
            // the catch below.
            var session = _modelLoader.GetOrLoadAsync(profile.Id).GetAwaiter().GetResult().Session;
            var inputName = session.InputMetadata.Keys.First();
            var outputName = session.OutputMetadata.Keys.First();

            // The patch is cropped and then stretched to TileSize×TileSize, so a non-square patch
            // changes its aspect ratio.
            using var tile = source.Clone(ctx =>
            {
                ctx.Crop(new Imaging.Rectangle(patch.X, patch.Y, patch.Width, patch.Height));
                ctx.Resize(profile.TileSize, profile.TileSize);
            });
            var nchw = new DenseTensor<float>(new[] { 1, 3, profile.TileSize, profile.TileSize });
            tile.ProcessRows(acc =>
            {
                for (var y = 0; y < profile.TileSize; y++)
                {
                    var row = acc.GetRowSpan(y);
                    for (var x = 0; x < profile.TileSize; x++)
                    {
                        var p = row[x];
                        nchw[0, 0, y, x] = p.R / 255f;
                        nchw[0, 1, y, x] = p.G / 255f;
                        nchw[0, 2, y, x] = p.B / 255f;
                    }
                }
            });

            // The stopwatch wraps only session.Run, which leaves tensor packing and image
            // conversion out of the runtime.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            using var results = session.Run(new[] { NamedOnnxValue.CreateFromTensor(inputName, nchw) }, new[] { outputName });
            sw.Stop();

            var outTensor = results.First().AsTensor<float>();
            var dims = outTensor.Dimensions;
            // Output height and width are read from the last two dimensions, so the upscale factor
            // comes from the model itself; for example, a 64 tile through a 4x model yields
            // 256×256.
            var outH = dims[dims.Length - 2];
            var outW = dims[dims.Length - 1];
            var output = outTensor is DenseTensor<float> dense ? dense.Buffer.ToArray() : outTensor.ToArray();
            using var modelImg = ToImage(output, outH, outW);

            // The bicubic reference is stretched to exactly the model's output size, so the
            // overlap taken in Compute covers both images in full.
            using var classical = tile.Clone(ctx => ctx.Resize(new ResizeOptions
            {
                Size = new Imaging.Size(outW, outH),
                Sampler = KnownResamplers.Bicubic,
                Mode = ResizeMode.Stretch,
            }));
            return AuditionMetricsCalculator.Compute(modelImg, classical, tile, sw.Elapsed.TotalMilliseconds);
        }
        catch (System.Exception ex)
        {
            _logger.LogDebug(ex, "Audition could not run model {Model}.", profile.Id);
            return null;
        }
    }

    /// <summary>
    /// Reads channel-major planes at offsets 0, h·w and 2·h·w and ignores any data beyond the first
    /// three planes.
    /// </summary>
    private static RasterImage<Rgb24> ToImage(float[] nchw, int h, int w)
    {
        var hw = h * w;
        var img = new RasterImage<Rgb24>(w, h);
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var i = y * w + x;
                img[x, y] = new Rgb24(To8(nchw[i]), To8(nchw[hw + i]), To8(nchw[2 * hw + i]));
            }
        }
        return img;
    }

    /// <summary>
    /// Rounds half up and saturates, so 0.5 maps to 128, -0.1 maps to 0 and 1.2 maps to 255.
    /// </summary>
    private static byte To8(float v) => (byte)System.Math.Clamp((int)(v * 255f + 0.5f), 0, 255);
}
