/*
 * Produces a JPEG thumbnail from a video by running ffmpeg as a child process and capturing the
 * single frame it writes to standard output. The metadata probe supplies the duration,
 * ResolveThumbnailSeekTime turns it into a seek offset near the middle, and CreateStartInfo builds
 * the ffmpeg arguments. The process is handed to the supervisor right after it starts. Its output
 * and error pipes are then drained together while the method waits for exit. A missing ffmpeg, a
 * failed start, a nonzero exit code or empty output all return null.
 */
using System.Diagnostics;
using System.Globalization;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// Async video frame extraction service backed by ffmpeg.
/// Registers the child process with the supervisor and collects stderr while streaming the frame.
/// </summary>
public sealed class FfmpegVideoThumbnailService(
    IChildProcessSupervisor childProcessSupervisor,
    IMediaToolResolver toolResolver,
    IVideoMetadataProbeService videoMetadataProbeService,
    ILogger<FfmpegVideoThumbnailService> logger) : IVideoThumbnailService
{
    private static readonly ChildProcessRegistrationOptions ThumbnailExtractionProcessOptions = new()
    {
        DisplayName = "ffmpeg video thumbnail extraction",
        IoProfile = ChildProcessIoProfile.MediaExtract
    };

    /// <summary>
    /// Set on the first call that finds no ffmpeg, so the informational message is logged once per
    /// instance rather than on every request.
    /// </summary>
    private bool _ffmpegUnavailableLogged;

    /// <summary>
    /// Extracts a single middle-timeline frame from a video file asynchronously.
    /// </summary>
    public async Task<byte[]?> TryExtractMiddleFrameAsync(string filePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        var ffmpegPath = toolResolver.ResolveFfmpegPath();
        if (ffmpegPath is null)
        {
            if (!_ffmpegUnavailableLogged)
            {
                _ffmpegUnavailableLogged = true;
                logger.LogInformation(
                    "ffmpeg was not found. Video thumbnails cannot be generated.");
            }

            return null;
        }

        var metadata = await videoMetadataProbeService.ProbeAsync(filePath, ct).ConfigureAwait(false);
        // A null probe result or a missing duration gives a seek time of zero, which means the
        // first frame.
        var middleSeekTime = ResolveThumbnailSeekTime(metadata?.Duration);

        using var process = new Process
        {
            StartInfo = CreateStartInfo(ffmpegPath, filePath, middleSeekTime)
        };

        try
        {
            if (!process.Start())
            {
                return null;
            }

            // The process is registered only after Start succeeds; an exception from either Start
            // or Register is logged and becomes null.
            childProcessSupervisor.Register(process, ThumbnailExtractionProcessOptions);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to start ffmpeg thumbnail extraction for {FilePath}", filePath);
            return null;
        }

        await using var output = new MemoryStream();

        // Parallel capture streams to prevent pipe buffer deadlocks.
        // We must read BOTH standard output and standard error to ensure neither pipe blocks or throws IO exception.
        var stdOutTask = process.StandardOutput.BaseStream.CopyToAsync(output, ct);
        var stdErrTask = process.StandardError.ReadToEndAsync(ct);

        // Both capture tasks are awaited after exit so the whole frame and the error text are read
        // before ExitCode and the stream length are checked.
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        await stdOutTask.ConfigureAwait(false);
        var errorOutput = await stdErrTask.ConfigureAwait(false);

        if (process.ExitCode != 0)
        {
            logger.LogWarning(
                "ffmpeg thumbnail extraction returned exit code {ExitCode} for {FilePath}. stderr: {Error}",
                process.ExitCode,
                filePath,
                errorOutput);
            return null;
        }

        // A zero exit code with no bytes written still counts as no thumbnail.
        return output.Length > 0 ? output.ToArray() : null;
    }

    /// <summary>
    /// ArgumentList passes each item as one argument, so a file path with spaces needs no manual
    /// quoting. The seek is formatted invariantly with at most three decimals, for example 61.5
    /// seconds becomes "61.5". The scale filter caps the longer side at 960 pixels and never
    /// enlarges the frame. It sets the other side to an even value that keeps the aspect ratio. The
    /// result is encoded as one MJPEG frame on stdout.
    /// </summary>
    private static ProcessStartInfo CreateStartInfo(string ffmpegPath, string filePath, TimeSpan seekTime)
    {
        return new ProcessStartInfo
        {
            FileName = ffmpegPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList =
            {
                "-v",
                "error",
                "-ss",
                seekTime.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture),
                "-i",
                filePath,
                "-an", // Exclude audio streams explicitly
                "-sn", // Exclude subtitle streams explicitly
                "-frames:v",
                "1",
                "-vf",
                "scale='if(gt(iw,ih),min(960,iw),-2)':'if(gt(iw,ih),-2,min(960,ih))'",
                "-f",
                "image2pipe",
                "-vcodec",
                "mjpeg",
                "-"
            }
        };
    }

    /// <summary>
    /// Clamps the midpoint to at least 100 ms from both ends when the video is longer than 250 ms.
    /// For example, 10 s gives bounds 0.1 to 9.9 s and returns 5 s. A 200 ms clip uses bounds 0 to
    /// 200 ms and returns 100 ms.
    /// </summary>
    private static TimeSpan ResolveThumbnailSeekTime(TimeSpan? duration)
    {
        if (duration is not { } totalDuration || totalDuration <= TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        var middleSeekTime = TimeSpan.FromTicks(totalDuration.Ticks / 2);
        var lowerBound = totalDuration > TimeSpan.FromMilliseconds(250)
            ? TimeSpan.FromMilliseconds(100)
            : TimeSpan.Zero;
        var upperBound = totalDuration > TimeSpan.FromMilliseconds(250)
            ? totalDuration - TimeSpan.FromMilliseconds(100)
            : totalDuration;

        if (upperBound < lowerBound)
        {
            return lowerBound;
        }

        if (middleSeekTime < lowerBound)
        {
            return lowerBound;
        }

        return middleSeekTime > upperBound
            ? upperBound
            : middleSeekTime;
    }
}
