using SytaRio.Services.Imaging;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// 超分诊断信息输出契约（ADR-0012 补充）。
/// </summary>
public interface IUpscaleDiagnosticsWriter
{
    /// <summary>是否启用（生产默认关闭，Settings 开关）。</summary>
    bool IsEnabled { get; }

    /// <summary>
    /// 写出诊断 JSON 到 Logs/diagnostics/。
    /// </summary>
    Task<string> WriteAsync(
        string sourcePath,
        UpscaleDiagnostics diagnostics,
        CancellationToken ct = default);

    /// <summary>
    /// 写出 AIGC 模型增强后的预览图到 Logs/diagnostics/。
    /// </summary>
    Task<string> WritePreviewAsync(
        string sourcePath,
        RasterImage previewImage,
        CancellationToken ct = default);

    /// <summary>
    /// 写出 9 张分析 Map PNG 到 Logs/diagnostics/。
    /// </summary>
    Task WriteMapsAsync(
        string sourcePath,
        LocalImageAnalysisMaps maps,
        CancellationToken ct = default);

    /// <summary>
    /// 将边缘预览图与 Map 图片一起保存。
    /// </summary>
    Task WriteBlendDiagnosticsAsync(
        string sourcePath,
        BlendDiagnostics diagnostics,
        CancellationToken ct = default);

    /// <summary>
    /// 将 ONNX 推理后关键模型输出保存为可视化 PNG，用于判断是确实无边缘还是边缘被 Map 过滤。
    /// </summary>
    Task WriteNamedMapsAsync(
        string sourcePath,
        IReadOnlyDictionary<string, float[]> maps,
        int width,
        int height,
        CancellationToken ct = default);
}
