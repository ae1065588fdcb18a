/*
 * EncodeAsync takes the TimelapseSeries that AnalyzeSeriesAsync returns, so stills are analyzed
 * before they are encoded; both calls report optional progress and accept cancellation.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>Turns a series of stills into a time-lapse video.</summary>
public interface ITimelapseService
{
    Task<TimelapseEncoderCapability> GetEncoderCapabilityAsync(CancellationToken ct = default);

    Task<TimelapseSeries> AnalyzeSeriesAsync(IReadOnlyList<string> filePaths, IProgress<TimelapseProgress>? progress = null, CancellationToken ct = default);

    Task<TimelapseResult> EncodeAsync(TimelapseSeries series, TimelapseOptions options, string outputPath, IProgress<TimelapseProgress>? progress = null, CancellationToken ct = default);
}
