/*
 * Runs ffprobe once for each version of a file and turns its JSON report of container and streams
 * into a VideoMetadataSnapshot. ProbeAsync builds a cache key from the full path, length and
 * last-write ticks, and lets concurrent callers share one lazy load task per key.
 * LoadSnapshotAsync resolves the tool, starts and registers the process, drains both output pipes
 * and hands stdout to ParseSnapshot. ParseSnapshot takes the first video and first audio stream
 * and fills each field through small tolerant readers, several of which fall back to the format
 * section. A missing tool, a failed start, a non-zero exit or unparsable output is logged and
 * yields null.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Core.Video;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

public sealed class FfprobeVideoMetadataProbeService : IVideoMetadataProbeService
{
    private readonly IChildProcessSupervisor _childProcessSupervisor;
    private readonly IMediaToolResolver _toolResolver;
    private readonly ILogger<FfprobeVideoMetadataProbeService> _logger;
    /// <summary>
    /// Set after the missing-tool message is first logged, so later loads on this instance return
    /// null without logging it again.
    /// </summary>
    private bool _ffprobeUnavailableLogged;
    /// <summary>
    /// Entries are removed only when a caller's await throws. A completed result, including null,
    /// stays cached until the file's length or write time changes the key.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<VideoMetadataSnapshot?>>> _cache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly ChildProcessRegistrationOptions MetadataProbeProcessOptions = new()
    {
        DisplayName = "ffprobe video metadata probe",
        IoProfile = ChildProcessIoProfile.StandardAsync
    };

    public FfprobeVideoMetadataProbeService(
        IChildProcessSupervisor childProcessSupervisor,
        IMediaToolResolver toolResolver,
        ILogger<FfprobeVideoMetadataProbeService> logger)
    {
        _childProcessSupervisor = childProcessSupervisor;
        _toolResolver = toolResolver;
        _logger = logger;
    }

    /// <summary>
    /// Returns null for a file that does not exist, without touching the cache. For a 2048-byte
    /// file the key is the full path, then "|2048|", then the UTC write-time ticks, so rewriting
    /// the file yields a new key and a new probe.
    /// </summary>
    public async ValueTask<VideoMetadataSnapshot?> ProbeAsync(string filePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // Normalising first lets relative and absolute spellings of one file share a cache entry.
        var fullPath = Path.GetFullPath(filePath);
        var fileInfo = new FileInfo(fullPath);
        if (!fileInfo.Exists)
            return null;

        var cacheKey = $"{fullPath}|{fileInfo.Length}|{fileInfo.LastWriteTimeUtc.Ticks}";
        // ExecutionAndPublication with GetOrAdd ensures only one ffprobe run per key even when
        // several callers race. The shared load runs uncancelled; each caller stops waiting on
        // its own token.
        var lazySnapshot = _cache.GetOrAdd(cacheKey, _ =>
            new Lazy<Task<VideoMetadataSnapshot?>>(
                () => LoadSnapshotAsync(fullPath, CancellationToken.None),
                LazyThreadSafetyMode.ExecutionAndPublication));

        try
        {
            // Cancelling ct throws only for this caller; the shared load keeps running for any
            // other waiters.
            return await lazySnapshot.Value.WaitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // Any throw, including this caller's cancellation, drops the entry so the next call
            // starts a new probe. Callers already awaiting the old task still receive its result.
            _cache.TryRemove(cacheKey, out _);
            throw;
        }
    }

    /// <summary>
    /// Its only caller passes CancellationToken.None, so the reads and the wait below are never
    /// cancelled from here.
    /// </summary>
    private async Task<VideoMetadataSnapshot?> LoadSnapshotAsync(string filePath, CancellationToken ct)
    {
        var ffprobePath = _toolResolver.ResolveFfprobePath();
        if (ffprobePath is null)
        {
            if (!_ffprobeUnavailableLogged)
            {
                _ffprobeUnavailableLogged = true;
                _logger.LogInformation("ffprobe was not found. Video metadata probing is unavailable.");
            }

            return null;
        }

        using var process = new Process
        {
            StartInfo = CreateStartInfo(ffprobePath, filePath)
        };

        try
        {
            // Start returns false when no new process was started, which is treated like a missing
            // result.
            if (!process.Start())
                return null;

            // Registration happens only after a successful start; a throw from Start or Register
            // is logged and gives null.
            _childProcessSupervisor.Register(process, MetadataProbeProcessOptions);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to start ffprobe metadata probe for {FilePath}", filePath);
            return null;
        }

        // Both pipes are read while the process runs, so neither redirected buffer can fill up and
        // stall ffprobe before it exits.
        var stdOutTask = process.StandardOutput.ReadToEndAsync(ct);
        var stdErrTask = process.StandardError.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct).ConfigureAwait(false);

        var output = await stdOutTask.ConfigureAwait(false);
        var error = await stdErrTask.ConfigureAwait(false);

        // The exit code is checked only after both streams are fully read, so stderr is complete
        // in the log.
        if (process.ExitCode != 0)
        {
            _logger.LogWarning(
                "ffprobe metadata probe returned exit code {ExitCode} for {FilePath}. stderr: {Error}",
                process.ExitCode,
                filePath,
                error);
            return null;
        }

        try
        {
            // JsonDocument.Parse throws on malformed output, and TimeSpan.FromSeconds throws on a
            // huge duration; both end up here and give null.
            return ParseSnapshot(output);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse ffprobe metadata output for {FilePath}", filePath);
            return null;
        }
    }

    /// <summary>
    /// "-v error" limits ffprobe's own messages to errors. The other flags request JSON with format
    /// and stream sections. ArgumentList passes the path as one argument, so spaces need no
    /// quoting.
    /// </summary>
    private static ProcessStartInfo CreateStartInfo(string ffprobePath, string filePath) => new()
    {
        FileName = ffprobePath,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false,
        CreateNoWindow = true,
        ArgumentList =
        {
            "-v",
            "error",
            "-print_format",
            "json",
            "-show_format",
            "-show_streams",
            filePath
        }
    };

    /// <summary>
    /// Returns null for blank output, a missing or non-array "streams" member, or a file with no
    /// video stream; audio is optional.
    /// </summary>
    private static VideoMetadataSnapshot? ParseSnapshot(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        using var document = JsonDocument.Parse(json);
        var rootElement = document.RootElement;
        if (!rootElement.TryGetProperty("streams", out var streams) ||
            streams.ValueKind != JsonValueKind.Array)
            return null;

        JsonElement? videoStream = null;
        JsonElement? audioStream = null;

        // The first stream of each type wins, and streams without codec_type are skipped.
        foreach (var stream in streams.EnumerateArray())
        {
            if (!stream.TryGetProperty("codec_type", out var codecTypeElement))
                continue;

            var codecType = codecTypeElement.GetString();
            if (videoStream is null &&
                string.Equals(codecType, "video", StringComparison.OrdinalIgnoreCase))
            {
                videoStream = stream;
            }
            else if (audioStream is null &&
                     string.Equals(codecType, "audio", StringComparison.OrdinalIgnoreCase))
            {
                audioStream = stream;
            }
        }

        if (videoStream is null)
            return null;

        var width = TryGetInt32(videoStream.Value, "width");
        var height = TryGetInt32(videoStream.Value, "height");
        // The video stream's own duration is preferred; the format section's duration is used only
        // when the stream has none or it cannot be parsed.
        var duration = TryParseDuration(videoStream.Value) ?? TryParseFormatDuration(document.RootElement);
        var frameRate = TryParseFrameRate(videoStream.Value);
        var videoCodec = TryGetString(videoStream.Value, "codec_name");
        var audioCodec = audioStream is null ? null : TryGetString(audioStream.Value, "codec_name");
        var containerName = TryGetFormatName(document.RootElement);
        // As with duration, the stream bit rate is used first and the format bit rate only as a
        // fallback.
        var bitRate = TryGetInt64(videoStream.Value, "bit_rate") ?? TryGetFormatBitRate(document.RootElement);
        var pixelFormat = TryGetString(videoStream.Value, "pix_fmt");
        var rotation = TryParseRotation(videoStream.Value);

        return new VideoMetadataSnapshot
        {
            Width = width,
            Height = height,
            Duration = duration,
            FrameRate = frameRate,
            VideoCodec = videoCodec,
            AudioCodec = audioCodec,
            ContainerName = containerName,
            BitRate = bitRate,
            PixelFormat = pixelFormat,
            Rotation = rotation
        };
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string. A missing, unparsable or out-of-range value gives
    /// 0 rather than null, so a zero Width or Height means unknown.
    /// </summary>
    private static int TryGetInt32(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var propertyElement))
            return 0;

        return propertyElement.ValueKind switch
        {
            JsonValueKind.Number when propertyElement.TryGetInt32(out var number) => number,
            JsonValueKind.String when int.TryParse(propertyElement.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => 0
        };
    }

    /// <summary>
    /// Same rules as TryGetInt32, but failures give null so callers can chain a fallback with ??.
    /// </summary>
    private static long? TryGetInt64(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var propertyElement))
            return null;

        return propertyElement.ValueKind switch
        {
            JsonValueKind.Number when propertyElement.TryGetInt64(out var number) => number,
            JsonValueKind.String when long.TryParse(propertyElement.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null
        };
    }

    /// <summary>
    /// A present non-string value comes back as its raw JSON text, for example 25 gives "25". Only
    /// a missing property gives null, so only that case lets a caller's ?? fallback run.
    /// </summary>
    private static string? TryGetString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var propertyElement))
            return null;

        return propertyElement.ValueKind == JsonValueKind.String
            ? propertyElement.GetString()
            : propertyElement.ToString();
    }

    private static TimeSpan? TryParseFormatDuration(JsonElement rootElement)
    {
        if (!rootElement.TryGetProperty("format", out var formatElement))
            return null;

        return TryParseDuration(formatElement);
    }

    private static long? TryGetFormatBitRate(JsonElement rootElement)
    {
        if (!rootElement.TryGetProperty("format", out var formatElement))
            return null;

        return TryGetInt64(formatElement, "bit_rate");
    }

    /// <summary>
    /// A numeric duration is first formatted in the invariant culture and then parsed like a
    /// string, so both forms share one validation path. For example, "12.5" becomes 12.5 seconds.
    /// Negative, NaN and infinite values give null.
    /// </summary>
    private static TimeSpan? TryParseDuration(JsonElement element)
    {
        if (!element.TryGetProperty("duration", out var durationElement))
            return null;

        var rawDuration = durationElement.ValueKind switch
        {
            JsonValueKind.String => durationElement.GetString(),
            JsonValueKind.Number => durationElement.GetDouble().ToString("0.###############", CultureInfo.InvariantCulture),
            _ => null
        };

        if (string.IsNullOrWhiteSpace(rawDuration))
            return null;

        if (!double.TryParse(rawDuration, NumberStyles.Float, CultureInfo.InvariantCulture, out var totalSeconds) ||
            double.IsNaN(totalSeconds) ||
            double.IsInfinity(totalSeconds) ||
            totalSeconds < 0)
        {
            return null;
        }

        return TimeSpan.FromSeconds(totalSeconds);
    }

    /// <summary>
    /// avg_frame_rate is preferred; r_frame_rate is read only when avg_frame_rate is missing.
    /// "30000/1001" gives about 29.97. "0/0" fails the zero-denominator check, then fails the plain
    /// parse, and gives null. A bare "25" parses directly.
    /// </summary>
    private static double? TryParseFrameRate(JsonElement videoStream)
    {
        var rawFrameRate = TryGetString(videoStream, "avg_frame_rate") ?? TryGetString(videoStream, "r_frame_rate");
        if (string.IsNullOrWhiteSpace(rawFrameRate))
            return null;

        var ratioParts = rawFrameRate.Split('/', StringSplitOptions.TrimEntries);
        if (ratioParts.Length == 2 &&
            double.TryParse(ratioParts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var numerator) &&
            double.TryParse(ratioParts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var denominator) &&
            denominator != 0)
        {
            return numerator / denominator;
        }

        return double.TryParse(rawFrameRate, NumberStyles.Float, CultureInfo.InvariantCulture, out var frameRate)
            ? frameRate
            : null;
    }

    private static string? TryGetFormatName(JsonElement rootElement)
    {
        if (!rootElement.TryGetProperty("format", out var formatElement))
            return null;

        // The descriptive long name is preferred over the short format name.
        return TryGetString(formatElement, "format_long_name") ?? TryGetString(formatElement, "format_name");
    }

    /// <summary>
    /// Returns the first non-zero rotation found in the side data, for example -90 as is. Zero or
    /// unparsable entries are skipped, so an unrotated video gives null rather than 0.
    /// </summary>
    private static int? TryParseRotation(JsonElement videoStream)
    {
        if (!videoStream.TryGetProperty("side_data_list", out var sideDataList) ||
            sideDataList.ValueKind != JsonValueKind.Array)
            return null;

        foreach (var sideData in sideDataList.EnumerateArray())
        {
            if (!sideData.TryGetProperty("rotation", out var rotationElement))
                continue;

            var rotation = rotationElement.ValueKind switch
            {
                JsonValueKind.Number when rotationElement.TryGetInt32(out var number) => number,
                JsonValueKind.String when int.TryParse(rotationElement.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
                _ => 0
            };

            if (rotation != 0)
                return rotation;
        }

        return null;
    }
}
