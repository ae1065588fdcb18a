using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Image loading and model-input helpers; every Mat here is in OpenCV BGR order unless converted.
/// </summary>
public interface IImagePreprocessingService
{
    /// <summary>Loads with IMREAD_COLOR (3-channel BGR), applying EXIF orientation for JPEG.</summary>
    Mat LoadColorImage(string filePath);

    /// <summary>Resizes while preserving aspect is NOT done here — caller decides letterbox separately.</summary>
    Mat Resize(Mat source, Size targetSize, InterpolationFlags interpolation = InterpolationFlags.Linear);
    /// <summary>
    /// Channel reorder for models that expect RGB; call it before tensor creation when needed.
    /// </summary>
    Mat ConvertToRgb(Mat source);

    /// <summary>
    /// Shape [1, 3, H, W], values normalized to roughly [0, 1] then standardized:
    /// (x / 255 - mean) / std, using ImageNet defaults unless overridden.
    /// </summary>
    DenseTensor<float> CreateNormalizedTensor(
        Mat source,
        Size targetSize,
        IReadOnlyList<float> mean,
        IReadOnlyList<float> std,
        bool channelsFirst = true);

    /// <summary>Converts a normalized [0,1] point in the resized image space back to source pixel coordinates.</summary>
    Point2f DenormalizePoint(Point2f normalizedPoint, Size sourceSize);
    /// <summary>
    /// Same mapping as DenormalizePoint, applied to a rectangle; sourceSize must be the pre-resize
    /// size or boxes land off target.
    /// </summary>
    Rect2f DenormalizeRect(Rect2f normalizedRect, Size sourceSize);
}
