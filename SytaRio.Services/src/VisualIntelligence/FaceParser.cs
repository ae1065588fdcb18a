/*
 * Produces a per-pixel face mask for a face crop with the face_parsing_bisenet ONNX model,
 * returning null when the model is unregistered or inference fails. ParseFaceMask builds a
 * normalized 512x512 input tensor with BuildTensor, runs the session, takes the highest-scoring
 * class at each output pixel and writes 1 if that class is in the chosen set, else 0. Resample
 * then bilinearly scales that mask to the requested square size when the model's output size
 * differs.
 */
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Processing;
using SytaRio.Services.Imaging.PixelFormats;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SytaRio.Services.VisualIntelligence;

public sealed class FaceParser : IFaceParser
{
    /// <summary>Side length the face crop is resized to before inference.</summary>
    private const int InputSize = 512;

    /// <summary>
    /// Per-channel constants in R, G, B order, matching the channel order BuildTensor writes.
    /// </summary>
    private static readonly float[] Mean = [0.485f, 0.456f, 0.406f];
    private static readonly float[] Std = [0.229f, 0.224f, 0.225f];

    /// <summary>
    /// Class indices counted as face. SkinAndEyeClasses adds 4 and 5 and is used when includeEyes
    /// is true.
    /// </summary>
    private static readonly HashSet<int> SkinClasses = [1, 2, 3, 10, 11, 12, 13];

    private static readonly HashSet<int> SkinAndEyeClasses = [1, 2, 3, 4, 5, 10, 11, 12, 13];

    private readonly IModelLoaderService _modelLoaderService;
    private readonly IModelRegistry _modelRegistry;
    private readonly ILogger<FaceParser> _logger;

    public FaceParser(
        IModelLoaderService modelLoaderService,
        IModelRegistry modelRegistry,
        ILogger<FaceParser> logger)
    {
        _modelLoaderService = modelLoaderService;
        _modelRegistry = modelRegistry;
        _logger = logger;
    }

    public float[]? ParseFaceMask(
        RasterImage<Rgb24> faceCrop,
        int size,
        bool includeEyes,
        CancellationToken ct = default)
    {
        if (!_modelRegistry.ModelExists("face_parsing_bisenet"))
        {
            // Model missing — caller falls back to the elliptical mask.
            return null;
        }

        var skinClasses = includeEyes ? SkinAndEyeClasses : SkinClasses;
        try
        {
            // Blocks the calling thread until the loader's task completes.
            var loaded = _modelLoaderService.GetOrLoadAsync("face_parsing_bisenet", ct: ct).GetAwaiter().GetResult();
            var session = loaded.Session;
            // Only the first declared model input is fed.
            var inputName = session.InputMetadata.Keys.First();
            var inputTensor = BuildTensor(faceCrop);
            using var results = session.Run(
                [NamedOnnxValue.CreateFromTensor(inputName, inputTensor)]);

            var outputTensor = results.First().AsTensor<float>();
            var dims = outputTensor.Dimensions;
            // Output is read as [batch, class, height, width], and only batch 0 is used. Any other
            // rank yields null.
            if (dims.Length != 4)
            {
                return null;
            }

            var numClasses = dims[1];
            var outH = dims[2];
            var outW = dims[3];
            var coarseMask = new float[outW * outH];

            for (var y = 0; y < outH; y++)
            {
                for (var x = 0; x < outW; x++)
                {
                    // Argmax over classes starts from class 0, and the strict > means a tie keeps
                    // the lower class index.
                    var bestClass = 0;
                    var bestScore = outputTensor[0, 0, y, x];
                    for (var c = 1; c < numClasses; c++)
                    {
                        var score = outputTensor[0, c, y, x];
                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestClass = c;
                        }
                    }

                    coarseMask[y * outW + x] = skinClasses.Contains(bestClass) ? 1f : 0f;
                }
            }

            // The downstream pipeline expects a `size x size` soft mask; bilinearly resample
            // when the parser ran at a different resolution than the caller wants.
            return size == outW && size == outH
                ? coarseMask
                : Resample(coarseMask, outW, outH, size, size);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, not turned into a null mask, so callers can tell it apart
            // from a parsing failure.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, including model loading or session errors, is logged and reported
            // as null.
            _logger.LogWarning(
                ex,
                "Face parsing unavailable; falling back to an elliptical face mask.");
            return null;
        }
    }

    /// <summary>
    /// Resizes (bicubic) and normalizes the face crop into an NCHW tensor of 1x3x512x512:
    /// /255, ImageNet mean/std, contiguous float32.
    /// </summary>
    private static DenseTensor<float> BuildTensor(RasterImage<Rgb24> faceCrop)
    {
        // Stretch resizing ignores the crop's aspect ratio, so a non-square crop is distorted to
        // fill 512x512.
        using var resized = faceCrop.Clone(c =>
        {
            c.Resize(new ResizeOptions
            {
                Size = new Size(InputSize, InputSize),
                Mode = ResizeMode.Stretch,
                Sampler = KnownResamplers.Bicubic
            });
        });

        var tensor = new DenseTensor<float>([1, 3, InputSize, InputSize]);
        // Each pixel is scaled to 0..1, then has the mean subtracted and is divided by std per
        // channel. For example, R = 255 gives (1 − 0.485) / 0.229 ≈ 2.249.
        resized.ProcessRows(acc =>
        {
            for (var y = 0; y < InputSize; y++)
            {
                var row = acc.GetRowSpan(y);
                for (var x = 0; x < InputSize; x++)
                {
                    var pixel = row[x];
                    tensor[0, 0, y, x] = (pixel.R / 255f - Mean[0]) / Std[0];
                    tensor[0, 1, y, x] = (pixel.G / 255f - Mean[1]) / Std[1];
                    tensor[0, 2, y, x] = (pixel.B / 255f - Mean[2]) / Std[2];
                }
            }
        });

        return tensor;
    }

    /// <summary>Bilinear resampling of a 0..1 (or boolean 0/1) soft mask.</summary>
    private static float[] Resample(float[] src, int sw, int sh, int dw, int dh)
    {
        var result = new float[dw * dh];
        // The mapping aligns corner pixels: source index = dest index × (sw−1)/(dw−1). For sw = 4
        // and dw = 7 the scale is 0.5, so dx = 3 maps to fx = 1.5, blending columns 1 and 2
        // equally. A 1-pixel source gives scale 0, so every output copies it, and dw = 1 samples
        // only index 0.
        var scaleX = sw > 1 ? (float)(sw - 1) / Math.Max(1, dw - 1) : 0f;
        var scaleY = sh > 1 ? (float)(sh - 1) / Math.Max(1, dh - 1) : 0f;

        for (var dy = 0; dy < dh; dy++)
        {
            var fy = dy * scaleY;
            var y0 = (int)MathF.Floor(fy);
            // Clamping the upper neighbour keeps the last row and column inside the source.
            var y1 = Math.Min(sh - 1, y0 + 1);
            var wy = fy - y0;

            for (var dx = 0; dx < dw; dx++)
            {
                var fx = dx * scaleX;
                var x0 = (int)MathF.Floor(fx);
                var x1 = Math.Min(sw - 1, x0 + 1);
                var wx = fx - x0;

                var v00 = src[y0 * sw + x0];
                var v10 = src[y0 * sw + x1];
                var v01 = src[y1 * sw + x0];
                var v11 = src[y1 * sw + x1];
                result[dy * dw + dx] =
                    (v00 * (1 - wx) + v10 * wx) * (1 - wy)
                    + (v01 * (1 - wx) + v11 * wx) * wy;
            }
        }

        return result;
    }
}
