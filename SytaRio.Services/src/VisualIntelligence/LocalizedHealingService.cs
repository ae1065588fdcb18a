/*
 * Builds a preview with small detected skin blemishes removed. Ellipses drawn for small regions
 * form a mask, which is limited to skin and kept off protected features. An empty mask returns the
 * original unchanged. Otherwise the low-frequency layer is inpainted under the mask and the
 * high-frequency texture is added back. The result is then blended into the original through a
 * feathered copy of the mask. Returned mats are clones owned by the caller.
 */
namespace SytaRio.Services.VisualIntelligence;

using OpenCvSharp;

public sealed class LocalizedHealingService : ILocalizedHealingService
{
    /// <summary>
    /// Regions larger than this fraction of the analysis area are skipped; for example, 1000×1000
    /// gives a 380 pixel limit.
    /// </summary>
    private const double MaximumRetouchAreaRatio = 0.00038;
    private readonly IFrequencySeparationService _frequencySeparationService;

    public LocalizedHealingService(IFrequencySeparationService frequencySeparationService)
    {
        _frequencySeparationService = frequencySeparationService;
    }

    public LocalizedHealingResult CreatePreview(
        PreparedVisualAnalysisImage image,
        SkinAnomalyDetectionResult detection,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(detection);
        ct.ThrowIfCancellationRequested();

        using var safeMask = BuildSafeHealingMask(image, detection);
        // The clones keep the returned mats valid after the using locals are disposed.
        if (Cv2.CountNonZero(safeMask) == 0)
        {
            return new LocalizedHealingResult
            {
                PreviewImage = image.BgrImage.Clone(),
                FinalMask = safeMask.Clone()
            };
        }

        using var frequency = _frequencySeparationService.Separate(image.BgrImage);
        using var lowU8 = new Mat();
        frequency.LowFrequencyLayer.ConvertTo(lowU8, MatType.CV_8UC3);

        using var inpainted = new Mat();
        // Telea inpainting with radius 4 fills masked pixels from their surroundings, so only the
        // blemish colour is replaced while texture stays in the high layer.
        Cv2.Inpaint(lowU8, safeMask, inpainted, 4.0, InpaintTypes.Telea);

        using var inpaintedFloat = new Mat();
        inpainted.ConvertTo(inpaintedFloat, MatType.CV_32FC3);

        using var combinedFloat = new Mat();
        Cv2.Add(inpaintedFloat, frequency.HighFrequencyLayer, combinedFloat);

        using var combinedU8 = new Mat();
        // Converting to 8-bit clamps sums that fall outside 0..255.
        combinedFloat.ConvertTo(combinedU8, MatType.CV_8UC3);

        using var blended = BlendWithFeatheredMask(image.BgrImage, combinedU8, safeMask);

        return new LocalizedHealingResult
        {
            PreviewImage = blended.Clone(),
            FinalMask = safeMask.Clone()
        };
    }

    private static Mat BuildSafeHealingMask(PreparedVisualAnalysisImage image, SkinAnomalyDetectionResult detection)
    {
        var mask = new Mat(image.BgrImage.Size(), MatType.CV_8UC1, Scalar.Black);
        // The floor of 12 keeps small images usable: at 100×100 the ratio gives 3.8, so the limit
        // becomes 12.
        var maxArea = Math.Max(12, image.AnalysisWidth * image.AnalysisHeight * MaximumRetouchAreaRatio);
        foreach (var region in detection.Regions)
        {
            if (region.SizePixels <= 0 || region.SizePixels > maxArea) continue;
            var rect = SkinRetouchGeometry.ToPixelRect(region.BoundingBox, image.AnalysisWidth, image.AnalysisHeight, expand: 0.006f);
            if (rect.Width <= 0 || rect.Height <= 0) continue;

            var center = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            var axes = new Size(Math.Max(2, rect.Width / 2), Math.Max(2, rect.Height / 2));
            // Negative thickness fills the ellipse; semi-axes of at least 2 keep very thin boxes
            // visible in the mask.
            Cv2.Ellipse(mask, center, axes, 0, 0, 360, Scalar.White, -1);
        }

        using var notProtected = new Mat();
        Cv2.BitwiseNot(detection.ProtectedFeatureMask, notProtected);
        // Ellipse pixels off skin or on protected features are cleared here.
        Cv2.BitwiseAnd(mask, detection.SkinMask, mask);
        Cv2.BitwiseAnd(mask, notProtected, mask);
        return mask;
    }

    private static Mat BlendWithFeatheredMask(Mat original, Mat corrected, Mat mask)
    {
        using var normalized = new Mat();
        mask.ConvertTo(normalized, MatType.CV_32FC1, 1.0 / 255.0);
        // Blurring the 0..1 mask with sigma 2 feathers its edge, so the correction fades in.
        Cv2.GaussianBlur(normalized, normalized, new Size(0, 0), 2.0);

        using var normalizedBgr = new Mat();
        Cv2.Merge([normalized, normalized, normalized], normalizedBgr);

        using var inverse = new Mat(normalizedBgr.Size(), normalizedBgr.Type(), Scalar.All(1.0));
        Cv2.Subtract(inverse, normalizedBgr, inverse);

        using var originalFloat = new Mat();
        using var correctedFloat = new Mat();
        original.ConvertTo(originalFloat, MatType.CV_32FC3);
        corrected.ConvertTo(correctedFloat, MatType.CV_32FC3);

        using var a = new Mat();
        using var b = new Mat();
        Cv2.Multiply(originalFloat, inverse, a);
        Cv2.Multiply(correctedFloat, normalizedBgr, b);
        using var result = new Mat();
        // Each pixel becomes original·(1−w) + corrected·w; for w=0.25, original 200 and corrected
        // 120, this gives 150+30=180.
        Cv2.Add(a, b, result);
        var output = new Mat();
        result.ConvertTo(output, MatType.CV_8UC3);
        return output;
    }
}
