using SytaRio.Astro.Imaging;
using SytaRio.Astro.Measure;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.Astro;

/// <summary>
/// <see cref="IAstroFrameAnalysisService"/> — SytaRio's product adapter over
/// <see cref="AstroFileReader"/> (product pixel source) and
/// <c>SytaRio.Astro.Measure</c> (the pure measurement engine). Measures one frame but
/// never OWNS one: pixel data is acquired and disposed entirely inside the call, so the caller
/// holds nothing between frames. One measurement pass per frame; the metrics and the defect
/// inventory share it. Cancellation throws; product read failure degrades to null.
/// </summary>
public sealed class AstroFrameAnalysisService : IAstroFrameAnalysisService
{
    /// <summary>
    /// Which debayer channel carries the luminance for measurement (channel 1 = green for a
    /// CFA mosaic; a mono original is one channel).
    /// </summary>
    private const int GreenChannel = 1;

    private readonly IAstroFileReader _reader;
    private readonly ILogger<AstroFrameAnalysisService> _logger;

    public AstroFrameAnalysisService(IAstroFileReader reader,
        ILogger<AstroFrameAnalysisService> logger)
    {
        _reader = reader;
        _logger = logger;
    }

    public async Task<FrameMetrics?> MeasureAsync(string filePath, CancellationToken ct = default)
    {
        var result = await MeasureCoreAsync(filePath, withDefects: false, ct).ConfigureAwait(false);
        return result?.Metrics;
    }

    public async Task<(FrameMetrics Metrics, IReadOnlyList<AstroDefect> Defects)?> MeasureWithDefectsAsync(
        string filePath,
        CancellationToken ct = default)
    {
        return await MeasureCoreAsync(filePath, withDefects: true, ct).ConfigureAwait(false);
    }

    private Task<(FrameMetrics Metrics, IReadOnlyList<AstroDefect> Defects)?> MeasureCoreAsync(
        string filePath,
        bool withDefects,
        CancellationToken ct)
    {
        // A null or blank path throws here, outside the try below, so it surfaces as an argument
        // error instead of being turned into a null result.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // The measurement runs on the thread pool. If the token is already cancelled when the task
        // is scheduled, the task ends cancelled without opening the file.
        return Task.Run<(FrameMetrics Metrics, IReadOnlyList<AstroDefect> Defects)?>(() =>
        {
            try
            {
                // The using disposes the source on every exit, including exceptions and the early
                // null return, so no pixel data outlives the call.
                using var source = _reader.Open(filePath, ct);
                if (source is null)
                {
                    _logger.LogDebug("[ASTRO-ANALYSIS] {File} could not be opened.", filePath);
                    return null;
                }

                // Prefer the green micro-pixel (channel 1) for a CFA mosaic; a mono original
                // has exactly one channel, so fall back to channel 0.
                var channel = Math.Min(GreenChannel, source.ChannelCount - 1);
                var plane = source.GetChannel(channel, ct);
                var background = BackgroundEstimator.Estimate(plane, ct: ct);
                var stars = StarDetector.Detect(plane, background, source.WhiteLevel, ct: ct);
                var metrics = FrameMetricsCalculator.Compute(
                    plane, background, stars, source.WhiteLevel, ct: ct);
                // Defect detection takes the median FWHM from the computed metrics, so it must run
                // after Compute. When defects are not requested, the result is an empty array,
                // never null.
                var defects = withDefects
                    ? DefectDetector.Detect(plane, background, metrics.FwhmMedian, ct: ct)
                    : Array.Empty<AstroDefect>();
                return (metrics, defects);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "[ASTRO-ANALYSIS] {File} could not be measured.", filePath);
                return null;
            }
        }, ct);
    }

    // --- Product adapter: Astro types → SytaRio.Core models ---------------

    /// <summary>
    /// Converts an engine <see cref="FrameMetrics"/> + verdict to the product's stored
    /// analysis record. Field renames only — no renormalisation; defects are counted by kind.
    /// </summary>
    public static AstroFrameAnalysis ToAnalysis(
        string relativePath,
        string? sessionKey,
        FrameMetrics metrics,
        AstroFrameQuality quality,
        IReadOnlyList<AstroDefect> defects)
    {
        ArgumentNullException.ThrowIfNull(metrics);
        ArgumentNullException.ThrowIfNull(quality);
        ArgumentNullException.ThrowIfNull(defects);

        // Absent kinds read as zero through GetValueOrDefault, so an empty defect list gives
        // all-zero counts. For example, two HotPixel defects and one Trail give HotPixelCount 2,
        // TrailCount 1, and 0 for the rest.
        var countByKind = new Dictionary<AstroDefectKind, int>();
        foreach (var defect in defects)
            countByKind[defect.Kind] = countByKind.GetValueOrDefault(defect.Kind) + 1;

        return new AstroFrameAnalysis
        {
            RelativePath = relativePath,
            SessionKey = sessionKey,
            AnalyzedUtc = DateTime.UtcNow,
            AnalyzerVersion = 1,
            Quality = quality,
            Measurements = new AstroFrameMeasurements
            {
                Width = metrics.Width,
                Height = metrics.Height,
                BackgroundMedian = metrics.BackgroundMedian,
                BackgroundSigma = metrics.BackgroundSigma,
                BackgroundQuadrant = metrics.BackgroundQuadrantMedian,
                GradientAmplitude = metrics.GradientAmplitude,
                GradientFraction = metrics.GradientFraction,
                GradientAngleDegrees = metrics.GradientAngleDegrees,
                LocalContrast = metrics.LocalContrast,
                StarCount = metrics.StarCount,
                SaturatedStarCount = metrics.SaturatedStarCount,
                SaturatedSampleFraction = metrics.SaturatedSampleFraction,
                StarFluxMedian = metrics.StarFluxMedian,
                SnrMedian = metrics.SnrMedian,
                ShapesMeasured = metrics.ShapesMeasured,
                FwhmMedian = metrics.FwhmMedian,
                FwhmSigma = metrics.FwhmSigma,
                FwhmQuadrant = metrics.FwhmQuadrantMedian,
                EccentricityMedian = metrics.EccentricityMedian,
                ElongationAngleDegrees = metrics.ElongationAngleDegrees,
                ElongationCoherence = metrics.ElongationCoherence,
                HotPixelCount = countByKind.GetValueOrDefault(AstroDefectKind.HotPixel),
                DeadPixelCount = countByKind.GetValueOrDefault(AstroDefectKind.DeadPixel),
                CosmicRayCount = countByKind.GetValueOrDefault(AstroDefectKind.CosmicRay),
                TrailCount = countByKind.GetValueOrDefault(AstroDefectKind.Trail),
                UnknownTransientCount = countByKind.GetValueOrDefault(AstroDefectKind.UnknownTransient),
            },
        };
    }
}
