/*
 * Formats elapsed time as m:ss, or h:mm:ss from one hour up, using invariant culture and clamping
 * negative spans to zero.
 */
using System.Globalization;

namespace SytaRio.Core.Text;

/// <summary>
/// Culture-independent span display shared by the working indicator and history timings.
/// </summary>
public static class DurationText
{
    public static string Format(System.TimeSpan span)
    {
        if (span < System.TimeSpan.Zero)
        {
            span = System.TimeSpan.Zero;
        }

        // For example, 3725 seconds gives 1:02:05, and 65 seconds gives 1:05 because minutes are
        // not zero-padded below an hour.
        return span >= System.TimeSpan.FromHours(1)
            ? string.Create(CultureInfo.InvariantCulture, $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{span.Minutes}:{span.Seconds:00}");
    }

    public static string Format(long milliseconds)
    {
        return Format(System.TimeSpan.FromMilliseconds(System.Math.Max(0L, milliseconds)));
    }
}
