/*
 * Chooses the part of a photo whose focus should be judged, measures sharpness there at full
 * source resolution, and turns the figures into a focus summary and localized observations.
 * AnalyzeAsync runs every step in a fixed order: it picks a target (eyes, detected subject,
 * salient region or most of the frame), pads it into a context crop, and decodes that crop from
 * the file as grayscale. It then measures Laplacian variance inside and outside the target,
 * intensity contrast and Canny edge density, and derives blur and confidence scores from them. The
 * scene type is refined from faces, animals, aspect ratio and those metrics, and
 * FocusQualityEvaluator classifies the result. The only state is the injected localization
 * service, so calls do not share data.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing;
using OpenCvSharp;

namespace SytaRio.Services.VisualIntelligence;

internal sealed class FocusAnalysisService : IFocusAnalysisService
{
    /// <summary>
    /// The context crop is grown to at least this many source pixels per side, or to the whole
    /// source dimension if that is smaller, so tiny targets still leave enough pixels around them
    /// for the background measure.
    /// </summary>
    private const int MinimumContextSize = 160;
    private readonly ILocalizationService _localizationService;

    public FocusAnalysisService(ILocalizationService localizationService)
    {
        _localizationService = localizationService;
    }

    /// <summary>
    /// The order matters: metrics need the target region, scene refinement needs the metrics, and
    /// the evaluator needs a summary. So a preliminary summary with no evaluation (Unknown, empty
    /// reason) is built, evaluated, and then rebuilt with the evaluation's result.
    /// </summary>
    public async Task<FocusAnalysisResult> AnalyzeAsync(
        PreparedVisualAnalysisImage image,
        VisualDetectedSubject? primarySubject,
        IReadOnlyList<VisualDetectedSubject> subjects,
        IReadOnlyList<VisualDetectedFace> faces,
        VisualSaliencySummary saliency,
        CancellationToken ct = default)
    {
        var observations = new List<VisualObservation>();

        var target = SelectFocusTarget(image, primarySubject, subjects, faces, saliency);
        // Pads the target by 0.1 of the frame on every side, clamped to the frame; a target at X
        // 0.3 with width 0.2 gives a context at X 0.2 with width 0.4.
        var contextRegion = ExpandRect(target.Region, horizontalPadding: 0.1f, verticalPadding: 0.1f);
        var metrics = await AnalyzeFullResolutionContextAsync(image, target.Region, contextRegion, ct).ConfigureAwait(false);
        var sceneType = RefineSceneType(target.SceneType, image, primarySubject, subjects, faces, saliency, target.Strategy, metrics);
        var prelimSummary = BuildSummary(target, sceneType, metrics, null);
        var evaluation = FocusQualityEvaluator.Evaluate(prelimSummary, new FocusAnalysisSettings());
        var summary = BuildSummary(target, sceneType, metrics, evaluation);

        AddStrategyObservations(target.Strategy, sceneType, evaluation, observations);

        // Soft-focus warnings use a sharpness threshold chosen by strategy: 140 for eyes, 130 for
        // animal subjects, 110 otherwise, and none for the whole-scene fallback. They fire only
        // when the evaluator did not return Sharp; a face at 120 that is not Sharp gets the eyes
        // warning.
        if (target.Strategy == VisualFocusTargetStrategy.Face)
        {
            if (evaluation.Classification != FocusQualityClassification.Sharp &&
                metrics.SubjectSharpness < 140)
            {
                observations.Add(Warning(_localizationService.GetString("VisualAnalysis_Observation_Focus_EyesSoft")));
            }
        }
        else if (sceneType == VisualFocusSceneType.AnimalPortrait &&
            target.Strategy == VisualFocusTargetStrategy.Subject)
        {
            if (evaluation.Classification != FocusQualityClassification.Sharp &&
                metrics.SubjectSharpness < 130)
            {
                observations.Add(Warning(_localizationService.GetString("VisualAnalysis_Observation_Focus_AnimalHeadSoft")));
            }
        }
        else if (target.Strategy != VisualFocusTargetStrategy.None)
        {
            if (evaluation.Classification != FocusQualityClassification.Sharp &&
                metrics.SubjectSharpness < 110)
            {
                observations.Add(Warning(_localizationService.GetString("VisualAnalysis_Observation_Focus_SubjectSoft")));
            }
        }

        // The background check runs only when the result is not Sharp; subject 100 and background
        // 150 gives 150 >= 145, so the warning is added.
        if (evaluation.Classification == FocusQualityClassification.Sharp &&
            target.Strategy != VisualFocusTargetStrategy.None)
        {
            observations.Add(Info(_localizationService.GetString("VisualAnalysis_Observation_Focus_SubjectSharp")));
        }
        else if (target.Strategy != VisualFocusTargetStrategy.None &&
            metrics.BackgroundSharpness >= metrics.SubjectSharpness * 1.45f)
        {
            observations.Add(Warning(_localizationService.GetString("VisualAnalysis_Observation_Focus_BackgroundSharper")));
        }

        // Unlike the checks above, this one also applies to the whole-scene fallback; blur at or
        // above 0.7 means the averaged normalized signal is 0.3 or lower.
        if (metrics.BlurEstimate >= 0.7f && evaluation.Classification != FocusQualityClassification.Sharp)
        {
            observations.Add(Warning(_localizationService.GetString("VisualAnalysis_Observation_Focus_OverallSoft")));
        }

        return new FocusAnalysisResult
        {
            Observations = observations,
            Summary = summary,
        };
    }

    /// <summary>
    /// Candidates are tried in a fixed priority: any detected face wins over subjects, then a
    /// reliable primary subject, then a reliable saliency region, and finally the frame minus a 4%
    /// margin on each side.
    /// </summary>
    private FocusTargetSelection SelectFocusTarget(
        PreparedVisualAnalysisImage image,
        VisualDetectedSubject? primarySubject,
        IReadOnlyList<VisualDetectedSubject> subjects,
        IReadOnlyList<VisualDetectedFace> faces,
        VisualSaliencySummary saliency)
    {
        if (faces.Count > 0)
        {
            // Eye points give the tightest region; if no face has eye points, the union of face
            // boxes is used, which is Empty when every box is empty.
            var eyeRegion = BuildEyePriorityRegion(faces);
            if (eyeRegion == null)
            {
                eyeRegion = BuildUnion(faces.Select(static face => face.BoundingBox));
            }

            return new FocusTargetSelection(
                eyeRegion,
                _localizationService.GetString("VisualAnalysis_Focus_Region_Eyes"),
                VisualFocusTargetStrategy.Face,
                VisualFocusSceneType.Portrait);
        }

        if (IsReliableSubject(primarySubject))
        {
            return new FocusTargetSelection(
                primarySubject!.BoundingBox,
                _localizationService.GetString("VisualAnalysis_Focus_Region_Subject"),
                VisualFocusTargetStrategy.Subject,
                InferSubjectSceneType(primarySubject, saliency));
        }

        if (IsReliableSaliencyRegion(saliency))
        {
            return new FocusTargetSelection(
                saliency.DominantRegion,
                _localizationService.GetString("VisualAnalysis_Focus_Region_DominantRegion"),
                VisualFocusTargetStrategy.SaliencyFallback,
                InferSaliencySceneType(image, subjects, saliency));
        }

        return new FocusTargetSelection(
            new NormalizedRect
            {
                X = 0.04f,
                Y = 0.04f,
                Width = 0.92f,
                Height = 0.92f,
            },
            _localizationService.GetString("VisualAnalysis_Focus_Region_Scene"),
            VisualFocusTargetStrategy.None,
            InferFallbackSceneType(image, subjects, saliency));
    }

    /// <summary>
    /// With a null evaluation the classification is Unknown, the reason empty and the confidence
    /// null. EyePriorityDetected follows the strategy alone, so it is also true when the region
    /// came from face boxes rather than eye points.
    /// </summary>
    private VisualFocusSummary BuildSummary(
        FocusTargetSelection target,
        VisualFocusSceneType sceneType,
        FullResolutionFocusMetrics metrics,
        FocusQualityEvaluation? evaluation)
    {
        return new VisualFocusSummary
        {
            UsedFacePriority = target.Strategy == VisualFocusTargetStrategy.Face,
            EyePriorityDetected = target.Strategy == VisualFocusTargetStrategy.Face,
            PriorityRegionLabel = target.Label,
            SceneType = sceneType,
            TargetStrategy = target.Strategy,
            Classification = evaluation?.Classification ?? FocusQualityClassification.Unknown,
            ClassificationReason = evaluation == null
                ? string.Empty
                : _localizationService.GetString(evaluation.Value.ReasonKey),
            ClassificationConfidence = evaluation?.Confidence,
            SubjectSharpness = metrics.SubjectSharpness,
            BackgroundSharpness = metrics.BackgroundSharpness,
            LocalContrast = metrics.LocalContrast,
            EdgeDensity = metrics.EdgeDensity,
            BlurEstimate = metrics.BlurEstimate,
            FocusConfidence = metrics.FocusConfidence,
        };
    }

    /// <summary>
    /// Runs before the warnings in AnalyzeAsync, so these info notes come first in the list.
    /// </summary>
    private void AddStrategyObservations(
        VisualFocusTargetStrategy strategy,
        VisualFocusSceneType sceneType,
        FocusQualityEvaluation evaluation,
        ICollection<VisualObservation> observations)
    {
        if (strategy == VisualFocusTargetStrategy.SaliencyFallback)
        {
            observations.Add(Info(_localizationService.GetString("VisualAnalysis_Observation_Focus_UsingSaliency")));
        }
        else if (strategy == VisualFocusTargetStrategy.None)
        {
            observations.Add(Info(_localizationService.GetString("VisualAnalysis_Observation_Focus_SceneFallback")));
        }

        if (sceneType == VisualFocusSceneType.Landscape &&
            evaluation.Classification == FocusQualityClassification.Sharp)
        {
            observations.Add(Info(_localizationService.GetString("VisualAnalysis_Observation_Focus_LandscapeDistributed")));
        }
    }

    /// <summary>
    /// Checks run in order and the first match wins: faces give Portrait, and any animal, primary
    /// or not, gives AnimalPortrait even for saliency or scene targets. Subject-based types are
    /// then kept, architecture is tested before landscape, and otherwise the initial guess stands.
    /// </summary>
    private static VisualFocusSceneType RefineSceneType(
        VisualFocusSceneType initialSceneType,
        PreparedVisualAnalysisImage image,
        VisualDetectedSubject? primarySubject,
        IReadOnlyList<VisualDetectedSubject> subjects,
        IReadOnlyList<VisualDetectedFace> faces,
        VisualSaliencySummary saliency,
        VisualFocusTargetStrategy strategy,
        FullResolutionFocusMetrics metrics)
    {
        if (faces.Count > 0)
        {
            return VisualFocusSceneType.Portrait;
        }

        if (primarySubject?.IsAnimal == true || subjects.Any(static subject => subject.IsAnimal))
        {
            return VisualFocusSceneType.AnimalPortrait;
        }

        if (initialSceneType is VisualFocusSceneType.GeneralSubject or VisualFocusSceneType.SmallSubject)
        {
            return initialSceneType;
        }

        if (LooksLikeArchitecture(strategy, metrics, image))
        {
            return VisualFocusSceneType.Architecture;
        }

        if (LooksLikeLandscape(image, subjects, saliency))
        {
            return VisualFocusSceneType.Landscape;
        }

        return initialSceneType;
    }

    /// <summary>
    /// A subject counts only with confidence of at least 0.32 and an area of at least 0.006 of the
    /// frame; a 0.08 by 0.08 box gives 0.0064 and passes.
    /// </summary>
    private static bool IsReliableSubject(VisualDetectedSubject? subject)
    {
        return subject != null &&
            !subject.BoundingBox.IsEmpty &&
            subject.Confidence >= 0.32f &&
            RectArea(subject.BoundingBox) >= 0.006f;
    }

    /// <summary>
    /// The salient region must cover between 1.5% and 96% of the frame, and saliency coverage must
    /// be at least 1%; a region spanning nearly the whole frame is rejected because it does not
    /// localize anything.
    /// </summary>
    private static bool IsReliableSaliencyRegion(VisualSaliencySummary saliency)
    {
        var dominantArea = RectArea(saliency.DominantRegion);
        return !saliency.DominantRegion.IsEmpty &&
            saliency.CoverageRatio >= 0.01f &&
            dominantArea >= 0.015f &&
            dominantArea <= 0.96f;
    }

    /// <summary>
    /// Non-animal subjects are SmallSubject when the box is at most 0.2 of the frame and coverage
    /// lies in [0.01, 0.18]; a 0.4 by 0.4 box (0.16) with coverage 0.1 qualifies.
    /// </summary>
    private static VisualFocusSceneType InferSubjectSceneType(
        VisualDetectedSubject subject,
        VisualSaliencySummary saliency)
    {
        if (subject.IsAnimal)
        {
            return VisualFocusSceneType.AnimalPortrait;
        }

        var subjectArea = RectArea(subject.BoundingBox);
        return subjectArea <= 0.2f && saliency.CoverageRatio is >= 0.01f and <= 0.18f
            ? VisualFocusSceneType.SmallSubject
            : VisualFocusSceneType.GeneralSubject;
    }

    /// <summary>
    /// Landscape takes precedence; otherwise a salient region of at most 0.28 of the frame with
    /// coverage at most 0.18 is treated as a small subject.
    /// </summary>
    private static VisualFocusSceneType InferSaliencySceneType(
        PreparedVisualAnalysisImage image,
        IReadOnlyList<VisualDetectedSubject> subjects,
        VisualSaliencySummary saliency)
    {
        if (LooksLikeLandscape(image, subjects, saliency))
        {
            return VisualFocusSceneType.Landscape;
        }

        return RectArea(saliency.DominantRegion) <= 0.28f && saliency.CoverageRatio <= 0.18f
            ? VisualFocusSceneType.SmallSubject
            : VisualFocusSceneType.SubjectFallback;
    }

    private static VisualFocusSceneType InferFallbackSceneType(
        PreparedVisualAnalysisImage image,
        IReadOnlyList<VisualDetectedSubject> subjects,
        VisualSaliencySummary saliency)
    {
        return LooksLikeLandscape(image, subjects, saliency)
            ? VisualFocusSceneType.Landscape
            : VisualFocusSceneType.SubjectFallback;
    }

    /// <summary>
    /// Any detected subject rules out landscape. Otherwise a frame at least 1.15 times wider than
    /// tall (4000x3000 gives 1.33) or widely spread saliency is enough. A zero analysis height is
    /// treated as a square frame.
    /// </summary>
    private static bool LooksLikeLandscape(
        PreparedVisualAnalysisImage image,
        IReadOnlyList<VisualDetectedSubject> subjects,
        VisualSaliencySummary saliency)
    {
        if (subjects.Count > 0)
        {
            return false;
        }

        var aspectRatio = image.AnalysisHeight <= 0 ? 1.0f : image.AnalysisWidth / (float)image.AnalysisHeight;
        var saliencySpread = saliency.CoverageRatio >= 0.28f || RectArea(saliency.DominantRegion) >= 0.58f;
        return aspectRatio >= 1.15f || saliencySpread;
    }

    /// <summary>
    /// Needs a frame whose height is at least 0.78 of its width, so 3000x4000 passes while
    /// 4000x3000 (3000 &lt; 3120) does not. It also needs edge density of at least 0.105 and
    /// contrast of at least 30 in the target region.
    /// </summary>
    private static bool LooksLikeArchitecture(
        VisualFocusTargetStrategy strategy,
        FullResolutionFocusMetrics metrics,
        PreparedVisualAnalysisImage image)
    {
        if (strategy == VisualFocusTargetStrategy.Face)
        {
            return false;
        }

        return image.AnalysisHeight >= image.AnalysisWidth * 0.78f &&
            metrics.EdgeDensity >= 0.105f &&
            metrics.LocalContrast >= 30;
    }

    /// <summary>
    /// Negative sizes count as zero, so malformed rects give area 0 rather than a negative or
    /// sign-flipped value.
    /// </summary>
    private static float RectArea(NormalizedRect rect)
    {
        return Math.Max(0f, rect.Width) * Math.Max(0f, rect.Height);
    }

    /// <summary>
    /// Gathers every eye point across all faces into one bounding box. A minimum width of 0.04 and
    /// height of 0.03, grown rightward and downward from the minimum corner, keep a single eye or
    /// level eyes from giving zero area. Eyes at (0.40, 0.30) and (0.50, 0.30) give width 0.1 and
    /// height 0.03, padded to X 0.37, Y 0.25, W 0.16, H 0.13.
    /// </summary>
    private static NormalizedRect? BuildEyePriorityRegion(IReadOnlyList<VisualDetectedFace> faces)
    {
        var points = faces
            .SelectMany(static face => new[] { face.LeftEye, face.RightEye })
            .Where(static point => point != null)
            .Cast<NormalizedPoint>()
            .ToList();

        if (points.Count == 0)
        {
            return null;
        }

        var minX = points.Min(static point => point.X);
        var maxX = points.Max(static point => point.X);
        var minY = points.Min(static point => point.Y);
        var maxY = points.Max(static point => point.Y);
        var width = Math.Max(0.04f, maxX - minX);
        var height = Math.Max(0.03f, maxY - minY);

        return ExpandRect(
            new NormalizedRect
            {
                X = minX,
                Y = minY,
                Width = width,
                Height = height,
            },
            horizontalPadding: 0.03f,
            verticalPadding: 0.05f);
    }

    /// <summary>
    /// Both normalized regions are mapped to source pixels, so subtracting the context origin later
    /// gives the target's offset inside the decoded crop. Blur is derived from three measures, and
    /// confidence from all of them plus blur.
    /// </summary>
    private static async Task<FullResolutionFocusMetrics> AnalyzeFullResolutionContextAsync(
        PreparedVisualAnalysisImage image,
        NormalizedRect priorityRegion,
        NormalizedRect contextRegion,
        CancellationToken ct)
    {
        var prioritySourceRect = image.ToSourcePixelRect(priorityRegion);
        var contextSourceRect = EnsureMinimumSize(image.ToSourcePixelRect(contextRegion), image.SourceWidth, image.SourceHeight, MinimumContextSize);
        var grayContext = await LoadContextGrayAsync(image.FilePath, contextSourceRect, ct).ConfigureAwait(false);
        // The discard variable only ties the Mat's disposal to the end of this method; the
        // measures below use it until then.
        using var _ = grayContext;

        // The target is re-expressed in crop coordinates because every measure works on the
        // cropped Mat.
        var localPriorityRect = ToLocalRect(prioritySourceRect, contextSourceRect, grayContext.Width, grayContext.Height);
        var subjectSharpness = MeasureLaplacianVariance(grayContext, localPriorityRect);
        var backgroundSharpness = MeasureBackgroundSharpness(grayContext, localPriorityRect);
        var localContrast = MeasureLocalContrast(grayContext, localPriorityRect);
        var edgeDensity = MeasureEdgeDensity(grayContext, localPriorityRect);
        var blurEstimate = EstimateBlur(subjectSharpness, localContrast, edgeDensity);
        var focusConfidence = EstimateFocusConfidence(subjectSharpness, backgroundSharpness, localContrast, edgeDensity, blurEstimate);

        return new FullResolutionFocusMetrics(
            subjectSharpness,
            backgroundSharpness,
            localContrast,
            edgeDensity,
            blurEstimate,
            focusConfidence);
    }

    /// <summary>
    /// Decodes the whole file, applies orientation, crops, and passes the pixels to OpenCV through
    /// an in-memory PNG. ImDecode in Color mode yields BGR, hence the BGR2GRAY conversion. An
    /// undecodable crop throws, and the caller owns the returned Mat.
    /// </summary>
    private static async Task<Mat> LoadContextGrayAsync(
        string filePath,
        Rect sourceRect,
        CancellationToken ct)
    {
        using var image = await RasterImage.LoadAsync<Rgb24>(CreateDecoderOptions(), filePath, ct).ConfigureAwait(false);
        image.Mutate(context => context.AutoOrient());

        var cropRect = new SytaRio.Services.Imaging.Rectangle(sourceRect.X, sourceRect.Y, sourceRect.Width, sourceRect.Height);
        using var cropped = image.Clone(context => context.Crop(cropRect));
        using var stream = new MemoryStream();
        await cropped.SaveAsPngAsync(stream, ct).ConfigureAwait(false);
        using var decoded = Cv2.ImDecode(stream.ToArray(), ImreadModes.Color);
        if (decoded.Empty())
        {
            throw new InvalidOperationException("The full-resolution analysis crop could not be decoded.");
        }

        var gray = new Mat();
        Cv2.CvtColor(decoded, gray, ColorConversionCodes.BGR2GRAY);
        return gray;
    }

    /// <summary>
    /// Only the first frame is decoded, and metadata is not skipped.
    /// </summary>
    private static ImageDecodeOptions CreateDecoderOptions()
    {
        return new ImageDecodeOptions
        {
            RasterConfiguration = RasterConfiguration.Default,
            SkipMetadata = false,
            FrameLimit = 1,
        };
    }

    /// <summary>
    /// Sharpness is the variance of a 3x3 Laplacian in float, found by squaring its standard
    /// deviation; a std dev of 12 gives 144, just over the eye threshold. Regions under 8 pixels on
    /// a side score 0.
    /// </summary>
    private static float MeasureLaplacianVariance(Mat grayImage, Rect regionRect)
    {
        using var roi = CreateRegionOfInterest(grayImage, regionRect);
        if (roi.Empty() || roi.Width < 8 || roi.Height < 8)
        {
            return 0;
        }

        using var laplacian = new Mat();
        Cv2.Laplacian(roi, laplacian, MatType.CV_32F, 3, 1, 0, BorderTypes.Reflect101);
        Cv2.MeanStdDev(laplacian, out _, out var stdDev);
        return (float)(stdDev.Val0 * stdDev.Val0);
    }

    /// <summary>
    /// The Laplacian runs over the whole crop so pixels at the target's border use real neighbours.
    /// The inverted mask then limits the variance to pixels outside the target. An empty target
    /// falls back to the whole crop.
    /// </summary>
    private static float MeasureBackgroundSharpness(Mat grayImage, Rect regionRect)
    {
        using var mask = new Mat(grayImage.Rows, grayImage.Cols, MatType.CV_8UC1, Scalar.Black);
        if (regionRect.Width <= 0 || regionRect.Height <= 0)
        {
            return MeasureLaplacianVariance(grayImage, new Rect(0, 0, grayImage.Width, grayImage.Height));
        }

        Cv2.Rectangle(mask, regionRect, Scalar.White, -1);
        Cv2.BitwiseNot(mask, mask);

        using var laplacian = new Mat();
        Cv2.Laplacian(grayImage, laplacian, MatType.CV_32F, 3, 1, 0, BorderTypes.Reflect101);
        Cv2.MeanStdDev(laplacian, out _, out var stdDev, mask);
        return (float)(stdDev.Val0 * stdDev.Val0);
    }

    /// <summary>
    /// Contrast is the standard deviation of gray intensities in the target, on the 0 to 255 scale
    /// of the 8-bit crop.
    /// </summary>
    private static float MeasureLocalContrast(Mat grayImage, Rect regionRect)
    {
        using var roi = CreateRegionOfInterest(grayImage, regionRect);
        if (roi.Empty() || roi.Width < 8 || roi.Height < 8)
        {
            return 0;
        }

        Cv2.MeanStdDev(roi, out _, out var stdDev);
        return (float)stdDev.Val0;
    }

    /// <summary>
    /// Returns the fraction of pixels that Canny (thresholds 60 and 160, 3x3 aperture, L1 gradient)
    /// marks as edges, so the result lies between 0 and 1.
    /// </summary>
    private static float MeasureEdgeDensity(Mat grayImage, Rect regionRect)
    {
        using var roi = CreateRegionOfInterest(grayImage, regionRect);
        if (roi.Empty() || roi.Width < 8 || roi.Height < 8)
        {
            return 0;
        }

        using var edges = new Mat();
        Cv2.Canny(roi, edges, 60, 160, 3, L2gradient: false);
        var edgeCount = Cv2.CountNonZero(edges);
        var area = Math.Max(1, roi.Width * roi.Height);
        return edgeCount / (float)area;
    }

    /// <summary>
    /// Each signal is scaled against a reference (220 variance, 42 contrast, 0.18 edge density),
    /// clamped to [0, 1], averaged and inverted. 110, 21 and 0.09 each scale to 0.5, giving blur
    /// 0.5.
    /// </summary>
    private static float EstimateBlur(float subjectSharpness, float localContrast, float edgeDensity)
    {
        var sharpnessNorm = Math.Clamp(subjectSharpness / 220f, 0f, 1f);
        var contrastNorm = Math.Clamp(localContrast / 42f, 0f, 1f);
        var edgeNorm = Math.Clamp(edgeDensity / 0.18f, 0f, 1f);
        var normalizedSignal = (sharpnessNorm + contrastNorm + edgeNorm) / 3f;
        return Math.Clamp(1f - normalizedSignal, 0f, 1f);
    }

    /// <summary>
    /// Separation is the subject-to-background sharpness ratio, capped at 1.5 and scaled to [0, 1];
    /// no background signal counts as full separation. The weights sum to 1, and blur cuts the
    /// total by up to 35%. With the 0.5 example and equal sharpness inside and out, separation is
    /// 0.667, the composite is 0.542, and confidence is 0.447.
    /// </summary>
    private static float EstimateFocusConfidence(
        float subjectSharpness,
        float backgroundSharpness,
        float localContrast,
        float edgeDensity,
        float blurEstimate)
    {
        var separationScore = backgroundSharpness <= 0
            ? 1f
            : Math.Clamp(subjectSharpness / Math.Max(backgroundSharpness, 0.0001f), 0f, 1.5f) / 1.5f;
        var sharpnessNorm = Math.Clamp(subjectSharpness / 220f, 0f, 1f);
        var contrastNorm = Math.Clamp(localContrast / 42f, 0f, 1f);
        var edgeNorm = Math.Clamp(edgeDensity / 0.18f, 0f, 1f);
        var composite = sharpnessNorm * 0.4f +
            separationScore * 0.25f +
            contrastNorm * 0.2f +
            edgeNorm * 0.15f;

        return Math.Clamp(composite * (1f - blurEstimate * 0.35f), 0f, 1f);
    }

    /// <summary>
    /// Keeps the centre and grows each short side to the minimum (or to the whole source side),
    /// then shifts the rect back inside the source. For a 4000x3000 source and (3950, 100, 40, 40):
    /// the centre is (3970, 120) and the result is (3840, 40, 160, 160).
    /// </summary>
    private static Rect EnsureMinimumSize(Rect rect, int sourceWidth, int sourceHeight, int minimumSize)
    {
        var width = rect.Width;
        var height = rect.Height;
        var centerX = rect.X + rect.Width / 2;
        var centerY = rect.Y + rect.Height / 2;

        if (width < minimumSize)
        {
            width = Math.Min(sourceWidth, minimumSize);
        }

        if (height < minimumSize)
        {
            height = Math.Min(sourceHeight, minimumSize);
        }

        var x = Math.Clamp(centerX - width / 2, 0, Math.Max(0, sourceWidth - width));
        var y = Math.Clamp(centerY - height / 2, 0, Math.Max(0, sourceHeight - height));
        return new Rect(x, y, Math.Clamp(width, 1, sourceWidth), Math.Clamp(height, 1, sourceHeight));
    }

    /// <summary>
    /// Offsets are clamped into the crop and sizes to at least 1 and to the remaining extent,
    /// because an OpenCV ROI must lie inside its parent Mat.
    /// </summary>
    private static Rect ToLocalRect(Rect sourcePriorityRect, Rect sourceContextRect, int contextWidth, int contextHeight)
    {
        var localX = Math.Clamp(sourcePriorityRect.X - sourceContextRect.X, 0, Math.Max(0, contextWidth - 1));
        var localY = Math.Clamp(sourcePriorityRect.Y - sourceContextRect.Y, 0, Math.Max(0, contextHeight - 1));
        var localWidth = Math.Clamp(sourcePriorityRect.Width, 1, Math.Max(1, contextWidth - localX));
        var localHeight = Math.Clamp(sourcePriorityRect.Height, 1, Math.Max(1, contextHeight - localY));
        return new Rect(localX, localY, localWidth, localHeight);
    }

    /// <summary>
    /// A non-positive size yields an empty Mat, which callers test with Empty(). Otherwise the ROI
    /// header shares pixels with grayImage, and callers dispose it.
    /// </summary>
    private static Mat CreateRegionOfInterest(Mat grayImage, Rect regionRect)
    {
        if (regionRect.Width <= 0 || regionRect.Height <= 0)
        {
            return new Mat();
        }

        return new Mat(grayImage, regionRect);
    }

    /// <summary>
    /// Empty rects are ignored, so they cannot pull the union toward the origin; with none left the
    /// result is Empty.
    /// </summary>
    private static NormalizedRect BuildUnion(IEnumerable<NormalizedRect> rects)
    {
        var list = rects.Where(static rect => !rect.IsEmpty).ToList();
        if (list.Count == 0)
        {
            return NormalizedRect.Empty;
        }

        var minX = list.Min(static rect => rect.X);
        var minY = list.Min(static rect => rect.Y);
        var maxX = list.Max(static rect => rect.Right);
        var maxY = list.Max(static rect => rect.Bottom);

        return new NormalizedRect
        {
            X = minX,
            Y = minY,
            Width = Math.Max(0f, maxX - minX),
            Height = Math.Max(0f, maxY - minY),
        };
    }

    /// <summary>
    /// Each edge is clamped to [0, 1] separately, so at a frame border the rect grows only on the
    /// inner side.
    /// </summary>
    private static NormalizedRect ExpandRect(NormalizedRect rect, float horizontalPadding, float verticalPadding)
    {
        var x = Math.Clamp(rect.X - horizontalPadding, 0f, 1f);
        var y = Math.Clamp(rect.Y - verticalPadding, 0f, 1f);
        var right = Math.Clamp(rect.Right + horizontalPadding, 0f, 1f);
        var bottom = Math.Clamp(rect.Bottom + verticalPadding, 0f, 1f);

        return new NormalizedRect
        {
            X = x,
            Y = y,
            Width = Math.Max(0f, right - x),
            Height = Math.Max(0f, bottom - y),
        };
    }

    /// <summary>
    /// Wraps a localized message as an informational observation.
    /// </summary>
    private static VisualObservation Info(string message)
    {
        return new VisualObservation
        {
            Severity = VisualObservationSeverity.Info,
            Message = message,
        };
    }

    private static VisualObservation Warning(string message)
    {
        return new VisualObservation
        {
            Severity = VisualObservationSeverity.Warning,
            Message = message,
        };
    }

    /// <summary>
    /// Sharpness values are Laplacian variances, contrast is a gray standard deviation, edge
    /// density is a fraction, and blur and confidence both lie in [0, 1].
    /// </summary>
    private sealed record FullResolutionFocusMetrics(
        float SubjectSharpness,
        float BackgroundSharpness,
        float LocalContrast,
        float EdgeDensity,
        float BlurEstimate,
        float FocusConfidence);

    /// <summary>
    /// Region is normalized to the frame and Label is already localized. SceneType is only a first
    /// guess that RefineSceneType may replace.
    /// </summary>
    private sealed record FocusTargetSelection(
        NormalizedRect Region,
        string Label,
        VisualFocusTargetStrategy Strategy,
        VisualFocusSceneType SceneType);
}
