/*
 * Grades how sharp a photo's focus target is, using a focus summary's optional metrics and the
 * user's analysis settings, and returns a classification, a confidence score and a reason resource
 * key. Evaluate first sets a threshold adjusted for eye priority and scene type. It sends
 * scene-wide targets to their own check. Otherwise it tries, in order, focused, borderline review,
 * likely out of focus, and finally review or unclear. The confidence helpers blend the model's own
 * focus confidence with sharpness relative to the threshold and with blur.
 */
using SytaRio.Core.Models;

namespace SytaRio.Services.VisualIntelligence;

internal static class FocusQualityEvaluator
{
    /// <summary>
    /// The badge covers ReviewRecommended as well as PossiblyOutOfFocus, so TargetFocused and
    /// Unclear results get no badge.
    /// </summary>
    public static bool ShouldApplyPossibleOutOfFocusBadge(FocusQualityClassification classification)
    {
        return classification is FocusQualityClassification.ReviewRecommended or FocusQualityClassification.PossiblyOutOfFocus;
    }

    public static FocusQualityEvaluation Evaluate(VisualFocusSummary? summary, FocusAnalysisSettings settings)
    {
        // Subject sharpness is the one required metric. Without it the result is Unclear with zero
        // confidence, while other missing metrics just default to 0.
        if (summary?.SubjectSharpness is not { } rawSharpness)
        {
            return new FocusQualityEvaluation(FocusQualityClassification.Unclear, 0f, "VisualAnalysis_Focus_Reason_NoMetrics");
        }

        var sharpness = rawSharpness;
        var blurEstimate = summary.BlurEstimate ?? 0f;
        var localContrast = summary.LocalContrast ?? 0f;
        var edgeDensity = summary.EdgeDensity ?? 0f;
        var backgroundSharpness = summary.BackgroundSharpness ?? 0f;
        // Background sharpness of 0 never counts as a shift. With subject sharpness 100 and the
        // non-eye ratio 1.45, a background of 145 or more counts.
        var backgroundShifted = backgroundSharpness > 0f && backgroundSharpness >= sharpness * GetBackgroundShiftRatio(summary.TargetStrategy);
        var threshold = ResolveThreshold(summary, settings);
        // The clamp keeps the review threshold between 25% and 100% of the threshold. For example,
        // a threshold of 100 with tolerance 0.2 gives a review threshold of 80.
        var borderlineTolerance = Math.Clamp(settings.BorderlineTolerance, 0f, 0.75f);
        var reviewThreshold = threshold * (1f - borderlineTolerance);
        var hasStrongDetail = sharpness >= threshold
            && blurEstimate < 0.72f
            && (localContrast >= 18f || edgeDensity >= 0.02f);

        // Scene-wide targets return here, before any background-shift test, so a shifted
        // background never affects them.
        if (summary.TargetStrategy == VisualFocusTargetStrategy.SceneWide)
        {
            return EvaluateSceneWide(summary, sharpness, blurEstimate, localContrast, edgeDensity, threshold);
        }

        if (hasStrongDetail && !backgroundShifted)
        {
            return new FocusQualityEvaluation(
                FocusQualityClassification.TargetFocused,
                EstimateFocusedConfidence(summary, sharpness, threshold, blurEstimate),
                "VisualAnalysis_Focus_Reason_TargetFocused");
        }

        // This branch is reached when detail is weak or the background is shifted. A sharp subject
        // with a shifted background therefore lands in review rather than focused.
        if (sharpness >= reviewThreshold)
        {
            return new FocusQualityEvaluation(
                FocusQualityClassification.ReviewRecommended,
                EstimateReviewConfidence(summary, sharpness, threshold, blurEstimate, backgroundShifted),
                backgroundShifted ? "VisualAnalysis_Focus_Reason_BackgroundCompetes" : "VisualAnalysis_Focus_Reason_TargetBorderline");
        }

        // The four weights sum to 1. Blur scores 0 at 0.45 and 1 at 0.9. For example, sharpness 50
        // against threshold 100, blur 0.9 and a shifted background give 0.24 + 0.22 + 0.25 = 0.71.
        var severeGap = Math.Clamp((threshold - sharpness) / threshold, 0f, 1f);
        var blurComponent = Math.Clamp((blurEstimate - 0.45f) / 0.45f, 0f, 1f);
        var shiftComponent = backgroundShifted ? 1f : 0f;
        var weakDetailComponent = edgeDensity < 0.035f && localContrast < 24f ? 1f : 0f;
        var outOfFocusScore = Math.Clamp(
            severeGap * 0.48f + blurComponent * 0.22f + shiftComponent * 0.25f + weakDetailComponent * 0.05f,
            0f,
            1f);
        var eyePriorityActive = settings.EyePriorityEnabled && summary.TargetStrategy == VisualFocusTargetStrategy.EyeFocus;
        // Eye priority makes both cutoffs stricter: a subject counts as severe below 78% of the
        // threshold rather than 68%, and blur counts as strong from 0.78 rather than 0.84.
        var severeTarget = sharpness < threshold * (eyePriorityActive ? 0.78f : 0.68f);
        var strongBlur = blurEstimate >= (eyePriorityActive ? 0.78f : 0.84f);
        var likelyOutOfFocus = eyePriorityActive
            ? severeTarget && outOfFocusScore >= 0.8f && (backgroundShifted || strongBlur)
            : severeTarget && backgroundShifted && outOfFocusScore >= 0.86f;
        if (!settings.ConservativeModeEnabled)
        {
            // Outside conservative mode, a looser path flags the image at a score of 0.72 when
            // either a shift or strong blur is present.
            likelyOutOfFocus = likelyOutOfFocus || (severeTarget && outOfFocusScore >= 0.72f && (backgroundShifted || strongBlur));
        }

        if (likelyOutOfFocus)
        {
            return new FocusQualityEvaluation(
                FocusQualityClassification.PossiblyOutOfFocus,
                outOfFocusScore,
                eyePriorityActive ? "VisualAnalysis_Focus_Reason_EyeTargetSoft" : "VisualAnalysis_Focus_Reason_TargetDisplaced");
        }

        // Only an Unknown strategy without a background shift falls back to Unclear. The score
        // itself serves as the confidence.
        return new FocusQualityEvaluation(
            summary.TargetStrategy == VisualFocusTargetStrategy.Unknown && !backgroundShifted
                ? FocusQualityClassification.Unclear
                : FocusQualityClassification.ReviewRecommended,
            outOfFocusScore,
            backgroundShifted ? "VisualAnalysis_Focus_Reason_BackgroundCompetes" : "VisualAnalysis_Focus_Reason_ConservativeReview");
    }

