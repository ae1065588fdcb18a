using SytaRio.Astro.Imaging;
using SytaRio.Astro.Measure;
using SytaRio.Core.Models;

namespace SytaRio.Services.Astro;

/// <summary>
/// Product metrics for one frame — the SytaRio.Astro.Measure engine fed by
/// <see cref="IAstroFileReader"/>.
///
/// <para><b>Exactly one measurement pass per frame.</b> A caller wanting metrics AND defects
/// takes both from a single call — <see cref="MeasureWithDefectsAsync"/> — rather than paying
/// the pass twice.</para>
///
/// <para>Pixel data is opened inside the call and disposed before it returns; no file handle
/// is held between calls. Cancellation throws <see cref="OperationCanceledException"/>;
/// product read failure degrades to null.</para>
/// </summary>
public interface IAstroFrameAnalysisService
{
    /// <summary>
    /// Essential-only measurement: background, gradient, star metrics. The defect scan is
    /// skipped; use <see cref="MeasureWithDefectsAsync"/> to include it.
    /// </summary>
    Task<FrameMetrics?> MeasureAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Metrics AND the classified defect inventory from ONE measurement pass.
    /// Null on product read failure; cancellation throws OperationCanceledException.
    /// </summary>
    Task<(FrameMetrics Metrics, IReadOnlyList<AstroDefect> Defects)?> MeasureWithDefectsAsync(
        string filePath,
        CancellationToken ct = default);
}
