/*
 * Holds the stored result of analysing one frame as plain data with no logic: identifying fields
 * for the frame and analyser run, a measurements object with raw image statistics, and a quality
 * object with the derived verdict and per-aspect scores. The identifying fields are fixed once the
 * object is built, while the two nested objects can be swapped afterwards.
 */
namespace SytaRio.Core.Models;

public sealed class AstroFrameAnalysis
{
    public string RelativePath { get; init; } = string.Empty;
    public string SessionKey { get; init; } = string.Empty;
    public DateTime AnalyzedUtc { get; init; }
    public int AnalyzerVersion { get; init; }
    /// <summary>
    /// Unlike the identity fields, Measurements and Quality have setters, so either object can be
    /// replaced on an existing analysis; both start as fresh empty instances, never null.
    /// </summary>
    public AstroFrameMeasurements Measurements { get; set; } = new();
    public AstroFrameQuality Quality { get; set; } = new();
}

public sealed class AstroFrameMeasurements
{
    public int Width { get; init; }
    public int Height { get; init; }

    public float BackgroundMedian { get; init; }
    public float BackgroundSigma { get; init; }
    public double GradientAmplitude { get; init; }
    public double GradientFraction { get; init; }
    public double GradientAngleDegrees { get; init; }
    public float LocalContrast { get; init; }
    /// <summary>
    /// Starts as an empty list, so readers get zero entries rather than null when no per-quadrant
    /// values were set; FwhmQuadrant follows the same rule.
    /// </summary>
    public IReadOnlyList<float> BackgroundQuadrant { get; init; } = Array.Empty<float>();

    public int StarCount { get; init; }
    public int SaturatedStarCount { get; init; }
    public double SaturatedSampleFraction { get; init; }
    public double StarFluxMedian { get; init; }
    public double SnrMedian { get; init; }

    public int ShapesMeasured { get; init; }
    public double FwhmMedian { get; init; }
    public double FwhmSigma { get; init; }
    public double EccentricityMedian { get; init; }
    public double ElongationAngleDegrees { get; init; }
    public double ElongationCoherence { get; init; }
    public IReadOnlyList<double> FwhmQuadrant { get; init; } = Array.Empty<double>();

    public int HotPixelCount { get; init; }
    public int DeadPixelCount { get; init; }
    public int CosmicRayCount { get; init; }
    public int TrailCount { get; init; }
    public int UnknownTransientCount { get; init; }
}

public sealed class AstroFrameQuality
{
    /// <summary>
    /// Explicitly defaults to Review, so a quality object built without a recommendation asks for
    /// review instead of taking the enum's default value.
    /// </summary>
    public AstroFrameRecommendation Recommendation { get; init; } = AstroFrameRecommendation.Review;
    public double Weight { get; init; }
    public double Confidence { get; init; }
    /// <summary>
    /// Defaults to an empty list, so code can enumerate the reasons without a null check.
    /// </summary>
    public IReadOnlyList<AstroQualityReason> Reasons { get; init; } = Array.Empty<AstroQualityReason>();
    public string Explanation { get; init; } = string.Empty;

    public double FocusScore { get; init; }
    public double TrackingScore { get; init; }
    public double BackgroundScore { get; init; }
    public double TransparencyScore { get; init; }
}
