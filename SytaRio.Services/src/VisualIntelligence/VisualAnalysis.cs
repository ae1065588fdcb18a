/*
 * Holds a bounded analysis copy of a source image together with the source dimensions, so detector
 * output can be mapped between normalized, analysis-pixel and source-pixel coordinates. It also
 * defines the result types returned by the subject, face, saliency, composition, focus and crop
 * passes. PreparedVisualAnalysisImage and SaliencyAnalysisResult own OpenCV Mats and release them
 * in Dispose, while the other results are plain data.
 */
using SytaRio.Core.Models;
using OpenCvSharp;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// An analysis image plus the geometry needed to project results back to the source bitmap.
/// Ownership is explicit: dispose the prepared image exactly once after all detectors finish.
/// </summary>
public sealed class PreparedVisualAnalysisImage : IDisposable
{
    public required string FilePath { get; init; }
    public required string AnalysisImagePath { get; init; }
    public required string CacheKey { get; init; }
    public required string CacheVersion { get; init; }
    public required int SourceWidth { get; init; }
    public required int SourceHeight { get; init; }

    /// <summary>Bounded BGR image used by saliency, composition, focus, and face detectors.</summary>
    public required Mat BgrImage { get; init; }

    public required Mat GrayImage { get; init; }

    public bool CacheHit { get; init; }
    public int AnalysisWidth => BgrImage.Width;
    public int AnalysisHeight => BgrImage.Height;
    /// <summary>
    /// When the divisor is zero, this and the scale factors below return 1 instead of dividing by
    /// zero.
    /// </summary>
    public float AspectRatio => AnalysisHeight > 0 ? (float)AnalysisWidth / AnalysisHeight : 1f;
    /// <summary>
    /// For example, a 4000-pixel-wide source with a 1000-pixel analysis image gives 0.25 here and 4
    /// for AnalysisToSourceScaleX.
    /// </summary>
    public float SourceToAnalysisScaleX =>
        SourceWidth > 0 ? (float)AnalysisWidth / SourceWidth : 1f;
    public float SourceToAnalysisScaleY =>
        SourceHeight > 0 ? (float)AnalysisHeight / SourceHeight : 1f;
    public float AnalysisToSourceScaleX =>
        AnalysisWidth > 0 ? (float)SourceWidth / AnalysisWidth : 1f;
    public float AnalysisToSourceScaleY =>
        AnalysisHeight > 0 ? (float)SourceHeight / AnalysisHeight : 1f;

    /// <summary>Convert normalized UI geometry to an inclusive-exclusive source pixel rectangle.</summary>
    public Rect ToSourcePixelRect(NormalizedRect normalizedRect)
    {
        // An empty input returns a zero-size Rect, which skips the one-pixel minimum applied
        // below.
        if (normalizedRect.IsEmpty)
        {
            return new Rect();
        }

        // Each component is clamped to 0..1, scaled by the source size and rounded, so X = 0.5
        // with SourceWidth 4000 gives 2000.
        int x = (int)Math.Round(Math.Clamp(normalizedRect.X, 0f, 1f) * SourceWidth);
        int y = (int)Math.Round(Math.Clamp(normalizedRect.Y, 0f, 1f) * SourceHeight);
        int width = (int)Math.Round(Math.Clamp(normalizedRect.Width, 0f, 1f) * SourceWidth);
        int height = (int)Math.Round(Math.Clamp(normalizedRect.Height, 0f, 1f) * SourceHeight);
        // The origin is kept on a valid pixel, and width and height are forced into 1..full size.
        // These bounds are applied separately and are not measured against the space left after x
        // and y.
        return new Rect(
            Math.Clamp(x, 0, Math.Max(0, SourceWidth - 1)),
            Math.Clamp(y, 0, Math.Max(0, SourceHeight - 1)),
            Math.Clamp(width, 1, Math.Max(1, SourceWidth)),
            Math.Clamp(height, 1, Math.Max(1, SourceHeight)));
    }

    /// <summary>Convert normalized UI geometry to the pixel space of the analysis image.</summary>
    public Rect ToAnalysisPixelRect(NormalizedRect normalizedRect)
    {
        if (normalizedRect.IsEmpty)
        {
            return new Rect();
        }

        // This follows the same steps as ToSourcePixelRect, but measures against the analysis
        // image dimensions instead of the source.
        int x = (int)Math.Round(Math.Clamp(normalizedRect.X, 0f, 1f) * AnalysisWidth);
        int y = (int)Math.Round(Math.Clamp(normalizedRect.Y, 0f, 1f) * AnalysisHeight);
        int width = (int)Math.Round(Math.Clamp(normalizedRect.Width, 0f, 1f) * AnalysisWidth);
        int height = (int)Math.Round(Math.Clamp(normalizedRect.Height, 0f, 1f) * AnalysisHeight);
        return new Rect(
            Math.Clamp(x, 0, Math.Max(0, AnalysisWidth - 1)),
            Math.Clamp(y, 0, Math.Max(0, AnalysisHeight - 1)),
            Math.Clamp(width, 1, Math.Max(1, AnalysisWidth)),
            Math.Clamp(height, 1, Math.Max(1, AnalysisHeight)));
    }

    public void Dispose()
    {
        // Both Mats are released here, and the Mat properties still return them afterwards, so
        // nothing should read the images after Dispose.
        GrayImage.Dispose();
        BgrImage.Dispose();
    }
}

public sealed class SubjectDetectionResult
{
    public required IReadOnlyList<VisualDetectedSubject> Subjects { get; init; }
    public VisualDetectedSubject? PrimarySubject { get; init; }
    public required string ExecutionProvider { get; init; }
    public bool UsedGpu { get; init; }
}

public sealed class FaceDetectionResult
{
    public required IReadOnlyList<VisualDetectedFace> Faces { get; init; }
}

public sealed class SaliencyAnalysisResult : IDisposable
{
    public required Mat Mask { get; init; }
    public required VisualSaliencySummary Summary { get; init; }

    /// <summary>
    /// Disposing frees the mask, so only Summary remains usable afterwards.
    /// </summary>
    public void Dispose() => Mask.Dispose();
}

public sealed class CompositionAnalysisResult
{
    public required IReadOnlyList<VisualObservation> Observations { get; init; }
}

public sealed class FocusAnalysisResult
{
    public required IReadOnlyList<VisualObservation> Observations { get; init; }
    public required VisualFocusSummary Summary { get; init; }
}

public sealed class CropSuggestionResult
{
    public required VisualCropSuggestion Suggestion { get; init; }
    /// <summary>
    /// This defaults to an empty array, so a suggestion with no observations can still be
    /// enumerated.
    /// </summary>
    public IReadOnlyList<VisualObservation> Observations { get; init; } =
        Array.Empty<VisualObservation>();
}
