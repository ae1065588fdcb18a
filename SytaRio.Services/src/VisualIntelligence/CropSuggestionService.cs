/*
 * Turns a subject box or salient region into a suggested crop in normalized coordinates, working
 * in source pixels so the source aspect ratio holds. The region is padded and clipped to the
 * frame, then its short side is grown to the source aspect. Next it is scaled up to the megapixel
 * floor, capped at the frame size and shifted back inside the frame around the padded region's
 * centre. The result falls into one of five cases: no region, a crop omitted because the floor
 * needs more than the frame, a negligible crop, a crop with an edge warning, or a plain crop.
 */
using SytaRio.Core.Models;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Suggests a tighter frame around the primary subject (or, without one, the dominant salient
/// region): the region is padded, grown to the source aspect ratio, kept inside the frame and
/// widened until the result keeps the minimum megapixels the constraints ask for. A crop that
/// would remove almost nothing is not suggested; one that cannot keep the minimum resolution is
/// reported as omitted by the constraints.
/// </summary>
public sealed class CropSuggestionService : ICropSuggestionService
{
    /// <summary>
    /// Crops that remove under 5% of the area are not worth suggesting.
    /// </summary>
    private const float NegligibleCropFraction = 0.05f;

    private readonly CropSuggestionConstraints _constraints = new();

    public CropSuggestionResult Suggest(
        PreparedVisualAnalysisImage image,
        VisualDetectedSubject? primarySubject,
        VisualSaliencySummary saliency,
        IReadOnlyList<VisualObservation> compositionObservations)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Source pixel count in MP; 4000 x 3000 gives 12.
        float sourceMegapixels = image.SourceWidth * (float)image.SourceHeight / 1_000_000f;
        // Large sources get their own, separate megapixel floor from small ones.
        float minimumMegapixels = sourceMegapixels >= _constraints.LargeImageThresholdMegapixels
            ? _constraints.MinimumLargeImageResultMegapixels
            : _constraints.MinimumSmallImageResultMegapixels;

        // An empty subject box counts as no subject, so the salient region is used instead; both
        // empty leaves no region.
        NormalizedRect? region = primarySubject is { BoundingBox.IsEmpty: false }
            ? primarySubject.BoundingBox
            : saliency is { DominantRegion.IsEmpty: false } ? saliency.DominantRegion : null;
        if (region is null)
        {
            // Without a region the suggestion has no crop rectangle and reports the whole source
            // as the result.
            return new CropSuggestionResult
            {
                Suggestion = new VisualCropSuggestion
                {
                    MinimumResultMegapixels = minimumMegapixels,
                    EstimatedResultMegapixels = sourceMegapixels,
                    Reason = "No subject or salient region was found to frame."
                }
            };
        }

        string basis = primarySubject is { BoundingBox.IsEmpty: false } ? $"primary subject ({primarySubject.Label})" : "dominant salient region";
        // Without a subject, confidence comes from saliency coverage: 0.4 plus 0.4 times coverage,
        // so coverage 0.5 gives 0.6.
        float confidence = primarySubject is { BoundingBox.IsEmpty: false }
            ? Math.Clamp(primarySubject.Confidence, 0f, 1f)
            : Math.Clamp(0.4f + (saliency.CoverageRatio * 0.4f), 0f, 1f);

        // Work in source pixels so the aspect ratio is the real one.
        float sourceWidth = Math.Max(1, image.SourceWidth);
        float sourceHeight = Math.Max(1, image.SourceHeight);
        float pad = _constraints.MinimumSubjectPaddingPercent;
        // Padding is applied in normalized units and clipped to 0..1 before scaling. A region
        // touching an edge gets no padding on that side.
        float left = Math.Max(0f, region.X - pad) * sourceWidth;
        float top = Math.Max(0f, region.Y - pad) * sourceHeight;
        float right = Math.Min(1f, region.Right + pad) * sourceWidth;
        float bottom = Math.Min(1f, region.Bottom + pad) * sourceHeight;
        float width = right - left;
        float height = bottom - top;
        // Worked case: 4000 x 3000, region 0.4..0.6 on both axes, padding 0.05. That gives
        // 1400..2600 by 1050..1950, a 1200 x 900 box already at aspect 1.333.
        float aspect = sourceWidth / sourceHeight;

        // Grow the short side to the source aspect ratio.
        if (width / height < aspect)
        {
            // Only the short side ever grows, so the padded region is never cut; a 600 x 900 box
            // here becomes 1200 x 900.
            width = height * aspect;
        }
        else
        {
            height = width / aspect;
        }

        // Widen until the minimum resolution is kept (never beyond the full frame).
        float minimumArea = minimumMegapixels * 1_000_000f;
        if (width * height < minimumArea)
        {
            // Uniform scaling keeps the aspect ratio. With the 1200 x 900 box (1.08 MP) and a 2 MP
            // floor, grow is about 1.361, giving about 1633 x 1225.
            float grow = MathF.Sqrt(minimumArea / (width * height));
            width *= grow;
            height *= grow;
        }

        // Taken before capping: reaching the floor only by exceeding the frame means no valid crop
        // exists.
        bool omitted = width > sourceWidth || height > sourceHeight;
        width = Math.Min(width, sourceWidth);
        height = Math.Min(height, sourceHeight);

        float centerX = (left + right) / 2f;
        float centerY = (top + bottom) / 2f;
        // The clamp moves the box back inside without resizing it. After the cap, width is at most
        // sourceWidth, so the upper bound is never negative.
        float x = Math.Clamp(centerX - (width / 2f), 0f, sourceWidth - width);
        float y = Math.Clamp(centerY - (height / 2f), 0f, sourceHeight - height);

        var crop = new NormalizedRect
        {
            X = x / sourceWidth,
            Y = y / sourceHeight,
            Width = width / sourceWidth,
            Height = height / sourceHeight
        };
        // Kept share of the frame's area. For 1633 x 1225 of 4000 x 3000 it is about 0.167, close
        // to 2 MP of 12.
        float keptFraction = crop.Width * crop.Height;
        float removedFraction = 1f - keptFraction;
        float resultMegapixels = sourceMegapixels * keptFraction;

        var observations = new List<VisualObservation>();
        if (omitted)
        {
            observations.Add(new VisualObservation
            {
                Severity = VisualObservationSeverity.Info,
                Message = $"A tighter crop around the {basis} would fall below {minimumMegapixels:0.#} MP, so none is suggested."
            });
            // The capped rectangle is still returned for reference, flagged OmittedByConstraints.
            return new CropSuggestionResult
            {
                Suggestion = new VisualCropSuggestion
                {
                    CropRect = crop,
                    EstimatedCropPercent = removedFraction,
                    EstimatedResultMegapixels = resultMegapixels,
                    MinimumResultMegapixels = minimumMegapixels,
                    Confidence = confidence,
                    PreservesAspectRatio = _constraints.PreserveAspectRatio,
                    OmittedByConstraints = true,
                    Reason = $"Cropping to the {basis} would leave less than the minimum resolution.",
                    Explanation = $"Minimum result {minimumMegapixels:0.#} MP."
                },
                Observations = observations
            };
        }

        // A crop keeping 0.97 of the width and 0.99 of the height removes about 4% and counts as
        // negligible.
        if (removedFraction < NegligibleCropFraction)
        {
            return new CropSuggestionResult
            {
                Suggestion = new VisualCropSuggestion
                {
                    EstimatedResultMegapixels = sourceMegapixels,
                    MinimumResultMegapixels = minimumMegapixels,
                    Confidence = confidence,
                    PreservesAspectRatio = _constraints.PreserveAspectRatio,
                    Reason = $"The {basis} already fills the frame."
                }
            };
        }

        // Uses the unpadded region. Nearness to an edge only adds an Attention observation and
        // leaves the crop unchanged.
        bool subjectNearEdge = region.X < _constraints.MaximumEdgeProximity
            || region.Y < _constraints.MaximumEdgeProximity
            || region.Right > 1f - _constraints.MaximumEdgeProximity
            || region.Bottom > 1f - _constraints.MaximumEdgeProximity;
        if (subjectNearEdge)
        {
            observations.Add(new VisualObservation
            {
                Severity = VisualObservationSeverity.Attention,
                Message = $"The {basis} touches the frame edge; the suggested crop cannot add room on that side."
            });
        }

        // The plain case carries the crop with its kept share, result size and any edge
        // observation.
        return new CropSuggestionResult
        {
            Suggestion = new VisualCropSuggestion
            {
                CropRect = crop,
                EstimatedCropPercent = removedFraction,
                EstimatedResultMegapixels = resultMegapixels,
                MinimumResultMegapixels = minimumMegapixels,
                Confidence = confidence,
                PreservesAspectRatio = _constraints.PreserveAspectRatio,
                Reason = $"Tightens the frame around the {basis}.",
                Explanation = $"Keeps {keptFraction:P0} of the frame ({resultMegapixels:0.#} MP) at the original aspect ratio with {pad:P0} padding."
            },
            Observations = observations
        };
    }
}
