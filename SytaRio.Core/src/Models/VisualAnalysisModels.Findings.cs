/*
 * Result types for visual analysis of one image: severity-tagged observations, rectangles and
 * points, detected subjects and faces, a saliency summary and a focus summary with its
 * classification. The enums list base members first and then alias names that reuse an earlier
 * member's value. All classes are init-only property bags, and the nested geometry defaults to a
 * shared empty rectangle or a fresh point rather than null.
 */
using System.Text.Json.Serialization;

namespace SytaRio.Core.Models;

public enum VisualObservationSeverity
{
    Info,
    Positive,
    Attention,
    Warning,
    Safety
}

public enum VisualFocusSceneType
{
    Subject,
    Portrait,
    Scene,
    Abstract,
    ManMade,
    Natural,
    Other,
    AnimalPortrait,
    SmallSubject,
    Architecture,
    Landscape,
    SubjectFallback,
    Table,
    /// <summary>
    /// Aliases share their target's number, for example GeneralSubject == Subject == 0 and Macro ==
    /// SmallSubject == 8, so a switch cannot list both names as separate cases, and inserting a
    /// member before the aliases shifts every later value.
    /// </summary>
    GeneralSubject = Subject,
    SubjectObject = Subject,
    Animal = AnimalPortrait,
    Macro = SmallSubject
}

public enum VisualFocusTargetStrategy
{
    PrimarySubject,
    Face,
    EyeVicinity,
    VisualCenter,
    SaliencyFallback,
    None,
    Unknown,
    Subject = PrimarySubject,
    DominantSubject = PrimarySubject,
    EyeFocus = Face,
    Eyes = Face,
    SaliencyRegion = SaliencyFallback,
    SceneWide = None
}

public enum FocusQualityClassification
{
    Focused,
    Borderline,
    OutOfFocus,
    UnableToDetermine,
    Sharp = Focused,
    TargetFocused = Focused,
    ReviewRecommended = Borderline,
    PossiblyOutOfFocus = OutOfFocus,
    Unclear = UnableToDetermine,
    Unknown = UnableToDetermine
}

public sealed class VisualObservation
{
    public VisualObservationSeverity Severity { get; init; }
    public string Message { get; init; } = string.Empty;
}

public sealed class NormalizedRect
{
    /// <summary>
    /// A single shared all-zero rectangle serves as the default for rectangle properties; sharing
    /// one instance works because every property is init-only.
    /// </summary>
    public static NormalizedRect Empty { get; } = new();

    public float X { get; init; }
    public float Y { get; init; }
    public float Width { get; init; }
    public float Height { get; init; }

    public float Right => X + Width;
    public float Bottom => Y + Height;
    public float CenterX => X + (Width / 2f);
    public float CenterY => Y + (Height / 2f);
    /// <summary>
    /// True when either side is zero or negative, which covers Empty; other values are not clamped,
    /// so X=0.2, Width=0.5 gives Right 0.7 and CenterX 0.45.
    /// </summary>
    public bool IsEmpty => Width <= 0f || Height <= 0f;
}

public sealed class NormalizedPoint
{
    public float X { get; init; }
    public float Y { get; init; }
}

public sealed class VisualDetectedSubject
{
    public string Label { get; init; } = string.Empty;
    public float Confidence { get; init; }
    public NormalizedRect BoundingBox { get; init; } = NormalizedRect.Empty;
    public bool IsPrimary { get; init; }
    public bool IsHuman { get; init; }
    public bool IsAnimal { get; init; }
}

public sealed class VisualDetectedFace
{
    public float Confidence { get; init; }
    public NormalizedRect BoundingBox { get; init; } = NormalizedRect.Empty;
    public NormalizedPoint? LeftEye { get; init; }
    public NormalizedPoint? RightEye { get; init; }
    public NormalizedPoint? NoseTip { get; init; }
    public NormalizedPoint? MouthLeft { get; init; }
    public NormalizedPoint? MouthRight { get; init; }
}

public sealed class VisualSaliencySummary
{
    public float CoverageRatio { get; init; }
    public NormalizedRect DominantRegion { get; init; } = NormalizedRect.Empty;
    public NormalizedPoint Centroid { get; init; } = new();
}

public sealed class VisualFocusSummary
{
    public bool UsedFacePriority { get; init; }
    public bool EyePriorityDetected { get; init; }
    public string PriorityRegionLabel { get; init; } = string.Empty;
    public VisualFocusSceneType SceneType { get; init; }
    public VisualFocusTargetStrategy TargetStrategy { get; init; }
    public float? ClassificationConfidence { get; init; }
    public float? SubjectSharpness { get; init; }
    public float? BackgroundSharpness { get; init; }
    public float? LocalContrast { get; init; }
    public float? EdgeDensity { get; init; }
    public float? BlurEstimate { get; init; }
    public float? FocusConfidence { get; init; }
    /// <summary>
    /// Without this initializer the property would default to Focused, the enum's zero value, so an
    /// unset summary would read as a focused image.
    /// </summary>
    public FocusQualityClassification Classification { get; init; } = FocusQualityClassification.UnableToDetermine;
    public string ClassificationReason { get; init; } = string.Empty;
}
