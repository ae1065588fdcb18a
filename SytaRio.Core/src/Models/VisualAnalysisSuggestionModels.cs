/*
 * Init-only carriers for a suggested crop with its size estimates and explanation, and for the
 * limits that apply when choosing one.
 */
namespace SytaRio.Core.Models;

public sealed class VisualCropSuggestion
{
    public NormalizedRect CropRect { get; init; } = NormalizedRect.Empty;
    public float EstimatedCropPercent { get; init; }
    public float EstimatedResultMegapixels { get; init; }
    public float MinimumResultMegapixels { get; init; }
    public float Confidence { get; init; }
    public string Explanation { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public bool PreservesAspectRatio { get; init; } = true;
    public bool OmittedByConstraints { get; init; }
}

public sealed class CropSuggestionConstraints
{
    /// <summary>
    /// The defaults are a 12 MP large-image threshold, a 12 MP minimum result for large images and
    /// 6 MP for smaller ones, 7% subject padding and a 0.045 edge proximity; these types only carry
    /// the values.
    /// </summary>
    public float LargeImageThresholdMegapixels { get; init; } = 12f;
    public float MinimumLargeImageResultMegapixels { get; init; } = 12f;
    public float MinimumSmallImageResultMegapixels { get; init; } = 6f;
    public bool PreserveAspectRatio { get; init; } = true;
    public bool AllowAlternateAspectRatios { get; init; }
    public float MinimumSubjectPaddingPercent { get; init; } = 0.07f;
    public float MaximumEdgeProximity { get; init; } = 0.045f;
}
