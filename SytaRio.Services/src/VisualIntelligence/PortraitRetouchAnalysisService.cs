/*
 * Runs a portrait retouch analysis on one image file. It loads a prepared analysis image, detects
 * faces, asks a skin anomaly service for candidate regions, combines them into one suggestion
 * confidence, and can write PNG overlay previews next to the analysis image. The report is
 * serialized to JSON and stored through the catalog service, and a review badge is then added or
 * removed to match the suggestion; a failed badge update is logged, not thrown. AnalyzeImageAsync
 * does not write the source file, and SaveRetouchedCopyAsync returns a faulted task instead of
 * producing a copy. The static helpers convert between normalized and pixel rectangles, build
 * OpenCV masks for face boxes, protected eye, brow and mouth areas and redness-based blemish
 * seeds, and reject contours that look like stable facial features.
 */
using System.Linq;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;
using Microsoft.Extensions.Logging;
using OpenCvSharp;
using Size = OpenCvSharp.Size;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Portrait analysis that marks small, temporary skin cleanup candidates without editing the source image.
/// </summary>
public sealed class PortraitRetouchAnalysisService : IPortraitRetouchAnalysisService
{
    /// <summary>
    /// Written into each report and each stored record, so a stored analysis carries the version
    /// string of the code that produced it.
    /// </summary>
    private const string AnalysisVersion = "portrait-retouch-mvp-v1";
    /// <summary>
    /// AnalyzeImageAsync keeps at most this many of the highest-confidence anomaly regions, and
    /// DetectRetouchCandidates stops adding candidates once it reaches this count.
    /// </summary>
    private const int MaxCandidatesPerImage = 32;
    /// <summary>
    /// RetouchSuggested is set only when at least one candidate exists and
    /// CalculateSuggestionConfidence returns a value at or above this threshold.
    /// </summary>
    private const float MinimumSuggestionConfidence = 0.46f;
    /// <summary>
    /// Web defaults give camelCase property names in the stored JSON, and turning indentation off
    /// keeps the catalog payload compact.
    /// </summary>
    private static readonly JsonSerializerOptions AnalysisJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
    };

    /// <summary>
    /// The constructor stores the injected collaborators without null checks, so a missing
    /// dependency shows up only when a method that uses it runs.
    /// </summary>
    private readonly IAnalysisImageService _analysisImageService;
    private readonly IFaceDetectionService _faceDetectionService;
    private readonly ISkinAnomalyDetectionService _skinAnomalyDetectionService;
    private readonly ILocalizedHealingService _localizedHealingService;
    /// <summary>
    /// Used both to store and read analysis records and to change review badges.
    /// </summary>
    private readonly ICatalogService _catalogService;
    /// <summary>
    /// Checked at the start of every analysis, before any file or model work is done.
    /// </summary>
    private readonly IPortraitRetouchAvailabilityService _availabilityService;
    private readonly ILogger<PortraitRetouchAnalysisService> _logger;

    public PortraitRetouchAnalysisService(
        IAnalysisImageService analysisImageService,
        IFaceDetectionService faceDetectionService,
        ISkinAnomalyDetectionService skinAnomalyDetectionService,
        ILocalizedHealingService localizedHealingService,
        ICatalogService catalogService,
        IPortraitRetouchAvailabilityService availabilityService,
        ILogger<PortraitRetouchAnalysisService> logger)
    {
        _analysisImageService = analysisImageService;
        _faceDetectionService = faceDetectionService;
        _skinAnomalyDetectionService = skinAnomalyDetectionService;
        _localizedHealingService = localizedHealingService;
        _catalogService = catalogService;
        _availabilityService = availabilityService;
        _logger = logger;
    }

    public string CurrentAnalysisVersion => AnalysisVersion;

    /// <summary>
    /// Runs the pipeline in this order: validate, prepare the image, detect faces, detect and rank
    /// candidates, optionally write previews, build the report, persist it, then update the badge.
    /// Progress is reported at 5, 25, 45, 65, 82, 94 and 100 percent, and the stages between 45 and
    /// 82 are skipped when no face is found.
    /// </summary>
    public async Task<PortraitRetouchAnalysisResult> AnalyzeImageAsync(
        string filePath,
        PortraitRetouchAnalysisOptions? options = null,
        IProgress<PortraitRetouchAnalysisProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Validation order matters: an unavailable model fails before the file check, so a
        // missing-model error takes precedence over a missing file.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        options ??= new PortraitRetouchAnalysisOptions();
        if (!_availabilityService.PortraitRetouchAvailable)
        {
            throw new InvalidOperationException("Portrait Retouch models are not available.");
        }

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("The image could not be found.", filePath);
        }

        progress?.Report(new PortraitRetouchAnalysisProgress { Stage = PortraitRetouchStage.PreparingPreview, Percent = 5 });
        // Disposed when the method returns, so every preview and mask below must be produced
        // before that point; all previews derive from its BgrImage and AnalysisImagePath.
        using var image = await _analysisImageService.GetOrCreateAsync(filePath, ct).ConfigureAwait(false);

        progress?.Report(new PortraitRetouchAnalysisProgress { Stage = PortraitRetouchStage.DetectingFace, Percent = 25 });
        var faceDetection = await _faceDetectionService.DetectAsync(image, ct).ConfigureAwait(false);
        var faces = faceDetection.Faces;
        bool suggested = false;
        // An empty path in the returned result means that preview was not produced.
        string retouchedPreviewPath = string.Empty;
        string texturePreservingPreviewPath = string.Empty;
        string anomalyOverlayPath = string.Empty;
        string skinMaskOverlayPath = string.Empty;
        string finalRetouchMaskOverlayPath = string.Empty;
        List<PortraitRetouchCandidate> candidates;
        float suggestionConfidence;
        // When there is no face, no anomaly detection or preview work runs, and Completed is
        // reported at 85 percent here and again at 100 percent after saving.
        if (faces.Count == 0)
        {
            candidates = new List<PortraitRetouchCandidate>();
            suggestionConfidence = 0;
            progress?.Report(new PortraitRetouchAnalysisProgress { Stage = PortraitRetouchStage.Completed, Percent = 85 });
        }
        else
        {
            progress?.Report(new PortraitRetouchAnalysisProgress { Stage = PortraitRetouchStage.DetectingCandidates, Percent = 45 });
            // Disposed at the end of the else block, so its skin mask, anomaly map and final mask
            // are only valid for the preview steps inside it.
            using var anomalyResult = await _skinAnomalyDetectionService.DetectAsync(image, faces, ct).ConfigureAwait(false);
            progress?.Report(new PortraitRetouchAnalysisProgress { Stage = PortraitRetouchStage.ScoringConfidence, Percent = 65 });

            // Ranks regions by confidence and truncates them; for example, 40 regions from the
            // anomaly service become the 32 most confident.
            candidates = anomalyResult.Regions
                .OrderByDescending(candidate => candidate.Confidence)
                .Take(MaxCandidatesPerImage)
                .ToList();
            suggestionConfidence = CalculateSuggestionConfidence(faces, candidates);
            // Both conditions are required: a high score with zero candidates cannot occur because
            // the score is zero then, and candidates below the threshold leave suggested false.
            suggested = candidates.Count > 0 && suggestionConfidence >= MinimumSuggestionConfidence;

            // With CreateRetouchPreview off, all preview paths stay empty even when candidates are
            // found.
            if (options.CreateRetouchPreview)
            {
                progress?.Report(new PortraitRetouchAnalysisProgress { Stage = PortraitRetouchStage.Finalizing, Percent = 82 });
                // Colors are Scalar values in OpenCV's BGR channel order; the last argument is the
                // blend weight of that color inside the mask.
                skinMaskOverlayPath = CreateMaskOverlayPreview(
                    image,
                    anomalyResult.SkinMask,
                    ".portrait-skin-mask-preview.png",
                    new Scalar(255, 150, 0),
                    0.34);
                anomalyOverlayPath = CreateAnomalyOverlayPreview(image, candidates, anomalyResult.AnomalyMap);
                // This first final-mask overlay uses the anomaly service's mask and is kept only
                // when there are no candidates to heal.
                finalRetouchMaskOverlayPath = CreateMaskOverlayPreview(
                    image,
                    anomalyResult.FinalRetouchMask,
                    ".portrait-final-mask-preview.png",
                    new Scalar(0, 190, 255),
                    0.38);
                if (candidates.Count > 0)
                {
                    // Disposed at the end of this block, after its preview image and final mask
                    // have been written to disk.
                    using var textureResult = _localizedHealingService.CreatePreview(image, anomalyResult, ct);
                    texturePreservingPreviewPath = SavePreviewMat(
                        image,
                        textureResult.PreviewImage,
                        ".portrait-texture-preserving-preview.png");
                    // Rewrites the same suffix file with the healing service's final mask; if that
                    // mask is empty, the path becomes empty even though the earlier overlay file
                    // stays on disk.
                    finalRetouchMaskOverlayPath = CreateMaskOverlayPreview(
                        image,
                        textureResult.FinalMask,
                        ".portrait-final-mask-preview.png",
                        new Scalar(0, 190, 255),
                        0.38);
                }
                // Prefers the texture-preserving preview and falls back to the anomaly overlay, so
                // this path is empty only when both are empty.
                retouchedPreviewPath = !string.IsNullOrWhiteSpace(texturePreservingPreviewPath)
                    ? texturePreservingPreviewPath
                    : anomalyOverlayPath;
            }
        }

        // One timestamp is shared by the report and the stored record so that the two agree.
        var createdUtc = DateTime.UtcNow;
        var report = new PortraitRetouchAnalysisReport
        {
            AnalysisVersion = AnalysisVersion,
            FilePath = filePath,
            CreatedUtc = createdUtc,
            SourceWidth = image.SourceWidth,
            SourceHeight = image.SourceHeight,
            AnalysisWidth = image.AnalysisWidth,
            AnalysisHeight = image.AnalysisHeight,
            HasPortraitFace = faces.Count > 0,
            RetouchSuggested = suggested,
            RetouchCandidateCount = candidates.Count,
            RetouchConfidence = suggestionConfidence,
            Summary = suggested
                ? "Retouch Suggested: temporary skin cleanup candidates were detected."
                : faces.Count > 0
                    ? "Portrait detected; no confident temporary skin cleanup candidates were found."
                    : "No reliable portrait face was detected.",
            Faces = faces,
            Candidates = candidates,
            Notes = BuildNotes(faceDetection.Faces, candidates, suggested)
        };

        progress?.Report(new PortraitRetouchAnalysisProgress { Stage = PortraitRetouchStage.SavingAnalysis, Percent = 94 });
        // The analysis is saved before the badge; if saving the analysis throws, the exception
        // propagates and the badge is left unchanged.
        await PersistAnalysisAsync(filePath, report, createdUtc, ct).ConfigureAwait(false);
        await PersistRetouchBadgeAsync(filePath, suggested, ct).ConfigureAwait(false);
        progress?.Report(new PortraitRetouchAnalysisProgress { Stage = PortraitRetouchStage.Completed, Percent = 100 });

        // OriginalPreviewPath points at the prepared analysis image, not at the source file.
        return new PortraitRetouchAnalysisResult
        {
            Report = report,
            OriginalPreviewPath = image.AnalysisImagePath,
            RetouchedPreviewPath = retouchedPreviewPath,
            TexturePreservingPreviewPath = texturePreservingPreviewPath,
            AnomalyOverlayPath = anomalyOverlayPath,
            SkinMaskOverlayPath = skinMaskOverlayPath,
            FinalRetouchMaskOverlayPath = finalRetouchMaskOverlayPath
        };
    }

    /// <summary>
    /// Passes straight through to the catalog without validating the path.
    /// </summary>
    public Task<StoredPortraitRetouchAnalysisRecord?> GetStoredAnalysisAsync(string filePath, CancellationToken ct = default)
    {
        return _catalogService.GetPortraitRetouchAnalysisAsync(filePath, ct);
    }

    /// <summary>
    /// Argument and cancellation checks throw synchronously to the caller; only after they pass is
    /// a faulted task returned, so nothing is ever written.
    /// </summary>
    public Task<string> SaveRetouchedCopyAsync(
        string filePath,
        PortraitRetouchAnalysisReport report,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(report);
        ct.ThrowIfCancellationRequested();

        return Task.FromException<string>(new NotSupportedException(
            "Automatic portrait retouch saving is disabled because the current local method does not preserve skin texture reliably."));
    }

    /// <summary>
    /// Stores the full report as compact JSON together with copies of its version, suggestion flag,
    /// candidate count, confidence and timestamp.
    /// </summary>
    private async Task PersistAnalysisAsync(
        string filePath,
        PortraitRetouchAnalysisReport report,
        DateTime createdUtc,
        CancellationToken ct)
    {
        var analysisJson = JsonSerializer.Serialize(report, AnalysisJsonOptions);
        await _catalogService.SavePortraitRetouchAnalysisAsync(
            filePath,
            new StoredPortraitRetouchAnalysisRecord
            {
                AnalysisVersion = report.AnalysisVersion,
                AnalysisJson = analysisJson,
                RetouchSuggested = report.RetouchSuggested,
                RetouchCandidateCount = report.RetouchCandidateCount,
                RetouchConfidence = report.RetouchConfidence,
                CreatedUtc = createdUtc
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A positive suggestion puts "RN" in the first array and leaves the second empty; otherwise
    /// the arrays are swapped, so each analysis either sets or clears that one badge.
    /// </summary>
    private async Task PersistRetouchBadgeAsync(string filePath, bool suggested, CancellationToken ct)
    {
        try
        {
            await _catalogService.UpdateReviewBadgesAsync(
                filePath,
                suggested ? new[] { "RN" } : Array.Empty<string>(),
                suggested ? Array.Empty<string>() : new[] { "RN" },
                ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not persist portrait retouch badge for {FilePath}.", filePath);
        }
    }

    /// <summary>
    /// With no face only the face-detection note is returned; otherwise the conservative-detection
    /// note comes first, followed by at most one case-specific note.
    /// </summary>
    private static IReadOnlyList<string> BuildNotes(
        IReadOnlyList<VisualDetectedFace> faces,
        IReadOnlyList<PortraitRetouchCandidate> candidates,
        bool suggested)
    {
        var notes = new List<string>();
        if (faces.Count == 0)
        {
            notes.Add("Portrait Retouch only marks images with a reliable face detection.");
            return notes;
        }

        notes.Add("Detection is conservative and targets small temporary skin cleanup candidates only.");
        // When candidates exist but their score is below the threshold, neither branch runs and
        // only the first note is returned.
        if (suggested)
        {
            notes.Add("Freckles, moles, wrinkles, tattoos, scars, and identity-changing changes are intentionally not targeted.");
        }
        else if (candidates.Count == 0)
        {
            notes.Add("Skin regions were checked; no confident temporary defects were detected.");
        }

        return notes;
    }

    /// <summary>
    /// Keeps pixels whose chroma falls in a fixed YCrCb skin range and that lie inside an
    /// unexpanded face box, then smooths the result; the caller owns and must dispose the returned
    /// mask.
    /// </summary>
    private static Mat BuildSkinMask(Mat bgrImage, IReadOnlyList<VisualDetectedFace> faces)
    {
        using var ycrcb = new Mat();
        Cv2.CvtColor(bgrImage, ycrcb, ColorConversionCodes.BGR2YCrCb);
        using var broadSkinMask = new Mat();
        // Luma is accepted across its full range; only Cr between 132 and 185 and Cb between 78
        // and 138 pass.
        Cv2.InRange(ycrcb, new Scalar(0, 132, 78), new Scalar(255, 185, 138), broadSkinMask);

        // Not declared with using, so it is disposed by hand before the method returns.
        var faceMask = new Mat(bgrImage.Size(), MatType.CV_8UC1, Scalar.Black);
        foreach (var face in faces)
        {
            var rect = ToPixelRect(face.BoundingBox, bgrImage.Width, bgrImage.Height, 0f);
            if (rect.Width > 0 && rect.Height > 0)
            {
                Cv2.Rectangle(faceMask, rect, Scalar.White, -1);
            }
        }

        var skinMask = new Mat();
        Cv2.BitwiseAnd(broadSkinMask, faceMask, skinMask);
        using var morphKernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(5, 5));
        // Opening with the 5x5 ellipse first removes isolated specks smaller than the kernel, and
        // closing afterwards fills small holes, so noise is dropped before gaps are bridged.
        Cv2.MorphologyEx(skinMask, skinMask, MorphTypes.Open, morphKernel, iterations: 1);
        Cv2.MorphologyEx(skinMask, skinMask, MorphTypes.Close, morphKernel, iterations: 1);
        faceMask.Dispose();
        return skinMask;
    }

    /// <summary>
    /// Finds small red seed blobs inside face boxes, turns their contours into normalized
    /// candidates after area, face overlap, protected-area and structure tests, and logs how many
    /// contours each test rejected.
    /// </summary>
    private static List<PortraitRetouchCandidate> DetectRetouchCandidates(
        PreparedVisualAnalysisImage image,
        Mat skinMask,
        IReadOnlyList<VisualDetectedFace> faces,
        ILogger logger)
    {
        // No faces or an empty skin mask gives an empty list before any mask is built; skinMask is
        // not used beyond this check.
        if (faces.Count == 0 || skinMask.Empty())
        {
            return new List<PortraitRetouchCandidate>();
        }

        using var protectedFeatureMask = CreateProtectedFeatureMask(image.BgrImage.Size(), faces);
        using var faceMask = CreateFaceMask(image.BgrImage.Size(), faces);
        using var blemishSeedMask = BuildBlemishSeedMask(image.BgrImage, faceMask, protectedFeatureMask);
        using var protectedFreeSeedMask = new Mat();
        Cv2.BitwiseNot(protectedFeatureMask, protectedFreeSeedMask);
        // Clears protected pixels from the seed mask in place before closing, so the closing step
        // cannot reconnect blobs across eyes, brows or mouth.
        Cv2.BitwiseAnd(blemishSeedMask, protectedFreeSeedMask, blemishSeedMask);
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3));
        // A 3x3 closing merges seed pixels separated by about one pixel into one contour.
        Cv2.MorphologyEx(blemishSeedMask, blemishSeedMask, MorphTypes.Close, kernel, iterations: 1);

        // External retrieval returns only outer contours, so holes inside a blob do not become
        // separate candidates.
        Cv2.FindContours(blemishSeedMask, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

        // Area limits scale with the image; for a 1000x1000 analysis image the total is 1,000,000
        // pixels, giving minArea max(3, 2) = 3 and maxArea max(48, 1200) = 1200.
        var imagePixelsTotal = Math.Max(1d, image.AnalysisWidth * image.AnalysisHeight);
        var minArea = Math.Max(3d, imagePixelsTotal * 0.000002d);
        var maxArea = Math.Max(48d, imagePixelsTotal * 0.0012d);
        var candidates = new List<PortraitRetouchCandidate>();
        int rejectedSmall = 0;
        int rejectedLarge = 0;
        int rejectedProtected = 0;
        int rejectedFeature = 0;
        foreach (var contour in contours)
        {
            var area = Cv2.ContourArea(contour);
            if (area < minArea)
            {
                rejectedSmall++;
                continue;
            }

            if (area > maxArea)
            {
                rejectedLarge++;
                continue;
            }

            var rect = Cv2.BoundingRect(contour);
            // Bounding boxes one pixel thin are dropped without being counted in any rejection
            // total.
            if (rect.Width <= 1 || rect.Height <= 1)
            {
                continue;
            }

            // Each face box is widened by 0.06 of the image on every side before the overlap test,
            // so blobs just outside the box still count.
            if (!faces.Any(face => Intersects(face.BoundingBox, rect, image.AnalysisWidth, image.AnalysisHeight)))
            {
                continue;
            }

            var touchesProtectedFeature = TouchesProtectedFeature(protectedFeatureMask, rect);
            // The structure test runs only when the protected test passed, so every rejected
            // contour lands in exactly one of the two counters.
            var blockedByStructure = !touchesProtectedFeature && LooksLikeStableFacialFeature(image.BgrImage, rect);
            if (touchesProtectedFeature || blockedByStructure)
            {
                if (touchesProtectedFeature)
                {
                    rejectedProtected++;
                }
                else
                {
                    rejectedFeature++;
                }
                continue;
            }

            // Larger blobs score higher; with maxArea 1200 an area of 600 gives 0.35 + 0.5 * 0.45
            // = 0.575, and since area never exceeds maxArea the value stays between 0.35 and 0.80.
            float confidence = (float)Math.Clamp(0.35d + area / maxArea * 0.45d, 0.35d, 0.88d);
            candidates.Add(new PortraitRetouchCandidate
            {
                BoundingBox = ToNormalizedRect(rect, image.AnalysisWidth, image.AnalysisHeight),
                Confidence = confidence,
                CandidateType = "Temporary Skin Defect"
            });
            // Contours arrive in FindContours order, so this cap keeps the first accepted ones,
            // which are sorted by confidence only afterwards.
            if (candidates.Count >= MaxCandidatesPerImage)
            {
                break;
            }
        }

        logger.LogInformation(
            "[PORTRAIT-RETOUCH] Candidate detection completed. FilePath={FilePath} Contours={Contours} Candidates={Candidates} RejectedSmall={RejectedSmall} RejectedLarge={RejectedLarge} RejectedProtected={RejectedProtected} RejectedFeature={RejectedFeature} SeedPixels={SeedPixels}",
            image.FilePath,
            contours.Length,
            candidates.Count,
            rejectedSmall,
            rejectedLarge,
            rejectedProtected,
            rejectedFeature,
            Cv2.CountNonZero(blemishSeedMask));

        return candidates
            .OrderByDescending(candidate => candidate.Confidence)
            .ToList();
    }

    /// <summary>
    /// Builds a binary mask of pixels that are redder than their blurred surroundings, red in
    /// absolute terms and saturated, limited to face boxes and outside protected areas; the caller
    /// owns the returned mask.
    /// </summary>
    private static Mat BuildBlemishSeedMask(Mat bgrImage, Mat faceMask, Mat protectedFeatureMask)
    {
        var channels = Cv2.Split(bgrImage);
        try
        {
            using var blue = new Mat();
            using var green = new Mat();
            using var red = new Mat();
            // Channels are converted to float so that the redness difference below can go negative
            // instead of saturating at zero.
            channels[0].ConvertTo(blue, MatType.CV_32F);
            channels[1].ConvertTo(green, MatType.CV_32F);
            channels[2].ConvertTo(red, MatType.CV_32F);

            using var greenBlueAverage = new Mat();
            Cv2.AddWeighted(green, 0.5d, blue, 0.5d, 0d, greenBlueAverage);
            using var skinBase = new Mat();
            // Redness is red minus the mean of green and blue; for a pixel with B 100, G 120, R
            // 150 it is 150 - 110 = 40.
            Cv2.Subtract(red, greenBlueAverage, skinBase);

            // A large Gaussian blur approximates the local redness level. The residual
            // responds to small islands that are redder than their surroundings.
            using var localStructure = new Mat();
            // A zero kernel size lets OpenCV derive the kernel from sigma 9, and Reflect101
            // mirrors the image at the borders so edges are not darkened.
            Cv2.GaussianBlur(skinBase, localStructure, new Size(0, 0), 9d, 0d, BorderTypes.Reflect101);
            using var topHat = new Mat();
            Cv2.Subtract(skinBase, localStructure, topHat);

            using var brighterThanSurroundings = new Mat();
            // A pixel passes when its redness exceeds the local level by more than 5.5; the output
            // is still float, holding 0 or 255.
            Cv2.Threshold(topHat, brighterThanSurroundings, 5.5d, 255d, ThresholdTypes.Binary);

            using var redDominant = new Mat();
            // A separate absolute test requires redness above 10, so a pixel that is only slightly
            // redder than a pale area does not pass.
            Cv2.Threshold(skinBase, redDominant, 10d, 255d, ThresholdTypes.Binary);
            using var brighter8Bit = new Mat();
            using var redDominant8Bit = new Mat();
            // Conversion to 8-bit keeps 0 and 255 unchanged, which the bitwise operations below
            // require.
            brighterThanSurroundings.ConvertTo(brighter8Bit, MatType.CV_8UC1);
            redDominant.ConvertTo(redDominant8Bit, MatType.CV_8UC1);

            using var mouthOrWarmLipLike = new Mat();
            Cv2.CvtColor(bgrImage, mouthOrWarmLipLike, ColorConversionCodes.BGR2HSV);
            var hsvChannels = Cv2.Split(mouthOrWarmLipLike);
            try
            {
                using var saturationMask = new Mat();
                // For 8-bit HSV, saturation runs from 0 to 255, and pixels at or below 24 are
                // excluded as too grey.
                Cv2.Threshold(hsvChannels[1], saturationMask, 24d, 255d, ThresholdTypes.Binary);
                Cv2.BitwiseAnd(brighter8Bit, redDominant8Bit, brighter8Bit);
                Cv2.BitwiseAnd(brighter8Bit, saturationMask, brighter8Bit);

                // Not disposed here because it is returned; ownership passes to the caller.
                var restrictedToFace = new Mat();
                Cv2.BitwiseAnd(brighter8Bit, faceMask, restrictedToFace);
                using var protectedFreeMask = new Mat();
                Cv2.BitwiseNot(protectedFeatureMask, protectedFreeMask);
                Cv2.BitwiseAnd(restrictedToFace, protectedFreeMask, restrictedToFace);
                return restrictedToFace;
            }
            finally
            {
                // Each Mat from Split is disposed here, whether the block above returns or throws.
                foreach (var channel in hsvChannels)
                {
                    channel.Dispose();
                }
            }
        }
        finally
        {
            foreach (var channel in channels)
            {
                channel.Dispose();
            }
        }
    }

    /// <summary>
    /// Combines the strongest face confidence, the mean candidate confidence and a count bonus
    /// capped at 0.22; for example, face 0.9, mean 0.6 and 3 candidates give 0.315 + 0.33 +
    /// min(0.375, 0.22) = 0.865.
    /// </summary>
    private static float CalculateSuggestionConfidence(
        IReadOnlyList<VisualDetectedFace> faces,
        IReadOnlyList<PortraitRetouchCandidate> candidates)
    {
        if (faces.Count == 0 || candidates.Count == 0)
        {
            return 0f;
        }

        var faceConfidence = faces.Max(face => face.Confidence);
        var candidateConfidence = candidates.Count == 0 ? 0f : candidates.Average(candidate => candidate.Confidence);
        // The bonus grows by 0.125 per candidate and reaches its 0.22 cap at two candidates, so a
        // single candidate adds 0.125.
        var countBonus = Math.Clamp(candidates.Count / 8f, 0f, 0.22f);
        return Math.Clamp(faceConfidence * 0.35f + candidateConfidence * 0.55f + countBonus, 0f, 1f);
    }

    /// <summary>
    /// Fills an ellipse per candidate on a copy, blends that copy in at 24 percent, then draws
    /// outlines at full strength and writes a PNG beside the analysis image; without faces or
    /// candidates it writes nothing and returns an empty path.
    /// </summary>
    private static string CreateRetouchPreview(
        PreparedVisualAnalysisImage image,
        IReadOnlyList<PortraitRetouchCandidate> candidates,
        IReadOnlyList<VisualDetectedFace> faces)
    {
        if (faces.Count == 0 || candidates.Count == 0)
        {
            return string.Empty;
        }

        // Falls back to the temp folder only when the analysis path yields no directory.
        var directory = Path.GetDirectoryName(image.AnalysisImagePath) ?? Path.GetTempPath();
        var outputPath = Path.Combine(
            directory,
            Path.GetFileNameWithoutExtension(image.AnalysisImagePath) + ".portrait-candidates-preview.png");

        var imageSize = image.BgrImage.Size();
        using var working = image.BgrImage.Clone();
        foreach (var candidate in candidates)
        {
            // Each candidate box is widened by 0.012 of the image per side so the marking extends
            // past the blob's edge.
            var rect = ToPixelRect(candidate.BoundingBox, imageSize.Width, imageSize.Height, 0.012f);
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                continue;
            }

            var center = new OpenCvSharp.Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            // Semi-axes are at least 4 pixels so that tiny candidates remain visible.
            var axes = new Size(Math.Max(4, rect.Width / 2), Math.Max(4, rect.Height / 2));
            Cv2.Ellipse(working, center, axes, 0, 0, 360, new Scalar(0, 170, 255), thickness: -1);
        }

        using var result = new Mat();
        Cv2.AddWeighted(working, 0.24, image.BgrImage, 0.76, 0, result);

        // Outlines are drawn on the blended result, not the working copy, so they are not faded by
        // the blend.
        foreach (var candidate in candidates)
        {
            var rect = ToPixelRect(candidate.BoundingBox, imageSize.Width, imageSize.Height, 0.012f);
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                continue;
            }

            var center = new OpenCvSharp.Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            var axes = new Size(Math.Max(4, rect.Width / 2), Math.Max(4, rect.Height / 2));
            Cv2.Ellipse(result, center, axes, 0, 0, 360, new Scalar(0, 220, 255), thickness: 1);
        }

        Cv2.ImWrite(outputPath, result);
        return outputPath;
    }

    /// <summary>
    /// Tints anomaly pixels with an Inferno color map blend and outlines each candidate; it returns
    /// an empty path only when the map is empty and there are no candidates.
    /// </summary>
    private static string CreateAnomalyOverlayPreview(
        PreparedVisualAnalysisImage image,
        IReadOnlyList<PortraitRetouchCandidate> candidates,
        Mat anomalyMap)
    {
        if (anomalyMap.Empty() && candidates.Count == 0)
        {
            return string.Empty;
        }

        var directory = Path.GetDirectoryName(image.AnalysisImagePath) ?? Path.GetTempPath();
        var outputPath = Path.Combine(
            directory,
            Path.GetFileNameWithoutExtension(image.AnalysisImagePath) + ".portrait-anomaly-overlay.png");

        using var result = image.BgrImage.Clone();
        // CountNonZero and ApplyColorMap expect a single-channel 8-bit map here.
        if (!anomalyMap.Empty() && Cv2.CountNonZero(anomalyMap) > 0)
        {
            using var colorized = new Mat();
            using var blended = new Mat();
            using var visibleAnomalies = new Mat();
            Cv2.ApplyColorMap(anomalyMap, colorized, ColormapTypes.Inferno);
            Cv2.AddWeighted(colorized, 0.34, image.BgrImage, 0.66, 0, blended);
            // Only pixels with values above 3 receive the 34 percent color blend; all other pixels
            // keep the original image.
            Cv2.Threshold(anomalyMap, visibleAnomalies, 3, 255, ThresholdTypes.Binary);
            blended.CopyTo(result, visibleAnomalies);
        }

        foreach (var candidate in candidates)
        {
            // Uses a 0.006 expansion, half of the one used by the candidate preview, for a tighter
            // outline.
            var rect = SkinRetouchGeometry.ToPixelRect(candidate.BoundingBox, image.AnalysisWidth, image.AnalysisHeight, expand: 0.006f);
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                continue;
            }

            var center = new OpenCvSharp.Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            var axes = new Size(Math.Max(3, rect.Width / 2), Math.Max(3, rect.Height / 2));
            Cv2.Ellipse(result, center, axes, 0, 0, 360, new Scalar(0, 240, 255), thickness: 1);
        }

        Cv2.ImWrite(outputPath, result);
        return outputPath;
    }

    /// <summary>
    /// Blends a solid color over the whole image, then copies that blend only where the mask is
    /// nonzero; with alpha 0.34 a masked pixel becomes 0.34 * color + 0.66 * original. An empty or
    /// all-zero mask writes nothing and returns an empty path.
    /// </summary>
    private static string CreateMaskOverlayPreview(
        PreparedVisualAnalysisImage image,
        Mat mask,
        string suffix,
        Scalar color,
        double alpha)
    {
        if (mask.Empty() || Cv2.CountNonZero(mask) == 0)
        {
            return string.Empty;
        }

        var directory = Path.GetDirectoryName(image.AnalysisImagePath) ?? Path.GetTempPath();
        var outputPath = Path.Combine(
            directory,
            Path.GetFileNameWithoutExtension(image.AnalysisImagePath) + suffix);

        using var overlay = new Mat(image.BgrImage.Size(), MatType.CV_8UC3, color);
        using var blended = new Mat();
        using var result = image.BgrImage.Clone();
        Cv2.AddWeighted(overlay, alpha, image.BgrImage, 1d - alpha, 0, blended);
        // The mask must match the image size and be 8-bit single-channel for this masked copy.
        blended.CopyTo(result, mask);
        Cv2.ImWrite(outputPath, result);
        return outputPath;
    }

    /// <summary>
    /// Writes an already rendered preview under the analysis image's name plus the suffix; an empty
    /// Mat writes nothing and returns an empty path.
    /// </summary>
    private static string SavePreviewMat(PreparedVisualAnalysisImage image, Mat previewImage, string suffix)
    {
        if (previewImage.Empty())
        {
            return string.Empty;
        }

        var directory = Path.GetDirectoryName(image.AnalysisImagePath) ?? Path.GetTempPath();
        var outputPath = Path.Combine(
            directory,
            Path.GetFileNameWithoutExtension(image.AnalysisImagePath) + suffix);
        Cv2.ImWrite(outputPath, previewImage);
        return outputPath;
    }

    /// <summary>
    /// Draws filled ellipses for the expanded candidate boxes, grows them, then clips them to face
    /// boxes and removes protected areas; with no faces or no candidates it returns an all-black
    /// mask of the given size.
    /// </summary>
    private static Mat CreateCandidateMask(Size size, IReadOnlyList<PortraitRetouchCandidate> candidates, IReadOnlyList<VisualDetectedFace> faces)
    {
        var mask = new Mat(size, MatType.CV_8UC1, Scalar.Black);
        if (faces.Count == 0 || candidates.Count == 0)
        {
            return mask;
        }

        foreach (var candidate in candidates)
        {
            var rect = ToPixelRect(candidate.BoundingBox, size.Width, size.Height, 0.018f);
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                continue;
            }

            var center = new OpenCvSharp.Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            Cv2.Ellipse(
                mask,
                center,
                new Size(Math.Max(3, rect.Width / 2), Math.Max(3, rect.Height / 2)),
                0,
                0,
                360,
                Scalar.White,
                thickness: -1);
        }

        if (candidates.Count > 0)
        {
            using var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(5, 5));
            // One 5x5 elliptical dilation grows each ellipse by about two pixels before clipping.
            Cv2.Dilate(mask, mask, kernel, iterations: 1);
        }

        using var faceMask = CreateFaceMask(size, faces);
        Cv2.BitwiseAnd(mask, faceMask, mask);

        using var protectedMask = CreateProtectedFeatureMask(size, faces);
        using var notProtectedMask = new Mat();
        Cv2.BitwiseNot(protectedMask, notProtectedMask);
        Cv2.BitwiseAnd(mask, notProtectedMask, mask);
        return mask;
    }

    /// <summary>
    /// Fills each face's unexpanded bounding rectangle in white; faces whose box converts to an
    /// empty rectangle are skipped.
    /// </summary>
    private static Mat CreateFaceMask(Size size, IReadOnlyList<VisualDetectedFace> faces)
    {
        var mask = new Mat(size, MatType.CV_8UC1, Scalar.Black);
        foreach (var face in faces)
        {
            var rect = ToPixelRect(face.BoundingBox, size.Width, size.Height, 0f);
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                continue;
            }

            Cv2.Rectangle(mask, rect, Scalar.White, thickness: -1);
        }

        return mask;
    }

    /// <summary>
    /// Marks the eyes, brows and mouth of every face with a valid box; landmarks that are missing
    /// simply leave their area unprotected.
    /// </summary>
    private static Mat CreateProtectedFeatureMask(Size size, IReadOnlyList<VisualDetectedFace> faces)
    {
        var mask = new Mat(size, MatType.CV_8UC1, Scalar.Black);
        foreach (var face in faces)
        {
            var rect = ToPixelRect(face.BoundingBox, size.Width, size.Height, 0f);
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                continue;
            }

            ProtectEyeAndBrow(mask, face.LeftEye, rect, size);
            ProtectEyeAndBrow(mask, face.RightEye, rect, size);
            ProtectMouth(mask, face, rect, size);
        }

        return mask;
    }

    /// <summary>
    /// Sizes the eye and brow ellipses from the face box; for a 200x240 face the eye radii are
    /// 28x16, the brow center is 18 pixels above the eye, and the brow radii are 36x13.
    /// </summary>
    private static void ProtectEyeAndBrow(Mat mask, NormalizedPoint? eye, Rect faceRect, Size imageSize)
    {
        if (eye is null)
        {
            return;
        }

        var eyePoint = ToPixelPoint(eye, imageSize.Width, imageSize.Height);
        var eyeRadiusX = Math.Max(8, (int)Math.Round(faceRect.Width * 0.14));
        var eyeRadiusY = Math.Max(5, (int)Math.Round(faceRect.Height * 0.065));
        Cv2.Ellipse(
            mask,
            eyePoint,
            new Size(eyeRadiusX, eyeRadiusY),
            0,
            0,
            360,
            Scalar.White,
            thickness: -1);

        var browCenter = new OpenCvSharp.Point(
            eyePoint.X,
            Math.Clamp(eyePoint.Y - (int)Math.Round(faceRect.Height * 0.075), 0, Math.Max(0, imageSize.Height - 1)));
        var browRadiusX = Math.Max(10, (int)Math.Round(faceRect.Width * 0.18));
        var browRadiusY = Math.Max(5, (int)Math.Round(faceRect.Height * 0.055));
        Cv2.Ellipse(
            mask,
            browCenter,
            new Size(browRadiusX, browRadiusY),
            0,
            0,
            360,
            Scalar.White,
            thickness: -1);
    }

    /// <summary>
    /// Needs both mouth corners; the ellipse is centred at their midpoint, and for a 200x240 face
    /// its radii are 36x18.
    /// </summary>
    private static void ProtectMouth(Mat mask, VisualDetectedFace face, Rect faceRect, Size imageSize)
    {
        if (face.MouthLeft is null || face.MouthRight is null)
        {
            return;
        }

        var left = ToPixelPoint(face.MouthLeft, imageSize.Width, imageSize.Height);
        var right = ToPixelPoint(face.MouthRight, imageSize.Width, imageSize.Height);
        var center = new OpenCvSharp.Point((left.X + right.X) / 2, (left.Y + right.Y) / 2);

        var radiusX = Math.Max(10, (int)Math.Round(faceRect.Width * 0.18));
        var radiusY = Math.Max(5, (int)Math.Round(faceRect.Height * 0.075));
        Cv2.Ellipse(
            mask,
            center,
            new Size(radiusX, radiusY),
            0,
            0,
            360,
            Scalar.White,
            thickness: -1);
    }

    /// <summary>
    /// Returns true when more than 4 percent of the clipped box is protected; a 10x10 box with 5
    /// protected pixels is rejected and one with 4 passes. A box that clips to nothing is also
    /// treated as touching.
    /// </summary>
    private static bool TouchesProtectedFeature(Mat protectedFeatureMask, Rect rect)
    {
        var clipped = ClipRect(rect, protectedFeatureMask.Width, protectedFeatureMask.Height);
        if (clipped.Width <= 0 || clipped.Height <= 0)
        {
            return true;
        }

        using var region = new Mat(protectedFeatureMask, clipped);
        var protectedPixels = Cv2.CountNonZero(region);
        var totalPixels = Math.Max(1, clipped.Width * clipped.Height);
        // The division is done in double so that the 4 percent comparison is not truncated to
        // zero.
        return protectedPixels / (double)totalPixels > 0.04;
    }

    /// <summary>
    /// Treats a box as a stable feature when its aspect ratio is beyond about 3.2:1 either way,
    /// when over 42 percent of its pixels are dark, or when over 26 percent are dark and over 5
    /// percent are Canny edges.
    /// </summary>
    private static bool LooksLikeStableFacialFeature(Mat bgrImage, Rect rect)
    {
        var clipped = ClipRect(rect, bgrImage.Width, bgrImage.Height);
        if (clipped.Width <= 0 || clipped.Height <= 0)
        {
            return true;
        }

        var aspectWide = clipped.Width / (double)Math.Max(1, clipped.Height);
        if (aspectWide > 3.2d || aspectWide < 0.31d)
        {
            return true;
        }

        using var region = new Mat(bgrImage, clipped);
        using var gray = new Mat();
        Cv2.CvtColor(region, gray, ColorConversionCodes.BGR2GRAY);
        using var dark = new Mat();
        // BinaryInv marks gray values of 78 or below as dark, so darkRatio is the share of dark
        // pixels in the box.
        Cv2.Threshold(gray, dark, 78, 255, ThresholdTypes.BinaryInv);
        var pixelsTotal = Math.Max(1, clipped.Width * clipped.Height);
        var darkRatio = Cv2.CountNonZero(dark) / (double)pixelsTotal;

        using var edges = new Mat();
        Cv2.Canny(gray, edges, 60, 150);
        var edgeRatio = Cv2.CountNonZero(edges) / (double)pixelsTotal;
        return darkRatio > 0.42d || (darkRatio > 0.26d && edgeRatio > 0.05d);
    }

    /// <summary>
    /// Rounds a normalized point to pixels and clamps it to the last valid row and column; a null
    /// point gives (0, 0).
    /// </summary>
    private static OpenCvSharp.Point ToPixelPoint(NormalizedPoint point, int width, int height)
    {
        if (point is null)
        {
            return default;
        }

        var x = Math.Clamp((int)Math.Round(point.X * width), 0, Math.Max(0, width - 1));
        var y = Math.Clamp((int)Math.Round(point.Y * height), 0, Math.Max(0, height - 1));
        return new OpenCvSharp.Point(x, y);
    }

    /// <summary>
    /// Clamps a rectangle to the image; for example X -5 and width 20 in a 100-pixel-wide image
    /// gives left 0, right 15 and width 15. Empty input or an empty image gives a default empty
    /// rectangle.
    /// </summary>
    private static Rect ClipRect(Rect rect, int width, int height)
    {
        if (rect.Width <= 0 || rect.Height <= 0 || width <= 0 || height <= 0)
        {
            return default;
        }

        int left = Math.Clamp(rect.X, 0, Math.Max(0, width - 1));
        int top = Math.Clamp(rect.Y, 0, Math.Max(0, height - 1));
        int right = Math.Clamp(rect.Right, 0, width);
        int bottom = Math.Clamp(rect.Bottom, 0, height);
        return new Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }

    /// <summary>
    /// The expansion is in normalized units on every side, and the sides are clamped to 0..1 before
    /// scaling; for X 0.5, width 0.1, expand 0.012 and 1000 pixels the result starts at 488 and is
    /// 124 wide. Width and height are at least one pixel.
    /// </summary>
    private static Rect ToPixelRect(NormalizedRect rect, int width, int height, float expand)
    {
        if (rect.IsEmpty)
        {
            return default;
        }

        var left = Math.Clamp(rect.X - expand, 0f, 1f);
        var top = Math.Clamp(rect.Y - expand, 0f, 1f);
        var right = Math.Clamp(rect.Right + expand, 0f, 1f);
        var bottom = Math.Clamp(rect.Bottom + expand, 0f, 1f);

        return new Rect(
            (int)Math.Round(left * width),
            (int)Math.Round(top * height),
            Math.Max(1, (int)Math.Round((right - left) * width)),
            Math.Max(1, (int)Math.Round((bottom - top) * height)));
    }

    /// <summary>
    /// Divides pixel coordinates by the image size without rounding; a size of zero is treated as
    /// one to avoid dividing by zero.
    /// </summary>
    private static NormalizedRect ToNormalizedRect(Rect rect, int width, int height)
    {
        return new NormalizedRect
        {
            X = Math.Clamp(rect.X / (float)Math.Max(1, width), 0f, 1f),
            Y = Math.Clamp(rect.Y / (float)Math.Max(1, height), 0f, 1f),
            Width = Math.Clamp(rect.Width / (float)Math.Max(1, width), 0f, 1f),
            Height = Math.Clamp(rect.Height / (float)Math.Max(1, height), 0f, 1f)
        };
    }

    /// <summary>
    /// The face box is expanded by 0.06 per side before the pixel overlap test, so a candidate near
    /// the face edge still intersects.
    /// </summary>
    private static bool Intersects(NormalizedRect normalizedFace, Rect candidateRect, int width, int height)
    {
        var faceRect = ToPixelRect(normalizedFace, width, height, 0.06f);
        return faceRect.IntersectsWith(candidateRect);
    }

    /// <summary>
    /// Copies an RGB24 raster row by row into a new three-channel Mat, swapping to OpenCV's BGR
    /// order; the caller owns the returned Mat.
    /// </summary>
    private static Mat CreateBgrMat(RasterImage<Rgb24> image)
    {
        var mat = new Mat(image.Height, image.Width, MatType.CV_8UC3);
        image.ProcessRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    var pixel = row[x];
                    mat.Set(y, x, new Vec3b(pixel.B, pixel.G, pixel.R));
                }
            }
        });

        return mat;
    }

    /// <summary>
    /// Builds "stem_retouched" with the source extension, or ".jpg" for RAW or extensionless files,
    /// then tries "_retouched_2", "_retouched_3" and so on until no file exists at that path.
    /// </summary>
    private static string CreateUniqueRetouchedPath(string sourcePath)
    {
        var directory = Path.GetDirectoryName(sourcePath) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(sourcePath);
        var extension = Path.GetExtension(sourcePath);
        if (string.IsNullOrWhiteSpace(extension) || MediaFileSupport.IsRawPath(sourcePath))
        {
            extension = ".jpg";
        }

        var outputPath = Path.Combine(directory, stem + "_retouched" + extension);
        int suffix = 2;
        while (File.Exists(outputPath))
        {
            outputPath = Path.Combine(directory, $"{stem}_retouched_{suffix}{extension}");
            suffix++;
        }

        return outputPath;
    }

    /// <summary>
    /// Chooses PNG compression level 3 for a .png extension, compared case-insensitively, and JPEG
    /// quality 98 for every other extension.
    /// </summary>
    private static void SaveMat(Mat image, string outputPath)
    {
        var encodeParams = string.Equals(Path.GetExtension(outputPath), ".png", StringComparison.OrdinalIgnoreCase)
            ? new[] { new ImageEncodingParam(ImwriteFlags.PngCompression, 3) }
            : new[] { new ImageEncodingParam(ImwriteFlags.JpegQuality, 98) };

        Cv2.ImWrite(outputPath, image, encodeParams);
    }
}
