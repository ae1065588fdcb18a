/*
 * Samples a few still frames from a video by running ffmpeg once per frame into a new temp
 * directory, and returns them with the path of the frame nearest the midpoint.
 * ExtractRepresentativeFramesAsync derives timestamps from the snapshot duration. For each one,
 * TryExtractFrameAsync tries shifted seek times until ffmpeg writes a non-empty JPEG. On success
 * the temp directory passes to the caller inside the result; when no frame is produced or an
 * exception escapes, it is deleted here. A missing ffmpeg returns an empty result, and an instance
 * flag suppresses repeat log lines about it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Core.Video;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// Index is the 1-based sample number. Timestamp is the seek time actually used after offset and
/// clamping, which can differ from the requested time.
/// </summary>
public sealed record VideoFrameSample(int Index, TimeSpan Timestamp, string FramePath);

public sealed class FfmpegVideoAttributionFrameService
{
    /// <summary>
    /// Tried in this order around each requested time: exact, 750 ms earlier, 750 ms later, then
    /// 1.5 s either side. Each attempt is clamped by ClampTimestamp.
    /// </summary>
    private static readonly TimeSpan[] FallbackOffsets =
    [
        TimeSpan.Zero,
        TimeSpan.FromMilliseconds(-750),
        TimeSpan.FromMilliseconds(750),
        TimeSpan.FromMilliseconds(-1500),
        TimeSpan.FromMilliseconds(1500),
    ];

    private static readonly ChildProcessRegistrationOptions AttributionFrameProcessOptions = new()
    {
        DisplayName = "ffmpeg video attribution frame extraction",
        IoProfile = ChildProcessIoProfile.DrainedStdErrCaptured,
    };

    private readonly IChildProcessSupervisor _childProcessSupervisor;
    private readonly IMediaToolResolver _toolResolver;
    private readonly ILogger<FfmpegVideoAttributionFrameService> _logger;
    /// <summary>
    /// Plain field with no locking, so calls running at the same moment could each log once.
    /// </summary>
    private bool _ffmpegUnavailableLogged;

    public FfmpegVideoAttributionFrameService(
        IChildProcessSupervisor childProcessSupervisor,
        IMediaToolResolver toolResolver,
        ILogger<FfmpegVideoAttributionFrameService> logger)
    {
        _childProcessSupervisor = childProcessSupervisor;
        _toolResolver = toolResolver;
        _logger = logger;
    }

    public async Task<VideoFrameSamplingResult> ExtractRepresentativeFramesAsync(
        string filePath,
        VideoMetadataSnapshot? snapshot,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // Checked before any directory is created, so a missing ffmpeg leaves nothing on disk.
        var ffmpegPath = _toolResolver.ResolveFfmpegPath();
        if (ffmpegPath is null)
        {
            if (!_ffmpegUnavailableLogged)
            {
                _ffmpegUnavailableLogged = true;
                _logger.LogInformation("ffmpeg was not found. Video attribution frame sampling is unavailable.");
            }
            return VideoFrameSamplingResult.Empty;
        }

        // An unknown or non-positive duration yields a single request at zero.
        var timestamps = ResolveRepresentativeTimestamps(snapshot?.Duration);
        if (timestamps.Count == 0)
            return VideoFrameSamplingResult.Empty;

        var tempDirectory = Path.Combine(
            Path.GetTempPath(),
            TempLitterSweeper.NameFor("SytaRio-video-attribution-"));
        // Unique per call. Ownership moves to the returned result unless the method deletes it
        // below.
        Directory.CreateDirectory(tempDirectory);

        var samples = new List<VideoFrameSample>(timestamps.Count);

        try
        {
            for (var index = 0; index < timestamps.Count; index++)
            {
                ct.ThrowIfCancellationRequested();

                // index + 1 makes both VideoFrameSample.Index and the file names start at 01.
                var sample = await TryExtractFrameAsync(
                    ffmpegPath,
                    filePath,
                    timestamps[index],
                    snapshot?.Duration,
                    index + 1,
                    tempDirectory,
                    ct).ConfigureAwait(false);

                if (sample is not null)
                    samples.Add(sample);
            }

            // Avoids returning or leaving behind an empty temp directory.
            if (samples.Count == 0)
            {
                TryDeleteDirectory(tempDirectory);
                return VideoFrameSamplingResult.Empty;
            }

            var keywordAnchorFramePath = ResolveKeywordAnchorFramePath(samples, snapshot?.Duration);
            return new VideoFrameSamplingResult(
                tempDirectory,
                samples,
                keywordAnchorFramePath);
        }
        catch
        {
            // Also runs on cancellation, because ThrowIfCancellationRequested and the rethrow from
            // TryExtractFrameAsync both land here.
            TryDeleteDirectory(tempDirectory);
            throw;
        }
    }

    private async Task<VideoFrameSample?> TryExtractFrameAsync(
        string ffmpegPath,
        string filePath,
        TimeSpan requestedTimestamp,
        TimeSpan? duration,
        int sampleIndex,
        string tempDirectory,
        CancellationToken ct)
    {
        for (var attempt = 0; attempt < FallbackOffsets.Length; attempt++)
        {
            ct.ThrowIfCancellationRequested();

            // For example, a request at 0.1 s with the -750 ms offset gives -0.65 s, which clamps
            // to 100 ms on clips longer than 250 ms. Several attempts can therefore seek the same
            // time.
            var candidateTimestamp = ClampTimestamp(requestedTimestamp + FallbackOffsets[attempt], duration);
            // Including the attempt number keeps a failed attempt's file from sharing a name with
            // the next one.
            var outputPath = Path.Combine(tempDirectory, $"frame-{sampleIndex:00}-{attempt:00}.jpg");

            using var process = new Process();
            process.StartInfo = CreateStartInfo(ffmpegPath, filePath, candidateTimestamp, outputPath);

            try
            {
                // A false return moves on to the next offset. A thrown exception abandons this
                // sample entirely.
                if (!process.Start())
                    continue;

                _childProcessSupervisor.Register(process, AttributionFrameProcessOptions);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    exception,
                    "Failed to start ffmpeg frame extraction for {FilePath} at {Timestamp}.",
                    filePath,
                    candidateTimestamp);
                return null;
            }

            // Started before waiting so stderr is drained while ffmpeg runs and a full pipe cannot
            // stall it.
            var stdErrTask = process.StandardError.ReadToEndAsync(ct);

            // On cancellation: kill -> bounded wait -> observe the pending
            // reader fault, then rethrow.
            try
            {
                await process.WaitForExitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    // Failures are ignored because the process may already have exited.
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                }

                try
                {
                    // Waits at most 5 s for the killed process, so cancellation cannot hang here.
                    using var decommissionCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    await process.WaitForExitAsync(decommissionCts.Token).ConfigureAwait(false);
                }
                catch
                {
                }

                // Observes a faulted reader so its exception is not left unobserved once this
                // method rethrows.
                _ = stdErrTask.ContinueWith(
                    static t => _ = t.Exception,
                    TaskContinuationOptions.OnlyOnFaulted);
                throw;
            }

            var standardError = await stdErrTask.ConfigureAwait(false);

            // Success needs all three: exit code 0, an existing file and a non-zero length.
            if (process.ExitCode == 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                return new VideoFrameSample(sampleIndex, candidateTimestamp, outputPath);

            // Removes partial output before the next offset is tried.
            if (File.Exists(outputPath))
                TryDeleteFile(outputPath);

            // With "-v error", any stderr text is an error report, so it is logged only at debug
            // level as a miss.
            if (!string.IsNullOrWhiteSpace(standardError))
            {
                _logger.LogDebug(
                    "ffmpeg frame extraction miss for {FilePath} sample {SampleIndex} at {Timestamp}. ExitCode={ExitCode} stderr={Error}",
                    filePath,
                    sampleIndex,
                    candidateTimestamp,
                    process.ExitCode,
                    standardError);
            }
        }

        // Reached only after all five offsets failed without a start exception.
        _logger.LogWarning(
            "Failed to extract representative frame for {FilePath} around {Timestamp}.",
            filePath,
            requestedTimestamp);
        return null;
    }

    private static ProcessStartInfo CreateStartInfo(
        string ffmpegPath,
        string filePath,
        TimeSpan timestamp,
        string outputPath)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        startInfo.ArgumentList.Add("-v");
        startInfo.ArgumentList.Add("error");
        startInfo.ArgumentList.Add("-y");
        // Placed before -i, -ss seeks the input instead of decoding from the start.
        startInfo.ArgumentList.Add("-ss");
        // Seconds with up to three decimals and an invariant decimal point, e.g. 12.3456 s becomes
        // "12.346".
        startInfo.ArgumentList.Add(timestamp.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add("-i");
        startInfo.ArgumentList.Add(filePath);
        startInfo.ArgumentList.Add("-an");
        startInfo.ArgumentList.Add("-sn");
        startInfo.ArgumentList.Add("-frames:v");
        startInfo.ArgumentList.Add("1");
        startInfo.ArgumentList.Add("-vf");
        // Scales the longer side to 768 and lets -2 keep the aspect ratio with an even size. For
        // example, 1920x1080 becomes 768x432, and a portrait 1080x1920 becomes 432x768.
        startInfo.ArgumentList.Add("scale='if(gt(iw,ih),768,-2)':'if(gt(iw,ih),-2,768)'");
        startInfo.ArgumentList.Add("-q:v");
        // Low qscale means high JPEG quality.
        startInfo.ArgumentList.Add("2");
        startInfo.ArgumentList.Add(outputPath);

        return startInfo;
    }

    private static IReadOnlyList<TimeSpan> ResolveRepresentativeTimestamps(TimeSpan? duration)
    {
        if (duration is not { } totalDuration || totalDuration <= TimeSpan.Zero)
            return [TimeSpan.Zero];

        // Longer clips get more samples. For a 60 s clip the five fractions give 6, 18, 30, 42 and
        // 54 s.
        var fractions = totalDuration.TotalSeconds switch
        {
            <= 6 => new[] { 0.2, 0.5, 0.8 },
            <= 30 => new[] { 0.15, 0.35, 0.6, 0.85 },
            <= 120 => new[] { 0.1, 0.3, 0.5, 0.7, 0.9 },
            _ => new[] { 0.08, 0.24, 0.4, 0.6, 0.76, 0.92 }
        };

        // Clips over 250 ms keep every sample at least 100 ms from both the start and the end.
        // Shorter clips use the full range.
        var minimum = totalDuration > TimeSpan.FromMilliseconds(250)
            ? TimeSpan.FromMilliseconds(100)
            : TimeSpan.Zero;
        var maximum = totalDuration > TimeSpan.FromMilliseconds(250)
            ? totalDuration - TimeSpan.FromMilliseconds(100)
            : totalDuration;
        // Distinct drops any timestamps that collapse together after clamping, and the result is
        // sorted ascending.
        return fractions
            .Select(fraction => TimeSpan.FromTicks((long)(totalDuration.Ticks * fraction)))
            .Select(timestamp => timestamp < minimum
                ? minimum
                : timestamp > maximum
                    ? maximum
                    : timestamp)
            .Distinct()
            .OrderBy(timestamp => timestamp)
            .ToArray();
    }

    /// <summary>
    /// Uses the same bounds as ResolveRepresentativeTimestamps. Without a usable duration, only
    /// negatives are raised to zero.
    /// </summary>
    private static TimeSpan ClampTimestamp(TimeSpan timestamp, TimeSpan? duration)
    {
        if (duration is not { } totalDuration || totalDuration <= TimeSpan.Zero)
            return timestamp < TimeSpan.Zero ? TimeSpan.Zero : timestamp;

        var minimum = totalDuration > TimeSpan.FromMilliseconds(250) ? TimeSpan.FromMilliseconds(100) : TimeSpan.Zero;
        var maximum = totalDuration > TimeSpan.FromMilliseconds(250)
            ? totalDuration - TimeSpan.FromMilliseconds(100)
            : totalDuration;
        if (timestamp < minimum)
            return minimum;
        return timestamp > maximum ? maximum : timestamp;
    }

    /// <summary>
    /// Picks the surviving sample closest to half the duration, with ties going to the lower Index.
    /// For example, with 60 s and samples at 18 s and 30.75 s, the 30.75 s frame wins. One sample
    /// or no usable duration returns the first sample.
    /// </summary>
    private static string? ResolveKeywordAnchorFramePath(
        IReadOnlyList<VideoFrameSample> samples,
        TimeSpan? duration)
    {
        if (samples.Count == 0)
            return null;
        if (samples.Count == 1 || duration is not { } totalDuration || totalDuration <= TimeSpan.Zero)
            return samples[0].FramePath;

        var middle = TimeSpan.FromTicks(totalDuration.Ticks / 2);
        return samples
            .OrderBy(sample => Math.Abs((sample.Timestamp - middle).Ticks))
            .ThenBy(sample => sample.Index)
            .Select(sample => sample.FramePath)
            .FirstOrDefault();
    }

    /// <summary>
    /// Best-effort cleanup; any failure is ignored and the next attempt still runs.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Best-effort: errors are swallowed so cleanup never hides the original outcome or rethrown
    /// exception.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch
        {
        }
    }
}
