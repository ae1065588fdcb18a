/*
 * Runs a saliency ONNX model over a prepared BGR image and turns its output into a normalized
 * float mask plus a summary. AnalyzeAsync gets the model from the loader service, then on a
 * thread-pool task converts the image to RGB, resizes and normalizes it into an NCHW tensor, and
 * runs the session. It then min-max scales the first usable float output and resizes it to the
 * analysis size. The summary thresholds that mask to find the largest salient box, the coverage
 * share and the intensity-weighted centroid, with centred defaults when nothing is found.
 */
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace SytaRio.Services.VisualIntelligence;

internal sealed class SaliencyAnalysisService : ISaliencyAnalysisService
{
    /// <summary>
    /// Square side used when the model's input shape gives no fixed positive height and width.
    /// </summary>
    private const int DefaultInputSize = 320;
    private readonly IModelLoaderService _modelLoaderService;
    private readonly ILogger<SaliencyAnalysisService> _logger;

    public SaliencyAnalysisService(IModelLoaderService modelLoaderService, ILogger<SaliencyAnalysisService> logger)
    {
        _modelLoaderService = modelLoaderService;
        _logger = logger;
    }

    public async Task<SaliencyAnalysisResult> AnalyzeAsync(
        PreparedVisualAnalysisImage image,
        CancellationToken ct = default)
    {
        // The model is obtained asynchronously before the CPU-bound work, so the thread-pool task
        // only does preprocessing and inference.
        var loadedModel = await _modelLoaderService.GetOrLoadAsync("u2netp", ct).ConfigureAwait(false);

        // Cancellation is checked once when the task starts; once inference begins it runs to
        // completion.
        return await Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            // Only the model's first input is fed, and its metadata decides the tensor size.
            var inputName = loadedModel.Session.InputMetadata.Keys.First();
            var inputMetadata = loadedModel.Session.InputMetadata[inputName];
            var inputSize = ResolveInputSize(inputMetadata);

            using var rgb = new Mat();
            // The tensor fill below reads channel 0 as red, so the BGR source must be swapped
            // first.
            Cv2.CvtColor(image.BgrImage, rgb, ColorConversionCodes.BGR2RGB);

            var tensor = CreateSaliencyTensor(rgb, inputSize);
            var inputs = new[] { NamedOnnxValue.CreateFromTensor(inputName, tensor) };
            using var outputs = loadedModel.Session.Run(inputs);
            // The mask is resized to the analysis dimensions rather than the tensor size, so the
            // summary's pixel counts and fractions refer to the prepared image.
            using var saliencyMask = BuildSaliencyMask(outputs, image.AnalysisWidth, image.AnalysisHeight);
            var summary = BuildSummary(saliencyMask);

            _logger.LogInformation(
                "Visual saliency analysis completed. FilePath={FilePath} Coverage={CoverageRatio:F3}",
                image.FilePath,
                summary.CoverageRatio);

            // Cloned because saliencyMask is disposed when this lambda exits; the caller owns the
            // copy.
            return new SaliencyAnalysisResult
            {
                Mask = saliencyMask.Clone(),
                Summary = summary,
            };
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the last two dimensions of a 4-D input shape and returns the larger, so the tensor is
    /// always square: [1,3,288,352] gives 352, while a dynamic shape such as [1,3,-1,-1] falls back
    /// to 320.
    /// </summary>
    private static int ResolveInputSize(NodeMetadata metadata)
    {
        if (metadata.Dimensions.Length >= 4)
        {
            var height = metadata.Dimensions[^2];
            var width = metadata.Dimensions[^1];
            if (height > 0 && width > 0)
            {
                return Math.Max(height, width);
            }
        }

        return DefaultInputSize;
    }

    /// <summary>
    /// Area-resizes to a square of inputSize, ignoring aspect ratio, and writes each channel as
    /// (byte/255 - mean)/std into a [1,3,size,size] tensor; for example a red byte of 255 becomes
    /// (1 - 0.485)/0.229 ≈ 2.249.
    /// </summary>
    private static DenseTensor<float> CreateSaliencyTensor(Mat rgb, int inputSize)
    {
        using var resized = new Mat();
        Cv2.Resize(rgb, resized, new Size(inputSize, inputSize), 0, 0, InterpolationFlags.Area);

        var tensor = new DenseTensor<float>(new[] { 1, 3, inputSize, inputSize });
        var mean = new[] { 0.485f, 0.456f, 0.406f };
        var std = new[] { 0.229f, 0.224f, 0.225f };
        for (var y = 0; y < resized.Rows; y++)
        {
            for (var x = 0; x < resized.Cols; x++)
            {
                var pixel = resized.At<Vec3b>(y, x);
                tensor[0, 0, y, x] = ((pixel.Item0 / 255f) - mean[0]) / std[0];
                tensor[0, 1, y, x] = ((pixel.Item1 / 255f) - mean[1]) / std[1];
                tensor[0, 2, y, x] = ((pixel.Item2 / 255f) - mean[2]) / std[2];
            }
        }

        return tensor;
    }

    /// <summary>
    /// Uses the first output that reads as a float tensor with at least two dimensions; higher-rank
    /// outputs are read at batch 0, channel 0. If no output qualifies, an all-zero mask of the
    /// target size is returned. The returned Mat belongs to the caller.
    /// </summary>
    private static Mat BuildSaliencyMask(IReadOnlyCollection<DisposableNamedOnnxValue> outputs, int targetWidth, int targetHeight)
    {
        foreach (var output in outputs)
        {
            if (!TryGetFloatTensor(output, out var tensor))
            {
                continue;
            }

            var dims = tensor!.Dimensions.ToArray();
            if (dims.Length < 2)
            {
                continue;
            }

            int height;
            int width;
            Func<int, int, float> getValue;
            if (dims.Length >= 4)
            {
                height = dims[^2];
                width = dims[^1];
                getValue = (y, x) => tensor[0, 0, y, x];
            }
            else
            {
                height = dims[^2];
                width = dims[^1];
                getValue = (y, x) => tensor[y, x];
            }

            var rawMask = new Mat(height, width, MatType.CV_32FC1);
            try
            {
                var min = float.MaxValue;
                var max = float.MinValue;
                for (var y = 0; y < height; y++)
                {
                    for (var x = 0; x < width; x++)
                    {
                        var value = getValue(y, x);
                        rawMask.Set(y, x, value);
                        min = Math.Min(min, value);
                        max = Math.Max(max, value);
                    }
                }

                // Min-max scaling to [0,1]: raw values spanning 2..6 map as (v-2)/4, while a
                // constant output gets range 1e-5 and becomes all zeros instead of dividing by
                // zero.
                var range = Math.Max(1e-5f, max - min);
                using var normalized = new Mat(height, width, MatType.CV_32FC1);
                Cv2.Subtract(rawMask, new Scalar(min), normalized);
                Cv2.Divide(normalized, new Scalar(range), normalized);

                var final = new Mat();
                Cv2.Resize(normalized, final, new Size(targetWidth, targetHeight), 0, 0, InterpolationFlags.Linear);
                return final;
            }
            finally
            {
                // rawMask is released on both the return and exception paths; normalized is
                // released by its using.
                rawMask.Dispose();
            }
        }

        return new Mat(targetHeight, targetWidth, MatType.CV_32FC1, Scalar.All(0));
    }

    /// <summary>
    /// Any exception from AsTensor&lt;float&gt; is treated as a non-float output, so the caller
    /// skips that output.
    /// </summary>
    private static bool TryGetFloatTensor(DisposableNamedOnnxValue output, out Tensor<float>? tensor)
    {
        try
        {
            tensor = output.AsTensor<float>();
            return true;
        }
        catch
        {
            tensor = null;
            return false;
        }
    }

    private static VisualSaliencySummary BuildSummary(Mat mask)
    {
        using var binary = new Mat();
        // Pixels above 0.55 become 1 and the rest 0; scaling by 255 then gives the 8-bit image
        // that FindContours needs.
        Cv2.Threshold(mask, binary, 0.55, 1, ThresholdTypes.Binary);
        using var binary8U = new Mat();
        binary.ConvertTo(binary8U, MatType.CV_8UC1, 255, 0);

        Cv2.FindContours(binary8U, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        var normalizedRect = FindDominantRect(contours, mask.Width, mask.Height);
        // Coverage is the fraction of pixels above the threshold, floored at one pixel, so an
        // empty mask reports 1/(width*height) rather than 0.
        var coverageRatio = (float)Math.Max(1, Cv2.CountNonZero(binary8U)) / (mask.Width * mask.Height);
        // Moments are taken on the continuous mask, so the centroid is weighted by saliency: on a
        // 100-wide mask, M10/M00 = 25 gives X = 0.25. A near-zero total mass falls back to the
        // image centre.
        var moments = Cv2.Moments(mask);
        var centroid = moments.M00 > 1e-4
            ? new NormalizedPoint
            {
                X = Math.Clamp((float)(moments.M10 / moments.M00 / mask.Width), 0, 1),
                Y = Math.Clamp((float)(moments.M01 / moments.M00 / mask.Height), 0, 1),
            }
            : new NormalizedPoint { X = 0.5f, Y = 0.5f };

        return new VisualSaliencySummary
        {
            DominantRegion = normalizedRect,
            Centroid = centroid,
            CoverageRatio = coverageRatio,
        };
    }

    /// <summary>
    /// Picks the contour whose bounding box has the largest area and expresses it as fractions of
    /// the mask size; with no contours or a degenerate box it returns the centred box covering the
    /// middle 60% in each direction.
    /// </summary>
    private static NormalizedRect FindDominantRect(Point[][] contours, int width, int height)
    {
        if (contours.Length == 0)
        {
            return new NormalizedRect { X = 0.2f, Y = 0.2f, Width = 0.6f, Height = 0.6f };
        }

        var best = contours
            .Select(Cv2.BoundingRect)
            .OrderByDescending(rect => rect.Width * rect.Height)
            .FirstOrDefault();
        if (best.Width <= 0 || best.Height <= 0)
        {
            return new NormalizedRect { X = 0.2f, Y = 0.2f, Width = 0.6f, Height = 0.6f };
        }

        return new NormalizedRect
        {
            X = Math.Clamp((float)best.X / Math.Max(1, width), 0, 1),
            Y = Math.Clamp((float)best.Y / Math.Max(1, height), 0, 1),
            Width = Math.Clamp((float)best.Width / Math.Max(1, width), 0, 1),
            Height = Math.Clamp((float)best.Height / Math.Max(1, height), 0, 1),
        };
    }
}
