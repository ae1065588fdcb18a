namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// 特殊区域检测契约。跨 Provider / 跨插件统一接口。
/// 实现方：内置 ClassicalSpecialRegionProvider、插件内 ONNX NanoDet。
/// </summary>
public interface ISpecialRegionProvider
{
    /// <summary>检测特殊区域。插件/Provider 不可用时必须返回空列表，不抛异常。</summary>
    IReadOnlyList<SpecialRegion> Detect(
        int sourceWidth,
        int sourceHeight,
        LocalImageAnalysisMaps maps,
        ImageContentKind kind);
}
