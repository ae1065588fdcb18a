/*
 * Splits a BGR Mat into frequency layers; lowFrequencySigma defaults to 8.0.
 */
using OpenCvSharp;

namespace SytaRio.Services.VisualIntelligence;

public interface IFrequencySeparationService
{
    FrequencySeparationResult Separate(Mat bgrImage, double lowFrequencySigma = 8.0);
}
