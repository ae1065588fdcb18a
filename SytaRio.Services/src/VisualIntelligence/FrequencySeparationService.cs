/*
 * Splits a BGR image, converted to 32-bit float, into a Gaussian-blurred low-frequency layer and a
 * high-frequency residual, so adding the two layers restores the float image.
 */
namespace SytaRio.Services.VisualIntelligence;

using OpenCvSharp;

public sealed class FrequencySeparationService : IFrequencySeparationService
{
    public FrequencySeparationResult Separate(Mat bgrImage, double lowFrequencySigma = 8.0)
    {
        ArgumentNullException.ThrowIfNull(bgrImage);
        using var floating = new Mat();
        bgrImage.ConvertTo(floating, MatType.CV_32FC3);

        var low = new Mat();
        // A zero kernel size lets OpenCV derive the kernel from sigma.
        Cv2.GaussianBlur(floating, low, new Size(0, 0), lowFrequencySigma);

        var high = new Mat();
        Cv2.Subtract(floating, low, high);
        return new FrequencySeparationResult { LowFrequencyLayer = low, HighFrequencyLayer = high };
    }
}
