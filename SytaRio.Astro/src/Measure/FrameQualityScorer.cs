/*
 * Grades one frame against medians from its own session and returns a verdict, the reasons behind
 * it, a readable sentence, a stacking weight, a confidence and four sub-scores. Score runs a fixed
 * series of threshold checks on the measurements. Each failed check adds a reason and can only
 * raise the verdict through Worse. A Reject that rests on thin evidence then becomes Unusable.
 * Weight and Explain are worked out last, from the final verdict and reason list. ScoreSession
 * builds the baseline from the frames it then scores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRio.Astro.Weights;
using SytaRio.Core.Models;

namespace SytaRio.Astro.Measure;

/// <summary>Turns measured quality into a judgement a person can act on.</summary>
/// <remarks>
/// Every frame is compared with its own session rather than with an absolute target.
/// </remarks>
public static class FrameQualityScorer
{
    public static AstroFrameQuality Score(
        FrameMetrics metrics,
        SessionBaseline baseline,
        IReadOnlyList<AstroDefect>? defects = null,
        FrameQualityOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(metrics);
        ArgumentNullException.ThrowIfNull(baseline);
        options ??= FrameQualityOptions.Default;

        var reasons = new List<AstroQualityReason>();

        // With no measured shapes there is nothing to compare, so this early exit is the only path
        // that returns a weight of 0.
        if (metrics.ShapesMeasured == 0 || !double.IsFinite(metrics.FwhmMedian))
        {
            return new AstroFrameQuality
            {
                Recommendation = AstroFrameRecommendation.Unusable,
                Reasons = [AstroQualityReason.NoStars],
                Explanation = "No stars could be measured in this frame, so it was not judged.",
                Weight = 0,
                Confidence = 0,
            };
        }

        // These four scores are for display and take no part in the verdict. Each Ratio puts the
        // better-is-larger quantity first, so a smaller FWHM or background scores above 1.
        var focusScore = Ratio(baseline.FwhmMedian, metrics.FwhmMedian);
        var backgroundScore = Ratio(baseline.BackgroundMedian, metrics.BackgroundMedian);
        var transparencyScore = Ratio(metrics.StarFluxMedian, baseline.StarFluxMedian);
        var trackingScore = Tracking(metrics, options);

        // Worse acts as a maximum over enum order, so the final verdict does not depend on the
        // order of the checks below. Reasons, however, are listed in check order.
        var verdict = AstroFrameRecommendation.Keep;

        if (double.IsFinite(baseline.FwhmMedian) && baseline.FwhmMedian > 0)
        {
            // For example, a baseline of 3.0 px and a frame median of 4.5 px give a ratio of 1.5,
            // which is then tested against the reject threshold before the soft one. If the
            // baseline is not finite and positive, the focus check is skipped.
            var ratio = metrics.FwhmMedian / baseline.FwhmMedian;
            if (ratio >= options.RejectFocusRatio)
            {
                reasons.Add(AstroQualityReason.LostFocus);
                verdict = Worse(verdict, AstroFrameRecommendation.Reject);
            }
            else if (ratio >= options.SoftFocusRatio)
            {
                reasons.Add(AstroQualityReason.LostFocus);
                verdict = Worse(verdict, AstroFrameRecommendation.Soft);
            }
        }

        // Both conditions must hold, and a NaN in either makes the comparison false, so no trail
        // is reported.
        if (metrics.EccentricityMedian >= options.TrailingEccentricity && metrics.ElongationCoherence >= options.TrailingCoherence)
        {
            // Consistently oblong stars pointing the same way is the mount's signature. A shower of odd shapes is the optics'.
            reasons.Add(AstroQualityReason.TrackingTrail);
            verdict = Worse(verdict, AstroFrameRecommendation.Reject);
        }

        if (double.IsFinite(baseline.BackgroundMedian) && baseline.BackgroundMedian > 0)
        {
            var ratio = metrics.BackgroundMedian / baseline.BackgroundMedian;
            if (ratio >= options.RejectBackgroundRatio)
            {
                reasons.Add(AstroQualityReason.HighBackground);
                verdict = Worse(verdict, AstroFrameRecommendation.Reject);
            }
            else if (ratio >= options.HighBackgroundRatio)
            {
                reasons.Add(AstroQualityReason.HighBackground);
                verdict = Worse(verdict, AstroFrameRecommendation.Soft);
            }
        }

        // The frame's raw StarCount is used here, not ShapesMeasured.
        if (double.IsFinite(baseline.StarCountMedian) && baseline.StarCountMedian > 0
            && metrics.StarCount < options.LowStarCountRatio * baseline.StarCountMedian)
        {
            reasons.Add(AstroQualityReason.FewStars);
            verdict = Worse(verdict, AstroFrameRecommendation.Reject);
        }

        if (double.IsFinite(baseline.StarFluxMedian) && baseline.StarFluxMedian > 0
            && metrics.StarFluxMedian < options.LowTransparencyRatio * baseline.StarFluxMedian)
        {
            // A uniformly dimmer frame is a transparency matter and not a flaw in the frame itself. It is soft only because hiding the whole session would be worse.
            reasons.Add(AstroQualityReason.LowTransparency);
            verdict = Worse(verdict, AstroFrameRecommendation.Soft);
        }

        // A strong gradient is always listed, but it only softens the frame when it also exceeds
        // GradientExcessRatio times the session median. A gradient shared by the whole session is
        // reported without a penalty.
        if (metrics.GradientFraction >= options.StrongGradientFraction)
        {
            reasons.Add(AstroQualityReason.BackgroundGradient);
            if (double.IsFinite(baseline.GradientFractionMedian) && baseline.GradientFractionMedian > 0
                && metrics.GradientFraction >= options.GradientExcessRatio * baseline.GradientFractionMedian)
            {
                verdict = Worse(verdict, AstroFrameRecommendation.Soft);
            }
        }

        if (metrics.SaturatedSampleFraction >= options.SaturationFraction)
        {
            reasons.Add(AstroQualityReason.Saturated);
            verdict = Worse(verdict, AstroFrameRecommendation.Soft);
        }

        // A possible satellite streak is recorded as a reason but never changes the verdict.
        if (defects is not null && defects.Any(d => d.Kind == AstroDefectKind.PossibleSatelliteStreak))
        {
            reasons.Add(AstroQualityReason.Defect);
        }

        // This guarantees a non-empty reason list, which Explain relies on for its primary reason.
        if (reasons.Count == 0) reasons.Add(AstroQualityReason.Typical);

        // A rejection resting on too few frames or too few stars is not trusted, so the frame is left unjudged instead.
        var confidence = Confidence(metrics, baseline, options);
        // A FrameCount of 0 does not count as too small here. Confidence still yields 0 in that
        // case, so a Reject becomes Unusable anyway.
        var sessionTooSmall = baseline.FrameCount > 0 && baseline.FrameCount < options.MinimumFramesToReject;
        if (verdict == AstroFrameRecommendation.Reject)
        {
            // Only Reject is downgraded. Soft and Keep stand whatever the confidence.
            if (sessionTooSmall || confidence < 0.35) verdict = AstroFrameRecommendation.Unusable;
        }

        return new AstroFrameQuality
        {
            Recommendation = verdict,
            Reasons = reasons,
            Explanation = Explain(verdict, reasons, metrics, baseline),
            Weight = Weight(verdict, metrics, baseline, options),
            Confidence = confidence,
            FocusScore = focusScore,
            TrackingScore = trackingScore,
            BackgroundScore = backgroundScore,
            TransparencyScore = transparencyScore,
        };
    }

    /// <summary>Scores a whole session; the frames themselves provide the baseline.</summary>
    public static IReadOnlyList<AstroFrameQuality> ScoreSession(IReadOnlyList<FrameMetrics> frames, FrameQualityOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(frames);
        var baseline = SessionBaseline.FromFrames(frames);
        // The defects argument is not passed here, so session scoring never yields the Defect
        // reason.
        return frames.Select(frame => Score(frame, baseline, options: options)).ToArray();
    }

    // ----------------------------------------------------------------------------------------- scores

    private static double Tracking(FrameMetrics metrics, FrameQualityOptions options)
    {
        if (!double.IsFinite(metrics.EccentricityMedian)) return 0;
        var trail = metrics.EccentricityMedian * Math.Clamp(metrics.ElongationCoherence, 0, 1);
        // Example with a TrailingEccentricity of 0.6: an eccentricity of 0.6 at coherence 0.5
        // gives a trail of 0.3 and a score of 0.5. At full coherence the score reaches 0. The 1e-6
        // floor prevents division by zero.
        return Math.Clamp(1 - trail / Math.Max(options.TrailingEccentricity, 1e-6), 0, 1);
    }

    private static double Ratio(double better, double worse)
    {
        // 1 means identical, above 1 better, and 0 means unusable, so a score can be compared and combined without knowing which direction is good.
        if (!double.IsFinite(better) || !double.IsFinite(worse) || worse <= 0 || better <= 0) return 0;
        // For example, a baseline FWHM of 3 against a frame's 1.2 gives 2.5, which is capped at 2.
        return Math.Clamp(better / worse, 0, 2);
    }

    private static double Confidence(FrameMetrics metrics, SessionBaseline baseline, FrameQualityOptions options)
    {
        // Sessions of zero or one frame get no confidence. Otherwise confidence grows linearly
        // until ConfidentSessionSize is reached. With a ConfidentSessionSize of 20, 10 frames give
        // 0.5, and a frame with 60 shapes against a ConfidentStarCount of 200 gives 0.3. The
        // minimum is then 0.3, which is below the 0.35 cut.
        var sessionConfidence = baseline.FrameCount <= 1 ? 0 : Math.Clamp(baseline.FrameCount / (double)options.ConfidentSessionSize, 0, 1);
        var frameConfidence = Math.Clamp(metrics.ShapesMeasured / (double)options.ConfidentStarCount, 0, 1);
        return Math.Min(sessionConfidence, frameConfidence);
    }

    private static double Weight(AstroFrameRecommendation recommendation, FrameMetrics metrics, SessionBaseline baseline, FrameQualityOptions options)
    {
        var measured = WeightComposer.FrameWeight(metrics, baseline, WeightProfile.Balanced, options.TrailingEccentricity);
        // A rejected frame keeps a quarter of its measured weight. A Reject downgraded to Unusable
        // keeps half, because it was not trusted enough to be rejected.
        return recommendation switch
        {
            AstroFrameRecommendation.Reject => measured * 0.25,
            AstroFrameRecommendation.Unusable => measured * 0.5,
            _ => measured,
        };
    }

    private static AstroFrameRecommendation Worse(AstroFrameRecommendation current, AstroFrameRecommendation candidate)
        => candidate > current && candidate != AstroFrameRecommendation.Unusable ? candidate : current;

    /// <summary>A short sentence a person can read against the thumbnail when the listed reasons are challenged.</summary>
    private static string Explain(AstroFrameRecommendation recommendation, IReadOnlyList<AstroQualityReason> reasons, FrameMetrics metrics, SessionBaseline baseline)
    {
        // Score always supplies at least one reason, so the default branch and the ToString
        // fallback apply only to reasons that have no case below.
        var primary = reasons.Count > 0 ? reasons[0] : default;
        return primary switch
        {
            AstroQualityReason.Typical => $"Typical of its session: stars {metrics.FwhmMedian:0.0} px wide against a session median of {baseline.FwhmMedian:0.0}.",
            AstroQualityReason.LostFocus => $"Stars are {metrics.FwhmMedian:0.0} px wide against a session median of {baseline.FwhmMedian:0.0}.",
            AstroQualityReason.TrackingTrail => $"Stars are stretched ({metrics.EccentricityMedian:0.00}) and agree on a direction ({metrics.ElongationCoherence:0.00}), "
                + "which points at the mount rather than the optics.",
            AstroQualityReason.FewStars => $"Only {metrics.StarCount} stars against a session median of {baseline.StarCountMedian:0}.",
            AstroQualityReason.HighBackground => $"The sky is at {metrics.BackgroundMedian:0} against a session median of {baseline.BackgroundMedian:0}.",
            AstroQualityReason.LowTransparency => $"Stars are dimmer than the same session's median ({metrics.StarFluxMedian:0} against {baseline.StarFluxMedian:0}).",
            AstroQualityReason.BackgroundGradient => $"The background varies by {metrics.GradientFraction * 100:0}% of its own level across the frame "
                + $"(the session's median is {baseline.GradientFractionMedian * 100:0}%).",
            AstroQualityReason.Saturated => $"{metrics.SaturatedSampleFraction * 100:0.0}% of the frame is at the sensor ceiling.",
            AstroQualityReason.Defect => "Something crossed the frame.",
            AstroQualityReason.NoStars => "No stars could be measured in this frame, so it was not judged.",
            _ => recommendation.ToString(),
        };
    }
}