    private static FocusQualityEvaluation EvaluateSceneWide(
        VisualFocusSummary summary,
        float sharpness,
        float blurEstimate,
        float localContrast,
        float edgeDensity,
        float threshold)
    {
        // Scene-wide detail must reach the higher bars of 0.035 edge density or 24 contrast, but
        // sharpness needs only 80% of the threshold.
        var good = sharpness >= threshold * 0.80f && blurEstimate < 0.80f && (edgeDensity >= 0.035f || localContrast >= 24f);
        if (good)
        {
            return new FocusQualityEvaluation(
                FocusQualityClassification.TargetFocused,
                EstimateFocusedConfidence(summary, sharpness, threshold, blurEstimate),
                summary.SceneType == VisualFocusSceneType.Architecture
                    ? "VisualAnalysis_Focus_Reason_ArchitectureDetail"
                    : "VisualAnalysis_Focus_Reason_DistributedDetail");
        }

        return new FocusQualityEvaluation(
            FocusQualityClassification.Unclear,
            Math.Clamp(1f - blurEstimate, 0.05f, 0.65f),
            "VisualAnalysis_Focus_Reason_SceneFallback");
    }

    private static float ResolveThreshold(VisualFocusSummary summary, FocusAnalysisSettings settings)
    {
        // The floor of 1 keeps the threshold nonzero for the divisions in Evaluate. For example, a
        // setting of 100 becomes 125 with eye priority, then 90 for Macro.
        var baseThreshold = Math.Max(1f, settings.MinimumSharpnessThreshold);
        if (settings.EyePriorityEnabled && summary.TargetStrategy == VisualFocusTargetStrategy.EyeFocus)
        {
            baseThreshold *= 1.25f;
        }

        return summary.SceneType switch
        {
            VisualFocusSceneType.Macro => baseThreshold * 0.72f,
            VisualFocusSceneType.Architecture => baseThreshold * 0.84f,
            VisualFocusSceneType.Table => baseThreshold * 0.82f,
            _ => baseThreshold
        };
    }

    private static float GetBackgroundShiftRatio(VisualFocusTargetStrategy strategy)
    {
        // A lower ratio for eye focus lets the background count as competing sooner.
        return strategy == VisualFocusTargetStrategy.EyeFocus ? 1.22f : 1.45f;
    }

    private static float EstimateFocusedConfidence(VisualFocusSummary summary, float sharpness, float threshold, float blurEstimate)
    {
        var modelConfidence = summary.FocusConfidence ?? 0f;
        // Sharpness at 1.2 times the threshold earns full credit. For example, model confidence
        // 0.8, sharpness equal to the threshold and blur 0.2 give 0.44 + 0.29 + 0.08 ≈ 0.81.
        var sharpnessConfidence = Math.Clamp(sharpness / Math.Max(threshold, 1f), 0f, 1.2f) / 1.2f;
        return Math.Clamp(modelConfidence * 0.55f + sharpnessConfidence * 0.35f + (1f - blurEstimate) * 0.10f, 0f, 1f);
    }

    private static float EstimateReviewConfidence(
        VisualFocusSummary summary,
        float sharpness,
        float threshold,
        float blurEstimate,
        bool backgroundShifted)
    {
        var modelConfidence = summary.FocusConfidence ?? 0f;
        // The gap is 0 when sharpness meets the threshold. Confidence that review is warranted
        // grows with the gap, with blur and with a background shift.
        var gap = Math.Clamp((threshold - sharpness) / Math.Max(threshold, 1f), 0f, 1f);
        return Math.Clamp(gap * 0.35f + blurEstimate * 0.25f + (backgroundShifted ? 0.20f : 0f) + modelConfidence * 0.20f, 0f, 1f);
    }
}
