using System;
using System.Collections.Generic;
using System.Linq;

namespace SytaRio.Services.Timelapse;

/// <summary>
/// Selects the H.264 encoder a host can run, from the output of
/// <c>ffmpeg -hide_banner -encoders</c>.
/// </summary>
///
/// <remarks>
/// <para>
/// Which encoders a host has is a property of the FFmpeg build rather than of the platform,
/// so the list is read from the build itself.
/// </para>
/// </remarks>
public static class FfmpegEncoderCatalog
{
    // Ordered by preference for the platform: the platform's own encoder first, then the
    // software encoders.
    private static readonly string[] WindowsPreference =
        ["h264_mf", "libx264", "libopenh264", "mpeg4"];

    private static readonly string[] MacPreference =
        ["h264_videotoolbox", "libx264", "libopenh264", "mpeg4"];

    // Native Media Foundation needs the Win32 surface and would simply never match here.
    private static readonly string[] OtherPreference =
        ["libx264", "libopenh264", "mpeg4"];

    /// <returns>The encoder names the listing declares; empty when it declares none.</returns>
    public static IReadOnlySet<string> ParseNames(string? listing)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);

        if (string.IsNullOrEmpty(listing))
        {
            return names;
        }

        foreach (var line in listing.Split('\n'))
        {
            var trimmed = line.Trim();

            // Skips blank lines, the legend, its heading and the separator rule.
            if (trimmed.Length == 0 || trimmed.Contains('=') || trimmed.EndsWith(':') || trimmed.StartsWith("--"))
            {
                continue;
            }

            var columns = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // A real row starts with a column of capability flags, such as "V....D", followed by
            // the encoder name.
            if (columns.Length >= 2 && IsFlagsColumn(columns[0]))
            {
                names.Add(columns[1]);
            }
        }

        return names;
    }

    /// <returns>The best available candidate for the host, or <see langword="null"/>.</returns>
    public static string? ChooseEncoder(IReadOnlySet<string> encoders, bool isWindows, bool isMacOS) =>
        Candidates(encoders, isWindows, isMacOS).FirstOrDefault();

    /// <returns>
    /// Every available candidate for the host, best first. A lone listed encoder can still
    /// fail to open when the build carries no code for this machine, so a caller should fall
    /// back through the later entries rather than surfacing the first rejection it sees.
    /// </returns>
    public static IReadOnlyList<string> Candidates(
        IReadOnlySet<string> encoders,
        bool isWindows,
        bool isMacOS)
    {
        var preference = isWindows
            ? WindowsPreference
            : isMacOS
                ? MacPreference
                : OtherPreference;

        // Keeps the preference order and drops any encoder the build does not list; if none match,
        // the result is empty.
        return preference.Where(encoders.Contains).ToList();
    }

    /// <returns>True when the encoder writes an AVC stream, which caps the frame size.</returns>
    public static bool IsH264(string? encoder) => encoder is not null && encoder.Contains("264", StringComparison.Ordinal);

    private static bool IsFlagsColumn(string token)
    {
        // Longer tokens are taken to be words, not a flags column, so they are not read as flags.
        if (token.Length > 8)
        {
            return false;
        }

        foreach (var flag in token)
        {
            if (flag is not ('.' or 'A' or 'B' or 'C' or 'D' or 'E' or 'F' or 'S' or 'T' or 'V' or 'X' or 'd'))
            {
                return false;
            }
        }

        return true;
    }
}
