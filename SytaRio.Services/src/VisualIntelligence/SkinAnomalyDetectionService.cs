/*
 * Finds small skin blemish candidates in a prepared portrait image and builds a mask for
 * retouching them. The face parsing service supplies a skin mask and a protected-feature mask.
 * Four binary cue masks are built inside the skin: local contrast, paired highlight and shadow,
 * texture breaks, and colour deviation. They are fused into a weighted 8-bit anomaly map,
 * thresholded, stripped of protected pixels and cleaned by morphology. Contours of the result are
 * filtered and scored into candidates, which are drawn as ellipses into the final mask.
 */
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;
using OpenCvSharp;

namespace SytaRio.Services.VisualIntelligence;

public sealed class SkinAnomalyDetectionService : ISkinAnomalyDetectionService
{
    /// <summary>
    /// ExtractRegions stops accepting contours at this count. The cap is checked before sorting, so
    /// the kept regions are the first ones accepted in contour order, not the highest-confidence
    /// ones.
    /// </summary>
    private const int MaxRegions = 64;

    private readonly IFaceParsingSkinMaskService _faceParsingSkinMaskService;
    private readonly ILogger<SkinAnomalyDetectionService> _logger;

    public SkinAnomalyDetectionService(
        IFaceParsingSkinMaskService faceParsingSkinMaskService,
        ILogger<SkinAnomalyDetectionService> logger)
    {
        _faceParsingSkinMaskService = faceParsingSkinMaskService;
        _logger = logger;
    }

