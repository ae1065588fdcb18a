using System.Globalization;
using SytaRio.Core.Models;

namespace SytaRio.Services.Timelapse;

/// <summary>
/// Turns probed frames into a series: the frame order (capture time when every readable frame has
/// one, otherwise file name), the size most frames display at, the timing, and what differs.
/// </summary>
internal static class TimelapseSeriesValidator
{
    /// <summary>
    /// Unreadable frames stay in Frames, but they take no part in the size, duplicate or timing
    /// checks below.
    /// </summary>
    public static TimelapseSeries Build(IReadOnlyList<TimelapseFrameDescriptor> descriptors)
    {
        ArgumentNullException.ThrowIfNull(descriptors);
        var readable = descriptors.Where(frame => frame.IsReadable).ToList();
        // An empty list, or a single readable frame without a capture time, switches the whole
        // series to file-name order.
        var byCaptureTime = readable.Count > 0 && readable.All(frame => frame.TakenAt is not null);

        // Unreadable frames may have no capture time, and MaxValue sorts them after every timed
        // frame. The full path breaks ties, so equal times or equal names still give a fixed
        // order.
        var ordered = byCaptureTime
            ? descriptors.OrderBy(frame => frame.TakenAt ?? DateTime.MaxValue)
                .ThenBy(frame => frame.FilePath, StringComparer.OrdinalIgnoreCase).ToList()
            : descriptors.OrderBy(frame => Path.GetFileName(frame.FilePath), StringComparer.OrdinalIgnoreCase)
                .ThenBy(frame => frame.FilePath, StringComparer.OrdinalIgnoreCase).ToList();

        var issues = new List<TimelapseIssue>();
        // With no readable frame, width and height stay 0.
        int width = 0, height = 0;
        if (readable.Count > 0)
        {
            // The size most frames show at wins; a tie goes to the size met first in frame order.
            var size = ordered.Where(frame => frame.IsReadable)
                .GroupBy(frame => (frame.DisplayWidth, frame.DisplayHeight))
                .OrderByDescending(group => group.Count())
                .First().Key;
            (width, height) = size;
            var expected = Format(width, height);
            foreach (var frame in ordered.Where(frame => frame.IsReadable
                         && (frame.DisplayWidth, frame.DisplayHeight) != size))
            {
                issues.Add(new TimelapseIssue(TimelapseIssueKind.SizeMismatch, false, frame.FilePath,
                    expected, Format(frame.DisplayWidth, frame.DisplayHeight)));
            }
        }

        TimeSpan? span = null, median = null;
        if (byCaptureTime)
        {
            // The ! holds because byCaptureTime requires every readable frame to carry a capture
            // time.
            var times = ordered.Where(frame => frame.IsReadable).Select(frame => frame.TakenAt!.Value).ToList();
            // Equal capture times add a single series-wide issue, however many frames share them.
            if (times.Distinct().Count() != times.Count)
            {
                issues.Add(new TimelapseIssue(TimelapseIssueKind.DuplicateIndex, false, null, null, null));
            }

            if (times.Count >= 2)
            {
                span = times[^1] - times[0];
                var gaps = times.Zip(times.Skip(1), (first, second) => second - first).OrderBy(gap => gap).ToList();
                // For example, times of 0s, 10s, 30s and 35s give sorted gaps of 5, 10 and 20, so
                // the median is 10s. Two gaps of 4s and 6s give 5s.
                median = gaps.Count % 2 == 1
                    ? gaps[gaps.Count / 2]
                    : TimeSpan.FromTicks((gaps[gaps.Count / 2 - 1].Ticks + gaps[gaps.Count / 2].Ticks) / 2);
            }
        }

        return new TimelapseSeries
        {
            Frames = ordered,
            Issues = issues,
            Width = width,
            Height = height,
            OrderedByCaptureTime = byCaptureTime,
            MedianInterval = median,
            Span = span,
        };
    }

    /// <summary>
    /// Invariant culture keeps the form "1920x1080" whatever the current locale.
    /// </summary>
    private static string Format(int width, int height) =>
        string.Create(CultureInfo.InvariantCulture, $"{width}x{height}");
}
