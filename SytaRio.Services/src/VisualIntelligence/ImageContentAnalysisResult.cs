/*
 * Holds the outcome of analysing an image: a primary content kind with its confidence, content
 * flags, pixel dimensions, optional quality measurements, and lists of reasons and warnings. Every
 * property is init-only, so values are set when the object is created and cannot change
 * afterwards.
 */
namespace SytaRio.Services.VisualIntelligence;

public sealed class ImageContentAnalysisResult
{
    public ImageContentKind PrimaryContentKind { get; init; }
    public double ContentKindConfidence { get; init; }
    public bool IsPhotographic { get; init; }
    public bool IsPortrait { get; init; }
    public bool HasHumanFaces { get; init; }
    public bool HasAnimalSubject { get; init; }
    public bool HasText { get; init; }
    public bool IsLineArt { get; init; }
    public bool IsScreenshotLike { get; init; }
    public bool IsLikelyGenerated { get; init; }
    public bool IsPaintingLike { get; init; }
    public bool IsAnimeLike { get; init; }
    public bool IsGrayscale { get; init; }
    /// <summary>
    /// Width, Height, Megapixels and AspectRatio are stored as given, and nothing here keeps them
    /// consistent with each other.
    /// </summary>
    public int Width { get; init; }
    public int Height { get; init; }
    public double Megapixels { get; init; }
    public double AspectRatio { get; init; }
    /// <summary>
    /// The quality measurements are nullable, so null means no value was set, which a consumer must
    /// handle apart from zero.
    /// </summary>
    public double? GlobalSharpness { get; init; }
    public double? GlobalNoiseLevel { get; init; }
    public double? LumaNoiseLevel { get; init; }
    public double? ChromaNoiseLevel { get; init; }
    public double? GlobalJpegArtifactLevel { get; init; }
    public double? BlockinessLevel { get; init; }
    public double? RingingLevel { get; init; }
    public double? ExistingOversharpenLevel { get; init; }
    public double? GlobalDefocusLevel { get; init; }
    public double? GlobalMotionBlurLevel { get; init; }
    public double? EdgeDensity { get; init; }
    public double? TextureDensity { get; init; }
    public double? FlatRegionRatio { get; init; }
    public double? HighlightClippingRatio { get; init; }
    public double? ShadowClippingRatio { get; init; }
    public double? DynamicRangeEstimate { get; init; }
    public double? LowResolutionRisk { get; init; }
    public double? UpscaleSuitabilityScore { get; init; }
    public ClassificationSource ClassificationSource { get; init; }
    /// <summary>
    /// Each list defaults to an empty array, so a result built without setting it gives an empty
    /// list rather than null.
    /// </summary>
    public IReadOnlyList<string> QualityAnalysisReasons { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> QualityAnalysisWarnings { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> AnalysisWarnings { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();
}
