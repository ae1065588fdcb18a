/*
 * Holds the OpenCV Mat outputs of skin-anomaly detection, frequency separation and localized
 * healing in three disposable result types. Each type owns its Mats and releases all of them in
 * Dispose, so the consumer must dispose the result and clone any Mat it wants to keep afterwards.
 */
using SytaRio.Core.Models;
using OpenCvSharp;

namespace SytaRio.Services.VisualIntelligence;

public sealed class SkinAnomalyDetectionResult : IDisposable
{
    /// <summary>
    /// Dispose leaves this candidate list alone; only the four Mats below are released.
    /// </summary>
    public required IReadOnlyList<PortraitRetouchCandidate> Regions { get; init; }
    public required Mat SkinMask { get; init; }
    public required Mat ProtectedFeatureMask { get; init; }
    public required Mat AnomalyMap { get; init; }
    public required Mat FinalRetouchMask { get; init; }
    public bool UsedFaceParsingModel { get; init; }

    public void Dispose()
    {
        FinalRetouchMask.Dispose();
        AnomalyMap.Dispose();
        ProtectedFeatureMask.Dispose();
        SkinMask.Dispose();
    }
}

public sealed class FrequencySeparationResult : IDisposable
{
    public required Mat LowFrequencyLayer { get; init; }
    public required Mat HighFrequencyLayer { get; init; }

    public void Dispose()
    {
        HighFrequencyLayer.Dispose();
        LowFrequencyLayer.Dispose();
    }
}

public sealed class LocalizedHealingResult : IDisposable
{
    public required Mat PreviewImage { get; init; }
    public required Mat FinalMask { get; init; }

    public void Dispose()
    {
        FinalMask.Dispose();
        PreviewImage.Dispose();
    }
}