    /// <summary>
    /// Only image is null-checked; faces is passed to the parsing service as is. The steps must run
    /// in order, because fusion and candidate selection read all four cue masks. Every Mat in the
    /// result is a clone, so the caller owns it apart from the parsing result, which is disposed
    /// when this method returns.
    /// </summary>
    public async Task<SkinAnomalyDetectionResult> DetectAsync(
        PreparedVisualAnalysisImage image,
        IReadOnlyList<VisualDetectedFace> faces,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        ct.ThrowIfCancellationRequested();

        using var fallbackMask = await _faceParsingSkinMaskService
            .CreateSkinMaskAsync(image, faces, ct)
            .ConfigureAwait(false);

        // Each cue mask is 8-bit, holding 0 or 255, and is already limited to the skin mask.
        using var contrastMask = BuildLocalContrastMask(image.GrayImage, fallbackMask.SkinMask);
        using var reliefMask = BuildHighlightShadowMask(image.BgrImage, fallbackMask.SkinMask);
        using var textureMask = BuildTextureDiscontinuityMask(image.GrayImage, fallbackMask.SkinMask);
        using var colorMask = BuildColorAnomalyMask(image.BgrImage, fallbackMask.SkinMask);
        using var anomalyMap = FuseAnomalyMaps(contrastMask, reliefMask, textureMask, colorMask, fallbackMask.SkinMask);
        using var candidateMask = BuildCandidateMask(anomalyMap, contrastMask, reliefMask, textureMask, colorMask, fallbackMask.SkinMask);
        using var notProtectedMask = new Mat();
        // Protected pixels are cleared before morphology and contour search, so they can never
        // seed a candidate contour.
        Cv2.BitwiseNot(fallbackMask.ProtectedFeatureMask, notProtectedMask);
        Cv2.BitwiseAnd(candidateMask, notProtectedMask, candidateMask);
        using var cleanupKernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3));
        // The 3x3 opening runs first and removes isolated specks and one-pixel lines. The closing
        // then fills small gaps, so a blemish split by noise becomes one contour. In the other
        // order, the closing would join specks into contours before the opening could remove them.
        Cv2.MorphologyEx(candidateMask, candidateMask, MorphTypes.Open, cleanupKernel);
        Cv2.MorphologyEx(candidateMask, candidateMask, MorphTypes.Close, cleanupKernel);

        var regions = ExtractRegions(
            image,
            candidateMask,
            anomalyMap,
            contrastMask,
            reliefMask,
            textureMask,
            colorMask,
            fallbackMask.ProtectedFeatureMask);
        // Boxes are normalized, so the mask can be drawn at the full BgrImage size even though
        // contours were found at the analysis size.
        var finalRetouchMask = BuildFinalRetouchMask(image.BgrImage.Size(), regions, fallbackMask.SkinMask, fallbackMask.ProtectedFeatureMask);

        // Only a clone of finalRetouchMask leaves this method, so the original is disposed here
        // even if logging or building the result throws.
        try
        {
            _logger.LogInformation(
                "[PORTRAIT-RETOUCH] Skin anomaly detection completed. FilePath={FilePath} Regions={Regions} SkinPixels={SkinPixels} FinalMaskPixels={FinalMaskPixels} FaceParsing={FaceParsing}",
                image.FilePath,
                regions.Count,
                Cv2.CountNonZero(fallbackMask.SkinMask),
                Cv2.CountNonZero(finalRetouchMask),
                fallbackMask.UsedFaceParsingModel);

            return new SkinAnomalyDetectionResult
            {
                Regions = regions,
                SkinMask = fallbackMask.SkinMask.Clone(),
                ProtectedFeatureMask = fallbackMask.ProtectedFeatureMask.Clone(),
                AnomalyMap = anomalyMap.Clone(),
                FinalRetouchMask = finalRetouchMask.Clone(),
                UsedFaceParsingModel = fallbackMask.UsedFaceParsingModel
            };
        }
        finally
        {
            finalRetouchMask.Dispose();
        }
    }

    /// <summary>
    /// Laplacian and Scharr responses are computed as signed 16-bit so negative edges keep their
    /// size, then made absolute in 8-bit, where they saturate at 255. The Laplacian gets weight
    /// 0.62 and the mean of the two gradients 0.38. Subtracting a sigma-5 blur keeps only detail
    /// stronger than its surroundings. The 8-bit subtraction clips at 0, so only positive residuals
    /// survive. For example, detail 80 over a smoothed 50 gives 30, which is above 24 and becomes
    /// 255.
    /// </summary>
    private static Mat BuildLocalContrastMask(Mat grayImage, Mat skinMask)
    {
        using var laplacian = new Mat();
        using var scharrX = new Mat();
        using var scharrY = new Mat();
        Cv2.Laplacian(grayImage, laplacian, MatType.CV_16S, ksize: 3, borderType: BorderTypes.Reflect101);
        Cv2.Scharr(grayImage, scharrX, MatType.CV_16S, 1, 0, borderType: BorderTypes.Reflect101);
        Cv2.Scharr(grayImage, scharrY, MatType.CV_16S, 0, 1, borderType: BorderTypes.Reflect101);

        using var laplacianAbs = new Mat();
        using var scharrXAbs = new Mat();
        using var scharrYAbs = new Mat();
        Cv2.ConvertScaleAbs(laplacian, laplacianAbs);
        Cv2.ConvertScaleAbs(scharrX, scharrXAbs);
        Cv2.ConvertScaleAbs(scharrY, scharrYAbs);
        using var gradientSum = new Mat();
        using var detailMap = new Mat();
        Cv2.AddWeighted(scharrXAbs, 0.5, scharrYAbs, 0.5, 0, gradientSum);
        Cv2.AddWeighted(laplacianAbs, 0.62, gradientSum, 0.38, 0, detailMap);

        using var smoothed = new Mat();
        Cv2.GaussianBlur(detailMap, smoothed, new Size(0, 0), 5.0, borderType: BorderTypes.Reflect101);
        using var residual = new Mat();
        Cv2.Subtract(detailMap, smoothed, residual);
        var mask = new Mat();
        Cv2.Threshold(residual, mask, 24d, 255d, ThresholdTypes.Binary);
        Cv2.BitwiseAnd(mask, skinMask, mask);
        return mask;
    }

    /// <summary>
    /// Uses the Lab lightness channel as float and measures each pixel's deviation from a sigma-7
    /// blur. Highlights are deviations above 8.5. Shadows are deviations at or below -7, because
    /// BinaryInv writes 255 where the value does not exceed the threshold. A pixel is kept only if
    /// it is a highlight within the 5x5 dilated shadows, or a shadow within the dilated highlights.
    /// A raised spot with a lit side next to a shaded side counts, while a lone bright or dark
    /// patch does not.
    /// </summary>
    private static Mat BuildHighlightShadowMask(Mat bgrImage, Mat skinMask)
    {
        using var lab = new Mat();
        Cv2.CvtColor(bgrImage, lab, ColorConversionCodes.BGR2Lab);
        // Split allocates new channel Mats, which the outer finally disposes.
        var channels = Cv2.Split(lab);
        try
        {
            using var luminance = new Mat();
            channels[0].ConvertTo(luminance, MatType.CV_32F);
            using var smoothed = new Mat();
            Cv2.GaussianBlur(luminance, smoothed, new Size(0, 0), 7.0, borderType: BorderTypes.Reflect101);
            using var deviation = new Mat();
            Cv2.Subtract(luminance, smoothed, deviation);
            var highlight = new Mat();
            var shadow = new Mat();
            try
            {
                Cv2.Threshold(deviation, highlight, 8.5d, 255d, ThresholdTypes.Binary);
                Cv2.Threshold(deviation, shadow, -7d, 255d, ThresholdTypes.BinaryInv);
                using var highlight8 = new Mat();
                using var shadow8 = new Mat();
                // Thresholding a float Mat gives float 0/255. Bitwise operations with the 8-bit
                // skin mask need CV_8UC1.
                highlight.ConvertTo(highlight8, MatType.CV_8UC1);
                shadow.ConvertTo(shadow8, MatType.CV_8UC1);
                using var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(5, 5));
                using var highlightDilated = new Mat();
                using var shadowDilated = new Mat();
                Cv2.Dilate(highlight8, highlightDilated, kernel);
                Cv2.Dilate(shadow8, shadowDilated, kernel);
                using var pairedHighlight = new Mat();
                using var pairedShadow = new Mat();
                Cv2.BitwiseAnd(highlight8, shadowDilated, pairedHighlight);
                Cv2.BitwiseAnd(shadow8, highlightDilated, pairedShadow);
                var mask = new Mat();
                Cv2.BitwiseOr(pairedHighlight, pairedShadow, mask);
                Cv2.BitwiseAnd(mask, skinMask, mask);
                return mask;
            }
            finally
            {
                highlight.Dispose();
                shadow.Dispose();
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
    /// Compares each LBP code with the 5x5 median of the codes around it. Pixels whose code differs
    /// by more than 38 are marked as texture breaks. For example, a code of 255 beside a median of
    /// 200 gives 55 and is marked.
    /// </summary>
    private static Mat BuildTextureDiscontinuityMask(Mat grayImage, Mat skinMask)
    {
        using var lbp = BuildLbpImage(grayImage);
        using var localMedian = new Mat();
        Cv2.MedianBlur(lbp, localMedian, 5);
        using var difference = new Mat();
        Cv2.Absdiff(lbp, localMedian, difference);
        var mask = new Mat();
        Cv2.Threshold(difference, mask, 38d, 255d, ThresholdTypes.Binary);
        Cv2.BitwiseAnd(mask, skinMask, mask);
        return mask;
    }

    /// <summary>
    /// Redness is R minus the mean of G and B. Its residual over a sigma-9 blur marks pixels more
    /// than 5.5 redder than their surroundings; pixels less red than their surroundings are not
    /// marked. For example, R=180, G=120, B=100 gives redness 70, and a blurred 62 gives residual
    /// 8, which is marked. Local a and b deviations from Lab are ORed in, then the result is
    /// limited to skin.
    /// </summary>
    private static Mat BuildColorAnomalyMask(Mat bgrImage, Mat skinMask)
    {
        var channels = Cv2.Split(bgrImage);
        try
        {
            using var blue = new Mat();
            using var green = new Mat();
            using var red = new Mat();
            channels[0].ConvertTo(blue, MatType.CV_32F);
            channels[1].ConvertTo(green, MatType.CV_32F);
            channels[2].ConvertTo(red, MatType.CV_32F);
            using var greenBlueAverage = new Mat();
            Cv2.AddWeighted(green, 0.5, blue, 0.5, 0, greenBlueAverage);
            using var rednessDeviation = new Mat();
            Cv2.Subtract(red, greenBlueAverage, rednessDeviation);
            using var smoothed = new Mat();
            Cv2.GaussianBlur(rednessDeviation, smoothed, new Size(0, 0), 9.0, borderType: BorderTypes.Reflect101);
            using var residual = new Mat();
            Cv2.Subtract(rednessDeviation, smoothed, residual);
            var mask = new Mat();
            try
            {
                // The float threshold output is converted to 8-bit below, because OR with the
                // 8-bit Lab deviation masks needs matching types.
                Cv2.Threshold(residual, mask, 5.5d, 255d, ThresholdTypes.Binary);
                using var maskByte = new Mat();
                mask.ConvertTo(maskByte, MatType.CV_8UC1);
                using var lab = new Mat();
                Cv2.CvtColor(bgrImage, lab, ColorConversionCodes.BGR2Lab);
                var labChannels = Cv2.Split(lab);
                try
                {
                    using var aMask = BuildLocalChannelDeviation(labChannels[1], 5.5d);
                    using var bMask = BuildLocalChannelDeviation(labChannels[2], 6.5d);

                    var combined = new Mat();
                    Cv2.BitwiseOr(maskByte, aMask, combined);
                    Cv2.BitwiseOr(combined, bMask, combined);
                    Cv2.BitwiseAnd(combined, skinMask, combined);
                    return combined;
                }
                finally
                {
                    foreach (var channel in labChannels)
                    {
                        channel.Dispose();
                    }
                }
            }
            finally
            {
                mask.Dispose();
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
    /// Uses the absolute difference from a sigma-9 blur, so shifts in either direction count,
    /// unlike the one-sided redness test. Returns a new 8-bit mask, which the caller owns.
    /// </summary>
    private static Mat BuildLocalChannelDeviation(Mat channel, double threshold)
    {
        using var channelFloat = new Mat();
        channel.ConvertTo(channelFloat, MatType.CV_32F);
        using var smoothed = new Mat();
        Cv2.GaussianBlur(channelFloat, smoothed, new Size(0, 0), 9.0, borderType: BorderTypes.Reflect101);
        using var deviation = new Mat();
        Cv2.Absdiff(channelFloat, smoothed, deviation);
        using var binary = new Mat();
        Cv2.Threshold(deviation, binary, threshold, 255d, ThresholdTypes.Binary);
        var binary8 = new Mat();
        binary.ConvertTo(binary8, MatType.CV_8UC1);
        return binary8;
    }

    /// <summary>
    /// The weights 0.35, 0.27, 0.25 and 0.13 add up to 1.0. Each 0/255 mask becomes 0 or its
    /// weight, and the sum times 255 gives an 8-bit score. For example, contrast plus relief scores
    /// 0.62×255 ≈ 158, and all four cues score 255.
    /// </summary>
    private static Mat FuseAnomalyMaps(Mat contrast, Mat relief, Mat texture, Mat color, Mat skinMask)
    {
        using var contrast32 = new Mat();
        using var relief32 = new Mat();
        using var texture32 = new Mat();
        using var color32 = new Mat();
        contrast.ConvertTo(contrast32, MatType.CV_32F, 0.35d / 255d);
        relief.ConvertTo(relief32, MatType.CV_32F, 0.27d / 255d);
        texture.ConvertTo(texture32, MatType.CV_32F, 0.25d / 255d);
        color.ConvertTo(color32, MatType.CV_32F, 0.13d / 255d);
        using var sum = new Mat();
        Cv2.Add(contrast32, relief32, sum);
        Cv2.Add(sum, texture32, sum);
        Cv2.Add(sum, color32, sum);
        // Converts in place from float to 8-bit. The clone below is returned because sum is
        // disposed when the method exits.
        sum.ConvertTo(sum, MatType.CV_8UC1, 255d);
        Cv2.BitwiseAnd(sum, skinMask, sum);
        return sum.Clone();
    }

    /// <summary>
    /// Threshold 58 decides which fused scores pass. Contrast alone scores about 89, relief alone
    /// 69 and texture alone 64, so each passes. Colour alone scores about 33 and does not. Colour
    /// pixels join the context only where they lie within the 5x5 dilation of the other three cues.
    /// </summary>
    private static Mat BuildCandidateMask(Mat anomalyMap, Mat contrast, Mat relief, Mat texture, Mat color, Mat skinMask)
    {
        using var signalEnvelope = new Mat();
        Cv2.BitwiseOr(contrast, relief, signalEnvelope);
        Cv2.BitwiseOr(signalEnvelope, texture, signalEnvelope);
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(5, 5));
        using var dilated = new Mat();
        Cv2.Dilate(signalEnvelope, dilated, kernel);
        using var colorContext = new Mat();
        Cv2.BitwiseAnd(color, dilated, colorContext);
        using var signalContext = new Mat();
        Cv2.BitwiseOr(signalEnvelope, colorContext, signalContext);
        using var threshold = new Mat();
        Cv2.Threshold(anomalyMap, threshold, 58d, 255d, ThresholdTypes.Binary);
        var mask = new Mat();
        Cv2.BitwiseAnd(signalContext, threshold, mask);
        Cv2.BitwiseAnd(mask, skinMask, mask);
        return mask;
    }

    private static IReadOnlyList<PortraitRetouchCandidate> ExtractRegions(
        PreparedVisualAnalysisImage image,
        Mat candidateMask,
        Mat anomalyMap,
        Mat contrastMask,
        Mat reliefMask,
        Mat textureMask,
        Mat colorMask,
        Mat protectedFeatureMask)
    {
        // Only outer contours are taken, so holes inside a blob do not produce separate
        // candidates.
        Cv2.FindContours(candidateMask, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        // The Math.Max calls keep the bounds usable on tiny or zero-sized images. For a 1000x1000
        // analysis image, minArea is max(3, 1.5) = 3 and maxArea is max(36, 380) = 380 pixels.
        var imageArea = Math.Max(1, image.AnalysisWidth * image.AnalysisHeight);
        var minArea = Math.Max(3d, imageArea * 0.0000015d);
        var maxArea = Math.Max(36d, imageArea * 0.00038d);
        var regions = new List<PortraitRetouchCandidate>();

        foreach (var contour in contours)
        {
            var area = Cv2.ContourArea(contour);
            if (area < minArea || area > maxArea)
            {
                continue;
            }

            // This rect is used below as an ROI into the cue masks and the anomaly map, so those
            // Mats must cover the analysis dimensions.
            var rect = SkinRetouchGeometry.ClipRect(Cv2.BoundingRect(contour), image.AnalysisWidth, image.AnalysisHeight);
            if (rect.Width <= 1 || rect.Height <= 1)
            {
                continue;
            }

            if (SkinRetouchGeometry.TouchesMask(protectedFeatureMask, rect, 0.02) ||
                LooksLikeStableIdentityFeature(image.BgrImage, rect))
            {
                continue;
            }

            var signals = DetectSignals(rect, contrastMask, reliefMask, textureMask, colorMask);
            if (signals.Count == 0)
            {
                continue;
            }

            // A region backed only by colour deviation is rejected; at least one structural cue is
            // required.
            if (signals.Count == 1 && signals.Contains("color", StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            using var regionMap = new Mat(anomalyMap, rect);
            // The mean is taken over the whole bounding rect, including pixels that are not
            // candidates, so sparse blobs score lower. Signal score is the signal count divided by
            // 4, so 1, 2 and 4 signals give 0.25, 0.5 and 1.0. For example, a mean of 0.5 with 2
            // signals gives confidence 0.36 + 0.14 = 0.50, clamped to the range 0.25 to 0.94.
            var meanAnomaly = Cv2.Mean(regionMap).Val0 / 255d;
            var severity = (float)Math.Clamp(meanAnomaly, 0.05d, 1d);
            var signalScore = Math.Clamp(signals.Count / 4d, 0.25d, 1d);
            var confidence = (float)Math.Clamp(meanAnomaly * 0.72d + signalScore * 0.28d, 0.25d, 0.94d);
            regions.Add(new PortraitRetouchCandidate
            {
                BoundingBox = SkinRetouchGeometry.ToNormalizedRect(rect, image.AnalysisWidth, image.AnalysisHeight),
                Confidence = confidence,
                CandidateType = string.Join("+", signals),
                SizePixels = (int)Math.Round(area),
                Severity = severity,
                AnomalySignals = signals
            });

            if (regions.Count >= MaxRegions)
            {
                break;
            }
        }

        // Sorting happens after the MaxRegions cap, so it orders only the regions already kept.
        return regions
            .OrderByDescending(candidate => candidate.Confidence)
            .ToList();
    }

    /// <summary>
    /// Each candidate box is mapped back to pixels, with 0.006 passed to the helper. A filled
    /// ellipse inscribed in the box is drawn. The result is then limited to skin and cleared where
    /// the protected mask is set, so protected pixels stay out even where ellipses spill over them.
    /// </summary>
    private static Mat BuildFinalRetouchMask(
        Size size,
        IReadOnlyList<PortraitRetouchCandidate> regions,
        Mat skinMask,
        Mat protectedFeatureMask)
    {
        var mask = new Mat(size, MatType.CV_8UC1, Scalar.Black);
        foreach (var region in regions)
        {
            var rect = SkinRetouchGeometry.ToPixelRect(region.BoundingBox, size.Width, size.Height, 0.006f);
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                continue;
            }

            // Integer halving is used. For example, x=10 and width 7 give a center x of 13 and an
            // axis of 3. The minimum axis of 2 keeps tiny boxes visible.
            var center = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            var axes = new Size(Math.Max(2, rect.Width / 2), Math.Max(2, rect.Height / 2));
            Cv2.Ellipse(mask, center, axes, 0d, 0d, 360d, Scalar.White, -1);
        }

        using var notProtected = new Mat();
        Cv2.BitwiseNot(protectedFeatureMask, notProtected);
        Cv2.BitwiseAnd(mask, skinMask, mask);
        Cv2.BitwiseAnd(mask, notProtected, mask);
        return mask;
    }

    /// <summary>
    /// Masks must be passed in the same order as names, which are the four cue masks. A cue counts
    /// when more than 6% of the rect is set. For a 5x4 rect of area 20, two pixels (0.10) count but
    /// one pixel (0.05) does not.
    /// </summary>
    private static List<string> DetectSignals(Rect rect, params Mat[] masks)
    {
        var names = new[] { "contrast", "relief", "texture", "color" };
        var result = new List<string>();
        var area = Math.Max(1, rect.Width * rect.Height);
        for (var i = 0; i < masks.Length; i++)
        {
            using var roi = new Mat(masks[i], rect);
            var density = Cv2.CountNonZero(roi) / (double)area;
            if (density > 0.06d)
            {
                result.Add(names[i]);
            }
        }

        return result;
    }

    /// <summary>
    /// Builds an 8-neighbour local binary pattern, walking clockwise from the top-left. Each bit is
    /// set when the neighbour is at least as bright as the centre. Border pixels stay 0 because
    /// they lack a full neighbourhood. A perfectly flat area yields code 255.
    /// </summary>
    private static Mat BuildLbpImage(Mat grayImage)
    {
        var lbp = new Mat(grayImage.Size(), MatType.CV_8UC1, Scalar.Black);
        for (var y = 1; y < grayImage.Height - 1; y++)
        {
            for (var x = 1; x < grayImage.Width - 1; x++)
            {
                var center = grayImage.At<byte>(y, x);
                byte code = 0;
                if (grayImage.At<byte>(y - 1, x - 1) >= center) code |= 0b00000001;
                if (grayImage.At<byte>(y - 1, x) >= center) code |= 0b00000010;
                if (grayImage.At<byte>(y - 1, x + 1) >= center) code |= 0b00000100;
                if (grayImage.At<byte>(y, x + 1) >= center) code |= 0b00001000;
                if (grayImage.At<byte>(y + 1, x + 1) >= center) code |= 0b00010000;
                if (grayImage.At<byte>(y + 1, x) >= center) code |= 0b00100000;
                if (grayImage.At<byte>(y + 1, x - 1) >= center) code |= 0b01000000;
                if (grayImage.At<byte>(y, x - 1) >= center) code |= 0b10000000;
                lbp.Set(y, x, code);
            }
        }

        return lbp;
    }

    /// <summary>
    /// Returns true, meaning reject, for an empty rect, for an elongated box with aspect above 3 or
    /// below 0.34, or when more than 48% of the crop is dark, with gray at or below 70. For
    /// example, a 10x10 box with 49 dark pixels has a ratio of 0.49 and is rejected.
    /// </summary>
    private static bool LooksLikeStableIdentityFeature(Mat bgrImage, Rect rect)
    {
        var rectClip = SkinRetouchGeometry.ClipRect(rect, bgrImage.Width, bgrImage.Height);
        if (rectClip.Width <= 0 || rectClip.Height <= 0)
        {
            return true;
        }

        var aspect = rectClip.Width / (double)Math.Max(1, rectClip.Height);
        if (aspect > 3.0d || aspect < 0.34d)
        {
            return true;
        }

        using var crop = new Mat(bgrImage, rectClip);
        using var gray = new Mat();
        Cv2.CvtColor(crop, gray, ColorConversionCodes.BGR2GRAY);
        using var dark = new Mat();
        Cv2.Threshold(gray, dark, 70d, 255d, ThresholdTypes.BinaryInv);
        var darkRatio = Cv2.CountNonZero(dark) / (double)Math.Max(1, rectClip.Width * rectClip.Height);
        return darkRatio > 0.48d;
    }
}
