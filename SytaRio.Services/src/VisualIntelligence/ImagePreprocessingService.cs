/*
 * Loads images with OpenCV, turns them into float tensors for ONNX model input, and maps
 * normalized detector coordinates back to source pixels. CreateNormalizedTensor calls Resize and
 * then ConvertToRgb, disposes both intermediate Mats, and scales each byte to 0-1 before
 * subtracting the channel mean and dividing by the channel std. Each method that returns a Mat
 * allocates a new one, which the caller owns and must dispose. The denormalize methods clamp every
 * component to 0-1 before multiplying by the source size. The class holds no state.
 */
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using System.Runtime.CompilerServices;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// OpenCV-backed preprocessing helpers that keep model input shaping deterministic and reusable.
/// Normalized detector outputs are denormalized with image width/height before callers draw boxes or overlays.
/// </summary>
public sealed class ImagePreprocessingService : IImagePreprocessingService
{
    public Mat LoadColorImage(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // ImRead signals a missing or undecodable file by returning an empty Mat rather than
        // throwing, so the Empty check is the only failure signal here; Color mode yields
        // three-channel BGR.
        var mat = Cv2.ImRead(filePath, ImreadModes.Color);
        if (mat.Empty())
        {
            throw new InvalidOperationException($"Unable to load image for preprocessing: '{filePath}'.");
        }

        return mat;
    }

    public Mat Resize(Mat source, Size targetSize, InterpolationFlags interpolation = InterpolationFlags.Linear)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Empty())
        {
            throw new ArgumentException("Source image must not be empty.", nameof(source));
        }

        var resized = new Mat();
        // With fx and fy at zero, OpenCV takes the output size from targetSize alone, so the
        // aspect ratio is not preserved.
        Cv2.Resize(source, resized, targetSize, fx: 0, fy: 0, interpolation);
        return resized;
    }

    public Mat ConvertToRgb(Mat source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Empty())
        {
            throw new ArgumentException("Source image must not be empty.", nameof(source));
        }

        var converted = new Mat();
        // OpenCV stores color as BGR or BGRA, so the channel count picks the conversion: alpha is
        // dropped, and gray is copied into all three channels.
        switch (source.Channels())
        {
            case 4:
                Cv2.CvtColor(source, converted, ColorConversionCodes.BGRA2RGB);
                break;
            case 3:
                Cv2.CvtColor(source, converted, ColorConversionCodes.BGR2RGB);
                break;
            case 1:
                Cv2.CvtColor(source, converted, ColorConversionCodes.GRAY2RGB);
                break;
            default:
                throw new NotSupportedException($"Unsupported channel count '{source.Channels()}' for RGB conversion.");
        }

        return converted;
    }

    /// <summary>
    /// Produces a normalized float tensor from an OpenCV image.
    /// </summary>
    public DenseTensor<float> CreateNormalizedTensor(
        Mat source,
        Size targetSize,
        IReadOnlyList<float> mean,
        IReadOnlyList<float> std,
        bool channelsFirst = true)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(mean);
        ArgumentNullException.ThrowIfNull(std);

        // The three entries are read in R, G, B order in the pixel loop.
        if (mean.Count != 3 || std.Count != 3)
        {
            throw new ArgumentException("Mean and std lists must contain exactly 3 values.");
        }

        // Both intermediates are disposed when the method returns; the tensor copies values out of
        // them and keeps no reference.
        using var resized = Resize(source, targetSize);
        using var rgb = ConvertToRgb(resized);

        var height = rgb.Rows;
        var width = rgb.Cols;
        // Batch size is fixed at 1; a 224x224 target gives [1,3,224,224] for NCHW or [1,224,224,3]
        // for NHWC.
        var tensor = new DenseTensor<float>(channelsFirst
            ? [1, 3, height, width]
            : [1, height, width, 3]);

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // After ConvertToRgb, Item0, Item1 and Item2 hold R, G and B.
                var pixel = rgb.At<Vec3b>(y, x);
                var r = NormalizeChannel(pixel.Item0, mean[0], std[0]);
                var g = NormalizeChannel(pixel.Item1, mean[1], std[1]);
                var b = NormalizeChannel(pixel.Item2, mean[2], std[2]);

                if (channelsFirst)
                {
                    tensor[0, 0, y, x] = r;
                    tensor[0, 1, y, x] = g;
                    tensor[0, 2, y, x] = b;
                }
                else
                {
                    tensor[0, y, x, 0] = r;
                    tensor[0, y, x, 1] = g;
                    tensor[0, y, x, 2] = b;
                }
            }
        }

        return tensor;
    }

    /// <summary>
    /// Converts normalized center coordinates emitted by detector models into source-image pixels.
    /// </summary>
    public Point2f DenormalizePoint(Point2f normalizedPoint, Size sourceSize)
    {
        // Example: (0.5, 1.2) on a 640x480 image clamps to (0.5, 1.0) and gives (320, 480).
        var x = Clamp01(normalizedPoint.X) * sourceSize.Width;
        var y = Clamp01(normalizedPoint.Y) * sourceSize.Height;
        return new Point2f(x, y);
    }

    /// <summary>
    /// Converts a normalized rectangle into source-image pixel coordinates.
    /// </summary>
    public Rect2f DenormalizeRect(Rect2f normalizedRect, Size sourceSize)
    {
        // Example: (0.25, 0.5, 0.5, 0.25) on an 800x600 image gives (200, 300, 400, 150).
        var x = Clamp01(normalizedRect.X) * sourceSize.Width;
        var y = Clamp01(normalizedRect.Y) * sourceSize.Height;
        var width = Clamp01(normalizedRect.Width) * sourceSize.Width;
        var height = Clamp01(normalizedRect.Height) * sourceSize.Height;
        return new Rect2f(x, y, width, height);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float NormalizeChannel(byte value, float mean, float std)
    {
        // The check runs on every call, so a zero std throws on the first pixel; mean values are
        // not range-checked.
        if (std == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(std), "Standard deviation values must not be zero.");
        }

        // Example: value 128 with mean 0.485 and std 0.229 gives (0.50196 - 0.485) / 0.229 ≈
        // 0.0741.
        return (value / 255f - mean) / std;
    }

    private static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
}
