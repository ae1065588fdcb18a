/*
 * Derives a sortable build number for an assembly, so records written by different builds can be
 * compared by which build is newer. It prefers a fourteen-digit stamp after "build." in the
 * informational version and otherwise packs the numeric assembly version into one long.
 */
using System.Globalization;
using System.Reflection;

namespace SytaRio.Services.Trial;

/// <summary>
/// Monotonic build ordinal from <see cref="AssemblyInformationalVersionAttribute"/> (prefers
/// <c>build.YYYYMMDDHHMMSS</c> from local-time publish, else semver triplet fallback).
/// </summary>
public static class AppVersionOrdinal
{
    /// <summary>Ordinal for the running entry assembly (CLI / Avalonia).</summary>
    public static long ForEntryAssembly() =>
        ForAssembly(Assembly.GetEntryAssembly());

    public static long ForAssembly(Assembly? assembly)
    {
        // A null argument, as GetEntryAssembly can give in some hosts, falls back to this
        // library's own assembly.
        assembly ??= Assembly.GetExecutingAssembly();
        string? informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informational))
        {
            int marker = informational.IndexOf("build.", StringComparison.OrdinalIgnoreCase);
            if (marker >= 0)
            {
                // Only the unbroken digit run after the marker counts, and just its first fourteen
                // digits are parsed.
                string digits = new(informational[(marker + "build.".Length)..].TakeWhile(char.IsDigit).ToArray());
                if (digits.Length >= 14 && long.TryParse(digits[..14], NumberStyles.None, CultureInfo.InvariantCulture, out long stamp))
                    return stamp;
            }
        }

        Version? v = assembly.GetName().Version;
        if (v is null) return 0;

        return v.Major * 1_000_000_000_000L +
               Math.Max(0, v.Minor) * 1_000_000_000L +
               Math.Max(0, v.Build) * 1_000_000L +
               Math.Max(0, v.Revision);
    }
}
