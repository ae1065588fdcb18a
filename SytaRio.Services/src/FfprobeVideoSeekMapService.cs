/*
 * Builds a keyframe seek map for a video with ffprobe and caches it per file version, keyed by
 * path, length and write ticks like the metadata probe. GetSeekMapAsync lets concurrent callers
 * share one lazy load per key. LoadSeekMapAsync first reads keyframe times from the first 15
 * seconds; if their spacing is steady, it returns a constant-interval map built from that sample
 * alone. Otherwise it scans the whole file and returns the explicit keyframe list. A missing tool
 * or no keyframes gives null, which stays cached like any completed result.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Core.Video;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class FfprobeVideoSeekMapService : IVideoSeekMapService
{
    private readonly IChildProcessSupervisor _childProcessSupervisor;
    private readonly IMediaToolResolver _toolResolver;
    private readonly ILogger<FfprobeVideoSeekMapService> _logger;
    /// <summary>
    /// Keeps the missing-tool message to one log entry per instance.
    /// </summary>
    private bool _ffprobeUnavailableLogged;
    private static readonly ChildProcessRegistrationOptions SeekMapProbeProcessOptions = new()
    {
        DisplayName = "ffprobe video seek-map probe",
        IoProfile = ChildProcessIoProfile.StandardAsync
    };
    private readonly ConcurrentDictionary<string, Lazy<Task<VideoSeekMap?>>> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    public FfprobeVideoSeekMapService(
        IChildProcessSupervisor childProcessSupervisor,
        IMediaToolResolver toolResolver,
        ILogger<FfprobeVideoSeekMapService> logger)
    {
        _childProcessSupervisor = childProcessSupervisor;
        _toolResolver = toolResolver;
        _logger = logger;
    }

    /// <summary>
    /// Cancelling ct only stops this caller's wait; any throw removes the cache entry, so the next
    /// call probes again.
    /// </summary>
    public async ValueTask<VideoSeekMap?> GetSeekMapAsync(string filePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        var fullPath = Path.GetFullPath(filePath);
        var fileInfo = new FileInfo(fullPath);
        if (!fileInfo.Exists)
            return null;

        var cacheKey = $"{fullPath}|{fileInfo.Length}|{fileInfo.LastWriteTimeUtc.Ticks}";
        var lazySeekMap = _cache.GetOrAdd(cacheKey, _ =>
            new Lazy<Task<VideoSeekMap?>>(
                () => LoadSeekMapAsync(fullPath, CancellationToken.None),
                LazyThreadSafetyMode.ExecutionAndPublication));

        try
        {
            return await lazySeekMap.Value.WaitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            _cache.TryRemove(cacheKey, out _);
            throw;
        }
    }

    /// <summary>
    /// Called only with CancellationToken.None, so neither ffprobe run is cancelled from here.
    /// </summary>
    private async Task<VideoSeekMap?> LoadSeekMapAsync(string filePath, CancellationToken ct)
    {
        var ffprobePath = _toolResolver.ResolveFfprobePath();
        if (ffprobePath is null)
        {
            if (!_ffprobeUnavailableLogged)
            {
                _ffprobeUnavailableLogged = true;
                _logger.LogInformation("ffprobe was not found. Video seeking will fall back to VLC exact seek.");
            }

            return null;
        }

        // "0%+15" asks ffprobe to read 15 seconds from the start, which keeps the first probe
        // short on long files.
        var quickSampleKeyframeTimesMs = await ProbeKeyframeTimesAsync(
            ffprobePath,
            filePath,
            readIntervals: "0%+15",
            ct).ConfigureAwait(false);
        var estimatedSeekMap = TryCreateEstimatedSeekMap(quickSampleKeyframeTimesMs);
        if (estimatedSeekMap is not null)
        {
            _logger.LogDebug(
                "Built estimated sync-frame seek profile from quick ffprobe sample for {FilePath}",
                filePath);
            return estimatedSeekMap;
        }

        // A full scan is needed when the sample is too short or too uneven to extrapolate from.
        var keyframeTimesMs = await ProbeKeyframeTimesAsync(
            ffprobePath,
            filePath,
            readIntervals: null,
            ct).ConfigureAwait(false);

        // Start failure, non-zero exit and a file without keyframes all arrive here as an empty
        // list.
        if (keyframeTimesMs.Count == 0)
        {
            _logger.LogDebug("ffprobe did not return any sync frames for {FilePath}", filePath);
            return null;
        }

        _logger.LogDebug("Loaded {Count} explicit sync frames for {FilePath}", keyframeTimesMs.Count, filePath);
        return new VideoSeekMap(keyframeTimesMs);

    }

    /// <summary>
    /// Returns an empty list rather than throwing when the process cannot start or exits non-zero.
    /// </summary>
    private async Task<List<long>> ProbeKeyframeTimesAsync(
        string ffprobePath,
        string filePath,
        string? readIntervals,
        CancellationToken ct)
    {
        using var process = new Process
        {
            StartInfo = CreateStartInfo(ffprobePath, filePath, readIntervals)
        };

        try
        {
            if (!process.Start())
                return [];

            _childProcessSupervisor.Register(process, SeekMapProbeProcessOptions);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to start ffprobe for {FilePath}", filePath);
            return [];
        }

        var stdOutTask = process.StandardOutput.ReadToEndAsync(ct);
        var stdErrTask = process.StandardError.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct).ConfigureAwait(false);

        var output = await stdOutTask.ConfigureAwait(false);
        var error = await stdErrTask.ConfigureAwait(false);

        if (process.ExitCode != 0)
        {
            _logger.LogWarning(
                "ffprobe returned exit code {ExitCode} for {FilePath}. stderr: {Error}",
                process.ExitCode,
                filePath,
                error);
            return [];
        }

        return ParseKeyframeTimes(output);
    }

    /// <summary>
    /// Selects the first video stream, decodes only keyframes, and prints each frame's best-effort
    /// timestamp in seconds, one per line with no section wrappers or key names, which is the
    /// format ParseKeyframeTimes expects.
    /// </summary>
    private static ProcessStartInfo CreateStartInfo(string ffprobePath, string filePath, string? readIntervals)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = ffprobePath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        startInfo.ArgumentList.Add("-v");
        startInfo.ArgumentList.Add("error");
        // With null or blank intervals the option is left out and ffprobe reads the whole file.
        if (!string.IsNullOrWhiteSpace(readIntervals))
        {
            startInfo.ArgumentList.Add("-read_intervals");
            startInfo.ArgumentList.Add(readIntervals);
        }
        startInfo.ArgumentList.Add("-select_streams");
        startInfo.ArgumentList.Add("v:0");
        startInfo.ArgumentList.Add("-skip_frame");
        startInfo.ArgumentList.Add("nokey");
        startInfo.ArgumentList.Add("-show_frames");
        startInfo.ArgumentList.Add("-show_entries");
        startInfo.ArgumentList.Add("frame=best_effort_timestamp_time");
        startInfo.ArgumentList.Add("-of");
        startInfo.ArgumentList.Add("default=noprint_wrappers=1:nokey=1");
        startInfo.ArgumentList.Add(filePath);

        return startInfo;
    }

    /// <summary>
    /// Needs at least 4 keyframes (3 gaps) that strictly increase. For times 0, 2000, 4010 and
    /// 6000, the gaps are 2000, 2010 and 1990, the median is 2000 and the largest deviation is 10.
    /// That gives a constant 2000 ms map starting at 0.
    /// </summary>
    private static VideoSeekMap? TryCreateEstimatedSeekMap(IReadOnlyList<long> syncFrameTimesMs)
    {
        if (syncFrameTimesMs.Count < 4)
            return null;

        var deltas = new List<long>(syncFrameTimesMs.Count - 1);
        for (var i = 1; i < syncFrameTimesMs.Count; i++)
        {
            var delta = syncFrameTimesMs[i] - syncFrameTimesMs[i - 1];
            if (delta <= 0)
                return null;

            deltas.Add(delta);
        }

        var sortedDeltas = deltas.OrderBy(value => value).ToArray();
        // With an even number of gaps this picks the upper of the two middle values.
        var medianDeltaMs = sortedDeltas[sortedDeltas.Length / 2];
        var maxDeviationMs = deltas.Max(value => Math.Abs(value - medianDeltaMs));

        // Gaps under 250 ms, or any gap more than 50 ms from the median, force the full scan.
        if (medianDeltaMs < 250 || maxDeviationMs > 50)
            return null;

        return VideoSeekMap.CreateConstantInterval(syncFrameTimesMs[0], medianDeltaMs);
    }

    /// <summary>
    /// Lines that are not numbers are skipped. Seconds are rounded to milliseconds, for example
    /// "0.033367" becomes 33, and negative results are dropped. Order follows ffprobe's output and
    /// is not sorted here.
    /// </summary>
    private static List<long> ParseKeyframeTimes(string? output)
    {
        var result = new List<long>();
        if (string.IsNullOrWhiteSpace(output))
            return result;

        foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                continue;

            var milliseconds = (long)Math.Round(seconds * 1000d, MidpointRounding.AwayFromZero);
            if (milliseconds >= 0)
                result.Add(milliseconds);
        }

        return result;
    }
}
