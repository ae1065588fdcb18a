// === 模式与等级 ===
namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Values are explicit, and MaximumDetail is 3 here but 2 in UpscaleUserMode, so casting between
/// the two enums by number gives the wrong mode.
/// </summary>
public enum UpscaleMode
{
    Auto = 0,
    Natural = 1,
    Balanced = 2,
    MaximumDetail = 3
}

/// <summary>用户意图：面向用户只暴露自然/平衡/最大细节。旧模式名只作为兼容迁移，绝不作为默认选项。</summary>
public enum UpscaleUserMode
{
    AutoNatural = 0,
    Balanced = 1,
    MaximumDetail = 2,
    LegacyNeuralOnly = 3
}

/// <summary>图像类型 + 用户意图共同决定处理档案。Auto/Natural 下 0.8.x 的旧资产名不再等同模式名。</summary>
public enum UpscaleProcessingProfile
{
    /// <summary>
    /// Only NaturalPhoto has an explicit value; the rest follow in order, so ConservativeFallback
    /// is 11.
    /// </summary>
    NaturalPhoto = 0,
    BalancedPhoto,
    MaximumDetail,
    Portrait,
    Animal,
    Illustration,
    Anime,
    LineArt,
    Document,
    Screenshot,
    GeneratedArt,
    ConservativeFallback
}


/// <summary>
/// 超分进度阶段（供 UI 及日志使用）。
/// </summary>
public enum UpscalePhase
{
    /// <summary>
    /// Preparing is 0 and therefore the default; the values follow declaration order up to Saving
    /// at 12.
    /// </summary>
    Preparing,
    Analyzing,
    ClassifyingType,
    QualityAssessment,
    ModelSelection,
    Downloading,
    LoadingModel,
    NeuralUpscale,
    ClassicalPreparation,
    NaturalnessAnalysis,
    ArtifactCheck,
    Blending,
    Saving,
    // The desktop's names for the same phases.
    LoadingImage = Analyzing,
    DownloadingModel = Downloading,
    RunningModel = NeuralUpscale,
    ClassicalUpsample = ClassicalPreparation
}
