/*
 * Builds a binary skin mask (0 or 255 per pixel) covering the detected faces of an image.
 * CreateSkinMaskAsync first derives a face-region mask and a protected-feature mask from the
 * faces, and a colour-range skin mask limited to the face region. If the "face_parsing_bisenet"
 * model is available, it is run and its mask is used when its coverage of the face area is
 * plausible; otherwise the colour-range mask is used. Protected features are then cut out, and the
 * mask is smoothed by a morphological close followed by an open.
 */
using SytaRio.AI.Abstractions;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace SytaRio.Services.VisualIntelligence;

public sealed class FaceParsingSkinMaskService : IFaceParsingSkinMaskService
{
    private readonly IModelLoaderService _modelLoaderService;
    private readonly ILogger<FaceParsingSkinMaskService> _logger;

    public FaceParsingSkinMaskService(
        IModelLoaderService modelLoaderService,
        ILogger<FaceParsingSkinMaskService> logger)
    {
        _modelLoaderService = modelLoaderService;
        _logger = logger;
    }

    public async Task<FaceSkinMaskResult> CreateSkinMaskAsync(
        PreparedVisualAnalysisImage image,
        IReadOnlyList<VisualDetectedFace> faces,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        ct.ThrowIfCancellationRequested();

        // The colour-range mask is always computed because two of the three branches below depend
        // on it.
        using var faceMask = SkinRetouchGeometry.CreateFaceMask(image.BgrImage.Size(), faces);
        using var heuristicSkinMask = BuildHeuristicSkinMask(image.BgrImage, faceMask);
        using var protectedFeatureMask = SkinRetouchGeometry.CreateProtectedFeatureMask(image.BgrImage.Size(), faces);
        var usedFaceParsingModel = false;

        Mat parsedSkinMask;
        // The model path is taken only when the loader reports the model. A null result, an empty
        // mask, or implausible coverage all fall back to the colour-range mask.
        if (_modelLoaderService.ModelExists("face_parsing_bisenet"))
        {
            using var parsedMask = await TryCreateBiSeNetSkinMaskAsync(image, faceMask, ct).ConfigureAwait(false);
            if (parsedMask is not null && !parsedMask.Empty() && IsUsableParsedMask(parsedMask, faceMask))
            {
                // Cloned because parsedMask is disposed when this block ends. The clone is
                // modified in place below and returned to the caller.
                parsedSkinMask = parsedMask.Clone();
                usedFaceParsingModel = true;
            }
            else
            {
                parsedSkinMask = heuristicSkinMask.Clone();
            }
        }
        else
        {
            parsedSkinMask = heuristicSkinMask.Clone();
        }

        using var notProtected = new Mat();
        Cv2.BitwiseNot(protectedFeatureMask, notProtected);
        // Clears every skin pixel that falls inside a protected feature region, by ANDing with the
        // inverted protected mask.
        Cv2.BitwiseAnd(parsedSkinMask, notProtected, parsedSkinMask);

        using var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3));
        // Closing with a 3x3 ellipse fills one-pixel holes, and the open that follows removes
        // isolated specks. Running close first keeps small gaps from being widened by the open.
        Cv2.MorphologyEx(parsedSkinMask, parsedSkinMask, MorphTypes.Close, kernel, iterations: 1);
        Cv2.MorphologyEx(parsedSkinMask, parsedSkinMask, MorphTypes.Open, kernel, iterations: 1);

        // The caller owns both returned Mats. The protected mask is cloned because the local one
        // is disposed on return.
        return new FaceSkinMaskResult
        {
            SkinMask = parsedSkinMask,
            ProtectedFeatureMask = protectedFeatureMask.Clone(),
            UsedFaceParsingModel = usedFaceParsingModel
        };
    }

    /// <summary>
    /// Returns a face-limited model mask, or null on any failure. Cancellation is not caught, so it
    /// still propagates to the caller.
    /// </summary>
    private async Task<Mat?> TryCreateBiSeNetSkinMaskAsync(
        PreparedVisualAnalysisImage image,
        Mat faceMask,
        CancellationToken ct)
    {
        try
        {
            var loadedModel = await _modelLoaderService.GetOrLoadAsync("face_parsing_bisenet", ct).ConfigureAwait(false);
            // Only the first model input is used. Dimensions that are missing or non-positive
            // (dynamic axes) resolve to 512.
            var input = loadedModel.Session.InputMetadata.First();
            var dimensions = input.Value.Dimensions.ToArray();
            var inputHeight = ResolveInputDimension(dimensions, 2, 512);
            var inputWidth = ResolveInputDimension(dimensions, 3, 512);
            // A last dimension of 3 means NHWC layout, with H and W at indices 1 and 2. For
            // example, [1,-1,-1,3] becomes NHWC at 512x512, while [1,3,512,512] stays NCHW with H
            // and W read from indices 2 and 3.
            var channelsLast = dimensions.Length >= 4 && dimensions[^1] == 3;
            if (channelsLast)
            {
                inputHeight = ResolveInputDimension(dimensions, 1, 512);
                inputWidth = ResolveInputDimension(dimensions, 2, 512);
            }

            using var resized = new Mat();
            // Resizes straight to the model size without keeping the aspect ratio. The mask is
            // later resized back to the original size, so the stretching cancels out.
            Cv2.Resize(image.BgrImage, resized, new Size(inputWidth, inputHeight), interpolation: InterpolationFlags.Area);
            using var rgb = new Mat();
            Cv2.CvtColor(resized, rgb, ColorConversionCodes.BGR2RGB);

            var tensor = channelsLast
                ? new DenseTensor<float>([1, inputHeight, inputWidth, 3])
                : new DenseTensor<float>([1, 3, inputHeight, inputWidth]);
            FillImageTensor(rgb, tensor, channelsLast);

            var inputs = new List<Microsoft.ML.OnnxRuntime.NamedOnnxValue>
            {
                Microsoft.ML.OnnxRuntime.NamedOnnxValue.CreateFromTensor(input.Key, tensor)
            };
            using var results = loadedModel.Session.Run(inputs);
            // Only the first model output is read.
            var firstResult = results.First().AsTensor<float>();
            using var rawMask = ParseFaceParsingOutput(firstResult);
            if (rawMask.Empty())
            {
                return null;
            }

            var resizedMask = new Mat();
            // Nearest-neighbour interpolation keeps the mask strictly 0/255. The AND that follows
            // drops any pixels outside the face regions.
            Cv2.Resize(rawMask, resizedMask, image.BgrImage.Size(), interpolation: InterpolationFlags.Nearest);
            Cv2.BitwiseAnd(resizedMask, faceMask, resizedMask);
            return resizedMask;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(
                ex,
                "[PORTRAIT-RETOUCH] Face parsing model could not be used. Falling back to conservative skin mask. FilePath={FilePath}",
                image.FilePath);
            return null;
        }
    }

    /// <summary>
    /// Keeps pixels with Cr in 132–185 and Cb in 78–138 at any luma, then limits them to the face
    /// mask. Returns a new Mat that the caller must dispose.
    /// </summary>
    private static Mat BuildHeuristicSkinMask(Mat bgrImage, Mat faceMask)
    {
        using var ycrcb = new Mat();
        Cv2.CvtColor(bgrImage, ycrcb, ColorConversionCodes.BGR2YCrCb);
        using var rawMask = new Mat();
        Cv2.InRange(
            ycrcb,
            new Scalar(0, 132, 78),
            new Scalar(255, 185, 138),
            rawMask);
        var result = new Mat();
        Cv2.BitwiseAnd(rawMask, faceMask, result);
        return result;
    }

    private static bool IsUsableParsedMask(Mat parsedMask, Mat faceMask)
    {
        var parsedArea = Cv2.CountNonZero(parsedMask);
        var faceArea = Math.Max(1, Cv2.CountNonZero(faceMask));
        var ratio = parsedArea / (double)faceArea;
        // Accepts coverage strictly between 8% and 92% of the face area. With a face area of
        // 10000, 500 parsed pixels (0.05) are rejected and 5000 (0.5) are accepted. Max(1, …)
        // avoids division by zero when the face mask is empty.
        return ratio > 0.080 && ratio < 0.920;
    }

    private static int ResolveInputDimension(IReadOnlyList<int> dimensions, int index, int fallback)
    {
        if (dimensions.Count <= index)
        {
            return fallback;
        }

        var value = dimensions[index];
        // Non-positive values, such as -1 for dynamic axes, fall back.
        return value > 0 ? value : fallback;
    }

    /// <summary>
    /// Applies ImageNet mean/std normalisation per channel, so Item0 must be red. For example, a
    /// red value of 255 becomes (1 − 0.485) / 0.229 ≈ 2.249. The tensor's spatial size must equal
    /// the image size.
    /// </summary>
    private static void FillImageTensor(Mat rgbImage, DenseTensor<float> tensor, bool nhwc)
    {
        ReadOnlySpan<float> mean = [0.485f, 0.456f, 0.406f];
        ReadOnlySpan<float> std = [0.229f, 0.224f, 0.225f];
        for (var y = 0; y < rgbImage.Height; y++)
        {
            for (var x = 0; x < rgbImage.Width; x++)
            {
                // Assumes an 8-bit three-channel image.
                var pixel = rgbImage.At<Vec3b>(y, x);
                var values = new[]
                {
                    ((pixel.Item0 / 255f) - mean[0]) / std[0],
                    ((pixel.Item1 / 255f) - mean[1]) / std[1],
                    ((pixel.Item2 / 255f) - mean[2]) / std[2]
                };

                if (nhwc)
                {
                    tensor[0, y, x, 0] = values[0];
                    tensor[0, y, x, 1] = values[1];
                    tensor[0, y, x, 2] = values[2];
                }
                else
                {
                    tensor[0, 0, y, x] = values[0];
                    tensor[0, 1, y, x] = values[1];
                    tensor[0, 2, y, x] = values[2];
                }
            }
        }
    }

    /// <summary>
    /// Turns a model output into a skin mask, returning an empty Mat for unrecognised shapes; the
    /// caller then returns null. For 4D outputs, the layout is inferred from which axis is small
    /// (≤64) while the spatial axes exceed 16. When both layouts match, NCHW wins; for example,
    /// [1,19,512,512] is read as NCHW with 19 classes.
    /// </summary>
    private static Mat ParseFaceParsingOutput(Tensor<float> output)
    {
        var dims = output.Dimensions.ToArray();
        if (dims.Length == 4)
        {
            var nchw = dims[1] <= 64 && dims[2] > 16 && dims[3] > 16;
            var nhwc = dims[3] <= 64 && dims[1] > 16 && dims[2] > 16;
            if (!nchw && !nhwc)
            {
                return new Mat();
            }

            var classCount = nchw ? dims[1] : dims[3];
            var height = nchw ? dims[2] : dims[1];
            var width = nchw ? dims[3] : dims[2];
            if (classCount <= 0 || height <= 0 || width <= 0)
            {
                return new Mat();
            }

            var skinMask = new Mat(height, width, MatType.CV_8UC1, Scalar.Black);
            // A single channel is treated as a skin score, with values above 0.5 counted as skin.
            if (classCount == 1)
            {
                for (var y = 0; y < height; y++)
                {
                    for (var x = 0; x < width; x++)
                    {
                        var score = nchw ? output[0, 0, y, x] : output[0, y, x, 0];
                        if (score > 0.5f)
                        {
                            skinMask.Set(y, x, (byte)255);
                        }
                    }
                }

                return skinMask;
            }

            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var bestClass = 0;
                    var bestScore = float.NegativeInfinity;
                    // Per-pixel argmax over the classes, where only class 1 counts as skin.
                    // Because the comparison is strict, ties keep the lower class index.
                    for (var classIndex = 0; classIndex < classCount; classIndex++)
                    {
                        var score = nchw ? output[0, classIndex, y, x] : output[0, y, x, classIndex];
                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestClass = classIndex;
                        }
                    }

                    if (bestClass == 1)
                    {
                        skinMask.Set(y, x, (byte)255);
                    }
                }
            }

            return skinMask;
        }

        // A 3D output is read as a [1,H,W] label map, and labels that round to 1 are skin.
        if (dims.Length == 3)
        {
            var height = dims[1];
            var width = dims[2];
            var skinMask = new Mat(height, width, MatType.CV_8UC1, Scalar.Black);
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var value = (int)Math.Round(output[0, y, x]);
                    if (value == 1)
                    {
                        skinMask.Set(y, x, (byte)255);
                    }
                }
            }

            return skinMask;
        }

        // Any other rank is unrecognised.
        return new Mat();
    }
}
