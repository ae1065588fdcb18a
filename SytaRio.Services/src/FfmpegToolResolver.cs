/*
 * Finds the ffmpeg and ffprobe executables and caches each path found for the lifetime of the
 * instance. Each lookup tries an environment-variable override first, then the platform's fixed
 * candidate list, then every directory on PATH. The first existing file wins. A failed lookup is
 * not cached, so later calls search again.
 */
using SytaRio.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SytaRio.Services;

/// <summary>
/// Resolves FFmpeg and FFprobe from explicit app-local locations, environment
/// overrides, and common installation paths on Windows and macOS.
/// </summary>
public sealed class FfmpegToolResolver : IMediaToolResolver
{
    /// <summary>
    /// One lock serializes resolution for both tools, so a search for ffmpeg and a search for
    /// ffprobe never run at the same time.
    /// </summary>
    private readonly Lock _sync = new();
    private string? _resolvedFfmpegPath;
    private string? _resolvedFfprobePath;

    /// <summary>
    /// The app directory and its Native subfolder come first, so bundled copies win over system
    /// installs.
    /// </summary>
    private static readonly string[] KnownWindowsFfmpegLocations =
    [
        Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe"),
        Path.Combine(AppContext.BaseDirectory, "Native", "ffmpeg.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ffmpeg", "bin", "ffmpeg.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "ffmpeg", "bin", "ffmpeg.exe"),
        Path.Combine("C:\\", "ffmpeg", "bin", "ffmpeg.exe")
    ];

    private static readonly string[] KnownWindowsFfprobeLocations =
    [
        Path.Combine(AppContext.BaseDirectory, "ffprobe.exe"),
        Path.Combine(AppContext.BaseDirectory, "Native", "ffprobe.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ffmpeg", "bin", "ffprobe.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "ffmpeg", "bin", "ffprobe.exe"),
        Path.Combine("C:\\", "ffmpeg", "bin", "ffprobe.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Topaz Labs LLC", "Topaz Video AI", "ffprobe.exe")
    ];

    /// <summary>
    /// Every non-Windows platform uses this list, not only macOS.
    /// </summary>
    private static readonly string[] KnownUnixFfmpegLocations =
    [
        Path.Combine(AppContext.BaseDirectory, "ffmpeg"),
        Path.Combine(AppContext.BaseDirectory, "Native", "ffmpeg"),
        "/opt/homebrew/bin/ffmpeg",
        "/usr/local/bin/ffmpeg",
        "/usr/bin/ffmpeg",
        "/opt/local/bin/ffmpeg"
    ];

    private static readonly string[] KnownUnixFfprobeLocations =
    [
        Path.Combine(AppContext.BaseDirectory, "ffprobe"),
        Path.Combine(AppContext.BaseDirectory, "Native", "ffprobe"),
        "/opt/homebrew/bin/ffprobe",
        "/usr/local/bin/ffprobe",
        "/usr/bin/ffprobe",
        "/opt/local/bin/ffprobe"
    ];

    /// <summary>
    /// Reads the SYTARIO_FFMPEG_PATH override. The bare executable name is used only when probing
    /// the directories on PATH.
    /// </summary>
    public string? ResolveFfmpegPath()
        => ResolveToolPath(
            ref _resolvedFfmpegPath,
            "SYTARIO_FFMPEG_PATH",
            GetKnownFfmpegLocations(),
            GetExecutableName("ffmpeg"));

    public string? ResolveFfprobePath()
        => ResolveToolPath(
            ref _resolvedFfprobePath,
            "SYTARIO_FFPROBE_PATH",
            GetKnownFfprobeLocations(),
            GetExecutableName("ffprobe"));

    private static IReadOnlyList<string> GetKnownFfmpegLocations()
        => OperatingSystem.IsWindows() ? KnownWindowsFfmpegLocations : KnownUnixFfmpegLocations;

    private static IReadOnlyList<string> GetKnownFfprobeLocations()
        => OperatingSystem.IsWindows() ? KnownWindowsFfprobeLocations : KnownUnixFfprobeLocations;

    /// <summary>
    /// The ".exe" suffix is added only on Windows, and only the PATH search uses this name.
    /// </summary>
    private static string GetExecutableName(string baseName)
        => OperatingSystem.IsWindows() ? baseName + ".exe" : baseName;

    private string? ResolveToolPath(
        ref string? cachedPath,
        string environmentVariableName,
        IReadOnlyList<string> knownLocations,
        string executableName)
    {
        // This fast path skips the lock once a path is cached. The second check inside the lock
        // stops two threads from both searching.
        if (cachedPath is not null)
            return cachedPath;

        lock (_sync)
        {
            if (cachedPath is not null)
                return cachedPath;

            var overridePath = Environment.GetEnvironmentVariable(environmentVariableName);
            // An override that names a missing file is ignored and the search falls through to the
            // other candidates, without any warning.
            if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(overridePath))
            {
                cachedPath = overridePath;
                return cachedPath;
            }

            foreach (var candidate in EnumeratePathCandidates(knownLocations, executableName))
            {
                if (File.Exists(candidate))
                {
                    cachedPath = candidate;
                    return cachedPath;
                }
            }

            // Null is returned without being cached, so a tool installed later can still be found
            // on the next call.
            return null;
        }
    }

    /// <summary>
    /// The sequence is lazy, so the caller's File.Exists loop stops probing as soon as one
    /// candidate exists.
    /// </summary>
    private static IEnumerable<string> EnumeratePathCandidates(IReadOnlyList<string> knownLocations, string executableName)
    {
        foreach (var location in knownLocations)
            yield return location;

        var pathVariable = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(pathVariable))
            yield break;

        // PATH is split on the platform separator, which is ';' on Windows and ':' elsewhere.
        // Empty segments are dropped and the rest are trimmed.
        foreach (var segment in pathVariable.Split(Path.PathSeparator, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            string candidate;
            // Any PATH segment that Path.Combine rejects is skipped instead of ending the whole
            // search.
            try
            {
                candidate = Path.Combine(segment, executableName);
            }
            catch
            {
                continue;
            }

            yield return candidate;
        }
    }
}
