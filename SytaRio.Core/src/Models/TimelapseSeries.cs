/*
 * Analysed frame list with its issues, dimensions and timing, plus derived checks for whether
 * encoding may proceed.
 */
namespace SytaRio.Core.Models;

public sealed record TimelapseSeries
{
    public required IReadOnlyList<TimelapseFrameDescriptor> Frames { get; init; }

    public required IReadOnlyList<TimelapseIssue> Issues { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    public bool OrderedByCaptureTime { get; init; }

    public TimeSpan? MedianInterval { get; init; }

    public TimeSpan? Span { get; init; }

    /// <summary>
    /// Recounted from Issues on every access.
    /// </summary>
    public int BlockingIssueCount => Issues.Count(issue => issue.Blocking);

    /// <summary>
    /// Needs two or more frames and no blocking issue; five frames with one blocking issue give
    /// false.
    /// </summary>
    public bool CanEncode => Frames.Count >= 2 && BlockingIssueCount == 0;
}
